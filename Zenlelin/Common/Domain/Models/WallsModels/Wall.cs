namespace Zenlelin.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// A video wall of a machine's monitors, as the Gateway sends it to be calibrated.
    /// </summary>
    public class Wall : AdjustedMonitorsGroup
    {
        public int Columns { get; set; }

        public int Rows { get; set; }

        public bool IsCalibrated { get; set; }

        public bool IsAligned { get; set; }

        public int BeselCorrectionWidth { get; set; }

        public int BeselCorrectionHeight { get; set; }

        public int WallAngle { get; set; }
    }
}
