namespace Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels
{
    /// <summary>
    /// A new account an administrator registers.
    /// </summary>
    public class RegisterAccountViewModel
    {
    }
}
