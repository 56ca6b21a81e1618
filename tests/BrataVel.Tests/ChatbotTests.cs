/*
 * Exercises the worker's chatbot. Contacts' messages, emitted through the gateway, are answered
 * while account 1 has BotActive on. ChangeAccount republishes account 1's settings with edits on
 * the worker queue and waits until the worker has applied them. Dispose republishes the settings
 * unchanged, so each test leaves the account as first loaded. Capture collects rendered Serilog
 * messages so a test can check what was logged.
 */
using BrataVel;
using ChatManagerShared;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace BrataVel.Tests;

[Collection("worker")]
public class ChatbotTests(Worker worker) : IDisposable
{
    /// <summary>
    /// Serialized once, so each ChangeAccount starts from the original settings and not from an
    /// earlier test's edits.
    /// </summary>
    private static readonly string Settings = JsonConvert.SerializeObject(ChatM.Accounts.First(a => a.Id == 1));

    private class Capture : ILogEventSink
    {
        public readonly List<string> Lines = new();
        /// <summary>
        /// Lines is locked on every Emit so log events from other threads cannot corrupt the list.
        /// </summary>
        public void Emit(LogEvent e) { lock (Lines) Lines.Add(e.RenderMessage()); }
    }

    /// <summary>Publishes the account, changed, on the worker's queue and waits until the worker holds it.</summary>
    private void ChangeAccount(Action<Account> change)
    {
        var account = JsonConvert.DeserializeObject<Account>(Settings);
        change(account);
        // A fresh BotOptions value marks this publish, so the wait below can tell the new settings
        // have arrived.
        account.BotOptions = Worker.NewId();
        worker.Publish(new RabbitMsg { Cmd = "Account", Data = new Campaign { Body = JsonConvert.SerializeObject(account) } });
        // With the bot off, Program.Bot must be null. With it on, the inbox's botProcess delegate
        // must point at the current Bot instance, which also covers a bot rebuilt from new
        // settings.
        Worker.Until(() => Program.Account.BotOptions == account.BotOptions
            && (account.BotActive == 0 ? Program.Bot == null : Program.Inbox.botProcess?.Target == Program.Bot));
    }

    /// <summary>Emits a contact's message and waits for its inbox record; returns the contact.</summary>
    private string Say(object message, string type = "conversation", string chat = null, string participant = null)
    {
        // Group chats end in "@g.us". The part before '@' is the id the Contact record carries as
        // SenderId.
        chat ??= Worker.Phone();
        Worker.Emit("message", Worker.Message(chat, type, message, participant: participant));
        // Waiting for the inbox record ensures the message was handled before the caller checks
        // for replies.
        worker.Record(r => r.Cmd == "Contact" && r.SenderId == chat.Split('@')[0]);
        return chat.Split('@')[0];
    }

    private static void NoAnswer(string to)
    {
        // A missing reply can't be polled for, so the test waits a fixed 1.5 seconds before
        // checking that nothing was sent.
        Thread.Sleep(1500);
        Assert.Empty(Worker.Sent(to));
    }

    public void Dispose() => ChangeAccount(_ => { });

    [Fact]
    public void BotAnswersTheContactUntilTurnedOff()
    {
        var contact = Say(new { conversation = "jam buka toko?" });
        // The answer quotes the contact's text and its word count, three words for "jam buka
        // toko?".
        Assert.Equal("helpdesk got your 3-word message: jam buka toko?", (string)Worker.WaitSent(contact, 1)[0]["message"]);

        ChangeAccount(a => a.BotActive = 0);
        NoAnswer(Say(new { conversation = "halo?" }));

        ChangeAccount(a => a.BotActive = 1);
        Assert.Single(Worker.WaitSent(Say(new { conversation = "halo lagi" }), 1));
    }

    [Fact]
    public void RefusedSignInIsLoggedAndTheWorkerGoesOn()
    {
        var capture = new Capture();
        var logger = Log.Logger;
        // Log.Logger is global, so it is swapped only for this test and restored in finally.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(capture).CreateLogger();
        try
        {
            // A wrong BotPassword makes sign-in fail. The worker keeps running, logs "sign-in
            // refused" and sends no answer.
            ChangeAccount(a => a.BotPassword = "wrong");
            NoAnswer(Say(new { conversation = "ada orang?" }));
        }
        finally
        {
            Log.Logger = logger;
        }
        Assert.Contains(capture.Lines, l => l.Contains("sign-in refused"));
    }

    [Fact]
    public void GroupMessagesAndEditsAreNotFedToTheBot()
    {
        var group = "120363" + Random.Shared.Next(100000, 999999) + "@g.us";
        NoAnswer(Say(new { conversation = "info grup" }, chat: group, participant: "6281277@s.whatsapp.net"));
        // An edit wraps the new text in protocolMessage.editedMessage under the "editedMessage"
        // type. Edits get no answer.
        NoAnswer(Say(new
        {
            editedMessage = new { message = new { protocolMessage = new { key = new { id = "OLD1" }, editedMessage = new { conversation = "ralat" } } } }
        }, "editedMessage"));
    }
}
