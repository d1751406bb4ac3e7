/*
 * Code-behind for the server control panel. The start handler opens the database, starts the MQTT
 * and API listeners using the IP and port from the MainViewModel, and logs the address. The stop
 * handler stops both listeners. The two buttons are toggled so only one is enabled at a time,
 * which keeps start and stop calls alternating.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using UIFlow.Server.ViewModels;
using UIFlow.Server.MQTT;
using UIFlow.Server.API;
using UIFlow.Server.Utils;
using UIFlow.Server.Database;
using System.IO;
using System.Runtime.InteropServices;
using System;

namespace UIFlow.Server.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
            // Nothing is running yet, so stop stays disabled until the first start.
            StopButton.IsEnabled = false;
            IPBox.ItemsSource = GetIPs();
        }

        void StartServerHandler(object sender, RoutedEventArgs e) 
        {
        
            var viewModel = this.DataContext as MainViewModel;

            var dir = Env.GetWorkDir();

            // On macOS the database goes in the user's Application Support folder instead of the
            // work directory.
            if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                dir = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "UIFlow.Server.Desktop")); 
            }

            // The database is initialised before either listener starts.
            Database.DataContext.Init(Path.Combine(dir, "uiflow.db"));

            MQTTListener.Start();
            APIListener.Start(viewModel.IP, viewModel.Port);

            LogTextBox.Text += $"Server run on http://{viewModel.IP}:{viewModel.Port}.\n";
            // Moves the caret past the appended line so it sits at the newest message.
            LogTextBox.CaretIndex = LogTextBox.Text.Length;

            StopButton.IsEnabled = true;
            StartButton.IsEnabled = false;
        }

        void StopServerHandler(object sender, RoutedEventArgs e)
        {
            MQTTListener.Stop();
            APIListener.Stop();
            LogTextBox.Text += "Server has been stopped.\n";
            LogTextBox.CaretIndex = LogTextBox.Text.Length;

            StopButton.IsEnabled = false;
            StartButton.IsEnabled = true;
        }

        List<string> GetIPs() {
            var list = new List<string>();
            // The "*" entry always comes first, ahead of the interface addresses.
            list.Add("*");

            var items = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var netItem in items)
            {
                foreach (var ipItem in netItem.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are offered; IPv6 and other families are skipped.
                    if (ipItem.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        list.Add(ipItem.Address.ToString());
                    }
                }
            }

            return list;
        }
    }
}
