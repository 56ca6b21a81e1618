using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ChatManagerShared.Helpers
{
    /// <summary>Calls to the web app's API.</summary>
    public class ApiHelper
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Uploads base64 content to the web app at Cfg.BaseUrl + path. Returns the web's upload
        /// result (JSON with Filename, OriginalName and FileSize); a refusal comes back as
        /// "[-|&lt;=obsalin=&gt;|-]" followed by the web's message, and no answer as "".
        /// Every caller uploads to the inbox and passes true for inbox.
        /// </summary>
        public async Task<string> Base64ToMyObsalinFileAsync(string path, string mimeType, string base64, string name, bool inbox)
        {
            try
            {
                var upload = JsonConvert.SerializeObject(new { Base64 = base64, MimeType = mimeType, Name = name });
                var response = await Http.PostAsync(ChatM.Cfg.BaseUrl + path, new StringContent(upload, Encoding.UTF8, "application/json"));
                var body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode) return body;
                string message;
                try { message = (string)JObject.Parse(body)["message"] ?? body; }
                catch { message = body; }
                return "[-|<=obsalin=>|-]" + message;
            }
            catch (Exception ex)
            {
                Log.Error("Base64ToMyObsalinFileAsync: " + ex.Message);
                return "";
            }
        }
    }
}
