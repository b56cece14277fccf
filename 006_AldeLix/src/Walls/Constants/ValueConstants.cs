namespace AldeLix.Walls.Constants
{
    /// <summary>
    /// Driver service names, the wall and mirror index ranges, and the re-enable delay.
    /// </summary>
    public static class ValueConstants
    {
        public const string SpacedeskServiceName = "spacedeskService";
        public const string DdmgrServiceName = "ddmgr";
        public const string WudfhostServiceName = "WUDFHost";
        public const string LicenseKeysRegistryName = "License";
        public const int MinMirrorIndex = 1;
        public const int MaxMirrorIndex = 99;
        public const int MinWallIndex = 100;
        public const int MaxWallIndex = 199;
        public const int DelayBetweenEnablingVideoWall = 5000;
    }
}
