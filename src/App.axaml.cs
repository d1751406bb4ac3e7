/*
 * Sets up the Avalonia application. It loads its XAML, then, once the framework is ready, creates
 * the root view for the running lifetime: a MainWindow on desktop or a MainView on single-view
 * platforms. Each gets its own new MainViewModel.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.ApplicationLifetimes;
using UIFlow.Server.ViewModels;
using UIFlow.Server.Views;

namespace UIFlow.Server
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow
                {
                    DataContext = new MainViewModel()
                };
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = new MainView
                {
                    DataContext = new MainViewModel()
                };
            }

            // The base call runs after the root view has been assigned.
            base.OnFrameworkInitializationCompleted();
        }
    }
}
