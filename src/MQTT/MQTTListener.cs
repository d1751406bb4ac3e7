/*
 * Runs an in-process MQTT broker whose publish interceptor hands each message's topic and payload
 * to DataContext.Save. The HTTP side also sends messages into it through Publish. Start must come
 * before Publish, because Publish dereferences the server without a check.
 */
using System.Buffers;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using UIFlow.Server.Database;

namespace UIFlow.Server.MQTT
{
    // The MQTT broker on the standard port 1883; every message published through it is saved.
    public static class MQTTListener
    {
        static MqttServer? server;

        public static void Start()
        {
            server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().Build());
            server.InterceptingPublishAsync += args =>
            {
                // The payload arrives as a buffer sequence, and ToArray copies it into the byte
                // array that the table stores.
                DataContext.Save(args.ApplicationMessage.Topic, args.ApplicationMessage.Payload.ToArray());
                return Task.CompletedTask;
            };
            server.StartAsync().GetAwaiter().GetResult();
        }

        public static void Publish(string topic, byte[] payload)
        {
            var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build();
            // Blocks until the injection task completes, so the caller returns only after the
            // broker has taken the message.
            server!.InjectApplicationMessage(new InjectedMqttApplicationMessage(message)).GetAwaiter().GetResult();
        }

        public static void Stop()
        {
            server?.StopAsync().GetAwaiter().GetResult();
            server?.Dispose();
        }
    }
}
