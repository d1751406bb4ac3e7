using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using UIFlow.Server.Database;
using UIFlow.Server.MQTT;

namespace UIFlow.Server.API
{
    // HTTP on http://ip:port/: the URL path is an MQTT topic. POST publishes the body to it,
    // GET answers its last payload.
    public static class APIListener
    {
        static HttpListener? listener;

        public static void Start(string ip, int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add($"http://{ip}:{port}/");
            listener.Start();
            Task.Run(() => Serve(listener));
        }

        public static void Stop()
        {
            listener?.Close();
        }

        static async Task Serve(HttpListener current)
        {
            try
            {
                while (true)
                    Answer(await current.GetContextAsync());
            }
            catch (Exception)
            {
                // Stop closed the listener.
            }
        }

        static void Answer(HttpListenerContext context)
        {
            var topic = context.Request.Url!.AbsolutePath.Substring(1);
            var response = context.Response;
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    MQTTListener.Publish(topic, body.ToArray());
                }
                else
                {
                    var payload = DataContext.Load(topic);
                    if (payload == null)
                        response.StatusCode = 404;
                    else
                        response.OutputStream.Write(payload);
                }
            }
            catch (Exception e)
            {
                // A topic that can't be published to, such as an empty one or a wildcard.
                Console.WriteLine(e.Message);
                response.StatusCode = 400;
            }
            response.Close();
        }
    }
}
