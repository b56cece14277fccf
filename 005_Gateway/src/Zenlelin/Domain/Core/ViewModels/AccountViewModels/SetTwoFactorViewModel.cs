namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// A user's choice to turn two-factor sign-in on or off.
    /// </summary>
    public class SetTwoFactorViewModel
    {
        public bool TwoFactorEnabled { get; set; }
    }
}
