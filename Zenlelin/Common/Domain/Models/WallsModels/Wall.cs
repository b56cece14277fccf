namespace Zenlelin.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// A video wall of a machine's monitors, as the Gateway sends it to be calibrated.
    /// </summary>
    public class Wall
    {
        public int WallIndex { get; set; }

        public int Columns { get; set; }

        public int Rows { get; set; }

        public bool IsCalibrated { get; set; }
    }
}
