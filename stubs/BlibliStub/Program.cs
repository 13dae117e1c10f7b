// Stand-in for the Blibli Seller marketplace, which can't be had here; it is not the marketplace.
// It keeps the stores, customers, products and orders of data.json and the chat rooms written since
// it started, answers the connector's HTTP calls from them (each checked against the store's token),
// and pushes each write to the realtime (WebSocket) connections that listen at or above its path.
// The customer's side: POST /customer/{store}/{customer} writes one chat message, GET reads the room.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BlibliStub
{
    public class Program
    {
        private class Koneksi
        {
            public WebSocket Ws;
            public bool Masuk;
            public List<string> Dengar = new();
        }

        private static JsonNode data;
        private static readonly Dictionary<string, JsonArray> ruangan = new();
        private static readonly List<Koneksi> koneksi = new();
        // One write at a time: the state, the listened paths and every frame sent.
        private static readonly SemaphoreSlim kunci = new(1, 1);

        public static void Main(string[] args)
        {
            data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
            var app = WebApplication.Create(args);
            app.UseWebSockets();
            app.Map("/realtime", Realtime);
            app.MapGet("/api/rooms/{room}", (HttpRequest req, string room) =>
            {
                var toko = Toko(req);
                var pelanggan = Cari("customers", "id", room);
                return toko == null ? Results.Unauthorized() : Jawab(pelanggan == null ? null : new JsonObject
                {
                    ["id"] = room,
                    ["customerName"] = (string)pelanggan["name"],
                });
            });
            app.MapGet("/api/products/{parentId}/{sku}", (HttpRequest req, string parentId, string sku) =>
                Toko(req) == null ? Results.Unauthorized() : Jawab(data["products"].AsArray().FirstOrDefault(x => (string)x["parentId"] == parentId && (string)x["sku"] == sku)));
            app.MapGet("/api/orders/{id}", (HttpRequest req, string id) =>
                Toko(req) == null ? Results.Unauthorized() : Jawab(Cari("orders", "id", id)));
            app.MapPost("/api/rooms/{room}/text", (HttpRequest req, string room) =>
                KirimPenjual(req, room, b => new JsonObject { ["type"] = "TEXT", ["text"] = new JsonObject { ["body"] = (string)b["text"] } }));
            app.MapPost("/api/rooms/{room}/image", (HttpRequest req, string room) =>
                KirimPenjual(req, room, b => new JsonObject { ["type"] = "IMAGE", ["image"] = new JsonObject { ["imagePath"] = (string)b["url"] } }));
            app.MapPost("/customer/{store}/{customer}", async (HttpRequest req, string store, string customer) =>
            {
                if (Cari("stores", "id", store) == null || Cari("customers", "id", customer) == null)
                {
                    return Results.NotFound();
                }
                var chat = (await JsonNode.ParseAsync(req.Body)).AsObject();
                chat["chatId"] = Guid.NewGuid().ToString("N");
                chat["sender"] = customer;
                chat["senderType"] = "CUSTOMER";
                var sesi = new JsonObject
                {
                    ["senderType"] = "CUSTOMER",
                    ["chat"] = new JsonObject { ["type"] = chat["type"]?.DeepClone(), ["text"] = chat["text"]?.DeepClone() },
                };
                await kunci.WaitAsync();
                try
                {
                    await Tulis($"sellerChat/storeChatSessions/{store}/sessions/{customer}", sesi);
                    await TulisChat($"{customer}_{store}", chat);
                    return Jawab(chat);
                }
                finally
                {
                    kunci.Release();
                }
            });
            app.MapGet("/customer/{store}/{customer}", async (string store, string customer) =>
            {
                await kunci.WaitAsync();
                try
                {
                    return Jawab(ruangan.GetValueOrDefault($"{customer}_{store}") ?? new JsonArray());
                }
                finally
                {
                    kunci.Release();
                }
            });
            app.Run();
        }

        private static JsonNode Cari(string daftar, string kunci, string nilai)
        {
            return data[daftar].AsArray().FirstOrDefault(x => (string)x[kunci] == nilai);
        }

        // The store whose token the request carries, unless that token is expired.
        private static JsonNode Toko(HttpRequest req)
        {
            var token = req.Headers.Authorization.ToString().Replace("Bearer ", "");
            var toko = Cari("stores", "token", token);
            return toko?["expired"]?.GetValue<bool>() == true ? null : toko;
        }

        private static IResult Jawab(JsonNode isi)
        {
            return isi == null ? Results.NotFound() : Results.Content(new JsonObject { ["data"] = isi.DeepClone() }.ToJsonString(), "application/json");
        }

        private static async Task<IResult> KirimPenjual(HttpRequest req, string room, Func<JsonNode, JsonObject> buat)
        {
            var toko = Toko(req);
            if (toko == null)
            {
                return Results.Unauthorized();
            }
            if (Cari("customers", "id", room) == null)
            {
                return Results.NotFound();
            }
            var chat = buat(await JsonNode.ParseAsync(req.Body));
            chat["chatId"] = Guid.NewGuid().ToString("N");
            chat["sender"] = (string)toko["id"];
            chat["senderType"] = "SELLER";
            await kunci.WaitAsync();
            try
            {
                await TulisChat($"{room}_{toko["id"]}", chat);
                return Jawab(chat);
            }
            finally
            {
                kunci.Release();
            }
        }

        private static async Task TulisChat(string ruang, JsonObject chat)
        {
            if (!ruangan.TryGetValue(ruang, out var chats))
            {
                ruangan[ruang] = chats = new JsonArray();
            }
            chats.Add(chat.DeepClone());
            await Tulis($"sellerChat/chatRooms/{ruang}/chats", chat);
        }

        // Pushes a write to every authenticated connection that listens at or above its path.
        private static async Task Tulis(string path, JsonNode nilai)
        {
            var frame = new JsonObject
            {
                ["t"] = "d",
                ["d"] = new JsonObject { ["a"] = "d", ["b"] = new JsonObject { ["p"] = path, ["d"] = nilai.DeepClone() } },
            }.ToJsonString();
            foreach (var k in koneksi.Where(k => k.Dengar.Any(p => path == p || path.StartsWith(p + "/"))))
            {
                await Kirim(k.Ws, frame);
            }
        }

        private static async Task Kirim(WebSocket ws, string teks)
        {
            try
            {
                await ws.SendAsync(Encoding.UTF8.GetBytes(teks), WebSocketMessageType.Text, true, default);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"realtime send : {ex.Message}");
            }
        }

        // Firebase-style frames: "auth" with the store's token, then "q" to listen at a path.
        private static async Task Realtime(HttpContext ctx)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            var k = new Koneksi() { Ws = await ctx.WebSockets.AcceptWebSocketAsync() };
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    var teks = new MemoryStream();
                    WebSocketReceiveResult hasil;
                    do
                    {
                        hasil = await k.Ws.ReceiveAsync(new ArraySegment<byte>(buffer), default);
                        teks.Write(buffer, 0, hasil.Count);
                    } while (!hasil.EndOfMessage);
                    if (hasil.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    var d = JsonNode.Parse(teks.ToArray())["d"];
                    var status = "permission_denied";
                    await kunci.WaitAsync();
                    try
                    {
                        if ((string)d["a"] == "auth")
                        {
                            var toko = Cari("stores", "token", (string)d["b"]["cred"]);
                            k.Masuk = toko != null && toko["expired"]?.GetValue<bool>() != true;
                            status = k.Masuk ? "ok" : "expired_token";
                        }
                        else if ((string)d["a"] == "q" && k.Masuk)
                        {
                            k.Dengar.Add((string)d["b"]["p"]);
                            if (!koneksi.Contains(k))
                            {
                                koneksi.Add(k);
                            }
                            status = "ok";
                        }
                        var jawab = new JsonObject { ["t"] = "d", ["d"] = new JsonObject { ["r"] = d["r"]?.DeepClone(), ["b"] = new JsonObject { ["s"] = status, ["d"] = "" } } };
                        await Kirim(k.Ws, jawab.ToJsonString());
                    }
                    finally
                    {
                        kunci.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"realtime : {ex.Message}");
            }
            await kunci.WaitAsync();
            koneksi.Remove(k);
            kunci.Release();
        }
    }
}
