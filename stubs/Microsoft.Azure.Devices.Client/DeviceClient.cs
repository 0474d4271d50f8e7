// Replacement for the Azure IoT device SDK's DeviceClient (the SDK is not served here).
// Written from the client's callers: it speaks the IoT Hub's MQTT topics to any MQTT broker
// (mosquitto on 127.0.0.1 stands in for the hub), using MQTTnet.
using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Azure.Devices.Client.Exceptions;
using MQTTnet;

namespace Microsoft.Azure.Devices.Client
{
    public enum TransportType
    {
        Mqtt
    }

    public delegate Task<MethodResponse> MethodCallback(MethodRequest methodRequest, object userContext);

    public class MethodRequest
    {
        public MethodRequest(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public byte[] Data { get; }
    }

    public class MethodResponse
    {
        public MethodResponse(byte[] result, int status)
        {
            Result = result;
            Status = status;
        }

        public byte[] Result { get; }
        public int Status { get; }
    }

    public class Message
    {
        private readonly byte[] _bytes;

        public Message(byte[] byteArray)
        {
            _bytes = byteArray;
        }

        public byte[] GetBytes()
        {
            return _bytes;
        }
    }

    public class DeviceClient : IDisposable
    {
        private const string MethodTopicPrefix = "$iothub/methods/POST/";

        private readonly IMqttClient _client;
        private readonly MqttClientOptions _options;
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<string, (MethodCallback Callback, object Context)> _handlers = new();
        private bool _subscribed;

        public string DeviceId { get; }

        private DeviceClient(string host, int port, string deviceId)
        {
            DeviceId = deviceId;
            _client = new MqttClientFactory().CreateMqttClient();
            _options = new MqttClientOptionsBuilder()
                .WithTcpServer(host, port)
                .WithClientId(deviceId)
                .Build();
            _client.ApplicationMessageReceivedAsync += e =>
            {
                var message = e.ApplicationMessage;
                var payload = message.Payload.ToArray();
                _ = Task.Run(() => HandleMethodAsync(message.Topic, payload));
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// Only HostName, with an optional ":port" that defaults to 1883, and DeviceId are read.
        /// The transportType argument, SharedAccessKey and any other parts are ignored, and the
        /// connection is plain MQTT with no TLS and no credentials, unlike the SDK, which
        /// authenticates to the hub over TLS.
        /// </summary>
        public static DeviceClient CreateFromConnectionString(string connectionString, TransportType transportType)
        {
            var parts = (connectionString ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(i => i.Split('=', 2))
                .Where(i => i.Length == 2)
                .ToDictionary(i => i[0].Trim(), i => i[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (!parts.TryGetValue("HostName", out var hostName) || !parts.TryGetValue("DeviceId", out var deviceId))
            {
                throw new ArgumentException("The connection string must contain HostName and DeviceId");
            }
            var hostPort = hostName.Split(':', 2);
            var port = hostPort.Length == 2 ? int.Parse(hostPort[1]) : 1883;
            return new DeviceClient(hostPort[0], port, deviceId);
        }

        public async Task SetMethodHandlerAsync(string methodName, MethodCallback methodHandler, object userContext)
        {
            await EnsureConnectedAsync();
            _handlers[methodName] = (methodHandler, userContext);
            if (!_subscribed)
            {
                await _client.SubscribeAsync(MethodTopicPrefix + "#");
                _subscribed = true;
            }
        }

        public async Task SendEventAsync(Message message)
        {
            await EnsureConnectedAsync();
            await _client.PublishBinaryAsync($"devices/{DeviceId}/messages/events/", message.GetBytes());
        }

        public async Task CloseAsync()
        {
            if (_client.IsConnected)
            {
                await _client.DisconnectAsync();
            }
        }

        public void Dispose()
        {
            _client.Dispose();
            _connectLock.Dispose();
        }

        /// <summary>
        /// Failed connections are not retried here, unlike the SDK, which applies a default retry
        /// policy; a refusal from the broker surfaces at once as a non-transient
        /// IotHubCommunicationException.
        /// </summary>
        private async Task EnsureConnectedAsync()
        {
            await _connectLock.WaitAsync();
            try
            {
                if (!_client.IsConnected)
                {
                    try
                    {
                        await _client.ConnectAsync(_options);
                    }
                    catch (MQTTnet.Adapter.MqttConnectingFailedException ex)
                    {
                        // the broker answered and refused: trying again won't help
                        throw new IotHubCommunicationException($"Connection refused: {ex.Message}", false, ex);
                    }
                    if (_subscribed)
                    {
                        await _client.SubscribeAsync(MethodTopicPrefix + "#");
                    }
                }
            }
            finally
            {
                _connectLock.Release();
            }
        }

        // topic: $iothub/methods/POST/{name}/?$rid={rid}
        private async Task HandleMethodAsync(string topic, byte[] payload)
        {
            if (!topic.StartsWith(MethodTopicPrefix))
            {
                return;
            }
            var rest = topic.Substring(MethodTopicPrefix.Length);
            var name = rest.Split('/')[0];
            var ridIndex = rest.IndexOf("$rid=", StringComparison.Ordinal);
            var rid = ridIndex < 0 ? "" : rest.Substring(ridIndex + 5);
            MethodResponse response;
            if (_handlers.TryGetValue(name, out var handler))
            {
                response = await handler.Callback(new MethodRequest(name, payload), handler.Context);
            }
            else
            {
                response = new MethodResponse(Encoding.UTF8.GetBytes($"{{\"message\":\"Method [{name}] not registered\"}}"), 501);
            }
            await _client.PublishBinaryAsync($"$iothub/methods/res/{response.Status}/?$rid={rid}", response.Result);
        }
    }
}
