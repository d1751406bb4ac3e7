/*
 * Starts the Avalonia App with a detected platform under the classic desktop lifetime.
 */
using Avalonia;

namespace UIFlow.Server
{
    class Program
    {
        public static void Main(string[] args)
        {
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args);
        }
    }
}
