/*
 * Mutable data record for one monitor. The nullable numbers let an unset value be told apart from
 * zero.
 */
using Zenlelin.Common.Domain.Enums.Walls;

namespace Zenlelin.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// One monitor of a preset with its place, picture settings and driver mapping.
    /// </summary>
    public class WallMonitor
    {
        /// <summary>
        /// The key that Preset.GetMonitorByMonitorHandler compares with case-sensitive string
        /// equality.
        /// </summary>
        public string MonitorHandler { get; set; }

        public string ScreenName { get; set; }

        public string ClientIP { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Unlike the placement values below, MonitorIndex is not nullable and defaults to 0.
        /// </summary>
        public int MonitorIndex { get; set; }

        public string DisplayText { get; set; }

        public int? WallIndex { get; set; }

        public int? GroupId { get; set; }

        public int? Width { get; set; }

        public int? Height { get; set; }

        public int? Angle { get; set; }

        public int? LeftPosition { get; set; }

        public int? TopPosition { get; set; }

        public int? Brightness { get; set; }

        public int? Contrast { get; set; }

        public int? CompressionSubSampling { get; set; }

        public int? CompressionQuality { get; set; }

        public FunctionType FunctionType { get; set; }

        public string IdMappingValue { get; set; }

        /// <summary>
        /// Stored apart from Angle; nothing here keeps the two in step.
        /// </summary>
        public bool IsRotated { get; set; }

        public int? Column { get; set; }

        public int? Row { get; set; }
    }
}
