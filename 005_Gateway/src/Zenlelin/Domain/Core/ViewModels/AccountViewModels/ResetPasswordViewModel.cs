namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// A password reset with its token.
    /// </summary>
    public class ResetPasswordViewModel
    {
    }
}
