namespace Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallViewModels
{
    /// <summary>
    /// A video wall's calibration.
    /// </summary>
    public class WallCalibrationViewModel
    {
    }
}
