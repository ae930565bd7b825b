// Stand-in for the HiveMQtt client library (not served here): the members the middleware calls,
// working over the served MQTTnet client.
using System.Buffers;
using System.Net.Sockets;
using HiveMQtt.Client.Events;
using HiveMQtt.Client.Options;
using HiveMQtt.Client.Results;
using HiveMQtt.MQTT5.Types;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;

namespace HiveMQtt.MQTT5.Types
{
    public enum QualityOfService { AtMostOnceDelivery, AtLeastOnceDelivery, ExactlyOnceDelivery }

    public class TopicFilter
    {
        public TopicFilter(string topic, QualityOfService qos) { Topic = topic; QoS = qos; }
        public string Topic { get; }
        public QualityOfService QoS { get; }
    }

    public class MQTT5PublishMessage
    {
        public string? Topic { get; set; }
        public byte[]? Payload { get; set; }
        public string? PayloadAsString => Payload == null ? null : System.Text.Encoding.UTF8.GetString(Payload);
    }
}

namespace HiveMQtt.Client.Options
{
    public class HiveMQClientOptions
    {
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 1883;
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public bool AutomaticReconnect { get; set; }
        public int KeepAlive { get; set; } = 60;
        public bool PreferIPv6 { get; set; }
    }
}

namespace HiveMQtt.Client.Events
{
    /// <summary>
    /// Empty in this stub; the library's AfterConnectEventArgs carries the ConnectResult.
    /// </summary>
    public class AfterConnectEventArgs : EventArgs { }

    public class OnMessageReceivedEventArgs : EventArgs
    {
        public OnMessageReceivedEventArgs(MQTT5PublishMessage message) { PublishMessage = message; }
        public MQTT5PublishMessage PublishMessage { get; }
    }
}

namespace HiveMQtt.Client.Results
{
    /// <summary>
    /// Empty in this stub; the library's ConnectResult reports the broker's CONNACK, such as its
    /// reason code.
    /// </summary>
    public class ConnectResult { }
}

namespace HiveMQtt.Client
{
    public class HiveMQClient
    {
        private readonly HiveMQClientOptions _options;
        private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();

        public event EventHandler<AfterConnectEventArgs>? AfterConnect;
        public event EventHandler<OnMessageReceivedEventArgs>? OnMessageReceived;

        public HiveMQClient(HiveMQClientOptions options)
        {
            _options = options;
            _client.ApplicationMessageReceivedAsync += e =>
            {
                var message = new MQTT5PublishMessage { Topic = e.ApplicationMessage.Topic, Payload = e.ApplicationMessage.Payload.ToArray() };
                OnMessageReceived?.Invoke(this, new OnMessageReceivedEventArgs(message));
                return Task.CompletedTask;
            };
            _client.DisconnectedAsync += e =>
            {
                if (_options.AutomaticReconnect && e.ClientWasConnected) _ = Reconnect();
                return Task.CompletedTask;
            };
        }

        public async Task<ConnectResult> ConnectAsync()
        {
            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(_options.Host, _options.Port, _options.PreferIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(_options.KeepAlive));
            if (_options.UserName != null) builder.WithCredentials(_options.UserName, _options.Password);
            await _client.ConnectAsync(builder.Build());
            AfterConnect?.Invoke(this, new AfterConnectEventArgs());
            return new ConnectResult();
        }

        /// <summary>
        /// Returns a plain Task here, where the library's SubscribeAsync returns a SubscribeResult.
        /// </summary>
        public Task SubscribeAsync(string topic, QualityOfService qos = QualityOfService.AtMostOnceDelivery)
        {
            return _client.SubscribeAsync(topic, (MqttQualityOfServiceLevel)qos);
        }

        private async Task Reconnect()
        {
            while (!_client.IsConnected)
            {
                await Task.Delay(2000);
                try { await ConnectAsync(); }
                catch (Exception) { }
            }
        }
    }
}
