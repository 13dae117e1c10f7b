/*
 * Checks how incoming marketplace chat traffic becomes messages for the chat manager, using a
 * shared Lingkungan fixture. Most tests push a customer chat with env.Pelanggan or send through
 * the HTTP API. They then block in env.Tunggu until a matching message appears and check its
 * fields, while env.Sudah inspects messages already seen without waiting. Two tests call
 * BlibliSeller's non-public PesanMasuk through reflection to feed it hand-built or malformed
 * frames directly. Because the "Blibli" collection shares one fixture across tests, each predicate
 * filters on unique text or keys.
 */
using System.Reflection;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Websocket.Client;
using Xunit;

namespace ChatBlibliSellerCom.Tests
{
    /// <summary>
    /// What the marketplace's realtime frames bring to the chat manager.
    /// </summary>
    [Collection("Blibli")]
    public class PesanMasukTests
    {
        /// <summary>
        /// Shared fixture, so messages produced by other tests in the collection are also visible
        /// here.
        /// </summary>
        private readonly Lingkungan env;

        public PesanMasukTests(Lingkungan env)
        {
            this.env = env;
        }

        /// <summary>
        /// The four cases cover plain text, an image whose value comes from imagePath, a reply
        /// whose extra field must not change the text, and a sticker whose empty body is replaced
        /// by stickerPath.
        /// </summary>
        [Theory]
        [InlineData("{'type':'TEXT','text':{'body':'Masih ada stok?'}}", "Text", "Masih ada stok?")]
        [InlineData("{'type':'IMAGE','image':{'imagePath':'https://gambar.toko.test/chat/foto-kaki.jpg'}}", "Image", "https://gambar.toko.test/chat/foto-kaki.jpg")]
        [InlineData("{'type':'TEXT','reply':{'chatId':'c1'},'text':{'body':'Yang hitam kak'}}", "Text", "Yang hitam kak")]
        [InlineData("{'type':'STICKER','text':{'body':''},'stickerPath':'sticker/senyum.png'}", "Sticker", "sticker/senyum.png")]
        public async Task PesanPelangganSampaiDariRabbitContact(string chat, string kolom, string nilai)
        {
            await env.Pelanggan("cust001", JObject.Parse(chat));

            // Single fails if the chat was forwarded twice, not just if it is missing.
            var pesan = (await env.Tunggu(x => (string)x[kolom] == nilai)).Single();
            Assert.Equal("Contact", (string)pesan["Type"]);
            Assert.Equal("cust001", (string)pesan["ContactId"]);
            Assert.Equal("Budi Santoso", (string)pesan["ContactName"]);
            // The raw upper-case type, e.g. "TEXT", is carried through unchanged as MessageType.
            Assert.Equal((string)JObject.Parse(chat)["type"], (string)pesan["MessageType"]);
        }

        [Fact]
        public async Task ProdukPelangganSatuPesanPerSlot()
        {
            await env.Pelanggan("cust001", new { type = "PRODUCT", text = new { body = "" }, products = new Dictionary<string, string>() { ["0"] = "TOS-60001-00002||TOS-60001-00002-00001", ["1"] = "TOS-60001-00003||TOS-60001-00003-00001" } });

            // Waits for two messages, one per product slot; the prefix filter keeps products from
            // other tests out.
            var pesan = await env.Tunggu(x => ((string)x["Key"])?.StartsWith("TOS-60001-0000") == true && (string)x["MessageType"] == "PRODUCT" && (string)x["Type"] == "Contact", 2);
            // Each "a||b" slot becomes key "a_b", e.g. "TOS-60001-00002||TOS-60001-00002-00001"
            // gives "TOS-60001-00002_TOS-60001-00002-00001", in slot order.
            Assert.Equal(new[] { "TOS-60001-00002_TOS-60001-00002-00001", "TOS-60001-00003_TOS-60001-00003-00001" }, pesan.Select(x => (string)x["Key"]));
            var kaos = JObject.Parse((string)pesan[0]["Isi"]);
            Assert.Equal("Kaos Katun Hitam", (string)kaos["Name"]);
            Assert.Equal("85000", (string)kaos["Price"]);
            Assert.Equal("https://gambar.toko.test/kaos-hitam.jpg", (string)kaos["Image"]);
            var topi = JObject.Parse((string)pesan[1]["Isi"]);
            Assert.Equal("Topi Rimba", (string)topi["Name"]);
            // A product without an image must yield a null Image rather than an empty string or a
            // missing message.
            Assert.Null((string)topi["Image"]);
        }

        [Fact]
        public async Task OrderPelangganDenganRinciannya()
        {
            await env.Pelanggan("cust001", new { type = "ORDER", text = new { body = "" }, orders = new Dictionary<string, object>() { ["0"] = new { orderId = "12063547701" } } });

            var pesan = (await env.Tunggu(x => (string)x["Key"] == "12063547701")).Single();
            Assert.Equal("Contact", (string)pesan["Type"]);
            var order = JObject.Parse((string)pesan["Isi"]);
            // Items holds two entries, and the expected name is the first item's name followed by
            // " & 1 +" for the remaining one.
            Assert.Equal("Sepatu Lari Pria & 1 +", (string)order["nama_produk"]);
            Assert.Equal(5, (int)order["jumlah_produk"]);
            Assert.Equal("10000", (string)order["diskon"]);
            Assert.Equal("FP", (string)order["status_order"]);
            Assert.Equal(2, JArray.Parse((string)order["items"]).Count);
        }

        [Fact]
        public async Task PesanPenjualSampaiDariRabbitAccountTanpaDataAgen()
        {
            // Sending through the HTTP API as the first account produces a seller-side message
            // that comes back through the realtime path.
            var kirim = new HttpRequestMessage(HttpMethod.Post, "api/rooms/cust002/text") { Content = new StringContent("{\"text\":\"Diketik di marketplace\"}") };
            kirim.Headers.Add("Authorization", "Bearer " + env.Setelan["Accounts"][0]["Token"]);
            (await env.Http.SendAsync(kirim)).EnsureSuccessStatusCode();

            var pesan = (await env.Tunggu(x => (string)x["Text"] == "Diketik di marketplace")).Single();
            Assert.Equal("Account", (string)pesan["Type"]);
            Assert.Equal("cust002", (string)pesan["ContactId"]);
            // Typed on the marketplace rather than by an agent, so the expected agent id is "0",
            // IdPesan is 0 and DariCRM is false.
            Assert.Equal("0", (string)pesan["IdAgent"]);
            Assert.Equal(0, (int)pesan["IdPesan"]);
            Assert.False((bool)pesan["DariCRM"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ProdukPenjualDenganTeksTeksnyaSekali(bool balasan)
        {
            var teks = "Dua pilihan kak, balasan " + balasan;
            // A seller product chat with text; the bool parameter adds a reply field so both
            // shapes are checked.
            var chat = JObject.FromObject(new { chatId = "p" + balasan, senderType = "SELLER", type = "PRODUCT", text = new { body = teks }, products = new Dictionary<string, string>() { ["0"] = "TOS-60001-00002||TOS-60001-00002-00001", ["1"] = "TOS-60001-00003||TOS-60001-00003-00001" } });
            if (balasan)
            {
                chat["reply"] = new JObject { ["chatId"] = "c1" };
            }
            // Frame shaped like a realtime data event, with the path naming the contact and this
            // shop as "cust002_{Toko}".
            var frame = new { t = "d", d = new { a = "d", b = new { p = $"sellerChat/chatRooms/cust002_{env.Toko}/chats", d = chat } } };
            // PesanMasuk is a private instance method, so it is reached by reflection and its
            // returned Task is awaited.
            var pesanMasuk = typeof(BlibliSeller).GetMethod("PesanMasuk", BindingFlags.NonPublic | BindingFlags.Instance);
            await (Task)pesanMasuk.Invoke(new BlibliSeller(ChatM.Accounts[0]), new object[] { ResponseMessage.TextMessage(JsonConvert.SerializeObject(frame)), ChatM.Accounts[0] });

            // The second product is the last expected message, so waiting for it ensures the whole
            // sequence has arrived.
            await env.Tunggu(x => (string)x["Key"] == "TOS-60001-00003_TOS-60001-00003-00001" && (string)x["Text"] == teks);
            // The text must appear once, between the two products, and must not be repeated on
            // each product.
            Assert.Equal(new[] { "PRODUCT", "TEXT", "PRODUCT" }, env.Sudah(x => (string)x["Text"] == teks).Select(x => (string)x["MessageType"]));
        }

        [Fact]
        public void SesiKedaluwarsaDilaporkan()
        {
            // No action is taken here: the fixture is expected to have produced the session-expiry
            // report at startup for the second account.
            var sesi = env.Sudah(x => (string)x["Type"] == "SessionExpired");
            Assert.NotEmpty(sesi);
            // Every report must name the second account's InstanceId, so no other account is
            // wrongly marked as expired.
            Assert.All(sesi, x => Assert.Equal(env.Setelan["Accounts"][1]["InstanceId"], x["Instance"]));
        }

        [Fact]
        public async Task PesanPertamaSejakMulaiDiteruskanSekali()
        {
            // The delay gives any duplicate forwarding time to appear before Single checks for
            // exactly one.
            await Task.Delay(1000);

            var pesan = env.Sudah(x => (string)x["Text"] == Lingkungan.PesanPertama).Single();
            Assert.Equal("Contact", (string)pesan["Type"]);
            Assert.Equal("cust001", (string)pesan["ContactId"]);
            Assert.Equal("Budi Santoso", (string)pesan["ContactName"]);
            Assert.Equal("TEXT", (string)pesan["MessageType"]);
        }

        [Fact]
        public async Task FrameYangBukanJsonAtauTokoLainDibuang()
        {
            var seller = new BlibliSeller(ChatM.Accounts[0]);
            var pesanMasuk = typeof(BlibliSeller).GetMethod("PesanMasuk", BindingFlags.NonPublic | BindingFlags.Instance);
            // A frame that is not JSON must be dropped without stopping later frames on the same
            // BlibliSeller instance.
            await (Task)pesanMasuk.Invoke(seller, new object[] { ResponseMessage.TextMessage("{bukan json"), ChatM.Accounts[0] });
            // A chat sent to env.TokoLain must not be forwarded by this shop's account.
            await env.Pelanggan("cust001", new { type = "TEXT", text = new { body = "Untuk toko lain" } }, env.TokoLain);
            var frame = new { t = "d", d = new { a = "d", b = new { p = $"sellerChat/chatRooms/cust001_{env.Toko}/chats", d = new { chatId = "c9", senderType = "CUSTOMER", type = "TEXT", text = new { body = "Sesudah frame rusak" } } } } };
            await (Task)pesanMasuk.Invoke(seller, new object[] { ResponseMessage.TextMessage(JsonConvert.SerializeObject(frame)), ChatM.Accounts[0] });
            await env.Pelanggan("cust001", new { type = "TEXT", text = new { body = "Untuk toko ini" } });

            // The last message acts as a marker, and the assertions below rely on the earlier ones
            // having been handled before it.
            await env.Tunggu(x => (string)x["Text"] == "Untuk toko ini");
            Assert.Single(env.Sudah(x => (string)x["Text"] == "Sesudah frame rusak"));
            Assert.Empty(env.Sudah(x => (string)x["Text"] == "Untuk toko lain"));
        }

        [Fact]
        public async Task ProdukTakDikenalTetapTerkirimOrderTakDikenalTidak()
        {
            await env.Pelanggan("cust001", new { type = "PRODUCT", text = new { body = "" }, products = new Dictionary<string, string>() { ["0"] = "TIDAK-ADA||TIDAK-ADA-1" } });
            await env.Pelanggan("cust001", new { type = "ORDER", text = new { body = "" }, orders = new Dictionary<string, object>() { ["0"] = new { orderId = "99999999999" } } });
            await env.Pelanggan("cust001", new { type = "TEXT", text = new { body = "Sesudah order tak dikenal" } });

            await env.Tunggu(x => (string)x["Text"] == "Sesudah order tak dikenal");
            var produk = env.Sudah(x => (string)x["Key"] == "TIDAK-ADA_TIDAK-ADA-1").Single();
            // An unknown product is still forwarded under its key, with no Name in Isi.
            Assert.Null((string)JObject.Parse((string)produk["Isi"])["Name"]);
            // An unknown order is expected to produce no message at all.
            Assert.Empty(env.Sudah(x => (string)x["Key"] == "99999999999"));
        }
    }
}
