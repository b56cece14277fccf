/*
 * Holds the path templates, scheduled-task command and timings that the IIS Express service reads.
 * Entries containing {0} are filled with the located root directory through string.Format.
 */
using System;
using System.IO;

namespace Zenlelin.Services.IisExpress.Constants
{
    public class ServiceConstants
    {
        public static readonly string RootDirectoryName = "Monitors AnyWhere";
        public static readonly string IISExpressCommonFilesPath = @"{0}\Common";
        /// <summary>
        /// Interpolation keeps the template's {0}, so with root C:\Monitors AnyWhere this formats
        /// to C:\Monitors AnyWhere\Common\IISExpressDeployServer.bat.
        /// </summary>
        public static readonly string IISExpressDeployServerScriptPath = $@"{IISExpressCommonFilesPath}\IISExpressDeployServer.bat";
        public static readonly string IISExpressStartupConfigScriptPath = $@"{IISExpressCommonFilesPath}\IISExpressStartupConfig.bat";

        public static readonly string IisExpressDirectoryPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}\IIS Express\";
        public static readonly string IisExpressDefaultConfigsPath = $@"{IisExpressDirectoryPath}config\templates\PersonalWebServer";
        /// <summary>
        /// The service copies the PersonalWebServer templates into this system-profile config
        /// folder.
        /// </summary>
        public static readonly string IisExpressSystemUserConfigsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"config\systemprofile\documents\IISExpress\config");

        public static readonly string LocalDBDataFileLocation = @"{0}\Web.Server\localDbDatabaseFiles\BRINENIA_Primary.mdf";
        public static readonly string RenmemexLocalDbScheduledTaskName = "RenmemexLocalDb";
        public static readonly string StartScheduledTaskCommand = "schtasks /run /TN \"" + RenmemexLocalDbScheduledTaskName + "\"";
        /// <summary>
        /// Milliseconds before each watchdog timer tick.
        /// </summary>
        public static readonly int ReconfigureIISExpressTimerInterval = 20000;
        /// <summary>
        /// Minutes of uptime, compared with the whole minutes from UpTimeMinutes.
        /// </summary>
        public static readonly int WatchdogTimeoutAfterMachineStartup = 5;
    }
}
