using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AldeLix.Services.Adb;
using AldeLix.Services.ClientControl;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlelin.Domain.Core.Entities;

namespace AldeLix.Tests
{
    /// <summary>
    /// ClientService against a listener in place of the RenmeMex service's REST API (in the Gateway tests' collection:
    /// they move the service's address too).
    /// </summary>
    [Collection("Gateway")]
    public class ClientServiceTests
    {
        /// <summary>
        /// Serves exactly one request and replies with the given JSON, then returns what was asked
        /// so the test can check it after the client has its answer.
        /// </summary>
        private static async Task<(string Method, string Path, string Body)> Answer(HttpListener listener, string json)
        {
            var context = await listener.GetContextAsync();
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return (context.Request.HttpMethod, context.Request.Url.AbsolutePath, body);
        }

        [Fact]
        public async Task CallsTheServiceAndReadsItsAnswers()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18652/");
            listener.Start();
            ClientService.Uri = "http://127.0.0.1:18652/";
            try
            {
                var schedule = new MachineSchedule { ShutdownTimeHour = 22, ShutdownTimeMinute = 30 };
                // The client call is synchronous, so it runs on the thread pool while this pending
                // task serves it.
                var request = Answer(listener, "\"OK\"");
                Assert.Equal("\"OK\"", await Task.Run(() => ClientService.SetMachineSchedule(schedule)));
                var (method, path, body) = await request;
                Assert.Equal("POST", method);
                Assert.Equal("/SetMachineSchedule/JSON/", path);
                Assert.Equal(22, (int)JObject.Parse(body)["ShutdownTimeHour"]);

                request = Answer(listener, "\"2.1.0\"");
                Assert.Equal("2.1.0", await Task.Run(() => ClientService.GetClientVersion()));
                Assert.Equal("/GetClientVersion", (await request).Path);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void AnswersNothingWhenTheServiceIsDown()
        {
            // Nothing listens on port 18653, so the connection fails and GetData must give null
            // rather than throw.
            ClientService.Uri = "http://127.0.0.1:18653/";

            Assert.Null(ClientService.GetData());
        }
    }

    /// <summary>
    /// AdbService over a tool in place of adb (in the client's adb folder) that answers as an old adb does: daemon
    /// lines before the device list, a long output, no version line for a package that is missing.
    /// </summary>
    public class AdbServiceTests
    {
        /// <summary>
        /// The script answers by its whole argument list: devices gives daemon lines before the
        /// list header, and dumpsys gives the missing-package line; anything else echoes the second
        /// argument, then a 300000-character line of zeros.
        /// </summary>
        private const string Tool = "#!/bin/sh\ncase \"$*\" in\n" +
            "devices) printf '* daemon not running; starting now at tcp:5037\\n* daemon started successfully\\nList of devices attached\\n10.0.0.5:5555\\tdevice\\n';;\n" +
            "*dumpsys*) echo 'Unable to find package: ph.spacedesk.beta';;\n" +
            "*) echo \"connected to $2\"; printf '%0300000d\\n' 0;;\nesac\n";

        [Fact]
        public void AdbCommandsReadTheToolsWholeOutput()
        {
            Directory.CreateDirectory("adb");
            File.WriteAllText("adb/adb.exe", Tool);
            // The copy's name holds a literal backslash, which is part of a Unix file name, so the
            // tool is found with either separator in its path.
            Process.Start("sh", "-c \"chmod +x adb/adb.exe; cp -p adb/adb.exe 'adb\\adb.exe'\"").WaitForExit();
            try
            {
                Assert.Equal(new Dictionary<string, string> { { "10.0.0.5:5555", "device" } }, AdbService.GetConnectedDevices());
                Assert.Null(AdbService.GetSpacedeskStatus("10.0.0.5"));
                Assert.Equal(0, AdbService.RebootDevice("10.0.0.5"));
                // ConnectDevice must finish within 20 seconds despite the long output that follows
                // the connected line.
                var watch = Stopwatch.StartNew();
                Assert.Equal(ConnectAdbStatus.Connected, AdbService.ConnectDevice("10.0.0.5"));
                Assert.True(watch.Elapsed.TotalSeconds < 20);
            }
            finally
            {
                Process.Start("sh", "-c \"rm adb/adb.exe 'adb\\adb.exe'\"").WaitForExit();
            }
        }
    }
}
