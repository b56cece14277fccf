namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// A user's e-mail and password.
    /// </summary>
    public class UserCredentialsViewModel
    {
        public string Email { get; set; }

        public string Password { get; set; }
    }
}
