/*
 * Checks how incoming contact messages become "Contact" records on the web queue. Each test emits
 * a gateway "message" event and waits for its record. Send tags every message with a fresh key id
 * and matches the record whose Data.BodyText starts with it, so records from the same chat cannot
 * be confused. The assertions pin how text, quotes, groups, media, contact cards and order
 * messages map onto RabbitMsg fields and BodyType codes.
 */
using BrataVel;
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrataVel.Tests;

[Collection("worker")]
public class ContactMessageTests(Worker worker)
{
    /// <summary>
    /// Media travels inline as a data URL, such as "data:image/png;base64,..." followed by the
    /// bytes.
    /// </summary>
    private static string DataUrl(string mime, byte[] bytes) => $"data:{mime};base64,{Convert.ToBase64String(bytes)}";

    private RabbitMsg Send(string chat, string type, object message, string participant = null)
    {
        var keyId = Worker.NewId();
        Worker.Emit("message", Worker.Message(chat, type, message, participant: participant, keyId: keyId));
        // The worker puts the message's key id at the start of Data.BodyText, which is how the
        // record is found.
        return worker.Record(r => r.Cmd == "Contact" && r.Data.BodyText.StartsWith(keyId));
    }

    [Fact]
    public void ContactTextBecomesAnInboxRecordOnTheWebQueue()
    {
        var chat = Worker.Phone();
        var record = Send(chat, "conversation", new { conversation = "saya mau pesan" });

        Assert.Equal(("Contact", "InboxCRM", chat, "Budi"), (record.Cmd, record.Source, record.SenderId, record.SenderName));
        Assert.Equal(Program._lstUser["1"].user.id.Split(':')[0], record.ToId);
        Assert.Equal(("saya mau pesan", 1, 1), (record.Detail.Body, record.Detail.BodyType, record.Detail.Status));
        Assert.Equal(("WhatsApp", 1L, "Budi"), (record.Data.ChannelNm, record.Detail.ProcessBy, record.Contact.Name));

        // An empty messageContextInfo must not change the body or the recipient.
        var withContext = Send(chat, "conversation", new { conversation = "masih ada?", messageContextInfo = new { } });
        Assert.Equal(("masih ada?", record.ToId), (withContext.Detail.Body, withContext.ToId));
    }

    [Fact]
    public void QuotedReplyCarriesTheQuotedIdAndStatus11()
    {
        var record = Send(Worker.Phone(), "extendedTextMessage", new
        {
            extendedTextMessage = new { text = "yang ini", contextInfo = new { stanzaId = "QUOTED1", quotedMessage = new { conversation = "katalog" } } }
        });
        // The quoted message's stanzaId is appended to BodyText after "[-|<=IdAlias=>|-]", and
        // Status becomes 11 instead of 1.
        Assert.EndsWith("[-|<=IdAlias=>|-]QUOTED1", record.Data.BodyText);
        Assert.Equal(("yang ini", 11), (record.Detail.Body, record.Detail.Status));
    }

    [Fact]
    public void GroupMessageCarriesTheGroupAndItsSubject()
    {
        var group = "120363" + Random.Shared.Next(100000, 999999) + "@g.us";
        // Registers the group's subject and description with the gateway, so the worker can look
        // them up when the group's message arrives.
        Worker.Post("stub/group", new { id = group, subject = "Reseller Jakarta", desc = "grup reseller" });
        var record = Send(group, "conversation", new { conversation = "stok ada?" }, participant: "6281299@s.whatsapp.net");

        // For groups, Desc is "grup", then the separator, then JSON holding the participant's
        // phone as Author and the group description as Desc.
        Assert.StartsWith("grup[-|<=GrupWA=>|-]", record.Data.Desc);
        var desc = JObject.Parse(record.Data.Desc.Split("[-|<=GrupWA=>|-]")[1]);
        Assert.Equal(("6281299", "grup reseller"), ((string)desc["Author"], (string)desc["Desc"]));
        // For a group, both the sender name and the contact name come from the group subject, not
        // from pushName.
        Assert.Equal(("Reseller Jakarta", "Reseller Jakarta"), (record.SenderName, record.Contact.Name));
    }

    [Fact]
    public void MediaIsUploadedOrReplacedByItsPlaceholder()
    {
        // An image is uploaded. Detail.Body becomes JSON with the stored Filename, the caption
        // goes to Data.Body, and BodyType is 3.
        var image = Send(Worker.Phone(), "imageMessage", new { imageMessage = new { url = DataUrl("image/png", Worker.Png), mimetype = "image/png", caption = "foto" } });
        var uploaded = JObject.Parse(image.Detail.Body);
        Assert.Equal((3, "foto"), (image.Detail.BodyType, image.Data.Body));
        // Downloading the stored file proves the bytes were uploaded unchanged.
        Assert.Equal(Worker.Png, Worker.Stub.GetByteArrayAsync("file/" + uploaded["Filename"]).Result);

        // A document gets BodyType 5 and keeps its fileName as OriginalName.
        var document = Send(Worker.Phone(), "documentMessage", new { documentMessage = new { url = DataUrl("application/pdf", Worker.Png), mimetype = "application/pdf", fileName = "invoice.pdf" } });
        Assert.Equal((5, "invoice.pdf"), (document.Detail.BodyType, (string)JObject.Parse(document.Detail.Body)["OriginalName"]));

        // Without a url, nothing is uploaded: the body holds the "File Not Support" placeholder
        // and the image type 3 is kept.
        var gone = Send(Worker.Phone(), "imageMessage", new { imageMessage = new { mimetype = "image/jpeg" } });
        Assert.Equal(("File Not Support", 3), ((string)JObject.Parse(gone.Detail.Body)["OriginalName"], gone.Detail.BodyType));

        // A 1,100,000-byte video is not uploaded. It is recorded with BodyType 17 and a null body.
        var tooBig = Send(Worker.Phone(), "videoMessage", new { videoMessage = new { url = DataUrl("video/mp4", new byte[1_100_000]), mimetype = "video/mp4" } });
        Assert.Equal((17, null), (tooBig.Detail.BodyType, tooBig.Detail.Body));
    }

    [Fact]
    public void ContactsArrayKeepsEveryVcardAndTheFirstName()
    {
        var record = Send(Worker.Phone(), "contactsArrayMessage", new
        {
            contactsArrayMessage = new { contacts = new[] { new { displayName = "Ani", vcard = "BEGIN:VCARD A" }, new { displayName = "Dodi", vcard = "BEGIN:VCARD D" } } }
        });
        // BodyHtml is the JSON array of every vcard, then "[-<=|[]|=>-]", then the first contact's
        // displayName only. BodyType is 13.
        Assert.Equal("[\"BEGIN:VCARD A\",\"BEGIN:VCARD D\"][-<=|[]|=>-]Ani", record.Data.BodyHtml);
        Assert.Equal(13, record.Detail.BodyType);
    }

    [Fact]
    public void OrderStatusBecomesTheInboxTextKey()
    {
        var record = Send(Worker.Phone(), "interactiveMessage", new
        {
            interactiveMessage = new
            {
                body = new { text = "Paket dikirim" },
                nativeFlowMessage = new { buttons = new[] { new { name = "review_order", buttonParamsJson = "{\"currency\":\"IDR\",\"reference_id\":\"ORD-9\",\"order\":{\"status\":\"shipped\"}}" } } }
            }
        });
        // Order status "shipped" becomes the key "Site.Inbox.StatusShipped", placed on its own
        // line before the body text. The order's reference_id reaches BodyHtml as id_pesanan.
        Assert.Equal(("Site.Inbox.StatusShipped\nPaket dikirim", 1), (record.Detail.Body, record.Detail.BodyType));
        Assert.Equal("ORD-9", (string)JObject.Parse(record.Data.BodyHtml)["id_pesanan"]);
    }
}
