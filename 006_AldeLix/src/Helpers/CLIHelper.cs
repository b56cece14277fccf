/*
 * Runs the ADB executable, whose path is two constants joined, with the given argument string,
 * hidden and with all three streams redirected. ExecuteAdbCommand waits, with an optional timeout,
 * and returns the exit code. GetOutput and WaitGetOutput return standard output decoded with the
 * code page from AdbConstants. Standard input is redirected but never written.
 */
using System.Diagnostics;
using System.Text;
using AldeLix.Constants;

namespace AldeLix.Helpers
{
    using System;

    /// <summary>
    /// Wrapper for Command Line Interface
    /// </summary>
    public static class CLIHelper
    {
        /// <summary>
        /// Executes a specific ADB command with optionally defined timeout
        /// </summary>
        /// <param name="command"></param>
        /// <param name="milliseconds">Set -1 if you don't want to use timeout </param>
        /// <returns>Exit code</returns>
        public static int ExecuteAdbCommand(string command, int milliseconds = -1)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            int exitCode = 0;

            ProcessStartInfo processInfo = new ProcessStartInfo
            {
                FileName = AdbConstants.AdbFileName + AdbConstants.AdbExeFileName,
                Arguments = command,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            using (Process process = Process.Start(processInfo))
            {
                // The output is drained as it comes, so a tool writing more than the pipes hold
                // does not block before it exits.
                process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                // Any negative value means waiting without a limit, not only -1; zero checks once
                // and does not wait.
                if (milliseconds < 0)
                {
                    process.WaitForExit();
                }
                else {
                  process.WaitForExit(milliseconds);
                }
                // After a timeout the process is killed and then awaited, because reading ExitCode
                // of a running process throws InvalidOperationException. Example: with 5000 ms, a
                // hung command is killed after five seconds.
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }

                // For a killed process this is the termination code set by Kill, not a code the
                // tool chose.
                exitCode = process.ExitCode;
            }

            return exitCode;
        }

        public static string GetOutput(string command)
        {
                    // Does not wait for exit: ReadToEnd returns once the process closes its
                    // standard output, and standard error is never read.
                    var process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = AdbConstants.AdbFileName + AdbConstants.AdbExeFileName,
                Arguments = command,
                UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.GetEncoding(AdbConstants.OEMUnitedStatesIBMCodePage),
                StandardErrorEncoding = Encoding.GetEncoding(AdbConstants.OEMUnitedStatesIBMCodePage)
            };


            process.EnableRaisingEvents = true;
            process.StartInfo = startInfo;
            process.Start();

            return process.StandardOutput.ReadToEnd();
        }


        /// <summary>
        /// Reads standard output while waiting up to 40 seconds (1000 * 40 ms) for the process to
        /// exit, then returns all of it.
        /// </summary>
        public static string WaitGetOutput(string command)
        {
            var process = new Process();

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = AdbConstants.AdbFileName + AdbConstants.AdbExeFileName,
                Arguments = command,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.GetEncoding(AdbConstants.OEMUnitedStatesIBMCodePage),
                StandardErrorEncoding = Encoding.GetEncoding(AdbConstants.OEMUnitedStatesIBMCodePage)
            };

            process.EnableRaisingEvents = true;
            process.StartInfo = startInfo;
            process.Start();
            // Both streams are read asynchronously before the wait, so neither pipe fills up while
            // the process runs.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            if (process != null && !process.HasExited)
            {
                // Returns after 40000 ms even if the process is still running; it is not killed.
                process.WaitForExit(1000 * 40);
            }
            // Result blocks until standard output reaches its end, which happens when the process
            // closes that stream, so the call can outlast the 40-second wait.
            return output.Result;
        }
    }
}
