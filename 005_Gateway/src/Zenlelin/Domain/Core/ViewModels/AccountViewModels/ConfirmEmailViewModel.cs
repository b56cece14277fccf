namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// The confirmation of a user's e-mail address.
    /// </summary>
    public class ConfirmEmailViewModel
    {
        public string UserId { get; set; }

        public string Code { get; set; }
    }
}
