/*
 * A window that displays a version string and raises Updated when UpdateHandler runs. The owner
 * sets Version and subscribes to Updated to act on the user's choice.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace UIFlow.Server.Views
{
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }

        public event Action? Updated;

        // The version that is available, as the window shows it.
        public string Version
        {
            get => VersionText.Text ?? "";
            set => VersionText.Text = value;
        }

        void UpdateHandler(object sender, RoutedEventArgs e)
        {
            Updated?.Invoke();
        }
    }
}
