using System;
using System.Text.Json;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace NationalInstruments.Skyline.AkkaUtilities
{
    /// <summary>
    /// A receive actor joined to the message bus, a RabbitMQ broker on this machine. Each actor
    /// reads its own exclusive queue, open while it runs; what arrives there, and the requests
    /// that the bus hands back, come to the actor as <see cref="GenericMessage"/>. Messages go
    /// out as JSON, with their type name as the AMQP type and as the routing key.
    /// </summary>
    public abstract class SkylineReceiveActor : ReceiveActor
    {
        /// <summary>
        /// The exchange of broadcasts and requests; service managers bind their queues to it by
        /// message name.
        /// </summary>
        public const string ExchangeName = "Skyline";

        private static readonly Lazy<IConnection> Connection =
            new Lazy<IConnection>(() => new ConnectionFactory { HostName = "localhost" }.CreateConnection());

        private readonly string _moduleName;
        private IModel _channel;
        private string _queueName;

        protected SkylineReceiveActor(string moduleName)
        {
            _moduleName = moduleName;
        }

        protected override void PreStart()
        {
            var self = Self;
            _channel = Connection.Value.CreateModel();
            _channel.ExchangeDeclare(ExchangeName, ExchangeType.Direct);
            _queueName = _channel.QueueDeclare().QueueName;
            _channel.BasicReturn += (sender, e) => self.Tell(new GenericMessage(e.BasicProperties.Type, e.Body.ToArray(), true));
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += (sender, e) => self.Tell(new GenericMessage(e.BasicProperties.Type, e.Body.ToArray(), false));
            _channel.BasicConsume(_queueName, true, _moduleName, consumer);
        }

        protected override void PostStop()
        {
            _channel?.Close();
        }

        /// <summary>
        /// Handles the answers named <paramref name="messageName"/> that are addressed to this actor.
        /// </summary>
        protected void ReceiveSkylineInstanceMessage<T>(string messageName, Action<GenericMessage> handler)
        {
            Receive<GenericMessage>(handler, m => !m.BasicReturn && m.Name == messageName);
        }

        /// <summary>
        /// Handles the requests of this actor that no service manager took.
        /// </summary>
        protected void ReceiveBasicReturnMessage(Action<GenericMessage> handler)
        {
            Receive<GenericMessage>(handler, m => m.BasicReturn);
        }

        /// <summary>
        /// Sends the message to every service manager that listens for it.
        /// </summary>
        protected void PublishBroadcast(object message)
        {
            Publish(ExchangeName, message.GetType().Name, false, message, _channel.CreateBasicProperties());
        }

        /// <summary>
        /// Sends the message to a service manager that answers this actor alone. The bus hands it
        /// back when none takes it.
        /// </summary>
        /// <returns>The correlation id that the answer carries.</returns>
        protected string PublishRequest(object message)
        {
            var properties = _channel.CreateBasicProperties();
            properties.CorrelationId = Guid.NewGuid().ToString();
            properties.ReplyTo = _queueName;
            Publish(ExchangeName, message.GetType().Name, true, message, properties);
            return properties.CorrelationId;
        }

        /// <summary>
        /// Sends the message to the one destination that it names.
        /// </summary>
        protected void PublishRoutedMessage(RoutedMessage message)
        {
            Publish(string.Empty, message.Destination, false, message, _channel.CreateBasicProperties());
        }

        private void Publish(string exchange, string routingKey, bool mandatory, object message, IBasicProperties properties)
        {
            properties.Type = message.GetType().Name;
            _channel.BasicPublish(exchange, routingKey, mandatory, properties, JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()));
        }
    }
}
