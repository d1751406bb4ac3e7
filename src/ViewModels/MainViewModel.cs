/*
 * Holds the IP and port the server starts on, defaulting to "*" and 8080.
 */
namespace UIFlow.Server.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        public string IP { get; set; } = "*";

        public int Port { get; set; } = 8080;
    }
}
