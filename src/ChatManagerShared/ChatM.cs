using Newtonsoft.Json.Linq;
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// The worker's settings and shared state. The settings come from settings.json beside the
    /// program, read once on first use.
    /// </summary>
    public static class ChatM
    {
        public class Config
        {
            /// <summary>host:port of the WhatsApp gateway.</summary>
            public string ObsalinWaUrl { get; set; }
            /// <summary>The web app's address, ending in "/".</summary>
            public string BaseUrl { get; set; }
            /// <summary>Suffix of the queue names.</summary>
            public string Rabbit_Domain { get; set; }
            public string Rabbit_Host { get; set; }
            public int Rabbit_Port { get; set; }
            public string Rabbit_User { get; set; }
            public string Rabbit_Password { get; set; }
            public string Rabbit_VHost { get; set; }
        }

        public class User
        {
            public long TenantId { get; set; }
            public string Secret { get; set; }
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

        /// <summary>A cloud chatbot's reply: its type and the type's payload.</summary>
        public class BotCloudWebhook
        {
            public string type { get; set; }
            public dynamic payload { get; set; }
        }

        public static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
        public static Config Cfg = Settings["Cfg"]!.ToObject<Config>()!;
        public static User CurrentUser = Settings["CurrentUser"]!.ToObject<User>()!;
        public static List<Account> Accounts = Settings["Accounts"]!.ToObject<List<Account>>()!;
        public static string Queue_Web = (string)Settings["Queue_Web"]!;
        /// <summary>Time to live of the queued records, in milliseconds.</summary>
        public static int RabbitExpired = (int)Settings["RabbitExpired"]!;
        /// <summary>Folder of the session files, ending in "/"; relative to the program's folder.</summary>
        public static string PathSessions = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, (string)Settings["PathSessions"]!)).FullName.TrimEnd('/') + "/";
        /// <summary>Replies sent to the gateway and not yet seen back. Lock it to use it.</summary>
        public static List<ListRabbit> ListPsnRbtWa = new();

        public static ILogger GetSerilogsAgent(string channel, string accountName)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.WithProperty("Channel", channel)
                .Enrich.WithProperty("AccountName", accountName)
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Channel} {AccountName}: {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }
    }
}
