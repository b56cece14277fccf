/*
 * Checks that the built IIS Express service, started under mono-service from a temporary install
 * tree, runs the Common startup script through cmd.exe and runs nothing when the Common folder is
 * absent. RunService builds the tree and starts the service with the stubs folder first on PATH
 * and WINDOWS_PROGRAMS_LOG naming a log file. It waits for that file, kills the service and
 * returns the log's text, or "" if nothing was written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IisExpress.Tests
{
    // Starts the built service under mono-service from a temporary "Monitors AnyWhere" install tree, with the
    // stubs/WindowsPrograms stand-ins first on PATH, and reads what they were asked to run.
    public class IisExpressServiceTests
    {
        /// <summary>
        /// Five folders up from the test output to the repository's stubs folder.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/WindowsPrograms"));

        private static string RunService(bool withCommon, int waitSeconds)
        {
            // The Guid folder keeps runs apart; the service is expected to find its files under
            // this tree.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Monitors AnyWhere");
            var serviceDir = Directory.CreateDirectory(Path.Combine(root, "IisExpress")).FullName;
            if (withCommon)
            {
                Directory.CreateDirectory(Path.Combine(root, "Common"));
                File.WriteAllText(Path.Combine(root, "Common", "IISExpressStartupConfig.bat"), "");
            }
            var exe = Path.Combine(serviceDir, "Zenlelin.Services.IisExpress.exe");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Zenlelin.Services.IisExpress.exe"), exe);
            var log = Path.Combine(root, "programs.log");
            // -l gives mono-service a lock file inside the tree and -d its working folder.
            var start = new ProcessStartInfo("mono", $"/usr/lib/mono/4.5/mono-service.exe \"-l:{root}/service.lock\" \"-d:{serviceDir}\" \"{exe}\"")
            {
                UseShellExecute = false,
                WorkingDirectory = serviceDir
            };
            start.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            // MONO_IOMAP=all lets Windows-style paths such as Common\... resolve on a
            // case-sensitive file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["WINDOWS_PROGRAMS_LOG"] = log;
            using (var service = Process.Start(start))
            {
                // Polls every 100 ms for up to waitSeconds; the extra half second lets the log's
                // writing finish before the kill.
                for (var i = 0; i < waitSeconds * 10 && !File.Exists(log); i++) Thread.Sleep(100);
                Thread.Sleep(500);
                service.Kill();
            }
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void StartRunsTheStartupScriptThroughCmd()
        {
            var log = RunService(withCommon: true, waitSeconds: 20);

            Assert.Contains("cmd.exe /c", log);
            Assert.Contains(@"Monitors AnyWhere\Common\IISExpressStartupConfig.bat", log);
        }

        [Fact]
        public void StartWithoutCommonFolderRunsNothing()
        {
            // Only 5 seconds are waited here, since no program is expected to run.
            Assert.Equal("", RunService(withCommon: false, waitSeconds: 5));
        }
    }
}
