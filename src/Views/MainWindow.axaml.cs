/*
 * Checks for an update once the window loads by fetching a remote version string and comparing it
 * with the local app.info file, which lives in the work directory or, on macOS, the user's
 * Application Support folder. A mismatch opens a modal update dialog, and when it reports
 * completion the new version is saved and the main view's log box announces it. Any failure,
 * including a missing local app.info, is only written to the console.
 */
using System;
using Avalonia.Controls;
using System.Net.Http;
using Avalonia.Interactivity;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using UIFlow.Server.Utils;
using UIFlow.Server.ViewModels;
using Avalonia.Threading;

namespace UIFlow.Server.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Running after load gives the dialog a shown owner window.
            Loaded += async (object? obj, RoutedEventArgs e) =>
            {
                await CheckUpdate();
            };
        }

        private async System.Threading.Tasks.Task CheckUpdate()
        {
            try
            {
                using var client = new HttpClient();
                // APP_INFO_URL overrides the default endpoint, and the whole response body is
                // taken as the version.
                using var response = await client.GetAsync(Environment.GetEnvironmentVariable("APP_INFO_URL") ?? "https://static-cdn.example/uiflow-local-server/app.info");
                if (response.IsSuccessStatusCode)
                {
                    var version = await response.Content.ReadAsStringAsync();

                    string dir = Env.GetWorkDir();
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        dir = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "UIFlow.Server.Desktop"));
                    }
                    var current = await File.ReadAllTextAsync(Path.Combine(dir, "app.info"), CancellationToken.None);
                    // Surrounding whitespace and letter case are ignored, so "v1.2\n" matches
                    // "V1.2".
                    if (version.Trim().ToUpper() != current.Trim().ToUpper())
                    {
                        var uw = new UpdateWindow
                        {
                            DataContext = new UpdateWindowModel(),
                            Version = version.Trim(),
                        };
                        uw.Updated += async () =>
                        {
                            uw.Close();
                            // The version is recorded only after Updated fires, so closing the
                            // dialog without updating prompts again on the next launch.
                            await File.WriteAllTextAsync(Path.Combine(dir, "app.info"), version.Trim(), CancellationToken.None);
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                var log = this.MainView.FindControl<TextBox>("LogTextBox");
                                log.Text = "Update completed!\n";
                            });
                        };
                        await uw.ShowDialog(this);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
