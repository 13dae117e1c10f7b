/*
 * xUnit fixture for the "Blibli" collection, built once before its tests. InitializeAsync starts
 * the BlibliStub server on the authority of ApiUrl and declares and purges both queues. It then
 * collects every message on the receive queue into Terima and waits until the server answers. Next
 * it starts the connector's Program.Main, waits for the expired account's SessionExpired message,
 * and sends a first customer chat, waiting for that chat's echo. The helpers poll every 100 ms:
 * Tunggu over Terima, TungguRuangan over a room. Antrikan publishes to the send queue just as the
 * chat manager would.
 */
using System.Text;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace ChatBlibliSellerCom.Tests
{
    /// <summary>
    /// Starts the marketplace stand-in and the connector from its own start against the broker, plays
    /// the chat manager on the broker and the customers on the stand-in, and sends the first customer
    /// message since the start.
    /// </summary>
    public class Lingkungan : IAsyncLifetime
    {
        public const string PesanPertama = "Halo kak, sepatu ready?";
        public readonly List<JObject> Terima = new();
        public readonly HttpClient Http = new();
        /// <summary>
        /// The same appsettings.json that the connector's Program reads, so both sides use the same
        /// queues, accounts and addresses.
        /// </summary>
        public readonly JObject Setelan = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        private IModel kanal;

        public string Toko => (string)Setelan["Accounts"][0]["StoreId"];
        public string TokoLain => (string)Setelan["Accounts"][1]["StoreId"];

        public async Task InitializeAsync()
        {
            // Keeps only the scheme, host and port of ApiUrl. The customer routes and the server's
            // --urls are based on that.
            Http.BaseAddress = new Uri(new Uri((string)Setelan["BlibliChat"]["ApiUrl"]).GetLeftPart(UriPartial.Authority));
            // Main blocks in app.Run, so it runs on a task that is never awaited.
            _ = Task.Run(() => BlibliStub.Program.Main(new[] { "--urls", Http.BaseAddress.ToString() }));
            kanal = new ConnectionFactory() { Uri = new Uri((string)Setelan["Cfg"]["RabbitUri"]) }.CreateConnection().CreateModel();
            foreach (var antrian in new[] { (string)Setelan["Cfg"]["QueueKirim"], (string)Setelan["Cfg"]["QueueTerima"] })
            {
                kanal.QueueDeclare(antrian, true, false, false);
                // Purging drops messages left from earlier runs, so Tunggu and the connector see
                // only this run's traffic.
                kanal.QueuePurge(antrian);
            }
            var konsumen = new EventingBasicConsumer(kanal);
            konsumen.Received += (sender, ea) =>
            {
                // The consumer callback runs on the client library's thread while tests read
                // Terima, so every access takes this lock.
                lock (Terima)
                {
                    Terima.Add(JObject.Parse(Encoding.UTF8.GetString(ea.Body.ToArray())));
                }
            };
            kanal.BasicConsume((string)Setelan["Cfg"]["QueueTerima"], true, konsumen);
            // Ruangan retries until the server answers, which makes this a wait for BlibliStub to
            // be listening.
            await Ruangan("cust001");
            // The connector's Main never returns, so it too is started without being awaited.
            _ = Task.Run(() => Program.Main(new string[0]));
            // The expired account starts after the first one, so the first one listens by then.
            await Tunggu(x => (string)x["Type"] == "SessionExpired");
            await Pelanggan("cust001", new { type = "TEXT", text = new { body = PesanPertama } });
            // The echo of this first chat shows that the first account receives realtime writes
            // before any test runs.
            await Tunggu(x => (string)x["Text"] == PesanPertama);
        }

        public Task DisposeAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The broker messages that match, once there are at least jumlah of them.
        /// </summary>
        public async Task<List<JObject>> Tunggu(Func<JObject, bool> cocok, int jumlah = 1)
        {
            // 200 rounds of 100 ms, about 20 seconds, before the TimeoutException.
            for (var i = 0; i < 200; i++)
            {
                lock (Terima)
                {
                    var hasil = Terima.Where(cocok).ToList();
                    // Returns every match once there are at least jumlah of them, so the result
                    // can hold more than jumlah.
                    if (hasil.Count >= jumlah)
                    {
                        return hasil;
                    }
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("no such message from the connector");
        }

        public List<JObject> Sudah(Func<JObject, bool> cocok)
        {
            lock (Terima)
            {
                return Terima.Where(cocok).ToList();
            }
        }

        /// <summary>
        /// A customer writes one chat message to a store on the marketplace.
        /// </summary>
        public async Task Pelanggan(string pelanggan, object chat, string toko = null)
        {
            // A null toko falls back to the first account's store.
            var jawaban = await Http.PostAsync($"customer/{toko ?? Toko}/{pelanggan}", new StringContent(JsonConvert.SerializeObject(chat), Encoding.UTF8, "application/json"));
            jawaban.EnsureSuccessStatusCode();
        }

        public async Task<JArray> Ruangan(string pelanggan)
        {
            // A failure is retried while i < 100. Once i reaches 100, the when filter is false and
            // the HttpRequestException propagates. That makes 101 attempts in all, about 10
            // seconds.
            for (var i = 0; ; i++)
            {
                try
                {
                    return (JArray)JObject.Parse(await Http.GetStringAsync($"customer/{Toko}/{pelanggan}"))["data"];
                }
                catch (HttpRequestException) when (i < 100)
                {
                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// The room of a customer, once selesai holds for it.
        /// </summary>
        public async Task<JArray> TungguRuangan(string pelanggan, Func<JArray, bool> selesai)
        {
            // Up to 200 polls of 100 ms. Each call to Ruangan may itself retry while the server is
            // unreachable.
            for (var i = 0; i < 200; i++)
            {
                var ruangan = await Ruangan(pelanggan);
                if (selesai(ruangan))
                {
                    return ruangan;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("the room of " + pelanggan + " did not get the message");
        }

        /// <summary>
        /// The chat manager queues a message for the first account.
        /// </summary>
        public void Antrikan(string source, string ke, string body, string dataBody = null, params string[] files)
        {
            // Data.Body gets dataBody when one is given, such as a webhook's JSON, while
            // Detail.Body always keeps body. Each file becomes an UploadFile whose Filename and
            // OriginalName are the same. Data.Id 501 and Detail.Note "12" are the values the tests
            // look for again in the echoes.
            var pesan = new RabbitMsg()
            {
                Instance = (string)Setelan["Accounts"][0]["InstanceId"],
                Source = source,
                ToId = ke,
                ToName = ke,
                Data = new Content() { Id = 501, Body = dataBody ?? body, Name = "Agen Ani", Attachment = JsonConvert.SerializeObject(files.Select(x => new UploadFile() { Filename = x, OriginalName = x })) },
                Detail = new CampaignDetail() { Id = 9, Body = body, ProcessBy = 7, Note = "12", IdAccount = (int)Setelan["Accounts"][0]["ID"] },
            };
            // Tests may publish on the shared channel at the same time, so publishes take turns.
            lock (kanal)
            {
                kanal.BasicPublish("", (string)Setelan["Cfg"]["QueueKirim"], null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pesan)));
            }
        }
    }

    /// <summary>
    /// xUnit creates one Lingkungan for every class in the "Blibli" collection and does not run
    /// those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("Blibli")]
    public class KoleksiBlibli : ICollectionFixture<Lingkungan>
    {
    }
}
