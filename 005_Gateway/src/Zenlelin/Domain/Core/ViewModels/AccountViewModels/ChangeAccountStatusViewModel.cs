using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// An account's new status.
    /// </summary>
    public class ChangeAccountStatusViewModel
    {
        public string UserId { get; set; }

        public AccountStatus AccountStatus { get; set; }
    }
}
