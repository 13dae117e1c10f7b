/*
 * Turns one incoming websocket frame for a seller account into chat messages handed on to
 * RabbitContact or RabbitAccount. The frame is parsed as JSON and filtered: numeric frames,
 * expired tokens, online-status updates and frames with no path in d.b.p are dropped. The path
 * then gives the chat room and the contact id; a new-session path first refreshes the room through
 * BlibliSellerChatRooms and is rewritten into a chat-room path. The payload is typed and its
 * sender worked out, from senderType or from an image file name. A message whose sender is
 * CUSTOMER goes to RabbitContact and every other sender goes to RabbitAccount, with product and
 * order messages filled in through GetProductInfo and GetInvoiceInfo. The fields id_store,
 * KontakIdPesanPertama, AkunIdPesanPertama and ListPsnRbt are read and changed here, so their
 * state carries from one frame to the next, and an exception that escapes the inner handlers is
 * logged with the last step reached.
 */
using System.Net.WebSockets;
using SixLabors.ImageSharp;
using WebsocketClient = Websocket.Client.WebsocketClient;
using SixLabors.ImageSharp.Processing;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Serilog.Core;
using ChatBlibliSellerCom.BlibliSellerData;
using ChatManagerShared;
using ChatBlibliSellerCom.Logic;

namespace ChatBlibliSellerCom
{
    public partial class BlibliSeller
    {

        /// <summary>
        /// PesanMasuk receives the raw frame and the account it arrived on. account is passed
        /// unchanged to ChatM.SendInfoSessionExpired, RabbitContact and RabbitAccount. The method
        /// returns no result, and every early exit is a plain return; the only failure logging is
        /// in the outer catch at the end.
        /// </summary>
        private async Task PesanMasuk(Websocket.Client.ResponseMessage message, ChatManagerShared.Account account)
        {
            // step records how far processing got and appears only in the outer catch's log line.
            // Its values do not map one-to-one to branches. Step 12 is set in three sticker
            // branches, and no ORDER branch sets a step, so an order failure logs 5 on the
            // customer side or 13 on the seller side. Steps 4 and 6 are never set.
            int step = 0;
            try
            {
                // message.Text can be null for a frame that carries no text. long.TryParse then
                // returns false, and the null reaches DeserializeObject, whose exception is
                // swallowed below. Such a frame therefore ends quietly at the d.b check without
                // any log entry.
                var msg = message.Text;
                step = 1;

                // A frame whose whole text parses as a 64-bit integer, such as 42, is dropped
                // before any JSON work. Only a JSON object can supply the d.b data read below.
                if (long.TryParse(msg, out _))
                {
                    return;
                }
                // objpesan is dynamic, so the nested d.b.s and d.b.p members can be read without a
                // model class. DeserializeObject<object> yields a JObject for object text, and
                // dynamic member access on a JObject gives null for a missing property. The
                // chained null checks below rely on that.
                dynamic objpesan = null;
                try
                {
                    objpesan = JsonConvert.DeserializeObject<object>(msg);
                }
                catch (Exception)
                {
                    // Invalid JSON is not logged. Leaving objpesan null makes the check below skip
                    // the whole body, so the method simply ends.
                    objpesan = null;
                }

                // Only frames with a d.b object go further. d.b carries the status s, the path p
                // and the payload from which the message is built.
                if (objpesan != null && objpesan?.d != null && objpesan?.d?.b != null)
                {
                    // An expired_token status is reported once through ChatM and ends the handler.
                    // The isUserOnline and path checks are never reached for such a frame,
                    // whatever else it holds.
                    if (objpesan.d.b.s == "expired_token")
                    {
                        Logger.Warning("Session Expired");
                        ChatM.SendInfoSessionExpired(account);
                        return;
                    }
                    // This test runs on the raw frame text rather than on a parsed field. Any
                    // frame whose text contains isUserOnline anywhere, including inside a message
                    // body, is dropped here.
                    if (msg.Contains("isUserOnline"))
                    {
                        return;
                    }
                    // p is the event path, and both path branches below are chosen from it alone.
                    // The explicit string cast turns the JSON value into text and gives null when
                    // p is absent, which the next check catches.
                    var url = (string)objpesan.d.b.p;
                    if (string.IsNullOrEmpty(url))
                    {
                        return;
                    }
                    // apakahbaru becomes true only when a session path is rewritten below. It
                    // later makes the message type and text come from d.chat instead of the
                    // payload's own type and text fields.
                    var apakahbaru = false;
                    step = 2;
                    // A session path must contain this store's id. The substring match would also
                    // accept a longer id that merely contains the fragment, so the exact segment
                    // is compared again at splitURL[2].
                    if (url.Contains("sellerChat/storeChatSessions/" + id_store + "/sessions/") == true)
                    {
                        try
                        {
                            // Only a five-segment path is used. For example,
                            // sellerChat/storeChatSessions/S1/sessions/R9 splits into sellerChat,
                            // storeChatSessions, S1, sessions and R9, giving idruangan R9. A
                            // leading or trailing slash adds an empty segment, which makes the
                            // length 6 and skips the block.
                            var splitURL = url.Split("/");
                            if (splitURL.Length == 5)
                            {
                                var idruangan = splitURL[4];
                                // The room call is awaited, so it completes before the message
                                // below is built. If it throws, the empty catch swallows the
                                // exception, and apakahbaru and the path stay unchanged.
                                await BlibliSellerChatRooms(idruangan);

                                string isiSesi = JsonConvert.SerializeObject(objpesan.d.b);
                                var objSesi = JsonConvert.DeserializeObject<object>(isiSesi);
                                // Only the first session frame becomes a message.
                                // KontakIdPesanPertama is null until this point and is then set to
                                // a fixed non-null marker. While it stays non-null, later session
                                // frames keep their original path, fail the chat-path test at step
                                // 3 and produce nothing.
                                if (splitURL[2] == id_store && KontakIdPesanPertama == null)
                                {
                                    KontakIdPesanPertama = "sudah ada";
                                    apakahbaru = true;
                                    // With store S1 and room R9, the rewritten path is
                                    // sellerChat/chatRooms/R9_S1/chats, which passes the chat-path
                                    // test below. Here the room id takes the place of the contact
                                    // id.
                                    url = $"sellerChat/chatRooms/{idruangan}_{id_store}/chats";
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    step = 3;
                    // Only chat-room paths for this store pass, in the form
                    // .../{contact}_{store}/chats. Any other frame that reaches this point ends
                    // without further work or logging.
                    if (url.Contains("_" + id_store + "/chats"))
                    {
                        #region content
                        // The room segment is split on the underscore. For
                        // sellerChat/chatRooms/C7_S1/chats the segment is C7_S1, so rcvr_id is C7
                        // and store is S1. A segment without an underscore makes userstore[1]
                        // throw, and the outer catch logs step 3. rcvr_id is then used for
                        // logging, the ListPsnRbt lookup and the keyed payload entry.
                        var splitURLContent = url.Split("/");
                        var userstore = splitURLContent[2].Split("_");
                        var store = userstore[1];
                        var rcvr_id = userstore[0];

                        // d.b is serialized back to JSON so it can be read into the typed
                        // BlibliSellerChatRoomsSessionbRecieve model. Newtonsoft ignores members
                        // the model lacks, which is why the raw msg is parsed again later when the
                        // keyed entries in d.b.d are needed.
                        string pesans = JsonConvert.SerializeObject(objpesan.d.b);
                        var pesan = new BlibliSellerChatRoomsSessionbRecieve();
                        try
                        {
                            pesan = JsonConvert.DeserializeObject<BlibliSellerChatRoomsSessionbRecieve>(pesans);
                            // GenerateRandom supplies a chatId only while KontakIdPesanPertama is
                            // set and AkunIdPesanPertama is not. The non-null chatId then skips
                            // the keyed lookup below, so the payload's own d is used as it is.
                            if (pesan?.d != null && KontakIdPesanPertama != null && AkunIdPesanPertama == null)
                            {
                                pesan.d.chatId = GenerateRandom();
                            }
                        }
                        catch (Exception)
                        {
                            // A payload that does not fit the model ends the method silently,
                            // without reaching the outer catch or the log.
                            return;
                        }
                        // With no model or no d there is nothing to route, so both cases also end
                        // quietly before any sender or type is read.
                        if (pesan == null)
                        {
                            return;
                        }
                        if (pesan.d == null)
                        {
                            return;
                        }
                        // A null chatId means the typed d is not the message itself. The message
                        // sits in d.b.d under an id key, and that entry is read by name from a
                        // fresh JObject parse of the raw text.
                        if (pesan.d.chatId == null)
                        {
                            try
                            {
                                dynamic komplit = JObject.Parse(msg);
                                var isiKomplit = komplit.d.b.d;
                                // When AkunIdPesanPertama is set, it names the key to use. It is
                                // cleared after one successful read, so the next such frame falls
                                // back to the contact key. A missing key deserializes to null and
                                // leaves pesan.d unchanged.
                                if (AkunIdPesanPertama != null)
                                {
                                    var pesanAkun = isiKomplit[AkunIdPesanPertama];
                                    string jsonAkun = JsonConvert.SerializeObject(pesanAkun);
                                    var dAkun = JsonConvert.DeserializeObject<BlibliSellerChatRoomsSessiond2Recieve>(jsonAkun);
                                    if (dAkun != null)
                                    {
                                        pesan.d = dAkun;
                                        AkunIdPesanPertama = null;
                                    }
                                }
                                else
                                {
                                    // Without an account key, the entry under the contact id is
                                    // used; for contact C7 that is d.b.d.C7. A failed parse or
                                    // conversion returns silently through the catch below.
                                    var pesanKontak = isiKomplit[rcvr_id];
                                    string jsonKontak = JsonConvert.SerializeObject(pesanKontak);
                                    var dKontak = JsonConvert.DeserializeObject<BlibliSellerChatRoomsSessiond2Recieve>(jsonKontak);
                                    if (dKontak != null)
                                    {
                                        pesan.d = dKontak;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                return;
                            }
                        }

                        // senderType decides between RabbitContact and RabbitAccount further down.
                        // A failure while reading it ends the method silently, the same way as the
                        // earlier parse failures.
                        var sender = "";
                        try
                        {
                            sender = pesan.d.senderType;
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        //mencari di image imagepath
                        if (String.IsNullOrEmpty(sender))
                        {
                            // With no senderType, the image file name is the only sender hint. The
                            // path must split into exactly nine segments, and the last one is the
                            // file name. The second underscore-separated part of that name is
                            // compared with id_store: for a_S1_b.jpg with id_store S1 the sender
                            // is CUSTOMER, and any other code gives STORE. A null imagePath throws
                            // on Split, and the outer catch logs step 3.
                            if (pesan.d?.image != null)
                            {
                                var imagepath = pesan.d?.image.imagePath;
                                var splitImagepath = imagepath.Split("/");
                                if (splitImagepath.Length == 9)
                                {
                                    var namaFile = splitImagepath[8];
                                    var sp = namaFile.Split("_");
                                    if (sp.Length > 1)
                                    {
                                        var kode = sp[1];
                                        if (kode != id_store)
                                        {
                                            sender = "STORE";
                                        }
                                        else
                                        {
                                            sender = "CUSTOMER";
                                        }
                                        
                                    }
                                   
                                    // The type is forced to IMAGE for every nine-segment path,
                                    // even when the file name has no underscore. In that case
                                    // sender stays empty and the message takes the non-CUSTOMER
                                    // branch.
                                    pesan.d.type = "IMAGE";
                                }
                            }
                        }
                        // type is read once here, and every branch below compares against this
                        // copy. Branches that later change pesan.d.type still test the original
                        // value.
                        var type = pesan.d.type;
                        // For a rewritten session frame, the message content sits in d.chat. Its
                        // type replaces both type and d.type, and p gets the rewritten chat path.
                        // For TEXT, a JSON round trip converts d.chat.text into the
                        // BlibliSellerChatRoomsSessioncreatedTextRecieve model that d.text holds,
                        // which the text branches then read.
                        if (apakahbaru)
                        {
                            type = pesan.d.chat.type;
                            pesan.p = url;
                            pesan.d.type = type;
                            if (type == "TEXT")
                            {
                                string json = JsonConvert.SerializeObject(pesan.d.chat.text);
                                pesan.d.text = JsonConvert.DeserializeObject<BlibliSellerChatRoomsSessioncreatedTextRecieve>(json);
                            }
                        }
                        #endregion
                        // Only the exact string CUSTOMER goes to RabbitContact. STORE, an empty
                        // sender or any other value falls to the else branch and is sent through
                        // RabbitAccount. On each side, the first matching content wins in this
                        // order: image, then reply, then text. A reply that also carries text
                        // therefore goes through the reply branch.
                        if (sender == "CUSTOMER")
                        {
                            if (pesan.d != null)
                            {
                                step = 5;
                                // On the customer side, an image is forwarded only when type is
                                // IMAGE. An image with any other type is dropped without a log
                                // entry.
                                if (pesan.d.image != null)
                                {
                                    if (!String.IsNullOrEmpty(type) && type == "IMAGE")
                                    {
                                        var imagePath = pesan.d.image.imagePath;
                                        BlibliSeller.Logger.Information($"From : {rcvr_id} | To {getSellerAccountName()} | Image Content : {imagePath}");

                                        await BlibliSeller.RabbitContact(pesan, account);
                                    }
                                }
                                else if (pesan.d.reply != null)
                                {
                                    // Replies are dispatched by type. A type other than TEXT,
                                    // IMAGE, PRODUCT, STICKER or ORDER, or an empty one, sends
                                    // nothing.
                                    if (!String.IsNullOrEmpty(type))
                                    {
                                        if (type == "TEXT")
                                        {
                                            step = 7;
                                            // text.body is read without a null check, so a TEXT
                                            // reply with no d.text throws and the outer catch logs
                                            // step 7.
                                            var text = pesan.d.text.body;
                                            BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | Reply From Text With Text : {text}");

                                            await BlibliSeller.RabbitContact(pesan, account);
                                        }
                                        else if (type == "IMAGE")
                                        {
                                            step = 8;
                                            // For an image reply, the log shows d.base64 rather
                                            // than an image path. The whole pesan is still passed
                                            // to RabbitContact unchanged.
                                            var image = pesan.d.base64;
                                            BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | Reply From Text With Image : {image}");

                                            await BlibliSeller.RabbitContact(pesan, account);
                                        }
                                        else if (type == "PRODUCT")
                                        {
                                            step = 9;
                                            // Up to three product slots, Nol, Satu and Dua, each
                                            // carry one product written as parentId||skuId. values
                                            // always holds three entries, one per slot, with null
                                            // for an unused slot.
                                            var dic = new Dictionary<string, string>();
                                            dic["0"] = pesan?.d?.products?.Nol;
                                            dic["1"] = pesan?.d?.products?.Satu;
                                            dic["2"] = pesan?.d?.products?.Dua;

                                            var values = dic.Values.ToArray();
                                            var produk = new Produk();

                                            if (values.Length > 0)
                                            {
                                                foreach (var v in values)
                                                {
                                                    // An empty or null slot returns from PesanMasuk
                                                    // itself, not just from the loop, so any remaining
                                                    // slots are not sent.
                                                    if (string.IsNullOrEmpty(v))
                                                        return;
                                                    // The slot text is split on the double bar:
                                                    // P100||SKU7 gives idparent P100 and skuid SKU7. A
                                                    // slot without the double bar leaves a single part,
                                                    // so splits[1] throws and the outer catch logs step
                                                    // 9.
                                                    var splits = v.Split("||");
                                                    var idparent = splits[0];
                                                    var skuid = splits[1];
                                                    // GetProductInfo is awaited once per slot. The
                                                    // lookup result is copied into a Produk, which is
                                                    // the shape sent on as JSON together with pesan.
                                                    var productinfos = await GetProductInfo(idparent, skuid);
                                                    if (productinfos != null)
                                                    {
                                                        produk = new Produk();

                                                        produk.Id = idparent;
                                                        produk.Name = productinfos?.Data?.Name;
                                                        // Image takes the Full value of the first image when
                                                        // Images has entries, and is null otherwise. Price
                                                        // and Stock are turned into text before being
                                                        // stored.
                                                        produk.Image = (productinfos?.Data?.Images.Length > 0) ? productinfos.Data.Images[0].Full : null;
                                                        produk.Url = productinfos?.Data?.Url;
                                                        produk.Price = Convert.ToString(productinfos?.Data?.Price?.Offered);
                                                        produk.Stock = productinfos?.Data?.Stock.ToString();
                                                        produk.Notes = productinfos?.Data?.UniqueSellingPoint;
                                                    }

                                                    BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | Product : {productinfos?.Data?.Name}");

                                                    // Each product goes out as its own RabbitContact
                                                    // call with the serialized Produk and a key made of
                                                    // parent and SKU joined by an underscore, such as
                                                    // P100_SKU7. One message can therefore produce up to
                                                    // three sends of the same pesan.
                                                    await BlibliSeller.RabbitContact(pesan, account, JsonConvert.SerializeObject(produk), idparent + "_" + skuid);
                                                }
                                            }
                                        }
                                        else if (type == "STICKER")
                                        {
                                            step = 12;
                                            var stickerPath = pesan.d.stickerPath;
                                            BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | StickerPath : {stickerPath}");

                                            await BlibliSeller.RabbitContact(pesan, account);
                                        }
                                        else if (type == "ORDER")
                                        {
                                            var dic = new Dictionary<string, string>();
                                            // Only the first order slot, Nol, is read, so an order
                                            // message yields at most one invoice send.
                                            dic["0"] = pesan?.d?.orders?.Nol?.orderId;

                                            var values = dic.Values.ToArray();
                                            if (values.Length > 0)
                                            {
                                                foreach (var v in values)
                                                {
                                                    if (string.IsNullOrEmpty(v))
                                                        return;

                                                    // GetInvoiceInfo is awaited for the order id, and a
                                                    // null result sends nothing. A result with null Data
                                                    // throws on Items, and the outer catch logs step 5
                                                    // because this branch sets no step of its own.
                                                    var invoice = await GetInvoiceInfo(v);
                                                    var jumlahitems = new List<Dictionary<string, object>>();
                                                    if (invoice != null)
                                                    {
                                                        var jumlahproduk = 0;
                                                        foreach (var items in invoice.Data.Items)
                                                        {
                                                            var jumlahitem = new Dictionary<string, object>();
                                                            // Each invoice line becomes a dictionary holding the
                                                            // quantity, name, price, image and a product link
                                                            // built from UrlName and Sku. A missing price or
                                                            // image becomes an empty string.
                                                            jumlahitem.Add("Jumlah", items.Product.Quantity);
                                                            jumlahitem.Add("Nama", items.Product.Name);
                                                            jumlahitem.Add("harga", items.Product.Price ?? "");
                                                            jumlahitem.Add("img", items.Product.Image ?? "");
                                                            jumlahitem.Add("url", "https://blibli.com/p/" + items.Product.UrlName + "/is--" + items.Sku);

                                                            jumlahitems.Add(jumlahitem);

                                                            // jumlahproduk totals the quantities across all
                                                            // lines; lines of 2 and 3 units give 5.
                                                            jumlahproduk = jumlahproduk + items.Product.Quantity;
                                                        }

                                                        // An invoice with no items sends nothing, because
                                                        // the summary needs the first item's name and image.
                                                        if (invoice.Data?.Items.Count > 0)
                                                        {
                                                            var foto = new Dictionary<string, object>();
                                                            foto.Add("Filename", invoice.Data.Items[0].Product.Image ?? "");
                                                            foto.Add("OriginalName", "");
                                                            foto.Add("FileSize", "");

                                                            var pesanOrder = new Dictionary<string, object>();
                                                            // foto and items are stored as JSON strings inside
                                                            // pesanOrder, so they appear as nested JSON text
                                                            // once pesanOrder itself is serialized for the send.
                                                            pesanOrder.Add("foto", JsonConvert.SerializeObject(foto));
                                                            pesanOrder.Add("items", JsonConvert.SerializeObject(jumlahitems));
                                                            // nama_produk is the first item's name, followed by
                                                            // " & n +" counting the other items. Three items led
                                                            // by Kaos give Kaos & 2 +. A single item adds
                                                            // nothing, because concatenating null adds no text.
                                                            pesanOrder.Add("nama_produk", invoice.Data.Items[0].Product.Name + ((invoice?.Data?.Items.Count > 1) ? (" & " + (invoice.Data?.Items.Count - 1) + " +") : null));
                                                            pesanOrder.Add("id_pesanan", invoice.Data?.Id);
                                                            pesanOrder.Add("total_harga", invoice?.Data?.Payment.TotalAmount ?? "");
                                                            // diskon strips every minus sign, so -15000 becomes
                                                            // 15000. Replace is called directly on
                                                            // ShippingDiscount, so a null value throws here and
                                                            // the outer catch handles it.
                                                            pesanOrder.Add("diskon", invoice?.Data?.Payment?.ShippingDiscount.Replace("-", ""));
                                                            pesanOrder.Add("pajak", invoice?.Data?.Payment?.OriginalPlatformFee);
                                                            pesanOrder.Add("ongkir", invoice?.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                            pesanOrder.Add("jumlah_produk", jumlahproduk);
                                                            // Status X is reported as canceled, and any other
                                                            // status passes through unchanged. mata_uang is a
                                                            // fixed currency prefix added to every order.
                                                            pesanOrder.Add("status_order", invoice.Data?.Status == "X" ? "canceled" : invoice.Data?.Status);
                                                            pesanOrder.Add("mata_uang", "Rp ");
                                                            pesanOrder.Add("url_invoice", "https://www.blibli.com/member/order/retail/" + invoice?.Data?.Id);

                                                            BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | Order : {invoice?.Data?.Id}");

                                                            // The order is sent with the invoice id as its key,
                                                            // or with an empty string when Id is null.
                                                            await BlibliSeller.RabbitContact(pesan, account, JsonConvert.SerializeObject(pesanOrder), invoice.Data?.Id ?? "");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (pesan.d.text != null)
                                {
                                    // Plain text messages use the same type dispatch as replies,
                                    // except that IMAGE is not handled here and sends nothing.
                                    if (!String.IsNullOrEmpty(type))
                                    {
                                        if (type == "TEXT")
                                        {
                                            step = 10;
                                            // As in the reply branch, body is read directly; a
                                            // missing d.text would be logged at step 10.
                                            var text = pesan.d.text.body;
                                            BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | Text : {text}");

                                            await BlibliSeller.RabbitContact(pesan, account);
                                        }
                                        else if (type == "PRODUCT")
                                        {
                                            step = 11;
                                            var dic = new Dictionary<string, string>();
                                            dic["0"] = pesan?.d?.products?.Nol;
                                            dic["1"] = pesan?.d?.products?.Satu;
                                            dic["2"] = pesan?.d?.products?.Dua;

                                            var values = dic.Values.ToArray();
                                            var produk = new Produk();

                                            if (values.Length > 0)
                                            {
                                                foreach (var v in values)
                                                {
                                                    // Same slot rules as in the reply branch: an empty
                                                    // slot ends the whole method, and a malformed slot
                                                    // is logged at step 11.
                                                    if (string.IsNullOrEmpty(v))
                                                        return;
                                                    var splits = v.Split("||");
                                                    var idparent = splits[0];
                                                    var skuid = splits[1];
                                                    var productinfos = await GetProductInfo(idparent, skuid);
                                                    if (productinfos != null)
                                                    {
                                                        produk = new Produk();

                                                        produk.Id = idparent;
                                                        produk.Name = productinfos?.Data?.Name;
                                                        produk.Image = (productinfos?.Data?.Images.Length > 0) ? productinfos.Data.Images[0].Full : null;
                                                        produk.Url = productinfos?.Data?.Url;
                                                        produk.Price = Convert.ToString(productinfos?.Data?.Price?.Offered);
                                                        produk.Stock = productinfos?.Data?.Stock.ToString();
                                                        produk.Notes = productinfos?.Data?.UniqueSellingPoint;
                                                    }

                                                    BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | Product : {productinfos?.Data?.Name}");

                                                    await BlibliSeller.RabbitContact(pesan, account, JsonConvert.SerializeObject(produk), idparent + "_" + skuid);
                                                }
                                            }
                                        }
                                        else if (type == "STICKER")
                                        {
                                            // Step 12 is shared with the customer reply sticker
                                            // branch and the seller reply sticker branch, so a
                                            // step 12 log does not show which of the three failed.
                                            step = 12;
                                            var stickerPath = pesan.d.stickerPath;
                                            BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | StickerPath : {stickerPath}");

                                            await BlibliSeller.RabbitContact(pesan, account);
                                        }
                                        else if (type == "ORDER")
                                        {
                                            var dic = new Dictionary<string, string>();
                                            dic["0"] = pesan?.d?.orders?.Nol?.orderId;

                                            var values = dic.Values.ToArray();
                                            if (values.Length > 0)
                                            {
                                                foreach (var v in values)
                                                {
                                                    if (string.IsNullOrEmpty(v))
                                                        return;

                                                    // This is the same invoice summary as in the reply
                                                    // branch, and a failure here logs step 5.
                                                    var invoice = await GetInvoiceInfo(v);
                                                    var jumlahitems = new List<Dictionary<string, object>>();
                                                    if (invoice != null)
                                                    {
                                                        var jumlahproduk = 0;
                                                        foreach (var items in invoice.Data.Items)
                                                        {
                                                            var jumlahitem = new Dictionary<string, object>();
                                                            jumlahitem.Add("Jumlah", items.Product.Quantity);
                                                            jumlahitem.Add("Nama", items.Product.Name);
                                                            jumlahitem.Add("harga", items.Product.Price ?? "");
                                                            jumlahitem.Add("img", items.Product.Image ?? "");
                                                            jumlahitem.Add("url", "https://blibli.com/p/" + items.Product.UrlName + "/is--" + items.Sku);

                                                            jumlahitems.Add(jumlahitem);

                                                            jumlahproduk = jumlahproduk + items.Product.Quantity;
                                                        }

                                                        if (invoice.Data?.Items.Count > 0)
                                                        {
                                                            var foto = new Dictionary<string, object>();
                                                            foto.Add("Filename", invoice.Data.Items[0].Product.Image ?? "");
                                                            foto.Add("OriginalName", "");
                                                            foto.Add("FileSize", "");

                                                            var pesanOrder = new Dictionary<string, object>();
                                                            pesanOrder.Add("foto", JsonConvert.SerializeObject(foto));
                                                            pesanOrder.Add("items", JsonConvert.SerializeObject(jumlahitems));
                                                            pesanOrder.Add("nama_produk", invoice.Data.Items[0].Product.Name + ((invoice?.Data?.Items.Count > 1) ? (" & " + (invoice.Data?.Items.Count - 1) + " +") : null));
                                                            pesanOrder.Add("id_pesanan", invoice.Data?.Id);
                                                            pesanOrder.Add("total_harga", invoice?.Data?.Payment.TotalAmount ?? "");
                                                            pesanOrder.Add("diskon", invoice?.Data?.Payment?.ShippingDiscount.Replace("-", ""));
                                                            pesanOrder.Add("pajak", invoice?.Data?.Payment?.OriginalPlatformFee);
                                                            pesanOrder.Add("ongkir", invoice?.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                            pesanOrder.Add("jumlah_produk", jumlahproduk);
                                                            pesanOrder.Add("status_order", invoice.Data?.Status == "X" ? "canceled" : invoice.Data?.Status);
                                                            pesanOrder.Add("mata_uang", "Rp ");
                                                            pesanOrder.Add("url_invoice", "https://www.blibli.com/member/order/retail/" + invoice?.Data?.Id);

                                                            BlibliSeller.Logger.Information($"From : {rcvr_id} | To : {getSellerAccountName()} | Order : {invoice?.Data?.Id}");

                                                            await BlibliSeller.RabbitContact(pesan, account, JsonConvert.SerializeObject(pesanOrder), invoice.Data?.Id ?? "");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Seller-side messages go to RabbitAccount. Before each send, the
                            // first ListPsnRbt entry whose KontakId equals rcvr_id is looked up.
                            // When one is found, its IdAgent, IdPesan and dariCRM go with the
                            // send, and the entry is removed afterwards.
                            if (pesan.d != null)
                            {
                                step = 13;
                                if (pesan.d.image != null)
                                {
                                    // Unlike the customer side, a seller image is forwarded
                                    // whatever value type holds.
                                    var imagePath = pesan.d.image.imagePath;
                                    step = 14;
                                    BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | Image Content : {imagePath}");

                                    var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                    if (rabbit != null)
                                    {
                                        await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                        // Removal follows the awaited send, so an entry is dropped
                                        // only after RabbitAccount has returned. If the send
                                        // throws, the entry stays in ListPsnRbt for the next
                                        // matching message.
                                        ListPsnRbt.Remove(rabbit);
                                    }
                                    else
                                    {
                                        // Without a matching entry, RabbitAccount gets only pesan
                                        // and account.
                                        await BlibliSeller.RabbitAccount(pesan, account);
                                    }
                                }
                                else if (pesan.d.reply != null)
                                {
                                    // The reply dispatch mirrors the customer side, with steps 15
                                    // to 17 plus the shared 12. Each send here looks up and
                                    // consumes ListPsnRbt separately.
                                    if (!String.IsNullOrEmpty(type))
                                    {
                                        if (type == "TEXT")
                                        {
                                            step = 15;
                                            var text = pesan.d.text.body;
                                            BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | Reply From Text With Text : {text}");

                                            var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                            if (rabbit != null)
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                ListPsnRbt.Remove(rabbit);
                                            }
                                            else
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account);
                                            }
                                        }
                                        else if (type == "IMAGE")
                                        {
                                            step = 16;
                                            // As on the customer side, an image reply logs
                                            // d.base64 and passes pesan unchanged.
                                            var image = pesan.d.base64;
                                            BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | Reply From Text With Image : {image}");

                                            var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                            if (rabbit != null)
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                ListPsnRbt.Remove(rabbit);
                                            }
                                            else
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account);
                                            }
                                        }
                                        else if (type == "PRODUCT")
                                        {
                                            step = 17;
                                            // Products are read from the same three slots. A
                                            // malformed slot is logged at step 17, and an empty
                                            // slot ends the method.
                                            var dic = new Dictionary<string, string>();
                                            dic["0"] = pesan?.d?.products?.Nol;
                                            dic["1"] = pesan?.d?.products?.Satu;
                                            dic["2"] = pesan?.d?.products?.Dua;

                                            var values = dic.Values.ToArray();
                                            var produk = new Produk();

                                            if (values.Length > 0)
                                            {
                                                foreach (var v in values)
                                                {
                                                    if (string.IsNullOrEmpty(v))
                                                        return;
                                                    // The split follows the same rule as on the customer
                                                    // side: P100||SKU7 gives parent P100 and SKU SKU7.
                                                    var splits = v.Split("||");
                                                    var idparent = splits[0];
                                                    var skuid = splits[1];

                                                    var productinfos = await GetProductInfo(idparent, skuid);

                                                    if (productinfos != null)
                                                    {
                                                        produk = new Produk();

                                                        produk.Id = idparent;
                                                        produk.Name = productinfos?.Data?.Name;
                                                        produk.Image = (productinfos?.Data?.Images.Length > 0) ? productinfos.Data.Images[0].Full : null;
                                                        produk.Url = productinfos?.Data?.Url;
                                                        produk.Price = Convert.ToString(productinfos?.Data?.Price?.Offered);
                                                        produk.Stock = productinfos?.Data?.Stock.ToString();
                                                        produk.Notes = productinfos?.Data?.UniqueSellingPoint;
                                                    }

                                                    BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | Product : {productinfos?.Data?.Name}");

                                                    // The lookup runs once per slot. The first slot
                                                    // consumes the matching entry, so later slots take
                                                    // the else path with agent 0, message id 0 and
                                                    // dariCRM false, unless ListPsnRbt holds more than
                                                    // one entry for this contact.
                                                    var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                                    if (rabbit != null)
                                                    {
                                                        // The product goes out first, then the accompanying
                                                        // text body if there is one. Both sends use the same
                                                        // entry's ids before that entry is removed.
                                                        await BlibliSeller.RabbitAccount(pesan, account, JsonConvert.SerializeObject(produk), rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM, idparent + "_" + skuid);
                                                        var text = pesan?.d?.text?.body;
                                                        if (!String.IsNullOrEmpty(text) && pesan.d.products != null)
                                                        {
                                                            // pesan is changed in place here. products stays
                                                            // null, so later slots skip this text, and the type
                                                            // is set back for their product sends.
                                                            pesan.d.products = null;
                                                            pesan.d.type = "TEXT";
                                                            await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                            pesan.d.type = type;
                                                        }
                                                        ListPsnRbt.Remove(rabbit);
                                                    }
                                                    else
                                                    {
                                                        // The values "0", 0 and false are written out
                                                        // because the product key is the seventh positional
                                                        // argument and the agent parameters come before it.
                                                        await BlibliSeller.RabbitAccount(pesan, account, JsonConvert.SerializeObject(produk), "0", 0, false, idparent + "_" + skuid);

                                                        var text = pesan?.d?.text?.body;
                                                        if (!String.IsNullOrEmpty(text) && pesan.d.products != null)
                                                        {
                                                            pesan.d.products = null;
                                                            pesan.d.type = "TEXT";
                                                            await BlibliSeller.RabbitAccount(pesan, account);
                                                            pesan.d.type = type;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else if (type == "STICKER")
                                        {
                                            // Step 12 again, shared with both customer sticker
                                            // branches.
                                            step = 12;
                                            var stickerPath = pesan.d.stickerPath;
                                            BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | StickerPath : {stickerPath}");

                                            var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                            if (rabbit != null)
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                ListPsnRbt.Remove(rabbit);
                                            }
                                            else
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account);
                                            }
                                        }
                                        else if (type == "ORDER")
                                        {
                                            var dic = new Dictionary<string, string>();
                                            // Only the Nol order slot is read, so this loop runs
                                            // at most once.
                                            dic["0"] = pesan?.d?.orders?.Nol?.orderId;
                                            var values = dic.Values.ToArray();
                                            if (values.Length > 0)
                                            {
                                                foreach (var v in values)
                                                {
                                                    if (string.IsNullOrEmpty(v))
                                                        return;
                                                    // A failure in this order branch logs step 13, since
                                                    // no step is set after the seller-side check.
                                                    var invoice = await GetInvoiceInfo(v);
                                                    var jumlahitems = new List<Dictionary<string, object>>();
                                                    if (invoice != null)
                                                    {
                                                        var jumlahproduk = 0;
                                                        foreach (var items in invoice.Data.Items)
                                                        {
                                                            var jumlahitem = new Dictionary<string, object>();
                                                            jumlahitem.Add("Jumlah", items.Product.Quantity);
                                                            jumlahitem.Add("Nama", items.Product.Name);
                                                            jumlahitem.Add("harga", items.Product.Price ?? "");
                                                            jumlahitem.Add("img", items.Product.Image ?? "");
                                                            jumlahitem.Add("url", "https://blibli.com/p/" + items.Product.UrlName + "/is--" + items.Sku);

                                                            jumlahitems.Add(jumlahitem);

                                                            jumlahproduk = jumlahproduk + items.Product.Quantity;
                                                        }

                                                        if (invoice.Data?.Items.Count > 0)
                                                        {
                                                            var foto = new Dictionary<string, object>();
                                                            foto.Add("Filename", invoice.Data.Items[0].Product.Image ?? "");
                                                            foto.Add("OriginalName", "");
                                                            foto.Add("FileSize", "");

                                                            var pesanOrder = new Dictionary<string, object>();
                                                            pesanOrder.Add("foto", JsonConvert.SerializeObject(foto));
                                                            pesanOrder.Add("items", JsonConvert.SerializeObject(jumlahitems));
                                                            pesanOrder.Add("nama_produk", invoice.Data.Items[0].Product.Name + ((invoice?.Data?.Items.Count > 1) ? (" & " + (invoice.Data?.Items.Count - 1) + " +") : null));
                                                            pesanOrder.Add("id_pesanan", invoice.Data?.Id);
                                                            pesanOrder.Add("total_harga", invoice?.Data?.Payment.TotalAmount ?? "");
                                                            pesanOrder.Add("diskon", invoice?.Data?.Payment?.ShippingDiscount.Replace("-", ""));
                                                            pesanOrder.Add("pajak", invoice?.Data?.Payment?.OriginalPlatformFee);
                                                            pesanOrder.Add("ongkir", invoice?.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                            pesanOrder.Add("jumlah_produk", jumlahproduk);
                                                            pesanOrder.Add("status_order", invoice.Data?.Status == "X" ? "canceled" : invoice.Data?.Status);
                                                            pesanOrder.Add("mata_uang", "Rp ");
                                                            pesanOrder.Add("url_invoice", "https://www.blibli.com/member/order/retail/" + invoice?.Data?.Id);

                                                            BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | Order (Invoice) : {invoice?.Data?.Id}");

                                                            var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                                            if (rabbit != null)
                                                            {
                                                                // The order summary is sent first. When the message
                                                                // also has a text body, orders is cleared and the
                                                                // type set to TEXT for a second send with the same
                                                                // entry's ids. The type is not set back, because no
                                                                // further slot follows.
                                                                await BlibliSeller.RabbitAccount(pesan, account, JsonConvert.SerializeObject(pesanOrder), rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM, invoice.Data?.Id ?? "");
                                                                var text = pesan?.d?.text?.body;
                                                                if (!String.IsNullOrEmpty(text))
                                                                {
                                                                    pesan.d.orders = null;
                                                                    pesan.d.type = "TEXT";
                                                                    await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                                }

                                                                ListPsnRbt.Remove(rabbit);
                                                            }
                                                            else
                                                            {
                                                                // Without an entry, the order goes out with agent 0,
                                                                // message id 0 and dariCRM false. Any text body then
                                                                // follows as a separate TEXT send.
                                                                await BlibliSeller.RabbitAccount(pesan, account, JsonConvert.SerializeObject(pesanOrder), "0", 0, false, invoice.Data?.Id ?? "");
                                                                var text = pesan?.d?.text?.body;
                                                                if (!String.IsNullOrEmpty(text))
                                                                {
                                                                    pesan.d.orders = null;
                                                                    pesan.d.type = "TEXT";
                                                                    await BlibliSeller.RabbitAccount(pesan, account);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (pesan.d.text != null)
                                {
                                    // Seller plain text messages share the reply dispatch but have
                                    // no IMAGE case; their steps run from 18 to 20.
                                    if (!String.IsNullOrEmpty(type))
                                    {
                                        if (type == "TEXT")
                                        {
                                            step = 18;
                                            var text = pesan.d.text.body;
                                            BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | Text : {text}");

                                            // A matching ListPsnRbt entry is consumed by this one
                                            // text send and removed once it completes.
                                            var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                            if (rabbit != null)
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                ListPsnRbt.Remove(rabbit);
                                            }
                                            else
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account);
                                            }
                                        }
                                        else if (type == "PRODUCT")
                                        {
                                            step = 19;
                                            var dic = new Dictionary<string, string>();
                                            dic["0"] = pesan?.d?.products?.Nol;
                                            dic["1"] = pesan?.d?.products?.Satu;
                                            dic["2"] = pesan?.d?.products?.Dua;

                                            var values = dic.Values.ToArray();
                                            var produk = new Produk();

                                            if (values.Length > 0)
                                            {
                                                foreach (var v in values)
                                                {
                                                    // An empty slot returns from the whole method here
                                                    // too, and a malformed slot is logged at step 19.
                                                    if (string.IsNullOrEmpty(v))
                                                        return;
                                                    var splits = v.Split("||");
                                                    var idparent = splits[0];
                                                    var skuid = splits[1];

                                                    var productinfos = await GetProductInfo(idparent, skuid);

                                                    if (productinfos != null)
                                                    {
                                                        produk = new Produk();

                                                        produk.Id = idparent;
                                                        produk.Name = productinfos?.Data?.Name;
                                                        produk.Image = (productinfos?.Data?.Images.Length > 0) ? productinfos.Data.Images[0].Full : null;
                                                        produk.Url = productinfos?.Data?.Url;
                                                        produk.Price = Convert.ToString(productinfos?.Data?.Price?.Offered);
                                                        produk.Stock = productinfos?.Data?.Stock.ToString();
                                                        produk.Notes = productinfos?.Data?.UniqueSellingPoint;
                                                    }

                                                    BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | Product : {productinfos?.Data?.Name}");

                                                    var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                                    if (rabbit != null)
                                                    {
                                                        // The product and the optional text body are sent
                                                        // with the entry's ids, and the entry is removed
                                                        // only after both sends.
                                                        await BlibliSeller.RabbitAccount(pesan, account, JsonConvert.SerializeObject(produk), rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM, idparent + "_" + skuid);
                                                        var text = pesan?.d?.text?.body;
                                                        if (!String.IsNullOrEmpty(text) && pesan.d.products != null)
                                                        {
                                                            pesan.d.products = null;
                                                            pesan.d.type = "TEXT";
                                                            await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                            pesan.d.type = type;
                                                        }
                                                        ListPsnRbt.Remove(rabbit);
                                                    }
                                                    else
                                                    {
                                                        await BlibliSeller.RabbitAccount(pesan, account, JsonConvert.SerializeObject(produk), "0", 0, false, idparent + "_" + skuid);

                                                        var text = pesan?.d?.text?.body;
                                                        if (!String.IsNullOrEmpty(text) && pesan.d.products != null)
                                                        {
                                                            pesan.d.products = null;
                                                            pesan.d.type = "TEXT";
                                                            await BlibliSeller.RabbitAccount(pesan, account);
                                                            pesan.d.type = type;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else if (type == "STICKER")
                                        {
                                            // This sticker branch uses its own step 20, unlike the
                                            // three branches that share 12.
                                            step = 20;
                                            var stickerPath = pesan.d.stickerPath;
                                            BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | StickerPath : {stickerPath}");

                                            var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                            if (rabbit != null)
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                ListPsnRbt.Remove(rabbit);
                                            }
                                            else
                                            {
                                                await BlibliSeller.RabbitAccount(pesan, account);
                                            }
                                        }
                                        else if (type == "ORDER")
                                        {
                                            // Only the Nol order id is read, exactly as in the
                                            // reply order branch.
                                            var dic = new Dictionary<string, string>();
                                            dic["0"] = pesan?.d?.orders?.Nol?.orderId;
                                            var values = dic.Values.ToArray();
                                            if (values.Length > 0)
                                            {
                                                foreach (var v in values)
                                                {
                                                    if (string.IsNullOrEmpty(v))
                                                        return;
                                                    // A null invoice sends nothing. A failure anywhere
                                                    // in this order branch logs step 13.
                                                    var invoice = await GetInvoiceInfo(v);
                                                    var jumlahitems = new List<Dictionary<string, object>>();
                                                    if (invoice != null)
                                                    {
                                                        var jumlahproduk = 0;
                                                        foreach (var items in invoice.Data.Items)
                                                        {
                                                            var jumlahitem = new Dictionary<string, object>();
                                                            jumlahitem.Add("Jumlah", items.Product.Quantity);
                                                            jumlahitem.Add("Nama", items.Product.Name);
                                                            jumlahitem.Add("harga", items.Product.Price ?? "");
                                                            jumlahitem.Add("img", items.Product.Image ?? "");
                                                            jumlahitem.Add("url", "https://blibli.com/p/" + items.Product.UrlName + "/is--" + items.Sku);

                                                            jumlahitems.Add(jumlahitem);

                                                            jumlahproduk = jumlahproduk + items.Product.Quantity;
                                                        }

                                                        if (invoice.Data?.Items.Count > 0)
                                                        {
                                                            var foto = new Dictionary<string, object>();
                                                            foto.Add("Filename", invoice.Data.Items[0].Product.Image ?? "");
                                                            foto.Add("OriginalName", "");
                                                            foto.Add("FileSize", "");

                                                            var pesanOrder = new Dictionary<string, object>();
                                                            pesanOrder.Add("foto", JsonConvert.SerializeObject(foto));
                                                            pesanOrder.Add("items", JsonConvert.SerializeObject(jumlahitems));
                                                            pesanOrder.Add("nama_produk", invoice.Data.Items[0].Product.Name + ((invoice?.Data?.Items.Count > 1) ? (" & " + (invoice.Data?.Items.Count - 1) + " +") : null));
                                                            pesanOrder.Add("id_pesanan", invoice.Data?.Id);
                                                            pesanOrder.Add("total_harga", invoice?.Data?.Payment.TotalAmount ?? "");
                                                            pesanOrder.Add("diskon", invoice?.Data?.Payment?.ShippingDiscount.Replace("-", ""));
                                                            pesanOrder.Add("pajak", invoice?.Data?.Payment?.OriginalPlatformFee);
                                                            pesanOrder.Add("ongkir", invoice?.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                            pesanOrder.Add("jumlah_produk", jumlahproduk);
                                                            pesanOrder.Add("status_order", invoice.Data?.Status == "X" ? "canceled" : invoice.Data?.Status);
                                                            pesanOrder.Add("mata_uang", "Rp ");
                                                            pesanOrder.Add("url_invoice", "https://www.blibli.com/member/order/retail/" + invoice?.Data?.Id);

                                                            BlibliSeller.Logger.Information($"From : {getSellerAccountName()} | To : {rcvr_id} | Order (Invoice) : {invoice?.Data?.Id}");

                                                            var rabbit = ListPsnRbt.FirstOrDefault(x => x.KontakId == rcvr_id);
                                                            if (rabbit != null)
                                                            {
                                                                // The order is sent first and an optional text body
                                                                // second. orders is cleared and the type is set to
                                                                // TEXT for the text send.
                                                                await BlibliSeller.RabbitAccount(pesan, account, JsonConvert.SerializeObject(pesanOrder), rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM, invoice.Data?.Id ?? "");
                                                                var text = pesan?.d?.text?.body;
                                                                if (!String.IsNullOrEmpty(text))
                                                                {
                                                                    pesan.d.orders = null;
                                                                    pesan.d.type = "TEXT";
                                                                    await BlibliSeller.RabbitAccount(pesan, account, "", rabbit.IdAgent, rabbit.IdPesan, rabbit.dariCRM);
                                                                }

                                                                ListPsnRbt.Remove(rabbit);
                                                            }
                                                            else
                                                            {
                                                                await BlibliSeller.RabbitAccount(pesan, account, JsonConvert.SerializeObject(pesanOrder), "0", 0, false, invoice.Data?.Id ?? "");
                                                                var text = pesan?.d?.text?.body;
                                                                if (!String.IsNullOrEmpty(text))
                                                                {
                                                                    pesan.d.orders = null;
                                                                    pesan.d.type = "TEXT";
                                                                    await BlibliSeller.RabbitAccount(pesan, account);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }

            catch (Exception ex)
            {
                // Only the exception message and the last step reach the log; the stack trace and
                // the frame text are not written. The exception is not rethrown, so the caller
                // never sees a failure from this handler.
                BlibliSeller.Logger.Error($"PesanMasuk Step {step} Message : " + ex.Message);
            }

        }
    }
}
