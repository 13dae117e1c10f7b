/*
 * Connects one seller account to the marketplace's realtime chat socket and REST API, and moves
 * messages both ways. Start opens the websocket, rebuilds its subscriptions on every connection,
 * and feeds frames one at a time to PesanMasuk. Room loads fill a static table of customer names,
 * which IsiRabbit reads when RabbitContact and RabbitAccount publish chat events to the chat
 * manager. A timer drains this instance's entries from the shared ChatM.MsgQueues: campaign items
 * go to the Outbox, bot replies become text or image messages, and other items are sent directly.
 * Start must run before BlibliSellerChatRooms, because the socket it sends through is created
 * there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using static ChatManagerShared.ChatM;
using static ChatManagerShared.ChatM.BlibliChat;
using Newtonsoft.Json;
using Websocket.Client;
using ChatManagerShared;
using System.Data;
using System.ComponentModel.Design;
using RabbitMQ.Client;
using Serilog;
namespace ChatBlibliSellerCom
{
    public partial class BlibliSeller
    {
        /// <summary>
        /// Static, so every account instance and the static publish helpers write to the same
        /// console logger.
        /// </summary>
        public static Serilog.Core.Logger Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        /// <summary>
        /// One client serves every account, so the token goes on each request in PanggilApi and
        /// never on the client's default headers.
        /// </summary>
        private static readonly HttpClient http = new();
        // Customer names of the rooms loaded from the marketplace, by "{contact}_{store}".
        private static readonly Dictionary<string, string> NamaKontak = new();
        private Account my;
        private string id_store;
        private string KontakIdPesanPertama = null;
        private string AkunIdPesanPertama = null;
        /// <summary>
        /// Filled by OnTimerAntrian with one record per outgoing body or attachment marker,
        /// carrying the contact, sender, agent id and message id.
        /// </summary>
        private List<ListRabbit> ListPsnRbt = new();
        private System.Timers.Timer TimerAntrian;
        private Logic.Outbox Outbox;
        private WebsocketClient realtime;
        /// <summary>
        /// Set by the first successful room load. From then on, every reconnect also resubscribes
        /// to the chat rooms path.
        /// </summary>
        private bool ruanganDidengar = false;
        /// <summary>
        /// Last request number sent on the socket. It starts at 0, so the first frame carries 1.
        /// </summary>
        private int nomorPermintaan = 0;

        /// <summary>
        /// Only wires the timer and Outbox. Nothing runs until Start, and the timer interval comes
        /// from the global config.
        /// </summary>
        public BlibliSeller(Account akun)
        {
            my = akun;
            id_store = akun.StoreId;
            TimerAntrian = new System.Timers.Timer(ChatM.Cfg.IntervalAntrian);
            TimerAntrian.Elapsed += OnTimerAntrian;
            Outbox = new Logic.Outbox(this);
        }

        /// <summary>
        /// Connects to the realtime chat, authenticates and listens again after each reconnect, hands
        /// each frame to PesanMasuk one at a time, then starts the queue timer and the Outbox.
        /// </summary>
        public async Task Start()
        {
            // With a null ReconnectTimeout the client does not reconnect just because no message
            // arrived for a while.
            realtime = new WebsocketClient(new Uri(RealtimeUrl)) { ReconnectTimeout = null };
            // Websocket.Client raises this for the first connection as well as for reconnects. The
            // callback sends auth first, then the store's session list, then the chat rooms
            // subscription once a room has been loaded.
            realtime.ReconnectionHappened.Subscribe(info =>
            {
                KirimRealtime("auth", new { cred = my.Token });
                KirimRealtime("q", new { p = $"sellerChat/storeChatSessions/{id_store}/sessions", h = "" });
                if (ruanganDidengar)
                {
                    KirimRealtime("q", new { p = "sellerChat/chatRooms", h = "" });
                }
            });
            // Concat subscribes to each FromAsync only after the previous one completes, so frames
            // are handled in arrival order and never in parallel. A slow PesanMasuk delays every
            // later frame.
            realtime.MessageReceived.Select(message => Observable.FromAsync(() => PesanMasuk(message, my))).Concat().Subscribe();
            await realtime.Start();
            // The queue timer and Outbox start only after the socket has started.
            TimerAntrian.Start();
            Outbox.Start();
        }

        /// <summary>
        /// Builds frames shaped {t:"d", d:{r, a, b}}. For example, the first auth on a new instance
        /// sends r=1, a="auth", b={cred: token}. Interlocked keeps numbers unique when the
        /// reconnect callback and a room load send at the same moment.
        /// </summary>
        private void KirimRealtime(string aksi, object isi)
        {
            realtime.Send(JsonConvert.SerializeObject(new { t = "d", d = new { r = Interlocked.Increment(ref nomorPermintaan), a = aksi, b = isi } }));
        }

        /// <summary>
        /// Calls the marketplace's API with the account's token. Null when it answers with an error.
        /// </summary>
        private async Task<string> PanggilApi(HttpMethod metode, string alamat, object isi = null)
        {
            var permintaan = new HttpRequestMessage(metode, ApiUrl + alamat);
            permintaan.Headers.Add("Authorization", "Bearer " + my.Token);
            // A body is serialized only when one is given, so GET requests carry no content.
            if (isi != null)
            {
                permintaan.Content = new StringContent(JsonConvert.SerializeObject(isi), System.Text.Encoding.UTF8, "application/json");
            }
            var jawaban = await http.SendAsync(permintaan);
            // A non-success status is logged with the method, path and numeric code, then returned
            // as null, which every caller treats as failure. Exceptions from SendAsync are not
            // caught here and reach the callers' catch blocks.
            if (!jawaban.IsSuccessStatusCode)
            {
                Logger.Warning($"{metode} {alamat} : {(int)jawaban.StatusCode}");
                return null;
            }
            return await jawaban.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Loads a room and keeps its customer's name; the first call also listens to the chat rooms.
        /// </summary>
        public async Task BlibliSellerChatRooms(string room)
        {
            try
            {
                var json = await PanggilApi(HttpMethod.Get, "rooms/" + room);
                if (json == null)
                {
                    return;
                }
                // The room is read dynamically, so a reply without data.customerName throws and is
                // logged by the catch below.
                dynamic ruangan = JsonConvert.DeserializeObject(json);
                // NamaKontak is static and written by every account, hence the lock. The key
                // includes the store id, so the same room id under two stores stays separate.
                lock (NamaKontak)
                {
                    NamaKontak[room + "_" + id_store] = (string)ruangan.data.customerName;
                }
                // The chat rooms subscription is sent only after the first room is known. Later
                // calls just refresh the stored name.
                if (!ruanganDidengar)
                {
                    ruanganDidengar = true;
                    KirimRealtime("q", new { p = "sellerChat/chatRooms", h = "" });
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers cannot tell whether the name was
                // stored.
                Logger.Error($"BlibliSellerChatRooms {room} : {ex.Message}", "Error");
            }
        }

        public async Task<BlibliSellerData.BlibliSellerProductInfo> GetProductInfo(string parentId, string skuId)
        {
            try
            {
                var json = await PanggilApi(HttpMethod.Get, $"products/{parentId}/{skuId}");
                // Returns null on an error status, unparsable JSON or a network failure.
                return json == null ? null : JsonConvert.DeserializeObject<BlibliSellerData.BlibliSellerProductInfo>(json);
            }
            catch (Exception ex)
            {
                Logger.Error($"GetProductInfo {parentId} {skuId} : {ex.Message}", "Error");
                return null;
            }
        }

        public async Task<BlibliSellerData.BlibliSellerInvoiceInfo> GetInvoiceInfo(string orderId)
        {
            try
            {
                var json = await PanggilApi(HttpMethod.Get, "orders/" + orderId);
                return json == null ? null : JsonConvert.DeserializeObject<BlibliSellerData.BlibliSellerInvoiceInfo>(json);
            }
            catch (Exception ex)
            {
                Logger.Error($"GetInvoiceInfo {orderId} : {ex.Message}", "Error");
                return null;
            }
        }

        /// <summary>
        /// Logs before posting {"text": text} to the room. Returns true only when the API answered
        /// with a success status.
        /// </summary>
        public async Task<bool> SendMessageText(string text, string toId, int idPesan = 0, int idCampaign = 0, int prosesOleh = 0, string IdAlias = "")
        {
            try
            {
                Logger.Information($"From : {getSellerAccountName()} | To : {toId} | Send Text : {text}");
                return await PanggilApi(HttpMethod.Post, $"rooms/{toId}/text", new { text }) != null;
            }
            catch (Exception ex)
            {
                Logger.Error($"SendMessageText {toId} : {ex.Message}", "Error");
                return false;
            }
        }

        /// <summary>
        /// Posts {"url": url} to the room's image path. Returns false on an error status or
        /// exception.
        /// </summary>
        public async Task<bool> SendMessageImage(string url, string toId, string toName, int idPesan, int idCampaign, int prosesOleh, string note, string alias)
        {
            try
            {
                Logger.Information($"From : {getSellerAccountName()} | To : {toId} {toName} | Send Image : {url}");
                return await PanggilApi(HttpMethod.Post, $"rooms/{toId}/image", new { url }) != null;
            }
            catch (Exception ex)
            {
                Logger.Error($"SendMessageImage {toId} : {ex.Message}", "Error");
                return false;
            }
        }

        /// <summary>
        /// Expects the extension with its leading dot, as Path.GetExtension gives it, and compares
        /// case-insensitively. So ".PNG" is true and "" is false.
        /// </summary>
        public static bool IsImage(string extension)
        {
            return new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" }.Contains(extension.ToLower());
        }

        public static string GenerateRandom()
        {
            // Returns 32 lowercase hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        public string getSellerAccountName()
        {
            return my.Name;
        }

        /// <summary>
        /// Publishes a customer's message for the chat manager.
        /// </summary>
        public static Task RabbitContact(BlibliSellerData.BlibliSellerChatRoomsSessionbRecieve pesan, Account account, string isi = "", string key = "")
        {
            // Publishes synchronously; the returned task is already complete.
            ChatM.Publish(IsiRabbit("Contact", pesan, account, isi, key));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Publishes a seller-side message for the chat manager, with the agent data of the message
        /// that it echoes.
        /// </summary>
        public static Task RabbitAccount(BlibliSellerData.BlibliSellerChatRoomsSessionbRecieve pesan, Account account, string isi = "", string idAgent = "0", int idPesan = 0, bool dariCRM = false, string key = "")
        {
            // Adds the agent id, message id and CRM flag to the same base fields a contact message
            // carries.
            var data = IsiRabbit("Account", pesan, account, isi, key);
            data["IdAgent"] = idAgent;
            data["IdPesan"] = idPesan;
            data["DariCRM"] = dariCRM;
            ChatM.Publish(data);
            return Task.CompletedTask;
        }

        private static Dictionary<string, object> IsiRabbit(string jenis, BlibliSellerData.BlibliSellerChatRoomsSessionbRecieve pesan, Account account, string isi, string key)
        {
            // The room key is the third segment of the path. For example, p
            // "sellerChat/chatRooms/R1_S1" gives "R1_S1", and ContactId becomes "R1". A path with
            // fewer than three segments throws.
            var ruang = pesan.p.Split("/")[2];
            string nama;
            lock (NamaKontak)
            {
                // A room that was never loaded by BlibliSellerChatRooms leaves ContactName null.
                NamaKontak.TryGetValue(ruang, out nama);
            }
            return new Dictionary<string, object>()
            {
                { "Type", jenis },
                { "Account", account.ID },
                { "Instance", account.InstanceId },
                { "ContactId", ruang.Split("_")[0] },
                { "ContactName", nama },
                { "ChatId", pesan.d.chatId },
                { "MessageType", pesan.d.type },
                { "Text", pesan.d.text?.body },
                { "Image", pesan.d.image?.imagePath ?? pesan.d.base64 },
                { "Sticker", pesan.d.stickerPath },
                { "Isi", isi },
                { "Key", key },
            };
        }

        /// <summary>
        /// The handler is async void for the timer event. It stops the timer for the whole pass and
        /// restarts it in finally, so passes never overlap even when sending takes longer than the
        /// interval.
        /// </summary>
        private async void OnTimerAntrian(object source, EventArgs e)
        {
            // Records how far the pass got, and the error log reports it.
            int step = 0;
            try
            {
                step = 1;
                this.TimerAntrian.Stop();
                step = 2;
                // ToList takes a snapshot of the matches, so items can be removed from the shared
                // queue while the loop runs.
                List<RabbitMsg> lt = ChatM.MsgQueues.Where(x => x != null).Where(x => x.Instance == my.InstanceId).ToList();
                foreach (var td in lt)
                {
                    // Each item is removed before it is processed, so an item that throws is not
                    // retried. The exception ends the pass, and the items after it stay queued for
                    // the next tick.
                    ChatM.MsgQueues.Remove(td);
                    step = 3;
                    Content data = td.Data;
                    CampaignDetail campaignResult = td.Detail;
                    Contact dtcontact = td.Contact;
                    step = 4;

                    var listBodyFix = new List<string>() { campaignResult!.Body };
                    List<IdNama> lidnama = new() { new(td.ToId, td.ToName) };
                    List<ObsalinFile> lf = new();
                    step = 5;
                    var lParams = new List<string>();
                    // Attachment holds a JSON array of uploaded files. Each file becomes a URL
                    // under BaseUrl + "file/" and adds one marker text to lParams.
                    if (!string.IsNullOrEmpty(data.Attachment))
                    {
                        step = 6;
                        var att = JsonConvert.DeserializeObject<UploadFile[]>(data.Attachment);

                        foreach (var item in att)
                        {
                            lf.Add(new ObsalinFile() { Filename = ChatM.Cfg.BaseUrl + "file/" + item.Filename, Caption = "" });
                            lParams.Add("[-|<=BlibliSeller=>|-]");
                        }
                    }
                    step = 7;
                    // Campaign items are sent by the Outbox. ListPsnRbt gets one record for the
                    // body plus one per attachment marker, so a body with 2 files gives 3 records.
                    if (td.Source == "Campaign")
                    {

                        this.Outbox.AddMessage(lidnama, listBodyFix, lf, false, data.Id, campaignResult.Id, campaignResult.ProcessBy);
                        this.ListPsnRbt.Add(new ListRabbit()
                        { KontakId = td.ToId, IdFrom = td.Detail.ProcessBy.ToString(), IdAgent = (td.Detail.Note == null) ? "0" : td.Detail.Note!, IdPesan = data.Id, Pesan = campaignResult.Body, dariCRM = td.Source == "OutboxCRM" });
                        if (lParams.Count() > 0)
                        {
                            foreach (var par in lParams)
                            {
                                this.ListPsnRbt.Add(new ListRabbit()
                                { KontakId = td.ToId, IdFrom = td.Detail.ProcessBy.ToString(), IdAgent = (td.Detail.Note == null) ? "0" : td.Detail.Note!, IdPesan = data.Id, Pesan = par, dariCRM = td.Source == "OutboxCRM" });

                            }
                        }

                    }
                    else if (td.Source == "BotpressCloud")
                    {
                        // Body is a bot webhook. A null result or a null payload skips sending
                        // entirely.
                        var botRes = JsonConvert.DeserializeObject<BotCloudWebhook>(td.Data.Body);
                        if (botRes != null && botRes.payload != null)
                        {
                            // The account is looked up for its bot name, which prefixes every text
                            // reply below.
                            var acc = ChatM.Accounts.Where(x => x.ID == td.Detail.IdAccount).FirstOrDefault();

                            switch (botRes.type)
                            {
                                case "text":
                                    if (botRes.payload.text != null)
                                    {
                                        await this.SendMessageText(acc.BotName + ": " + botRes.payload.text.ToString(), td.ToId, IdAlias: td.Data.Name);
                                    }
                                    break;
                                case "image":
                                    if (botRes.payload.imageUrl != null)
                                    {
                                        string file = botRes.payload.imageUrl.ToString();
                                        // Image URLs with a known image extension are sent as
                                        // images; any other URL goes as a text link. The card case
                                        // below does the same.
                                        if (IsImage(Path.GetExtension(file)))
                                        {

                                            await this.SendMessageImage(file, td.ToId, td.ToName, data.Id, 0, 0, campaignResult.Note, td.Data.Name);
                                        }
                                        else
                                        {
                                            await this.SendMessageText(acc.BotName + ": Image \n" + botRes.payload.imageUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                        }
                                    }
                                    break;
                                case "audio":
                                    if (botRes.payload.audioUrl != null)
                                    {

                                        await this.SendMessageText(acc.BotName + ": Audio \n" + botRes.payload.audioUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                    }
                                    break;
                                case "video":
                                    if (botRes.payload.videoUrl != null)
                                    {
                                        await this.SendMessageText(acc.BotName + ": Video \n" + botRes.payload.videoUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                    }
                                    break;
                                case "file":
                                    if (botRes.payload.fileUrl != null && botRes.payload.title != null)
                                    {
                                        await this.SendMessageText(acc.BotName + ": File \n" + botRes.payload.fileUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                    }
                                    break;
                                // Each item becomes "- title\nsubtitle\nimageUrl\n", and items are
                                // joined by an extra "\n". Title "A", subtitle "a" and image "u"
                                // give "- A\na\nu\n".
                                case "carousel":
                                    if (botRes.payload.items != null)
                                    {
                                        string resText = "";
                                        string resItem = "";
                                        foreach (var item in botRes.payload.items)
                                        {
                                            resItem = "- " + item.title.ToString() + "\n" + item.subtitle.ToString() + "\n" + item.imageUrl.ToString() + "\n";
                                            resText += (resText == "" ? resItem : "\n" + resItem);
                                        }
                                        if (resText != "")
                                        {
                                            await this.SendMessageText(acc.BotName + ": " + "\n" + resText, td.ToId, 0, 0, 0, td.Data.Name);
                                        }

                                    }
                                    break;
                                case "card":
                                    if (botRes.payload.imageUrl != null)
                                    {
                                        string file = botRes.payload.imageUrl.ToString();
                                        if (IsImage(Path.GetExtension(file)))
                                        {
                                            await this.SendMessageImage(file, td.ToId, td.ToName, data.Id, 0, 0, campaignResult.Note, td.Data.Name);
                                        }
                                        else
                                        {
                                            await this.SendMessageText(acc.BotName + ": Image \n" + botRes.payload.imageUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                        }
                                    }
                                    break;
                                case "location":
                                    // The address must be present, but only the coordinates go
                                    // into the message, as a maps link at zoom 20.
                                    if (botRes.payload.address != null && botRes.payload.latitude != null && botRes.payload.longitude != null)
                                    {
                                        string urlq = $"https://maps.google.com/maps?q={botRes.payload.latitude.ToString()},{botRes.payload.longitude.ToString()}&z=20";
                                        await this.SendMessageText(acc.BotName + ": " + urlq, td.ToId, 0, 0, 0, td.Data.Name);
                                    }
                                    break;
                                case "choice":
                                    if (botRes.payload.options != null)
                                    {
                                        string resText = "";
                                        string resChoice = "";
                                        foreach (var item in botRes.payload.options)
                                        {
                                            // Each option is rendered as its label plus an
                                            // instruction to type its value. For example, label
                                            // "Yes" with value "1" gives "- Yes" and then the line
                                            // ketik "1". The payload text is used as the heading,
                                            // and a null text leaves the heading empty.
                                            resChoice = "- " + item.label.ToString() + "\n" + $"    ketik \"{item.value.ToString()}\"";
                                            resText += (resText == "" ? resChoice : "\n" + resChoice);
                                        }
                                        if (resText != "")
                                        {
                                            await this.SendMessageText(acc.BotName + ": " + botRes.payload.text?.ToString() + "\n" + resText, td.ToId, IdAlias: td.Data.Name);
                                        }
                                    }
                                    break;
                            }
                        }


                    }
                    else
                    {
                        // Other sources get one record. Its text is the body, or the first
                        // attachment marker when the body is empty, and that marker is then
                        // dropped from lParams.
                        this.ListPsnRbt.Add(new ListRabbit()
                        { KontakId = td.ToId, IdFrom = td.Detail.ProcessBy.ToString(), IdAgent = (td.Detail.Note == null) ? "0" : td.Detail.Note!, IdPesan = data.Id, Pesan = campaignResult.Body == "" ? lParams.FirstOrDefault() : campaignResult.Body, dariCRM = td.Source == "OutboxCRM" });
                        if (lParams.Count > 0)
                        {
                            lParams.Remove(lParams.FirstOrDefault()!);
                        }
                        // The body is sent first and then cleared. That makes the body test below
                        // always true, so sending files depends only on whether any exist.
                        if (campaignResult.Body != "")
                        {
                            await this.SendMessageText(campaignResult.Body, td.ToId, 0, 0, 0, td.Data.Name);
                            campaignResult.Body = "";
                        }
                        if ((lf.Count() > 0 && campaignResult.Body == ""))
                        {
                            step = 8;
                            // Only files with image extensions are sent; others are skipped. For
                            // example, body "Hi" with a.png and b.pdf sends "Hi" and then a.png.
                            foreach (var file in lf)
                            {
                                step = 9;
                                if (IsImage(Path.GetExtension(file.Filename)))
                                {

                                    await this.SendMessageImage(file.Filename, td.ToId, td.ToName, data.Id, 0, 0, campaignResult.Note!, td.Data.Name);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the last step reached together with the exception message.
                Logger.Error($"OnTimerAntrian step {step} : {ex.Message}", "Error");
            }
            finally
            {

                // Restarts even after an error, so later queue entries keep being drained.
                this.TimerAntrian.Start();
            }
        }
    }
}
