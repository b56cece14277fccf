using System.Diagnostics;
using AldeLix.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AldeLix.Tests
{
    public class MclHelperTests
    {
        /// <summary>
        /// The browser player's start argument reaches the started program as one argument holding the same JSON.
        /// </summary>
        [Fact]
        public void JsonArgumentPassesThroughProcessStart()
        {
            var data = new { ItemLinks = new[] { new { Link = "file:///tmp/a b.html", ZoomLevel = 100 } }, MutexName = "SelraRen4f1c" };
            var start = new ProcessStartInfo("/bin/echo", MclHelper.FormJsonArguments(data)) { UseShellExecute = false, RedirectStandardOutput = true };

            string output;
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            Assert.True(JToken.DeepEquals(JObject.FromObject(data), JObject.Parse(output)));
        }
    }
}
