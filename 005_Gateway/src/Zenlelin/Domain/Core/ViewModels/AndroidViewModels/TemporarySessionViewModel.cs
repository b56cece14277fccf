namespace Zenlelin.Domain.Core.ViewModels.AndroidViewModels
{
    /// <summary>
    /// The temporary session an Android device gets until it is assigned.
    /// </summary>
    public class TemporarySessionViewModel
    {
    }
}
