/*
 * An empty base class that both view models shown here derive from.
 */
namespace UIFlow.Server.ViewModels
{
    public class ViewModelBase
    {
    }
}
