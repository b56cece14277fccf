namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels
{
    /// <summary>
    /// A user's own profile change.
    /// </summary>
    public class UpdateProfileViewModel
    {
        public string Email { get; set; }
    }
}
