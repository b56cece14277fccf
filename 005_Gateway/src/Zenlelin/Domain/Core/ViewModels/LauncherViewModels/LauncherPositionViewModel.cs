namespace Zenlelin.Domain.Core.ViewModels.LauncherViewModels
{
    /// <summary>
    /// A launcher's place in the list.
    /// </summary>
    public class LauncherPositionViewModel
    {
        public int Id { get; set; }

        public int Position { get; set; }
    }
}
