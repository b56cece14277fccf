namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels
{
    /// <summary>
    /// A new account an administrator registers.
    /// </summary>
    public class RegisterAccountViewModel
    {
        public string Email { get; set; }

        public string Password { get; set; }

        public string ConfirmPassword { get; set; }

        /// <summary>
        /// The name of the account's role (AspNetRoles), none for a plain user.
        /// </summary>
        public string Role { get; set; }

        public bool ShouldConfirmEmail { get; set; }

        public bool ShouldPasswordExpire { get; set; }

        public bool ShouldAcceptLegalConsent { get; set; }
    }
}
