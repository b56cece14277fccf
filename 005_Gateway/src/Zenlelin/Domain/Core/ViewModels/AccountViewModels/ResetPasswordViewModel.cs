namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// A password reset with its token.
    /// </summary>
    public class ResetPasswordViewModel
    {
        public string Email { get; set; }

        public string Code { get; set; }

        public string Password { get; set; }
    }
}
