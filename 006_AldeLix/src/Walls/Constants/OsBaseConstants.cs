/*
 * Names, formats and limits for reading and writing the OSBase driver's registry layout, from
 * screen and wall counts to each wall's grid and bezel values.
 */
namespace AldeLix.Walls.Constants
{
    /// <summary>
    /// Registry layout of the OSBase (ddmgr) USB wall driver. A DeviceMap value is eight hex digits: 0 for an
    /// extended monitor, BaseGroupId + group for a mirror, "8000RIIG" for a wall (rotation, screen index, group).
    /// </summary>
    public static class OsBaseConstants
    {
        /// <summary>
        /// A mutable static field, not a constant: one value is shared by the whole process and can
        /// change at run time.
        /// </summary>
        public static bool CheckIfFirstTimeUsage = true;
        public const string BaseRegistryKey = @"SOFTWARE\OSBase";
        public const string IDisplayKeyName = "IDisplay";
        public const string DeviceMapKeyName = "DeviceMap";
        public const string MDisplayKeyName = "MDisplay";
        public const string WDisplayKeyName = "WDisplay";
        public const string QualityKeyName = "Quality";
        public const int QualityDefaultValue = 70;
        public const string ScreenCountKeyName = "ScreenCount";
        public const string WallCountKeyName = "WallCount";
        public const string WallName = "Wall";
        public const string WallKeyName = "Wall{0}";
        public const string WallKeyPrefix = "wall";
        public const string Width = "Width";
        public const string Height = "Height";
        public const string Rotation = "Rotation";
        public const string OriginX = "OriginX";
        public const string OriginY = "OriginY";
        public const string WallDisplayWidth = "DisplayWidth";
        public const string WallDisplayHeight = "DisplayHeight";
        public const string WallDisplayCol = "DisplayCol";
        public const string WallDisplayRow = "DisplayRow";
        public const string BezelWidth = "BezelWidth";
        public const string BezelHeight = "BezelHeight";
        public const string WallWidth = "WallWidth";
        public const string WallHeight = "WallHeight";
        public const string WallAngle = "WallAngle";
        /// <summary>
        /// Gathers the per-wall grid and bezel value names so they can be read or written in one
        /// loop. Because it is a static array, its elements can still be reassigned.
        /// </summary>
        public static readonly string[] WallPropertyNames = { WallDisplayWidth, WallDisplayHeight, WallDisplayCol, WallDisplayRow, BezelWidth, BezelHeight };
        /// <summary>
        /// Uppercase hex without padding, so 0x40000003 gives "40000003" but 5 gives "5". Values
        /// below 0x10000000 therefore have fewer than eight digits.
        /// </summary>
        public const string DwordToStringFormat = "X";
        /// <summary>
        /// Formatted with "X" this is "40000000", whose first character is MirrorTypeCharacter.
        /// Adding group 3 gives "40000003".
        /// </summary>
        public const uint BaseGroupId = 0x40000000;
        public const char MirrorTypeCharacter = '4';
        public const char WallTypeCharacter = '8';
        /// <summary>
        /// A mirror or wall value has at least eight hex digits; a shorter one, such as an extended
        /// monitor's "0", is neither.
        /// </summary>
        public const int MinWallOrMirrorGroupLength = 8;
        /// <summary>
        /// In "8000RIIG", index 4 is the R (rotation) digit.
        /// </summary>
        public const int RotationCharacterIndex = 4;
        public const char RotationCharacter = '2';
        public const int StartCharLetter = 0;
        public const int EndCharLetter = 1;
        public const int ZeroType = 0;
        public const int NotExistingIndex = -1;
        public const string TRAILING_ZEROS = "0000";
        public const int MonitorsInGroupCount = 26;
        public const int MaxLoopCountForRetrieveScreensProcess = 10;
    }
}
