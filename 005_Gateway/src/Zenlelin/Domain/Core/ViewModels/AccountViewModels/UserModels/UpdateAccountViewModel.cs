namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels
{
    /// <summary>
    /// An account an administrator updates.
    /// </summary>
    public class UpdateAccountViewModel
    {
        public string Id { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// The name of the account's role (AspNetRoles), none for a plain user.
        /// </summary>
        public string Role { get; set; }

        public bool ShouldConfirmEmail { get; set; }

        public bool ShouldPasswordExpire { get; set; }

        public bool ShouldAcceptLegalConsent { get; set; }
    }
}
