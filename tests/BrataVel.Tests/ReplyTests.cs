/*
 * Checks outgoing replies. Messages published on the worker queue, in the shape the web sends, go
 * out through the gateway and come back as "Success" or "Failed" records on the web queue. Reply
 * builds such a message for account 1 with agent note "42", and Success finds a recipient's
 * Success record by a predicate. The tests cover attachments, chatbot payloads, refused
 * recipients, locations, file typing, and echoes of messages typed on the phone.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrataVel.Tests;

[Collection("worker")]
public class ReplyTests(Worker worker)
{
    /// <summary>A reply as the web publishes it on the worker's queue, by agent 42 of account 1.</summary>
    private static RabbitMsg Reply(string to, long id, string body, object attachments = null, string source = "OutboxCRM", string data = null) => new()
    {
        Id = IdGenerator2.NextId(), Cmd = "Message", Source = source, ToId = to, ToName = "Budi",
        Data = new Campaign { Id = id, Body = data, Attachment = JsonConvert.SerializeObject(attachments ?? Array.Empty<object>()) },
        Detail = new CampaignResult { Body = body, ProcessBy = 1, Note = "42" },
        Contact = new CampaignContact()
    };

    /// <summary>
    /// Records are never removed from the fixture, so this returns the first match. The random
    /// phone numbers keep tests from matching each other's records.
    /// </summary>
    private RabbitMsg Success(string to, Func<RabbitMsg, bool> match) => worker.Record(r => r.Source == "Success" && r.ToId == to && match(r));

    [Fact]
    public void AgentReplyWithAttachmentIsSentThenRecordedAsSuccess()
    {
        var to = Worker.Phone();
        var file = Worker.Upload("image/png", "photo.png", Worker.Png);
        worker.Publish(Reply(to, 7001, "Ini fotonya", new[] { new { Filename = file, OriginalName = "photo.png" } }));

        var sent = Worker.WaitSent(to, 2);
        Assert.Equal(("text", "Ini fotonya"), ((string)sent[0]["type"], (string)sent[0]["message"]));
        Assert.Equal(("image", ChatM.Cfg.BaseUrl + "file/" + file), ((string)sent[1]["type"], (string)sent[1]["message"]));

        var text = Success(to, r => r.Detail.Body == "Ini fotonya");
        // Success records use Cmd "Account". They carry the reply's Data.Id and the agent note
        // back with the channel name.
        Assert.Equal(("Account", 7001L, "42", "WhatsApp"), (text.Cmd, text.Data.Id, text.Detail.Note, text.Data.ChannelNm));
        var image = Success(to, r => r.Detail.BodyType == 3);
        Assert.Equal((7001L, "42"), (image.Data.Id, image.Detail.Note));
    }

    [Fact]
    public void ChatbotCloudPayloadsAreSentAsTheCodeBuildsThem()
    {
        var to = Worker.Phone();
        var choice = new { type = "choice", payload = new { text = "Pilih warna", options = new[] { new { label = "Merah", value = "1" }, new { label = "Biru", value = "2" } } } };
        var image = new { type = "image", payload = new { imageUrl = ChatM.Cfg.BaseUrl + "file/" + Worker.Upload("image/png", "menu.png", Worker.Png) } };
        // With Source "BotpressCloud", the JSON payload in Data.Body is what gets sent. A choice
        // payload becomes one text that lists each label with the value to type, as checked below.
        worker.Publish(Reply(to, 7002, "", source: "BotpressCloud", data: JsonConvert.SerializeObject(choice)));
        worker.Publish(Reply(to, 7002, "", source: "BotpressCloud", data: JsonConvert.SerializeObject(image)));

        var sent = Worker.WaitSent(to, 2);
        Assert.Equal("helpdesk: Pilih warna\n- Merah\n    ketik \"1\"\n- Biru\n    ketik \"2\"", (string)sent[0]["message"]);
        Assert.Equal(("image", image.payload.imageUrl), ((string)sent[1]["type"], (string)sent[1]["message"]));
    }

    [Fact]
    public void RefusedSendIsRecordedAsFailed()
    {
        // A recipient that is neither a phone number nor a group is refused. The failure is
        // recorded with its reason in Detail.Subject.
        worker.Publish(Reply("not-a-number", 7003, "halo"));

        var failed = worker.Record(r => r.Source == "Failed" && r.Data.Id == 7003);
        Assert.Equal(("Account", "not-a-number", "halo", 1), (failed.Cmd, failed.ToId, failed.Detail.Body, failed.Detail.BodyType));
        Assert.Contains("neither a phone number nor a group", failed.Detail.Subject);
        // The refused reply must not be left in ChatM.ListPsnRbtWa.
        Assert.DoesNotContain(ChatM.ListPsnRbtWa.ToList(), p => p.IdTo == "not-a-number");
    }

    [Fact]
    public void LocationBecomesAMapLinkAndFilesAreTypedByExtension()
    {
        var to = Worker.Phone();
        var clip = Worker.Upload("video/mp4", "clip.mp4", Worker.Png);
        var report = Worker.Upload("application/pdf", "report.pdf", Worker.Png);
        var photo = Worker.Upload("application/octet-stream", "FOTO.JPG", Worker.Png);
        worker.Publish(Reply(to, 7004, "-6.2[-{=||=}-]106.8", new[] { new { Filename = clip, OriginalName = "clip.mp4" }, new { Filename = report, OriginalName = "" }, new { Filename = photo, OriginalName = "FOTO.JPG" } }));

        var sent = Worker.WaitSent(to, 4);
        Assert.Equal("https://maps.google.com/maps?q=-6.2,106.8&z=21", (string)sent[0]["message"]);
        Assert.Equal(("video", "clip"), ((string)sent[1]["type"], (string)sent[1]["filename"]));
        // A pdf with an empty OriginalName is sent with its URL, minus ".pdf", as its filename.
        Assert.Equal(("pdf", ChatM.Cfg.BaseUrl + "file/" + report.Replace(".pdf", "")), ((string)sent[2]["type"], (string)sent[2]["filename"]));
        // A file uploaded as octet-stream but named .JPG is still sent as an image, because typing
        // goes by extension.
        Assert.Equal(("image", ChatM.Cfg.BaseUrl + "file/" + photo), ((string)sent[3]["type"], (string)sent[3]["message"]));
        Assert.Equal("42", Success(to, r => r.Detail.Body == (string)sent[0]["message"]).Detail.Note);
    }

    [Fact]
    public void EchoesTakeTheOldestPendingReplyOfTheirChat()
    {
        var to = Worker.Phone();
        // Both replies are pending for the same chat. Each echo takes the oldest one, so ids 8001
        // and 8002 come back in publish order.
        worker.Publish(Reply(to, 8001, "pertama"));
        worker.Publish(Reply(to, 8002, "kedua"));

        Assert.Equal(8001L, Success(to, r => r.Detail.Body == "pertama").Data.Id);
        Assert.Equal(8002L, Success(to, r => r.Detail.Body == "kedua").Data.Id);
        // A fromMe message with no pending reply is recorded with id 0 and note "0".
        Worker.Emit("message", Worker.Message(to, "conversation", new { conversation = "dari HP" }, fromMe: true));
        var typed = Success(to, r => r.Detail.Body == "dari HP");
        Assert.Equal((0L, "0"), (typed.Data.Id, typed.Detail.Note));
    }

    [Fact]
    public void OwnMessagesKeepTheirBodyHtmlAndOrderTotal()
    {
        var to = Worker.Phone();
        Worker.Emit("message", Worker.Message(to, "contactMessage", new { contactMessage = new { displayName = "Ani", vcard = "BEGIN:VCARD Ani" } }, fromMe: true));
        // The order total 160000 at offset 100 is recorded as total_harga 1600.0, and the first
        // item gives the quantity 2 and the product name.
        var order = "{\"currency\":\"IDR\",\"reference_id\":\"ORD-1\",\"total_amount\":{\"value\":160000,\"offset\":100},"
            + "\"order\":{\"status\":\"pending\",\"items\":[{\"name\":\"Teh\",\"quantity\":2,\"amount\":{\"value\":80000,\"offset\":100}}]}}";
        Worker.Emit("message", Worker.Message(to, "interactiveMessage", new
        {
            interactiveMessage = new { header = new { }, nativeFlowMessage = new { buttons = new[] { new { name = "review_and_pay", buttonParamsJson = order } } } }
        }, fromMe: true));

        // Own messages keep BodyHtml: a contact card (BodyType 12) holds its vcard, and a
        // review_and_pay order (BodyType 14) holds the summary JSON.
        Assert.Equal("BEGIN:VCARD Ani", Success(to, r => r.Detail.BodyType == 12).Data.BodyHtml);
        var pay = JObject.Parse(Success(to, r => r.Detail.BodyType == 14).Data.BodyHtml);
        Assert.Equal((1600.0, 2, "Teh"), ((double)pay["total_harga"], (int)pay["jumlah_produk"], (string)pay["nama_produk"]));
    }
}
