/*
 * Builds a throwaway install tree in a fresh temp folder, copies the test output into its RenmeMex
 * folder and runs the service from there under mono-service. Start blocks until the REST API at
 * Api answers. Get, Post and WaitFor then drive the service. Stop ends the process and clears its
 * lock file, and Dispose stops it and deletes the whole temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace RenmeMex.Tests
{
    // A temporary "Monitors AnyWhere" install tree holding the built service (and the test's own files, for runs in
    // an AppDomain based there); starts the service under mono-service with the stubs/WindowsPrograms stand-ins first
    // on PATH and talks to its REST API.
    public sealed class ServiceInstall : IDisposable
    {
        public const string Api = "http://127.0.0.1:8733/";
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/WindowsPrograms"));
        /// <summary>
        /// Dispose deletes the GUID folder above Root, so each instance keeps its own separate
        /// tree.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Monitors AnyWhere");
        public readonly string ServiceDir;
        private Process _service;

        public ServiceInstall(params string[] folders)
        {
            ServiceDir = Directory.CreateDirectory(Path.Combine(Root, "RenmeMex")).FullName;
            foreach (var folder in folders)
            {
                Directory.CreateDirectory(Path.Combine(Root, folder));
            }
            // Copies every top-level file of the test output, the service executable and the
            // test's own assemblies alike, flat into ServiceDir.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(ServiceDir, Path.GetFileName(file)));
            }
        }

        public string ProgramsLog => Path.Combine(Root, "programs.log");

        public string Programs => File.Exists(ProgramsLog) ? File.ReadAllText(ProgramsLog) : "";

        public void Start(string args = "")
        {
            var exe = Path.Combine(ServiceDir, "RenmeMex.Service.exe");
            var start = new ProcessStartInfo("mono", $"/usr/lib/mono/4.5/mono-service.exe \"-l:{Root}/service.lock\" \"-d:{ServiceDir}\" \"{exe}\" {args}")
            {
                UseShellExecute = false,
                WorkingDirectory = ServiceDir
            };
            // Stubs goes first so its programs win the PATH lookup, and the child learns
            // ProgramsLog's path from WINDOWS_PROGRAMS_LOG.
            start.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["WINDOWS_PROGRAMS_LOG"] = ProgramsLog;
            _service = Process.Start(start);
            // Polls GetSchedule every 100 ms, up to 200 times or about 20 seconds. Until the
            // service listens, each request throws WebException. If the service never answers,
            // Start returns anyway and the next request fails.
            for (var i = 0; i < 200; i++)
            {
                try
                {
                    Get("GetSchedule");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Stop()
        {
            if (_service == null)
            {
                return;
            }
            // kill with no signal option sends SIGTERM, so mono-service can stop the service; if
            // it has not exited after 10 seconds, the process is killed outright.
            Process.Start("kill", _service.Id.ToString()).WaitForExit();
            if (!_service.WaitForExit(10000))
            {
                _service.Kill();
                _service.WaitForExit();
            }
            _service = null;
            File.Delete(Path.Combine(Root, "service.lock"));
        }

        public static string Get(string route)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(Api + route);
            }
        }

        public static string Post(string route, string json)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(Api + route, json);
            }
        }

        /// <summary>
        /// Checks the condition up to seconds × 10 times, 100 ms apart, then once more for the
        /// result. For seconds = 3 that allows at most 30 waits.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (var i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Path.GetDirectoryName(Root), true);
        }
    }
}
