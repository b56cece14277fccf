namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// A signed-in user's password change.
    /// </summary>
    public class ChangePasswordViewModel
    {
    }
}
