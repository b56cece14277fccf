/*
 * Plain value names with no formatting, each equal to its constant's own name, so a registry value
 * name can be matched directly against a property name.
 */
namespace AldeLix.Walls.Constants
{
    /// <summary>
    /// Value names of a spacedesk monitor's registry key; the adjustable ones are MonitorAdjustment's property names.
    /// </summary>
    public static class MonitorFieldNamesConstants
    {
        public const string Width = "Width";
        public const string Height = "Height";
        public const string Rotation = "Rotation";
        public const string OriginX = "OriginX";
        public const string OriginY = "OriginY";
        public const string Brightness = "Brightness";
        public const string Contrast = "Contrast";
        public const string CompressionSubSampling = "CompressionSubSampling";
        public const string CompressionQuality = "CompressionQuality";
        public const string WallIndex = "WallIndex";
        public const string ClientDescription = "ClientDescription";
        public const string ClientConnected = "ClientConnected";
        /// <summary>
        /// Same text as SpacedeskConstants.VideoPresentTargetKey, so both constants name the same
        /// registry value.
        /// </summary>
        public const string VideoPresentTargetID = "VideoPresentTargetID";
    }
}
