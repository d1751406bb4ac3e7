/*
 * Drives the app headlessly from end to end. The tests check the main window's initial state and a
 * start–stop cycle in which HTTP and MQTT clients exchange messages through the server. They also
 * run the update check against a one-shot local HttpListener. The tests share uiflow.db and
 * app.info in the work folder: the server test deletes the database first, and the update test
 * restores app.info afterwards. Until drives asynchronous UI work by running dispatcher jobs
 * between polls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MQTTnet;
using MQTTnet.Protocol;
using UIFlow.Server;
using UIFlow.Server.Utils;
using UIFlow.Server.ViewModels;
using UIFlow.Server.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(UIFlow.Server.Tests.JobTests))]

namespace UIFlow.Server.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The assembly attribute names this class, so the headless test platform calls this method
        /// to build the App without a display.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, and stopping the listener frees that port
            // for the test to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Serves one answer with the given version, as the update host would, and points APP_INFO_URL at it.
        static HttpListener ServeVersion(string version)
        {
            var host = new HttpListener();
            var url = $"http://127.0.0.1:{FreePort()}/";
            host.Prefixes.Add(url);
            host.Start();
            // Only the first request is answered, so each ServeVersion serves a single version
            // check.
            _ = Task.Run(async () =>
            {
                var context = await host.GetContextAsync();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(version));
                context.Response.Close();
            });
            // The variable is set only after Start, so the host already accepts connections by the
            // time a window reads it.
            Environment.SetEnvironmentVariable("APP_INFO_URL", url + "app.info");
            return host;
        }

        static void Click(Control owner, string name) =>
            owner.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        static async Task Until(Func<bool> done)
        {
            // Polls up to 100 times with 50 ms pauses, about five seconds, running queued
            // UI-thread jobs on each pass. The final assert fails the test on timeout.
            for (var i = 0; i < 100 && !done(); i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(50);
            }
            Assert.True(done());
        }

        [AvaloniaFact]
        public void WindowOpensWithIPListAndStartEnabled()
        {
            var window = new MainWindow { DataContext = new MainViewModel() };
            window.Show();
            var view = window.FindControl<MainView>("MainView")!;

            Assert.Equal("*", view.FindControl<ComboBox>("IPBox")!.Items[0]);
            Assert.True(view.FindControl<Button>("StartButton")!.IsEnabled);
            Assert.False(view.FindControl<Button>("StopButton")!.IsEnabled);
        }

        [AvaloniaFact]
        public async Task StartServesMqttAndApiAndStopClosesBoth()
        {
            // Removing the database makes the later GET results come only from this run.
            File.Delete(Path.Combine(Env.GetWorkDir(), "uiflow.db"));
            var port = FreePort();
            var view = new MainView { DataContext = new MainViewModel { IP = "127.0.0.1", Port = port } };
            new Window { Content = view }.Show();
            Click(view, "StartButton");
            // Checked without waiting, so the click must write this log line synchronously.
            Assert.Equal($"Server run on http://127.0.0.1:{port}.\n", view.FindControl<TextBox>("LogTextBox")!.Text);

            var url = $"http://127.0.0.1:{port}/";
            using var http = new HttpClient();
            using var mqtt = new MqttClientFactory().CreateMqttClient();
            string? received = null;
            mqtt.ApplicationMessageReceivedAsync += e =>
            {
                received = e.ApplicationMessage.ConvertPayloadToString();
                return Task.CompletedTask;
            };
            await mqtt.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).WithClientId("device").Build());
            await mqtt.SubscribeAsync("room/light");

            // An empty topic can't be published; the API answers 400 and goes on serving.
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync(url, new StringContent("x"))).StatusCode);
            // The POST must reach the subscribed client, and Until waits because that delivery is
            // asynchronous.
            var post = await http.PostAsync(url + "room/light", new StringContent("on"));
            Assert.Equal(HttpStatusCode.OK, post.StatusCode);
            await Until(() => received == "on");

            // At QoS 1 the broker acknowledges once the message has been processed.
            await mqtt.PublishStringAsync("room/temp", "21.5", MqttQualityOfServiceLevel.AtLeastOnce);
            // No client subscribes to room/temp, so this value can only come from what the
            // interceptor saved.
            Assert.Equal("21.5", await http.GetStringAsync(url + "room/temp"));
            // A topic that was never published has no row, so Load returns null and the API
            // answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url + "unknown")).StatusCode);
            await mqtt.DisconnectAsync();

            Click(view, "StopButton");
            // After Stop neither port accepts connections, so each connection attempt throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 1883));

            // Started again, it opens the same database and serves what was saved before.
            Click(view, "StartButton");
            Assert.Equal("21.5", await http.GetStringAsync(url + "room/temp"));
            Click(view, "StopButton");
        }

        [AvaloniaFact]
        public async Task NewerVersionOpensUpdateWindowAndUpdateStoresIt()
        {
            var appInfo = Path.Combine(Env.GetWorkDir(), "app.info");
            // Kept so that finally can restore the version file that the update overwrites.
            var original = File.ReadAllText(appInfo);
            using var host = ServeVersion("9.9.9\n");
            try
            {
                var window = new MainWindow { DataContext = new MainViewModel() };
                window.Show();
                // The update window is taken as the only window owned by the main window once the
                // check finishes.
                await Until(() => window.OwnedWindows.Count == 1);
                var update = (UpdateWindow)window.OwnedWindows[0];
                Assert.Equal("9.9.9", update.Version);

                Click(update, "UpdateButton");
                var log = window.FindControl<MainView>("MainView")!.FindControl<TextBox>("LogTextBox")!;
                await Until(() => log.Text == "Update completed!\n");
                // The served "9.9.9\n" must be stored as "9.9.9", without the newline.
                Assert.Equal("9.9.9", File.ReadAllText(appInfo));
            }
            finally
            {
                Environment.SetEnvironmentVariable("APP_INFO_URL", null);
                File.WriteAllText(appInfo, original);
            }
        }

        [AvaloniaFact]
        public async Task SameVersionWithOtherSpacingOpensNoDialog()
        {
            var original = File.ReadAllText(Path.Combine(Env.GetWorkDir(), "app.info"));
            // Padding the current version with spaces and a newline checks that the comparison
            // ignores surrounding whitespace.
            using var host = ServeVersion($" {original.Trim()} \n");
            try
            {
                var window = new MainWindow { DataContext = new MainViewModel() };
                window.Show();
                // The absence of a window can't be polled for, so the test waits a fixed second
                // and runs pending jobs before checking.
                await Task.Delay(1000);
                Dispatcher.UIThread.RunJobs();
                Assert.Empty(window.OwnedWindows);
            }
            finally
            {
                Environment.SetEnvironmentVariable("APP_INFO_URL", null);
            }
        }
    }
}
