/*
 * Exercises the campaign outbox in two ways. The first test publishes a campaign message on
 * RabbitMQ and follows it through the saved session file and the gateway's send log. The other
 * tests drive a WhatsAppOutbox directly, with its sendMessage delegate swapped for a list append,
 * so each ProcessMessage call can be checked by the strings it adds. All tests share the worker
 * fixture through the "worker" collection, so they run one after another and see the same session
 * file.
 */
using System.Reflection;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrataVel.Tests;

[Collection("worker")]
public class CampaignTests(Worker worker)
{
    /// <summary>
    /// The outbox saves its pending queue here as a JSON array. Tests read it to see what is
    /// waiting and in what order.
    /// </summary>
    private static readonly string SessionFile = ChatM.PathSessions + "WA-1.obsalin";

    /// <summary>
    /// Returns a new outbox with the given interval bounds, plus the list its sends go to. Each
    /// send is written as "to type msg filename" and trimmed, so a plain text ends with its
    /// message.
    /// </summary>
    private static (WhatsAppOutbox, List<string>) Outbox(int min, int max)
    {
        var sends = new List<string>();
        var outbox = new WhatsAppOutbox(min, max);
        outbox.sendMessage = async (idAkun, msg, to, caption, tipeMsg, filename, campaignId, resultId, replyId, participantId) =>
            sends.Add($"{to} {tipeMsg} {msg} {filename}".Trim());
        return (outbox, sends);
    }

    /// <summary>
    /// Filenames are URLs, so the outbox can type each send by extension. Caption is empty and Name
    /// is the bare file name.
    /// </summary>
    private static List<ObsalinFile> Files(params string[] names) =>
        names.Select(n => new ObsalinFile { Filename = "http://files/" + n, Caption = "", Name = n }).ToList();

    [Fact]
    public void CampaignMessageWaitsInTheOutboxThenIsSent()
    {
        var to = Worker.Phone();
        var file = Worker.Upload("image/png", "promo.png", Worker.Png);
        worker.Publish(new RabbitMsg
        {
            Cmd = "Message", Source = "Campaign", ToId = to, ToName = "Budi",
            Data = new Campaign { Id = 9001, Attachment = JsonConvert.SerializeObject(new[] { new { Filename = file, OriginalName = "promo.png" } }) },
            Detail = new CampaignResult { Id = 77, Body = "Promo akhir tahun", ProcessBy = 1 }
        });

        // The recipient must appear in the saved queue before anything goes out, which shows the
        // message was queued and not sent at once.
        Worker.Until(() => File.Exists(SessionFile) && File.ReadAllText(SessionFile).Contains(to));
        Assert.Empty(Worker.Sent(to));
        // WaitSent gets 30 seconds so the send interval can elapse. Two sends are expected: the
        // body text first, then the attachment as an image URL under BaseUrl + "file/".
        var sent = Worker.WaitSent(to, 2, 30);
        Assert.Equal(("text", "Promo akhir tahun"), ((string)sent[0]["type"], (string)sent[0]["message"]));
        Assert.Equal(("image", ChatM.Cfg.BaseUrl + "file/" + file), ((string)sent[1]["type"], (string)sent[1]["message"]));
        // The Success record for the text (BodyType 1) carries the campaign id 9001 back to the
        // web queue.
        Assert.Equal(9001L, worker.Record(r => r.Source == "Success" && r.ToId == to && r.Detail.BodyType == 1).Data.Id);
        // After the sends, the recipient drops out of the saved queue.
        Worker.Until(() => !File.ReadAllText(SessionFile).Contains(to));
    }

    [Fact]
    public async Task UrgentItemsGoFirstInTheSavedQueueAndOnTheWire()
    {
        // Bounds of 60..60 keep the timer from firing, so only the explicit ProcessMessage calls
        // send anything.
        var (outbox, sends) = Outbox(60, 60);
        outbox.AddMessage(new() { new IdNama("620001", "Normal") }, new() { "biasa" }, new(), false, 1, 1, 1);
        // This item differs from the first only in the fourth argument, true instead of false. It
        // is saved ahead of the earlier item, with Priority 1.
        outbox.AddMessage(new() { new IdNama("620002", "Urgent") }, new() { "penting" }, new(), true, 1, 1, 1);

        var saved = JArray.Parse(File.ReadAllText(SessionFile));
        Assert.Equal(new[] { "620002", "620001" }, saved.Select(o => (string)o["ToId"]));
        Assert.Equal(1L, (long)saved[0]["Priority"]);
        // Each ProcessMessage sends one queued item, so two calls empty the queue in urgency
        // order.
        await outbox.ProcessMessage();
        await outbox.ProcessMessage();
        Assert.Equal(new[] { "620002 text penting", "620001 text biasa" }, sends);
    }

    [Fact]
    public void CountdownCanOnlyShorten()
    {
        var (outbox, _) = Outbox(5, 5);
        // The countdown is a private field, so the test reads and writes it by reflection.
        var counter = typeof(WhatsAppOutbox).GetField("CounterNextProcess", BindingFlags.NonPublic | BindingFlags.Instance)!;
        outbox.AddMessage(new() { new IdNama("620003", "A") }, new() { "a" }, new(), false);
        // Worked trace with an interval of 5: after the first add the counter is 5. Set to 3 and
        // add, it stays 3. Set to 40 and add, it drops to 5. Adding a message never lengthens the
        // wait.
        Assert.Equal(5, counter.GetValue(outbox));

        counter.SetValue(outbox, 3);
        outbox.AddMessage(new() { new IdNama("620004", "B") }, new() { "b" }, new(), false);
        Assert.Equal(3, counter.GetValue(outbox));

        counter.SetValue(outbox, 40);
        outbox.AddMessage(new() { new IdNama("620005", "C") }, new() { "c" }, new(), false);
        Assert.Equal(5, counter.GetValue(outbox));
    }

    [Fact]
    public async Task FilesFollowTheTextsTypedByExtension()
    {
        var (outbox, sends) = Outbox(60, 60);
        // Texts go before files. .mp4 is sent as video and .pdf as pdf, each with its name minus
        // extension as filename. Uppercase .JPG is still sent as image, with no filename.
        outbox.AddMessage(new() { new IdNama("620006", "A") }, new() { "katalog" }, Files("clip.mp4", "harga.pdf", "FOTO.JPG"), false);
        await outbox.ProcessMessage();
        Assert.Equal(new[] { "620006 text katalog", "620006 video http://files/clip.mp4 clip", "620006 pdf http://files/harga.pdf harga", "620006 image http://files/FOTO.JPG" }, sends);
    }

    [Fact]
    public async Task NoRecipientLosesItsTexts()
    {
        var (outbox, sends) = Outbox(60, 60);
        outbox.AddMessage(new() { new IdNama("620007", "A"), new IdNama("620008", "B") }, new() { "promo" }, new(), false);
        // One AddMessage with two recipients queues a text for each. The empty text in the second
        // message is not sent, while "isi" and the pdf go out in a single ProcessMessage, which
        // gives three calls for four sends.
        outbox.AddMessage(new() { new IdNama("620009", "C") }, new() { "", "isi" }, Files("harga.pdf"), false);
        for (var i = 0; i < 3; i++) await outbox.ProcessMessage();
        Assert.Equal(new[] { "620007 text promo", "620008 text promo", "620009 text isi", "620009 pdf http://files/harga.pdf harga" }, sends);
    }
}
