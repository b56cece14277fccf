namespace Zenlelin.Domain.Core.ViewModels
{
    /// <summary>
    /// A machine's location change.
    /// </summary>
    public class EditLocationViewModel
    {
    }
}
