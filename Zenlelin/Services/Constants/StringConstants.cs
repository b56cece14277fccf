/*
 * Holds compile-time constants, which are copied into the code that uses them, so changing one
 * means rebuilding its users. ServerConfigsFilePath is a string.Format pattern: formatting it with
 * C:\Site puts C:\Site\ in front of the rest of the path.
 */
namespace Zenlelin.Services.Constants
{
    /// <summary>
    /// File names and keys shared by the parts.
    /// </summary>
    public static class StringConstants
    {
        public const string AdbBaseSettingsKey = @"SOFTWARE\datronicsoft\spacedesk\settings";
        public const string WallKeyPrefix = "Wall";
        public const string ClientDescription = "ClientDescription";
        public const string ServerConfigsFilePath = @"{0}\Web.Server\App_Data\SpacedeskConfigs";
        public const string CacheCheckerFile = "cache-checker.txt";
        public const string SpacedeskApkFileName = "spacedesk.apk";

        public const string AgentApkFileName = "agent.apk";
    }
}
