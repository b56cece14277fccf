namespace AldeLix.Walls.Constants
{
    /// <summary>
    /// Values written for a monitor whose preset leaves them unset.
    /// </summary>
    public static class MonitorDefaultValuesConstants
    {
        public const int MonitorWidth = 1920;
        public const int MonitorHeight = 1080;
        public const int Brightness = 100;
        public const int Contrast = 100;
        public const int CompressionSubSampling = 0;
        public const int CompressionQuality = 70;
    }
}
