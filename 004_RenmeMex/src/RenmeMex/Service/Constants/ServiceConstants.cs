/*
 * Holds shared values of the service: paths, names, the scheduled-task command, session and timing
 * numbers, and the results used by the schedule time comparer.
 */
using System;

namespace RenmeMex.Service.Constants
{
    public static class ServiceConstants
    {
        /// <summary>
        /// On a 64-bit system this expands %ProgramFiles(x86)%; on a 32-bit one, the
        /// ProgramFilesX86 folder resolves to the ordinary Program Files.
        /// </summary>
        public static readonly string ProgramFilesPath = Environment.Is64BitOperatingSystem
            ? Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%")
            : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        public static readonly string RenmemexServiceName = "RenmeMex Service";
        public static readonly string RenmemexServerIpScheduledTaskName = "RenmemexServerIp";
        public static readonly string StartScheduledTaskCommand = $"schtasks /run /TN \"{RenmemexServerIpScheduledTaskName}\"";
        /// <summary>
        /// Equals the default sessionId of RunProcessHelper.ExecuteAppAsLoggedOnUser, where it
        /// means no session filter.
        /// </summary>
        public static readonly int InvalidSessionId = -1;
        public static readonly int TimeToWaitForSessionCreating = 30000;
        public static readonly int TimeBetweenSameSessionTriggers = 10;
        public static readonly int TwoDatesAreEqual = 0;
        public static readonly int FirstDateIsLowerThanSecondOne = -1;
        public static readonly int FirstDateIsGreaterThanSecondOne = 1;
    }
}
