/*
 * Starts one account's WhatsApp connection. It sets up logging, saves the session to a JSON file
 * and hooks shutdown events. It then builds the inbox and outbox with their send callbacks,
 * obtains a sid when none is held, optionally starts a chatbot, and finally opens the websocket.
 * CreateOrUpdateAccount later swaps in a new account and rebuilds or clears the bot, using the
 * Inbox that Start created. Both methods log exceptions instead of throwing them.
 */
using System;
using System.IO;
using System.Runtime.Loader;
using System.Threading.Tasks;
using ChatManagerShared;
using Newtonsoft.Json;
using Serilog;

namespace BrataVel
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public partial class Program
    {
        public static async Task Start()
        {
            // Only 0, 2 and 3 are assigned, so the error log shows which phase failed.
            var step = 0;
            try
            {
                Serilog.Log.Logger = ChatM.GetSerilogsAgent("WhatsApp", Account.Name);

                try
                {
                    // A failed write is only logged, so start-up goes on without the saved file.
                    File.WriteAllText($"{ChatM.PathSessions}ChatWhatsApp-{Account.Id}.json",
                        JsonConvert.SerializeObject(Session));
                }
                catch (Exception e)
                {
                    Log.Error("Error save session to json file, {0}", e.Message);
                }

                AppDomain.CurrentDomain.ProcessExit += CurrentDomainOnProcessExit;
                AssemblyLoadContext.Default.Unloading += DefaultOnUnloading;
                Console.CancelKeyPress += ConsoleOnCancelKeyPress;

                Inbox = new AxInbox(Account);
                Inbox.sendMessage = sendMessageAxInbox;

                Outbox = new WhatsAppOutbox(Session.IntervalMin, Session.IntervalMax);
                Outbox.sendMessage = sendMessage;

                step = 2;
                // When WAsid is null or empty, GetSid is awaited before PostSid.
                if (WAsid == null || WAsid == "")
                {
                    await GetSid();
                    await PostSid();
                }

                if (Account.BotActive == 1)
                {
                    Log.Debug("Init bot...");
                    Bot = new Chatbot(Account.BotName, Account.BotEngine, Account.BotEndpoint, Account.BotChannel,
                        Account.BotUsername, Account.BotPassword, Account.BotOptions, Account.Channel);
                    var rs = await Bot.BotInit();
                    Bot2 = Bot;

                    Inbox.botProcess = Bot2.BotProcess;
                    if (rs.IsError) Log.Error("{0}", rs.ErrMsg);
                    else Log.Debug("{0}", rs.Output);
                }

                step = 3;
                // Any exception from the websocket setup is logged as step 3.
                await InitWebSocket();
            }
            catch (Exception e)
            {
                Log.Error($"Start step {step}: {e.Message}");
            }
        }

        /// <summary>
        /// Callers cannot await this async void method, so its errors surface only through the
        /// catch below.
        /// </summary>
        public static async void CreateOrUpdateAccount(Account account)
        {
            var step = 0;
            try
            {
                Program.Account = account;
                step = 1;

                if (Program.Account.BotActive == 1)
                {
                    Log.Debug("Init bot...");
                    Bot = new Chatbot(account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel,
                        account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    var rs = await Bot.BotInit();
                    Bot2 = Bot;

                    // If Start has not yet created Inbox, this throws and is logged as step 1.
                    Inbox.botProcess = Bot2.BotProcess;
                    if (rs.IsError) Log.Error("{0}", rs.ErrMsg);
                    else Log.Debug("{0}", rs.Output);
                }
                else
                {
                    Bot = null;
                    Bot2 = null;
                    Log.Debug("Successfully deactivated bot");
                }
            }
            catch (Exception e)
            {
                Log.Error($"UpdateBot step {step}: {e.Message}");
            }
        }
    }
}
