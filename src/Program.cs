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
        /// <summary>
        /// Process exit, assembly unloading and console cancel all set the same ExitEvent, so a
        /// single wait covers every shutdown cause.
        /// </summary>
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
            // Setting Cancel keeps Ctrl+C from ending the process at once, so shutdown runs
            // through ExitEvent like the other exit paths.
            e!.Cancel = true;
            ExitEvent.Set();
        }


        public static async void ProcessMessage(RabbitMsg msg) { }
    }
}
