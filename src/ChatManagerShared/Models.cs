/*
 * Plain data shapes passed between the web app, the RabbitMQ queues and the gateway, plus two
 * small helpers. Only Outbox derives a value, counting its texts and files once in its
 * constructor. IdGenerator2 hands out ids under a lock, so concurrent callers get distinct,
 * growing numbers. RandomGenerator draws from the shared thread-safe Random.
 */
namespace ChatManagerShared
{
    /// <summary>One channel account that a worker serves, with its chatbot settings.</summary>
    public class Account
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Channel { get; set; }
        /// <summary>1 turns the chatbot on.</summary>
        public int BotActive { get; set; }
        public string BotName { get; set; }
        public string BotEngine { get; set; }
        public string BotEndpoint { get; set; }
        public string BotChannel { get; set; }
        public string BotUsername { get; set; }
        public string BotPassword { get; set; }
        public string BotOptions { get; set; }
    }

    /// <summary>The message that travels on the RabbitMQ queues between the web and the workers.</summary>
    public class RabbitMsg
    {
        public long Id { get; set; }
        public long TenantId { get; set; }
        public string Secret { get; set; }
        public string Cmd { get; set; }
        public string Source { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string ToId { get; set; }
        public string ToName { get; set; }
        /// <summary>
        /// Data, Detail and Contact are nested objects that Newtonsoft fills only when the JSON
        /// carries them; otherwise they stay null.
        /// </summary>
        public Campaign Data { get; set; }
        public CampaignResult Detail { get; set; }
        public CampaignContact Contact { get; set; }
        public DateTime Created { get; set; }
    }

    public class Campaign
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public int Status { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int ChannelId { get; set; }
        public string ChannelNm { get; set; }
        public string AccountIds { get; set; }
        public string ListIds { get; set; }
        public string Tags { get; set; }
        public string Subject { get; set; }
        public int ShortLink { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        public string BodyText { get; set; }
        public string BodyHtml { get; set; }
        public string Attachment { get; set; }
        public string DataExcel { get; set; }
        public string DataLookupBy { get; set; }
        public string ColumnExcel { get; set; }
    }

    public class CampaignResult
    {
        public long Id { get; set; }
        public long CampaignId { get; set; }
        public long ContactId { get; set; }
        public string Subject { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        public int Status { get; set; }
        public string Tags { get; set; }
        public int IsRead { get; set; }
        public DateTime? ReadDate { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Sent { get; set; }
        public DateTime Up { get; set; }
        public long ProcessBy { get; set; }
        public string Note { get; set; }
    }

    public class CampaignContact
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string ExtId { get; set; }
        public string Username { get; set; }
        public string AccesHash { get; set; }
    }

    public class IdNama
    {
        public string Id { get; set; }
        public string Nama { get; set; }

        public IdNama(string id, string nama)
        {
            Id = id;
            Nama = nama;
        }
    }

    /// <summary>A file to send: its URL, caption and display name.</summary>
    public class ObsalinFile
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A file stored by the web app, as its upload API answers.</summary>
    public class UploadFile
    {
        /// <summary>
        /// When Newtonsoft reads the upload JSON into this type, FileSize has no member and is
        /// skipped under the default settings.
        /// </summary>
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    /// <summary>A reply sent to the gateway and not yet seen back as a fromMe message.</summary>
    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        /// <summary>
        /// When a send fails, the taken entry's IdPesan is published in the failure record in place
        /// of the campaign id. A fromMe message passes it, with IdAgent and dariCRM, to
        /// RabbitAccount, falling back to 0, "0" and false when no entry matches.
        /// </summary>
        public long IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    /// <summary>One recipient's queued campaign message in the WhatsAppOutbox.</summary>
    public class Outbox
    {
        public long Id { get; set; }
        public string ToId { get; set; }
        public string Nama { get; set; }
        public List<string> Messages { get; set; }
        public List<ObsalinFile> Files { get; set; }
        public bool IsUrgent { get; set; }
        public long Priority { get; set; }
        public long CampaigId { get; set; }
        public long CampaignResultId { get; set; }
        public long SenderAccountId { get; set; }
        public int MessageCount { get; set; }
        /// <summary>
        /// Null when Messages is empty, so an Outbox holding only files has no first message.
        /// </summary>
        public string FirstMessage => Messages.FirstOrDefault();

        public Outbox(long id, string toId, string nama, List<string> messages, List<ObsalinFile> files, bool isUrgent,
            long priority, long campaigId, long campaignResultId, long senderAccountId)
        {
            Id = id;
            ToId = toId;
            Nama = nama;
            Messages = messages;
            Files = files;
            IsUrgent = isUrgent;
            Priority = priority;
            CampaigId = campaigId;
            CampaignResultId = campaignResultId;
            SenderAccountId = senderAccountId;
            // Computed once, so later changes to Messages or Files do not update it, and null
            // lists throw here; two texts and one file give 3.
            MessageCount = messages.Count + files.Count;
        }
    }

    /// <summary>
    /// Next's upper bound is exclusive, hence the + 1 that makes max reachable. Math.Max turns a
    /// reversed range into min alone: RandomNumber(5, 2) calls Next(5, 6) and returns 5.
    /// </summary>
    public class RandomGenerator
    {
        /// <summary>A random whole number from min to max, both included.</summary>
        public int RandomNumber(int min, int max) => Random.Shared.Next(min, Math.Max(min, max) + 1);
    }

    /// <summary>Unique ids that only grow: the clock's ticks, bumped when two calls meet.</summary>
    public static class IdGenerator2
    {
        /// <summary>
        /// The last id handed out; it starts at 0, so the first call returns the current ticks.
        /// </summary>
        private static long _last;
        private static readonly object _lock = new();

        public static long NextId()
        {
            // The lock makes the read, compare and write of _last one step, so two threads cannot
            // both return the same value.
            lock (_lock)
            {
                // Ticks are 100-nanosecond units, so calls in the same tick, or after the clock
                // steps back, would repeat. Taking last + 1 instead keeps ids strictly increasing:
                // last 1000 with ticks 1000 gives 1001.
                _last = Math.Max(DateTime.UtcNow.Ticks, _last + 1);
                return _last;
            }
        }
    }
}
