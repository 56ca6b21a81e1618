using System.Reactive.Linq;
using System.Text;
using ChatManagerShared;
using ChatManagerShared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Websocket.Client;

namespace BrataVel
{
    /// <summary>
    /// The WhatsApp gateway: its Engine.IO 4 / socket.io connection, which brings the "connection"
    /// and "message" events, and its HTTP calls to send, download media and read groups.
    /// </summary>
    public partial class Program
    {
        public static string WAsid = "";
        private static WebsocketClient WaSocket;
        private static readonly HttpClient GatewayHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
        private static string GatewayUrl => "http://" + ChatM.Cfg.ObsalinWaUrl;

        /// <summary>Opens an Engine.IO polling session and keeps its sid in WAsid.</summary>
        public static async Task GetSid()
        {
            var step = 0;
            try
            {
                var open = await GatewayHttp.GetStringAsync(GatewayUrl + "/socket.io/?EIO=4&transport=polling");
                step = 1;
                // The open packet is "0" followed by JSON with the sid.
                WAsid = (string)JObject.Parse(open.Substring(1))["sid"];
                Log.Information("Gateway handshake, sid {0}", WAsid);
            }
            catch (Exception e)
            {
                Log.Error($"GetSid step {step}: {e.Message}");
            }
        }

        /// <summary>Connects to the gateway's default namespace ("40") on the polling session.</summary>
        public static async Task PostSid()
        {
            try
            {
                var response = await GatewayHttp.PostAsync(GatewayUrl + "/socket.io/?EIO=4&transport=polling&sid=" + WAsid, new StringContent("40", Encoding.UTF8, "text/plain"));
                Log.Information("Gateway namespace connect: {0}", await response.Content.ReadAsStringAsync());
            }
            catch (Exception e)
            {
                Log.Error($"PostSid: {e.Message}");
            }
        }

        /// <summary>
        /// Upgrades the polling session to a WebSocket ("2probe", "3probe", "5"). Frames are handled
        /// one at a time, in the order they came.
        /// </summary>
        public static async Task InitWebSocket()
        {
            WaSocket = new WebsocketClient(new Uri(WsUrl + WAsid)) { ReconnectTimeout = null, IsReconnectionEnabled = false };
            WaSocket.DisconnectionHappened.Subscribe(info =>
            {
                IsSocketConnected = false;
                Log.Warning("Gateway WebSocket closed: {0}", info.Type);
            });
            WaSocket.MessageReceived.Where(m => m.Text != null)
                .Select(m => Observable.FromAsync(() => OnGatewayFrame(m.Text)))
                .Concat()
                .Subscribe();
            await WaSocket.Start();
            WaSocket.Send("2probe");
        }

        /// <summary>
        /// One Engine.IO frame: answers the upgrade probe and pings, and dispatches the events
        /// 42["connection",{id,user}] and 42["message",WhatsappMessage].
        /// </summary>
        public static async Task OnGatewayFrame(string text)
        {
            var step = 0;
            try
            {
                if (text == "3probe")
                {
                    WaSocket.Send("5");
                    IsSocketConnected = true;
                    Log.Information("Gateway WebSocket upgraded");
                    return;
                }
                if (text == "2")
                {
                    WaSocket.Send("3");
                    return;
                }
                if (!text.StartsWith("42")) return;
                step = 1;
                var packet = JArray.Parse(text.Substring(2));
                var data = packet[1];
                switch ((string)packet[0])
                {
                    case "connection":
                        _lstUser[data["id"]!.ToString()] = data.ToObject<WaConnection>()!;
                        Log.Information("Gateway connection: account {0} is {1}", data["id"]!.ToString(), (string)data["user"]?["id"]);
                        break;
                    case "message":
                        step = 2;
                        var message = data.ToObject<WhatsappMessage>()!;
                        if (message.key.fromMe)
                        {
                            var sent = TakePendingReply(message.id);
                            await RabbitAccount(message, message.messageType, sent?.IdAgent ?? "0", sent?.IdPesan ?? 0, sent?.dariCRM ?? false);
                        }
                        else
                        {
                            await RabbitContact(message, message.messageType);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error($"OnGatewayFrame step {step}: {e.Message}");
            }
        }

        /// <summary>Takes the oldest pending reply to the chat (a JID or its number) off ListPsnRbtWa.</summary>
        public static ListRabbit TakePendingReply(string chatId)
        {
            lock (ChatM.ListPsnRbtWa)
            {
                var entry = ChatM.ListPsnRbtWa.FirstOrDefault(x => x.IdTo == chatId || x.IdTo == chatId.Split('@')[0]);
                if (entry != null) ChatM.ListPsnRbtWa.Remove(entry);
                return entry;
            }
        }

        private static Task<HttpResponseMessage> PostGateway(string path, object body)
        {
            return GatewayHttp.PostAsync(GatewayUrl + path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Sends a text, or a media URL with its type (image, video or a file extension), through
        /// the gateway. A refused or unanswered send is published as a failure record.
        /// </summary>
        public static async Task sendMessage(string idAkun, string msg, string to, string caption, string tipeMsg, string filename = null, long campaignId = 0, long campaignResultId = 0, string replyId = "", string participantId = "")
        {
            string error;
            try
            {
                var response = await PostGateway("/api/send", new { id = idAkun, to, type = tipeMsg, message = msg, caption, filename, replyId, participant = participantId });
                if (response.IsSuccessStatusCode) return;
                var body = await response.Content.ReadAsStringAsync();
                try { error = (string)JObject.Parse(body)["message"] ?? body; }
                catch { error = body; }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            Log.Error($"sendMessage to {to}: {error}");
            var pending = TakePendingReply(to);
            await RabbitAccountFailed(to, msg, Account.Id, tipeMsg == "text", pending?.IdPesan ?? campaignId, error);
        }

        /// <summary>Sends a chatbot's answer to the contact as a text from the account.</summary>
        public static Task sendMessageAxInbox(string to, string text)
        {
            return sendMessage(Account.Id.ToString(), text, to, "", "text");
        }

        /// <summary>The gateway's metadata of a group chat as JSON, or null.</summary>
        public static async Task<string> GetGrup(string accountId, string chatId)
        {
            try
            {
                var response = await GatewayHttp.GetAsync($"{GatewayUrl}/api/group?id={accountId}&jid={Uri.EscapeDataString(chatId)}");
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
            }
            catch (Exception e)
            {
                Log.Error($"GetGrup {chatId}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Gets the message's media from the gateway and uploads it to the web app. Returns the
        /// web's upload result or its refusal text; null when the gateway can't give the media.
        /// </summary>
        public static async Task<string> DownloadMedia(WhatsappMessage message)
        {
            try
            {
                var response = await PostGateway("/api/media", new { id = Account.Id, message });
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("DownloadMedia {0}: gateway answered {1}", message.key.id, (int)response.StatusCode);
                    return null;
                }
                var media = JObject.Parse(await response.Content.ReadAsStringAsync());
                var name = message.message.documentMessage?.fileName ?? message.key.id;
                return await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", (string)media["mimetype"], (string)media["base64"], name, true);
            }
            catch (Exception e)
            {
                Log.Error($"DownloadMedia: {e.Message}");
                return null;
            }
        }
    }
}
