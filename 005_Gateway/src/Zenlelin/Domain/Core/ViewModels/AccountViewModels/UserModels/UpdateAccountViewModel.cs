namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels
{
    /// <summary>
    /// An account an administrator updates.
    /// </summary>
    public class UpdateAccountViewModel
    {
    }
}
