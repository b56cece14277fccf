using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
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
            ClientService.Uri = "http://127.0.0.1:18653/";

            Assert.Null(ClientService.GetData());
        }
    }
}
