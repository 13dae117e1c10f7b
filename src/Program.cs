/*
 * Loads the settings into ChatM, opens the broker connection, then starts a BlibliSeller for each
 * account in file order and blocks forever.
 */
using ChatManagerShared;
using Newtonsoft.Json.Linq;

namespace ChatBlibliSellerCom
{
    public class Program
    {
        /// <summary>
        /// Reads appsettings.json, connects to the broker, starts one BlibliSeller per account and
        /// runs until stopped.
        /// </summary>
        public static async Task Main(string[] args)
        {
            var setelan = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            // Each of Cfg, BlibliChat and Accounts must be present. A missing key makes the
            // indexer return null, and the following call throws.
            ChatM.Cfg = setelan["Cfg"].ToObject<Config>();
            ChatM.BlibliChat.ApiUrl = (string)setelan["BlibliChat"]["ApiUrl"];
            ChatM.BlibliChat.RealtimeUrl = (string)setelan["BlibliChat"]["RealtimeUrl"];
            ChatM.Accounts = setelan["Accounts"].ToObject<List<Account>>();
            // Runs before any seller starts, so Kanal exists by the time a seller publishes.
            ChatM.Connect();
            foreach (var akun in ChatM.Accounts)
            {
                // Each Start is awaited before the next account begins. The test fixture relies on
                // this order: the first account is already listening when the later, expired one
                // reports.
                await new BlibliSeller(akun).Start();
                BlibliSeller.Logger.Information($"Started : {akun.Name}");
            }
            // Keeps the process alive, since Main never returns after setup.
            await Task.Delay(Timeout.Infinite);
        }
    }
}
