/*
 * Runs a worker for one chat account. Main picks the account from the first argument and opens a
 * RabbitMQ connection, then awaits Start and consumes the account's own queue. "Account" commands
 * go to CreateOrUpdateAccount and all other commands to ProcessMessage. The three exit handlers
 * each set ExitEvent, which Main blocks on before closing the connection.
 */
using System;
using System.Reactive.Linq;
using ChatManagerShared;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Serilog.Events;
using Websocket.Client;

namespace BrataVel {
    public partial class Program {
        private static void CurrentDomainOnProcessExit(object? sender, EventArgs? eventArgs) {
            Log.Warning("Exiting process");
            ExitEvent.Set();
        }

        private static void DefaultOnUnloading(System.Runtime.Loader.AssemblyLoadContext? assemblyLoadContext) {
            Log.Warning("Unloading process");
            ExitEvent.Set();
        }

        private static void ConsoleOnCancelKeyPress(object? sender, ConsoleCancelEventArgs? e) {
            Log.Warning("Canceling process");
            // Cancelling the key press stops the runtime from ending the process at once, so Main
            // can wake on ExitEvent and close the connection itself.
            e!.Cancel = true;
            ExitEvent.Set();
        }

        public static Account Account;
        public static Session Session;
        public static WhatsAppOutbox Outbox;
        /// <summary>The RabbitMQ connection that every queue and record goes through.</summary>
        public static IConnection clientAgent;

        /// <summary>
        /// Serves the account whose id is the first argument: loads the settings, connects to
        /// RabbitMQ, runs Start, consumes the worker's own queue and waits on ExitEvent.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // With no argument the id is 1. A non-numeric argument throws here, and First throws
            // if no account has that id.
            var accountId = long.Parse(args.Length > 0 ? args[0] : "1");
            Account = ChatM.Accounts.First(a => a.Id == accountId);
            Session = ChatM.Settings["Session"]!.ToObject<Session>()!;
            clientAgent = new ConnectionFactory
            {
                HostName = ChatM.Cfg.Rabbit_Host, Port = ChatM.Cfg.Rabbit_Port, UserName = ChatM.Cfg.Rabbit_User,
                Password = ChatM.Cfg.Rabbit_Password, VirtualHost = ChatM.Cfg.Rabbit_VHost, DispatchConsumersAsync = true
            }.CreateConnection();

            // Start finishes before the consumer is attached, so whatever it prepares exists
            // before any queued message is handled.
            await Start();

            // For example, domain "example" and account 7 give "WhatsApp-example-7".
            var queue = "WhatsApp-" + ChatM.Cfg.Rabbit_Domain + "-" + Account.Id;
            new RabbitMQAgent(clientAgent, Account, queue, true, false, false, new Dictionary<string, object?>());
            var channel = clientAgent.CreateModel();
            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += async (_, ea) =>
            {
                try
                {
                    // A body that is not valid UTF-8 JSON for RabbitMsg throws into the catch
                    // below, where it is logged and dropped.
                    var msg = JsonConvert.DeserializeObject<RabbitMsg>(System.Text.Encoding.UTF8.GetString(ea.Body.Span));
                    if (msg.Cmd == "Account") CreateOrUpdateAccount(JsonConvert.DeserializeObject<Account>(msg.Data.Body));
                    else await ProcessMessage(msg);
                }
                catch (Exception ex)
                {
                    Log.Error($"Consumer {queue}: {ex.Message}");
                }
            };
            // With autoAck true, messages are acknowledged on delivery, so one whose handling
            // fails is not redelivered.
            channel.BasicConsume(queue, true, consumer);
            Log.Information("Consuming queue {0}", queue);

            ExitEvent.WaitOne();
            Log.Warning("Stopped");
            clientAgent.Close();
        }
    }
}
