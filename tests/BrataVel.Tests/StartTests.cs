/*
 * Checks how the worker handles two gateway events. A "connection" event replaces account 1's
 * connected user, and "message" events are routed by fromMe to a contact record or an own-message
 * record. The connection test restores the original user in finally, since other tests compare
 * record ids against it.
 */
using BrataVel;
using Xunit;

namespace BrataVel.Tests;

[Collection("worker")]
public class StartTests(Worker worker)
{
    [Fact]
    public void ConnectionEventFillsTheConnectedUser()
    {
        var original = Program._lstUser["1"].user;
        try
        {
            // The id is sent as a number here and as the string "1" in the restore below, so both
            // forms must reach account 1.
            Worker.Emit("connection", new { id = 1, user = new { id = "6289900000002:4@s.whatsapp.net", name = "Renamed Shop" } });
            Worker.Until(() => Program._lstUser["1"].user.name == "Renamed Shop");
            Assert.Equal("6289900000002:4@s.whatsapp.net", Program._lstUser["1"].user.id);
        }
        finally
        {
            Worker.Emit("connection", new { id = "1", user = original });
            // The original user must be back before other tests run, because they derive ToId from
            // it.
            Worker.Until(() => Program._lstUser["1"].user.name == original.name);
        }
    }

    [Fact]
    public void MessageEventsAreDispatchedByWhoSentThem()
    {
        var chat = Worker.Phone();
        Worker.Emit("message", Worker.Message(chat, "conversation", new { conversation = "from the contact" }));
        Worker.Emit("message", Worker.Message(chat, "conversation", new { conversation = "typed on the phone" }, fromMe: true));

        // A contact's message becomes Contact/InboxCRM with the chat as SenderId. The same text
        // sent fromMe becomes Account/Success with the chat as ToId.
        var contact = worker.Record(r => r.Detail.Body == "from the contact" && r.SenderId == chat);
        Assert.Equal(("Contact", "InboxCRM"), (contact.Cmd, contact.Source));
        var own = worker.Record(r => r.Detail.Body == "typed on the phone" && r.ToId == chat);
        Assert.Equal(("Account", "Success"), (own.Cmd, own.Source));
    }
}
