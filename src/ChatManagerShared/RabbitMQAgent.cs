using System.Text;
using RabbitMQ.Client;

namespace ChatManagerShared
{
    /// <summary>
    /// Declares one queue on the connection and publishes JSON records. Each call takes a channel
    /// of its own and closes it, so no channel stays open per record.
    /// </summary>
    public class RabbitMQAgent
    {
        private readonly IConnection _connection;
        private readonly bool _durable;

        public RabbitMQAgent(IConnection connection, Account account, string queue, bool durable, bool auto_delete, bool exlusive, IDictionary<string, object?> arg)
        {
            _connection = connection;
            _durable = durable;
            using var channel = connection.CreateModel();
            channel.QueueDeclare(queue, durable, exlusive, auto_delete, arg);
        }

        public void BasicPublish(string exchange, string routingKey, string replyTo, string body)
        {
            using var channel = _connection.CreateModel();
            var properties = channel.CreateBasicProperties();
            properties.ContentType = "application/json";
            properties.Persistent = _durable;
            if (replyTo != null) properties.ReplyTo = replyTo;
            channel.BasicPublish(exchange, routingKey, properties, Encoding.UTF8.GetBytes(body));
        }
    }
}
