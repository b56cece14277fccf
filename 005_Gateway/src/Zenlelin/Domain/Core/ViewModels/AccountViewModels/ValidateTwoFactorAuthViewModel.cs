namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// A two-factor code to check.
    /// </summary>
    public class ValidateTwoFactorAuthViewModel
    {
        public string Email { get; set; }

        public string Code { get; set; }
    }
}
