/*
 * End-to-end tests that share one Lingkungan through the "Blibli" collection. Each test queues a
 * RabbitMsg for the first account with Antrikan. It then polls a customer's room on the BlibliStub
 * server until the expected chats appear, and some tests also check the echoes the connector
 * publishes on the receive queue. Each test uses its own customer id, so rooms and echoes from
 * different tests do not mix.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChatBlibliSellerCom.Tests
{
    /// <summary>
    /// What the chat manager queues reaches the customer's room on the marketplace.
    /// </summary>
    [Collection("Blibli")]
    public class AntrianTests
    {
        private readonly Lingkungan env;

        public AntrianTests(Lingkungan env)
        {
            this.env = env;
        }

        /// <summary>
        /// For example, File("a.png") gives the configured BaseUrl followed by "file/a.png", which
        /// is the image path the tests expect for an attachment named a.png.
        /// </summary>
        private string File(string nama) => (string)env.Setelan["Cfg"]["BaseUrl"] + "file/" + nama;

        /// <summary>
        /// A chat matches if either its text body or its image path equals teks. One predicate
        /// therefore waits for either kind of chat.
        /// </summary>
        private static Func<JArray, bool> Ada(string teks) => ruang => ruang.Any(x => (string)x["text"]?["body"] == teks || (string)x["image"]?["imagePath"] == teks);

        [Fact]
        public async Task BalasanAgenTerkirimDanGemanyaMembawaDataAgen()
        {
            // Two attachments are queued, but the room is expected to hold only TEXT then IMAGE.
            // That means the .pdf must produce no chat.
            env.Antrikan("OutboxCRM", "cust003", "Stok masih ada kak", null, "ukuran.png", "katalog.pdf");

            var ruang = await env.TungguRuangan("cust003", ruang => Ada("Stok masih ada kak")(ruang) && Ada(File("ukuran.png"))(ruang));
            Assert.Equal(new[] { "TEXT", "IMAGE" }, ruang.Select(x => (string)x["type"]));
            Assert.All(ruang, x => Assert.Equal("SELLER", (string)x["senderType"]));
            // Single requires exactly one echo carrying this text, so a duplicated echo also fails
            // the test.
            var gema = (await env.Tunggu(x => (string)x["Text"] == "Stok masih ada kak")).Single();
            Assert.Equal("Account", (string)gema["Type"]);
            // "12" is the Detail.Note and 501 is the Data.Id set by Antrikan, so the echo carries
            // both values through from the queued message.
            Assert.Equal("12", (string)gema["IdAgent"]);
            Assert.Equal(501, (int)gema["IdPesan"]);
            Assert.True((bool)gema["DariCRM"]);
        }

        [Fact]
        public async Task CampaignDikirimLewatOutbox()
        {
            env.Antrikan("Campaign", "cust004", "Promo akhir tahun", null, "promo.jpg");

            await env.TungguRuangan("cust004", ruang => Ada("Promo akhir tahun")(ruang) && Ada(File("promo.jpg"))(ruang));
            // Expects two echoes for cust004, one for the text and one for the image.
            var gema = await env.Tunggu(x => (string)x["ContactId"] == "cust004", 2);
            Assert.All(gema, x => Assert.Equal("12", (string)x["IdAgent"]));
            Assert.All(gema, x => Assert.False((bool)x["DariCRM"]));
        }

        /// <summary>
        /// Each row pairs a webhook with the exact text or image path expected in the room. An
        /// image URL with an image extension is expected as a bare image path. One without an
        /// extension is expected as a text line with a prefix. Choices are expected as one line per
        /// option with its value.
        /// </summary>
        [Theory]
        [InlineData("{'type':'text','payload':{'text':'Selamat datang'}}", "Rejeki Bot: Selamat datang")]
        [InlineData("{'type':'image','payload':{'imageUrl':'https://gambar.toko.test/bot/peta.png'}}", "https://gambar.toko.test/bot/peta.png")]
        [InlineData("{'type':'image','payload':{'imageUrl':'https://gambar.toko.test/bot/galeri'}}", "Rejeki Bot: Image \nhttps://gambar.toko.test/bot/galeri")]
        [InlineData("{'type':'audio','payload':{'audioUrl':'https://toko.test/bot/suara.mp3'}}", "Rejeki Bot: Audio \nhttps://toko.test/bot/suara.mp3")]
        [InlineData("{'type':'video','payload':{'videoUrl':'https://toko.test/bot/cara-pakai.mp4'}}", "Rejeki Bot: Video \nhttps://toko.test/bot/cara-pakai.mp4")]
        [InlineData("{'type':'file','payload':{'fileUrl':'https://toko.test/bot/katalog.pdf','title':'Katalog'}}", "Rejeki Bot: File \nhttps://toko.test/bot/katalog.pdf")]
        [InlineData("{'type':'carousel','payload':{'items':[{'title':'Sepatu','subtitle':'350rb','imageUrl':'https://g.test/s.jpg'},{'title':'Kaos','subtitle':'85rb','imageUrl':'https://g.test/k.jpg'}]}}", "Rejeki Bot: \n- Sepatu\n350rb\nhttps://g.test/s.jpg\n\n- Kaos\n85rb\nhttps://g.test/k.jpg\n")]
        [InlineData("{'type':'card','payload':{'imageUrl':'https://gambar.toko.test/bot/kartu.jpg'}}", "https://gambar.toko.test/bot/kartu.jpg")]
        [InlineData("{'type':'location','payload':{'address':'Jl. Sudirman','latitude':-6.2,'longitude':106.8}}", "Rejeki Bot: https://maps.google.com/maps?q=-6.2,106.8&z=20")]
        [InlineData("{'type':'choice','payload':{'text':'Pilih ukuran','options':[{'label':'Kecil','value':'1'},{'label':'Besar','value':'2'}]}}", "Rejeki Bot: Pilih ukuran\n- Kecil\n    ketik \"1\"\n- Besar\n    ketik \"2\"")]
        public async Task BalasanChatbotDikirimMenurutJenisnya(string webhook, string terkirim)
        {
            // The body is empty. The webhook JSON travels in Data.Body through dataBody, while
            // Detail.Body stays empty.
            env.Antrikan("BotpressCloud", "cust005", "", JObject.Parse(webhook).ToString(Formatting.None));

            await env.TungguRuangan("cust005", Ada(terkirim));
        }

        [Fact]
        public async Task JenisBotTakDikenalTakMengirimBodyKosongHanyaGambar()
        {
            // An unknown type "dropdown" is queued before an image-only message with an empty
            // body.
            env.Antrikan("BotpressCloud", "cust006", "", "{\"type\":\"dropdown\",\"payload\":{\"text\":\"Tidak terkirim\"}}");
            env.Antrikan("Agent", "cust006", "", null, "hanya-gambar.jpg");

            var ruang = await env.TungguRuangan("cust006", Ada(File("hanya-gambar.jpg")));
            // Single proves two things at once: the dropdown produced no chat, and the empty body
            // produced no TEXT next to the image.
            Assert.Equal("IMAGE", (string)ruang.Single()["type"]);
        }
    }
}
