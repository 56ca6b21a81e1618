/*
 * Shared fixture for the "worker" collection. It opens a RabbitMQ connection, declares the web and
 * worker queues, clears the web queue and keeps every record that arrives there. It then starts
 * Program.Main for account 1 on a background task and waits until the worker is ready. Tests reach
 * the worker through Publish on its queue and through HTTP paths at BaseUrl that emit gateway
 * events, report sends and take uploads. Until is the polling loop the other helpers build on, and
 * Dispose signals Program.ExitEvent and closes the connection.
 */
using System.Collections.Concurrent;
using System.Text;
using BrataVel;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace BrataVel.Tests;

/// <summary>
/// One Worker is created for the collection, and its tests run one at a time.
/// </summary>
[CollectionDefinition("worker")]
public class WorkerCollection : ICollectionFixture<Worker> { }

/// <summary>
/// The worker for account 1, started through its entry point, with the stand-in server and
/// RabbitMQ that scripts/services.sh starts. Every record on the web queue is kept in Records.
/// </summary>
public class Worker : IDisposable
{
    public static readonly HttpClient Stub = new() { BaseAddress = new Uri(ChatM.Cfg.BaseUrl) };
    public static readonly string WebQueue = ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain;
    /// <summary>
    /// The worker queue name ends in "-1", account 1's id, which is also what Main is started with.
    /// </summary>
    public static readonly string WorkerQueue = "WhatsApp-" + ChatM.Cfg.Rabbit_Domain + "-1";
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
    public readonly ConcurrentQueue<RabbitMsg> Records = new();
    private readonly IConnection _connection;
    private readonly IModel _channel;

    public Worker()
    {
        _connection = new ConnectionFactory { HostName = ChatM.Cfg.Rabbit_Host, Port = ChatM.Cfg.Rabbit_Port }.CreateConnection();
        _channel = _connection.CreateModel();
        // Declared with the same x-message-ttl argument the worker uses, because RabbitMQ rejects
        // redeclaring a queue with different arguments.
        _channel.QueueDeclare(WebQueue, true, false, false, new Dictionary<string, object> { ["x-message-ttl"] = ChatM.RabbitExpired });
        _channel.QueueDeclare(WorkerQueue, true, false, false, new Dictionary<string, object>());
        // Clearing the queue first keeps Record from matching records left over from earlier runs.
        _channel.QueuePurge(WebQueue);
        var consumer = new EventingBasicConsumer(_channel);
        consumer.Received += (_, ea) => Records.Enqueue(JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(ea.Body.Span)));
        _channel.BasicConsume(WebQueue, true, consumer);

        // Main does not return while the worker runs, so it is started on a task. Setup waits up
        // to 30 seconds for account 1's user and the Outbox.
        Task.Run(() => Program.Main(new[] { "1" }));
        Until(() => Program._lstUser.ContainsKey("1") && Program.Outbox != null, 30);
    }

    public static void Until(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 100 ms and throws TimeoutException once the deadline passes with the
        // condition still false.
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            Thread.Sleep(100);
        }
    }

    public RabbitMsg Record(Func<RabbitMsg, bool> match, int seconds = 15)
    {
        RabbitMsg found = null;
        Until(() => (found = Records.FirstOrDefault(match)) != null, seconds);
        return found;
    }

    public static JObject Post(string path, object body)
    {
        var response = Stub.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
        var text = response.Content.ReadAsStringAsync().Result;
        // An empty response body gives null rather than a parse error.
        return text == "" ? null : JObject.Parse(text);
    }

    public static void Emit(string name, object data) => Post("stub/emit", new { @event = name, data });

    /// <summary>The sends the stand-in gateway took for the recipient, in order.</summary>
    public static List<JObject> Sent(string to) =>
        JArray.Parse(Stub.GetStringAsync("stub/sent").Result).Cast<JObject>().Where(s => (string)s["to"] == to).ToList();

    public static List<JObject> WaitSent(string to, int count, int seconds = 20)
    {
        // Waits for at least count sends and then returns all of them, which may be more.
        Until(() => Sent(to).Count >= count, seconds);
        return Sent(to);
    }

    /// <summary>Uploads a file to the stand-in web app; returns its stored name.</summary>
    public static string Upload(string mimeType, string name, byte[] bytes) =>
        (string)Post("Inbox/UploadFile/ConvertBase64ToFile", new { Base64 = Convert.ToBase64String(bytes), MimeType = mimeType, Name = name })["Filename"];

    public void Publish(RabbitMsg msg) => _channel.BasicPublish("", WorkerQueue, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg)));

    /// <summary>
    /// "628" plus nine digits, such as 628123456789. Each call gives a new chat, so tests do not
    /// see each other's sends.
    /// </summary>
    public static string Phone() => "628" + Random.Shared.NextInt64(100000000, 999999999);

    /// <summary>
    /// The first 16 hex digits of a new GUID, in upper case.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..16].ToUpper();

    /// <summary>A gateway "message" event from the chat.</summary>
    public static object Message(string chat, string type, object message, bool fromMe = false, string participant = null, string keyId = null) => new
    {
        id = chat.Contains('@') ? chat : chat + "@s.whatsapp.net",
        messageType = type,
        pushName = "Budi",
        key = new { id = keyId ?? NewId(), remoteJid = chat, fromMe, participant },
        message
    };

    public void Dispose()
    {
        // Signals Program.Main to stop before the RabbitMQ connection is closed.
        Program.ExitEvent.Set();
        _connection.Close();
    }
}
