/*
 * Signs a Botpress bot in over HTTP, then relays each contact's message to it. BotInit must run
 * first: it stores the JWT that BotProcess sends as a Bearer token. Both calls share one static
 * HttpClient across all Chatbot instances. BotProcess posts to the per-contact converse route and
 * keeps only the text answers, which AxInbox.AddMessage sends back one by one.
 */
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// A chatbot on the engine that the account names. The one engine served is "Botpress": it signs
    /// in at BotEndpoint with the bot's username and password, then converses per contact with the
    /// bot named BotName.
    /// </summary>
    public class Chatbot
    {
        public class Result
        {
            public bool IsError { get; set; }
            public string ErrMsg { get; set; }
            public string Output { get; set; }
        }

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string _name, _engine, _endpoint, _username, _password;
        private string _token;

        public Chatbot(string name, string engine, string endpoint, string botChannel, string username, string password, string options, string channel)
        {
            _name = name;
            _engine = engine;
            _endpoint = (endpoint ?? "").TrimEnd('/');
            _username = username;
            _password = password;
        }

        private static StringContent Json(object body) => new(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        public async Task<Result> BotInit()
        {
            if (!string.Equals(_engine, "Botpress", StringComparison.OrdinalIgnoreCase))
                return new Result { IsError = true, ErrMsg = $"Bot engine '{_engine}' is not supported" };
            try
            {
                var response = await Http.PostAsync(_endpoint + "/api/v1/auth/login/basic/default", Json(new { email = _username, password = _password }));
                // The body is parsed before the status is checked, so a non-JSON answer, even on a
                // refusal, throws and is reported by the catch as a failed sign-in.
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode)
                    return new Result { IsError = true, ErrMsg = $"Bot {_name} sign-in refused: {body["message"]}" };
                _token = (string)body["payload"]?["jwt"];
                return new Result { Output = $"Bot {_name} signed in to {_endpoint}" };
            }
            catch (Exception ex)
            {
                return new Result { IsError = true, ErrMsg = $"Bot {_name} sign-in failed: {ex.Message}" };
            }
        }

        /// <summary>Sends the contact's text to the bot and returns the bot's text answers.</summary>
        public async Task<List<string>> BotProcess(string senderId, string senderName, string text, string type)
        {
            var answers = new List<string>();
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_endpoint}/api/v1/bots/{_name}/converse/{Uri.EscapeDataString(senderId)}/secured")
            {
                Content = Json(new { type, text })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            // Network errors and timeouts are not caught here; they reach AxInbox.AddMessage,
            // which logs them and sends nothing.
            var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                Log.Error($"Bot {_name} refused the message: {body}");
                return answers;
            }
            // A missing "responses" array yields no answers, and answers of any type other than
            // "text" are dropped.
            foreach (var r in JObject.Parse(body)["responses"] ?? new JArray())
                if ((string)r["type"] == "text") answers.Add((string)r["text"]);
            return answers;
        }
    }
}
