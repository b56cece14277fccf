namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// A request for a password-reset e-mail.
    /// </summary>
    public class ForgotPasswordViewModel
    {
        public string Email { get; set; }
    }
}
