/*
 * Shared static state of the connector. Program.Main replaces Cfg, BlibliChat and Accounts from
 * appsettings.json. Connect then opens one RabbitMQ channel, declares both queues, and appends
 * every message from QueueKirim to MsgQueues. Publish serializes any object to JSON and sends it
 * on QueueTerima. Publish and SendInfoSessionExpired use Kanal, so they work only after Connect
 * has run. The remaining classes are the JSON shapes exchanged over the broker and webhooks.
 */
using System.Text;
using ChatBlibliSellerCom;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace ChatManagerShared
{
    /// <summary>
    /// The connector's side of the chat manager: its settings, its accounts, the queue of messages
    /// to send, and the broker connection that fills that queue and carries what comes in.
    /// </summary>
    public static class ChatM
    {
        /// <summary>
        /// Program.Main replaces this whole object. Before that, every field is null, and Connect
        /// would throw at new Uri(null).
        /// </summary>
        public static Config Cfg = new();
        public static List<Account> Accounts = new();
        /// <summary>
        /// Appended to from the broker consumer's callback in Connect, which runs on the client
        /// library's thread.
        /// </summary>
        public static List<RabbitMsg> MsgQueues = new();
        /// <summary>
        /// Null until Connect. It also serves as the lock object in Publish, so only one publish
        /// uses the channel at a time.
        /// </summary>
        private static IModel Kanal;

        /// <summary>
        /// Marketplace addresses of the Blibli Seller connector.
        /// </summary>
        public static class BlibliChat
        {
            public static string ApiUrl { get; set; }
            public static string RealtimeUrl { get; set; }
        }

        /// <summary>
        /// Connects to the broker and consumes the send queue: each message is RabbitMsg JSON,
        /// added to MsgQueues for the account whose InstanceId it names.
        /// </summary>
        public static void Connect()
        {
            // Only the model is kept. The connection stays reachable only through the channel.
            Kanal = new ConnectionFactory() { Uri = new Uri(Cfg.RabbitUri) }.CreateConnection().CreateModel();
            // Durable, not exclusive, not auto-deleted. Declaring both queues here lets consuming
            // and publishing work even if nothing created them before. If a queue already exists
            // with other flags, the declare fails.
            Kanal.QueueDeclare(Cfg.QueueKirim, true, false, false);
            Kanal.QueueDeclare(Cfg.QueueTerima, true, false, false);
            var konsumen = new EventingBasicConsumer(Kanal);
            konsumen.Received += (sender, ea) =>
            {
                try
                {
                    // The body is read as UTF-8 JSON. The handler does not look at Instance, so
                    // every decoded message goes into the one shared list as it is. Malformed JSON
                    // throws, and the catch only logs it.
                    MsgQueues.Add(JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(ea.Body.ToArray())));
                }
                catch (Exception ex)
                {
                    BlibliSeller.Logger.Error($"ChatM Received : {ex.Message}", "Error");
                }
            };
            // autoAck is true, so the broker forgets each message on delivery. A body that fails
            // to decode, or a crash before the Add, loses that message.
            Kanal.BasicConsume(Cfg.QueueKirim, true, konsumen);
        }

        /// <summary>
        /// Publishes one JSON message for the chat manager on the receive queue.
        /// </summary>
        public static void Publish(object isi)
        {
            // Serialized outside the lock, so only the BasicPublish call itself is serialized
            // across threads.
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(isi));
            lock (Kanal)
            {
                // The default exchange "" routes by queue name, so the routing key is the queue
                // name itself.
                Kanal.BasicPublish("", Cfg.QueueTerima, null, body);
            }
        }

        public static void SendInfoSessionExpired(Account account)
        {
            // For an account with ID 3, this publishes
            // {"Type":"SessionExpired","Account":3,"Instance":InstanceId}. The tests'
            // InitializeAsync waits for this Type.
            Publish(new { Type = "SessionExpired", Account = account.ID, Instance = account.InstanceId });
        }
    }

    public class Config
    {
        public string BaseUrl { get; set; }
        public string RabbitUri { get; set; }
        public string QueueKirim { get; set; }
        public string QueueTerima { get; set; }
        public int IntervalAntrian { get; set; }
    }

    public class Account
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string BotName { get; set; }
        public string InstanceId { get; set; }
        public string StoreId { get; set; }
        public string Token { get; set; }
    }

    public class RabbitMsg
    {
        public string Instance { get; set; }
        public string Source { get; set; }
        public string ToId { get; set; }
        public string ToName { get; set; }
        public Content Data { get; set; }
        public CampaignDetail Detail { get; set; }
        public Contact Contact { get; set; }
    }

    public class Content
    {
        public int Id { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Holds JSON text, not a file. As Lingkungan.Antrikan builds it, it is a serialized array
        /// of UploadFile, for example [{"Filename":"a.png","OriginalName":"a.png"}].
        /// </summary>
        public string Attachment { get; set; }
        public string Name { get; set; }
    }

    public class CampaignDetail
    {
        public int Id { get; set; }
        public string Body { get; set; }
        public int ProcessBy { get; set; }
        /// <summary>
        /// Antrikan sets "12" here, and AntrianTests expects the same value back as IdAgent in the
        /// echo on the receive queue.
        /// </summary>
        public string Note { get; set; }
        public int IdAccount { get; set; }
    }

    public class Contact
    {
    }

    /// <summary>
    /// Outbox takes recipients in this shape. Id is passed as the contact id of each send, and Nama
    /// is passed only to SendMessageImage.
    /// </summary>
    public record IdNama(string Id, string Nama);

    public class ObsalinFile
    {
        /// <summary>
        /// Outbox sends the file only when IsImage accepts this name's extension. Caption goes
        /// along with that image.
        /// </summary>
        public string Filename { get; set; }
        public string Caption { get; set; }
    }

    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    /// <summary>
    /// A message sent to a contact, waiting for its echo from the marketplace.
    /// </summary>
    public class ListRabbit
    {
        public string KontakId { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        public int IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    public class BotCloudWebhook
    {
        public string type { get; set; }
        public BotCloudPayload payload { get; set; }
    }

    public class BotCloudPayload
    {
        public string text { get; set; }
        public string imageUrl { get; set; }
        public string audioUrl { get; set; }
        public string videoUrl { get; set; }
        public string fileUrl { get; set; }
        public string title { get; set; }
        public List<BotCloudItem> items { get; set; }
        public string address { get; set; }
        /// <summary>
        /// Nullable, so a webhook payload without coordinates gives null rather than 0.
        /// </summary>
        public double? latitude { get; set; }
        public double? longitude { get; set; }
        public List<BotCloudOption> options { get; set; }
    }

    public class BotCloudItem
    {
        public string title { get; set; }
        public string subtitle { get; set; }
        public string imageUrl { get; set; }
    }

    public class BotCloudOption
    {
        public string label { get; set; }
        public string value { get; set; }
    }

    public class Produk
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string Url { get; set; }
        public string Price { get; set; }
        public string Stock { get; set; }
        public string Notes { get; set; }
    }
}
