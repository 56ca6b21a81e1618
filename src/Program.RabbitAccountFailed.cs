/*
 * Reports a failed outgoing account message by wrapping it in a RabbitMsg whose Cmd is "Account"
 * and Source is "Failed", and publishing it as JSON to the web queue for the configured Rabbit
 * domain. The message builder fills placeholder campaign and contact records, puts the error text
 * in the result's Subject and the original text in its Body, and takes the sender from the
 * connected-user table. Errors are logged with the last reached Step and never rethrown, so
 * callers cannot tell whether publishing succeeded.
 */
using Newtonsoft.Json;
using Websocket.Client;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ChatManagerShared;
using ChatManagerShared.Helpers;

namespace BrataVel
{
    public partial class Program
    {
        public static async Task RabbitAccountFailed(string to,string message,long accountId,bool tipeText,long msgId,string errorMsg)
        {
            // Step records progress so each log entry shows how far the method got before an
            // exception.
            var Step = 0;
            try
            {
                Step = 4;
                var argm = new Dictionary<string, object>();
                // x-message-ttl is the RabbitMQ queue argument for message expiry, so unconsumed
                // records are dropped after ChatM.RabbitExpired.
                argm.Add("x-message-ttl", ChatM.RabbitExpired);
                // The queue name built here must stay identical to the routing key of the publish
                // below, or the record goes to a different queue.
                RabbitMQAgent rabbitMqAgent = new RabbitMQAgent(clientAgent, Account, ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);

                Step = 5;

                RabbitMsg rabbitMsg = new RabbitMsg();
                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();
               
                try
                {
                    // When the account is not in _lstUser, SenderId and SenderName stay unset and
                    // the message is still sent.
                    var isExist = _lstUser.ContainsKey(accountId.ToString());
                    if (isExist)
                    {
                        // Only the part before the first colon is kept, so an id of "12345:7"
                        // gives "12345"; an id without a colon is used whole.
                        rabbitMsg.SenderId = _lstUser[accountId.ToString()].user.id.Split(':')[0];
                        rabbitMsg.SenderName = _lstUser[accountId.ToString()].user.name;
                    }

                    Step = 6;
                    Data.Id = msgId;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    // Start and End both get the current UTC time.
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId=1;
                    Data.ChannelNm= "WhatsApp";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";
                    Data.BodyText = "";
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";

                    Step= 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = errorMsg;
                    // BodyType is Default for a text message and Image for anything else.
                    Detail.BodyType = (int)(tipeText ? BodyType.Default : BodyType.Image);
                    Detail.Body = message;
                    Detail.Status = 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    // ProcessBy keeps the account that failed to send, since CampaignId and
                    // ContactId are left at zero.
                    Detail.ProcessBy = accountId;
                    Detail.Note = null;

                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = null;
                    Contact.Phone = null;
                    Contact.Email = null ;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;

                    Step = 9;

                    // Each failure report gets a fresh Id, so two failures for the same msgId are
                    // separate records.
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = ChatM.CurrentUser.TenantId;
                    rabbitMsg.Secret = ChatM.CurrentUser.Secret;
                    rabbitMsg.Cmd = "Account";
                    rabbitMsg.Source = "Failed";
                    rabbitMsg.ToId = to;
                    rabbitMsg.ToName = null;
                    rabbitMsg.Data = Data;
                    rabbitMsg.Detail = Detail;
                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                    rabbitMsg.Contact = Contact;
                }
                catch (Exception ex)
                {
                    // This catch lets execution fall through to the publish, so a partly filled
                    // rabbitMsg can still be sent.
                    Log.Error($"RabbitAccountFailed step {Step}: {ex.Message}", "Error");
                }
                // Step 99 is reached even after an inner exception, which marks the publish as the
                // failing step in the outer log.
                Step = 99;
                rabbitMqAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(rabbitMsg));
            }
            catch (Exception ex)
            {
                Log.Error($"RabbitAccountFailed step {Step}: {ex.Message}", "Error");
            }
        }

        public static int ToolId = 1;
        public static Chatbot Bot = null;
        public static Chatbot Bot2 = null;
        public static AxInbox Inbox = null;
        /// <summary>
        /// Created unsignaled; once Set it stays signaled until Reset, releasing every waiter.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        public static DateTime lastEmail = DateTime.Now;
        public static int emailCount = 0;
        /// <summary>
        /// Built once when Program's static fields are initialized, so a later change to
        /// ObsalinWaUrl is not reflected; the sid value is left empty.
        /// </summary>
        public static string WsUrl = "ws://" + ChatM.Cfg.ObsalinWaUrl + "/socket.io/?EIO=4&transport=websocket&sid=";
        public static string Separator = "\\";
        public static string UserPhoneNumber = "";
        /// <summary>
        /// Keyed by account id as a string, matching the accountId.ToString() lookups above.
        /// </summary>
        public static Dictionary<string, WaConnection> _lstUser = new Dictionary<string, WaConnection>();
        public static bool IsSocketConnected = false;
        private static int TimeReconnected = 15;
        private static int MaxReconnected = 3;
        private static int CountReconnected = 0;
        private static bool IsRunningReconnect = false;
        private static bool IsConnected = true;
        private static CancellationTokenSource cancellationTokenSourceReconnect = new();
        public static DateTime? LastQrCode = null;
        public static bool IsSendingQrCode = false;
    }
}
