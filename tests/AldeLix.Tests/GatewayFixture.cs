using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;

// One test class at a time: the client's singletons, its tray, the driver's registry keys and child processes are
// shared by every class, and classes running side by side under Mono stalled or broke one another now and then.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AldeLix.Tests
{
    /// <summary>
    /// The Gateway the client's settings (App.config) point at: a copy of the site 005_Gateway/src without its
    /// database, served by the IIS stand-in on 127.0.0.1:18651. Its first start makes the database and the admin.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        public const string AdminEmail = "admin@localhost";
        public const string AdminPassword = "Admin123!";

        private readonly string _hostPath;
        private Process _host;
        private readonly string _work = Path.Combine(Path.GetTempPath(), "aldelix-tests-" + Guid.NewGuid().ToString("N"));

        public GatewayFixture()
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            Site = Path.Combine(_work, "site");
            var source = Path.Combine(root, "005_Gateway/src");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)
                         .Where(f => !f.Contains("/obj/") && !f.Contains("/Zenlelin/") && !f.EndsWith("Gateway.sqlite")))
            {
                var target = Path.Combine(Site, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            _hostPath = Path.Combine(root, "stubs/AspNetHost/bin/Debug/net48/AspNetHost.exe");
            Start();
        }

        public string Site { get; }

        /// <summary>
        /// Stops the Gateway and starts it again over the same site and database.
        /// </summary>
        public void Restart()
        {
            _host.Kill();
            _host.WaitForExit(10000);
            Start();
        }

        private void Start()
        {
            var start = new ProcessStartInfo("mono", $"\"{_hostPath}\" \"{Site}\" 18651")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _host = Process.Start(start);
            _host.OutputDataReceived += (s, e) => { };
            _host.BeginOutputReadLine();

            using (var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18651/"), Timeout = TimeSpan.FromSeconds(120) })
            {
                var deadline = DateTime.Now.AddSeconds(120);
                while (!Answers(client) && DateTime.Now < deadline && !_host.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static bool Answers(HttpClient client)
        {
            try
            {
                return client.GetAsync("").Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _host.Kill();
            _host.WaitForExit(10000);
            Directory.Delete(_work, true);
        }
    }

    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
