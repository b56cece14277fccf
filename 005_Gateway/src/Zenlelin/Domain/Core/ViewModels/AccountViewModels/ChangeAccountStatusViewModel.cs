namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// An account's new status.
    /// </summary>
    public class ChangeAccountStatusViewModel
    {
    }
}
