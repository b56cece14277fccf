namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels
{
    /// <summary>
    /// The change of an expired password.
    /// </summary>
    public class ChangeExpiredPasswordViewModel
    {
    }
}
