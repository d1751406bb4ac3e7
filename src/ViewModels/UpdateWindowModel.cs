/*
 * A view model type that adds no members to ViewModelBase.
 */
namespace UIFlow.Server.ViewModels
{
    public class UpdateWindowModel : ViewModelBase
    {
    }
}
