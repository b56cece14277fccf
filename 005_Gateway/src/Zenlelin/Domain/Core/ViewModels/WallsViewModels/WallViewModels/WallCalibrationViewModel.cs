namespace Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallViewModels
{
    /// <summary>
    /// A video wall's calibration: the client shows or hides the calibration picture on the wall (its Wall).
    /// </summary>
    public class WallCalibrationViewModel
    {
        public int WallIndex { get; set; }

        public bool IsCalibrated { get; set; }
    }
}
