namespace Zenlelin.Services.Constants
{
    /// <summary>
    /// File names and keys shared by the parts.
    /// </summary>
    public static class StringConstants
    {
        public const string SpacedeskApkFileName = "spacedesk.apk";

        public const string AgentApkFileName = "agent.apk";
    }
}
