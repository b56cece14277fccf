/*
 * Exercises the wall services (adb, calibration, presets, admin status, application name) against
 * a Gateway pipeline run in process by InProcessSite. SignalR hub clients connect as a desktop
 * machine and as a web user to catch what those services push. Services come from Service<T>,
 * which gives the container a current-user service for the administrator, so access checks run as
 * that user. Any address other than Desktop is expected to be refused with
 * AccessRestrictedException. Pushed hub calls land in TaskCompletionSources that are awaited
 * through Hub.Within. The fixture creates a fresh database and signs in once for the whole class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using Autofac;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlelin.Common.Domain.Models.WallsModels;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.ViewModels.WallsViewModels.PresetViewModels;
using Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallViewModels;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services.Interfaces;
using Zenlelin.Services.Interfaces.Walls;

namespace Gateway.Tests
{
    /// <summary>
    /// ADB and video walls. Their routes sit behind the licence check (423 on a fresh install), so the
    /// services are resolved from the Gateway's own container, in process, where its OWIN pipeline (tokens, hub) is
    /// served on 127.0.0.1:18960 for the real SignalR 2.4.2 client standing for a registered desktop and a web user.
    /// </summary>
    [Collection("Site database")]
    public class WallsTests : IClassFixture<WallsTests.InProcessSite>
    {
        /// <summary>
        /// Physical address the test desktop registers under; AABBCC0000FF is used wherever a
        /// refusal is expected.
        /// </summary>
        private const string Desktop = "AABBCC000001";
        private readonly InProcessSite _site;

        public WallsTests(InProcessSite site)
        {
            _site = site;
            // xUnit builds a new instance for each test, so DataDirectory is pointed at this
            // fixture's folder again before every test.
            AppDomain.CurrentDomain.SetData("DataDirectory", site.Data);
        }

        [Fact]
        public async Task CommandsReachTheDesktopWithTheClientsArgumentsAndItsAnswersReachTheUser()
        {
            // Each TaskCompletionSource keeps the first call of one hub method; TrySetResult keeps
            // a repeated call from throwing.
            var connect = new TaskCompletionSource<string[]>();
            var calibrate = new TaskCompletionSource<Wall>();
            var preset = new TaskCompletionSource<JObject>();
            // Handlers go in through the callback so they are in place before any command is sent
            // to the desktop.
            await ConnectDesktopAsync(p =>
            {
                p.On<string, string>("AdbConnectDevice", (userId, ip) => connect.TrySetResult(new[] { userId, ip }));
                p.On<Wall>("CalibrateWall", wall => calibrate.TrySetResult(wall));
                p.On<string, string, int>("ApplyPresetOnMachine", (json, userId, callCount) => preset.TrySetResult(JObject.Parse(json)));
            });
            var adbAnswer = new TaskCompletionSource<AdbNotification>();
            var adminAnswer = new TaskCompletionSource<bool>();
            var web = await Hub.ConnectAsync(InProcessSite.Url, _site.Token, p =>
            {
                p.On<AdbNotification>("NotifyUserAdb", n => adbAnswer.TrySetResult(n));
                p.On<bool>("NotifyUserIsRunningAsAdmin", isAdmin => adminAnswer.TrySetResult(isAdmin));
            });
            // Joining the web user group is what routes the NotifyUser calls below to this
            // connection.
            await web.Invoke("RegisterToWebUserGroup");

            // The three commands are sent first; what the desktop received is read afterwards from
            // the completion sources.
            Service<IAdbService>().ConnectDevice(Desktop, "127.0.0.1:5555");
            await Service<ISpaceWallManagementService>().CalibrateWallAsync(Desktop, new WallCalibrationViewModel { WallIndex = 2, IsCalibrated = true });
            await Service<IPresetService>().ApplyPresetAsync(Desktop, new PresetViewModel { Walls = { new Wall { WallIndex = 2, Columns = 3 } } });

            // Besides the device address, the desktop receives the id of the signed-in user who
            // sent the command.
            Assert.Equal(new[] { _site.UserId, "127.0.0.1:5555" }, await Hub.Within(connect.Task));
            var calibrated = await Hub.Within(calibrate.Task);
            Assert.True(calibrated.IsCalibrated);
            Assert.Equal(2, calibrated.WallIndex);
            // ApplyPresetOnMachine carries the preset as a JSON string; the first wall's Columns
            // must still be the 3 set in the view model.
            Assert.Equal(3, (int)(await Hub.Within(preset.Task))["Walls"][0]["Columns"]);

            // The answers go the other way, from the services to the web user's connection.
            Service<IAdbService>().NotifyUser(new AdbNotification { UserId = _site.UserId, PhysicalAddress = Desktop, Command = "AdbConnectDevice", Result = "Connected" });
            await Service<IWallManagementService>().NotifyUserIsRunningAsAdminAsync(_site.UserId, true);

            var answer = await Hub.Within(adbAnswer.Task);
            // The three fields are joined into one string, so a single assertion shows all of them
            // on failure.
            Assert.Equal(Desktop + " AdbConnectDevice Connected", $"{answer.PhysicalAddress} {answer.Command} {answer.Result}");
            Assert.True(await Hub.Within(adminAnswer.Task));
            // Both a synchronous and an async service refuse a machine address the administrator
            // has no access to.
            Assert.Throws<AccessRestrictedException>(() => Service<IAdbService>().ConnectDevice("AABBCC0000FF", "127.0.0.1:5555"));
            await Assert.ThrowsAsync<AccessRestrictedException>(() => Service<IWallManagementService>().ResetAsync("AABBCC0000FF"));
        }

        [Fact]
        public async Task PresetIsCreatedRenamedListedAndDeletedWithATitleOfAtMost50Characters()
        {
            await ConnectDesktopAsync(p => { });
            var presets = Service<IPresetService>();

            // The wall's Rows value given at creation must come back in the listing.
            var created = await presets.CreatePresetAsync(new CreatePresetViewModel { Title = "Lobby", PhysicalAddress = Desktop, Walls = { new Wall { WallIndex = 1, Rows = 2 } } });
            await presets.UpdatePresetTitleAsync(created.Id, "Lobby wall");

            // Single fails if the preset is missing or listed twice.
            var listed = (await presets.GetPresetsByMachine(Desktop)).Single(p => p.Id == created.Id);
            Assert.Equal("Lobby wall " + Desktop, listed.Title + " " + listed.PhysicalAddress);
            Assert.Equal(2, listed.Walls.Single().Rows);
            // A 51-character title is refused on both update and create, which puts the limit at
            // 50.
            await Assert.ThrowsAsync<ArgumentException>(() => presets.UpdatePresetTitleAsync(created.Id, new string('x', 51)));
            await Assert.ThrowsAsync<ArgumentException>(() => presets.CreatePresetAsync(new CreatePresetViewModel { Title = new string('x', 51), PhysicalAddress = Desktop }));
            // A valid title does not help when the preset is for a machine the user may not reach.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => presets.CreatePresetAsync(new CreatePresetViewModel { Title = "Hall", PhysicalAddress = "AABBCC0000FF" }));

            await presets.DeletePresetByIdAsync(created.Id);

            // After deletion a direct lookup throws RecordNotFoundException, and the machine
            // listing no longer holds the id.
            await Assert.ThrowsAsync<RecordNotFoundException>(() => presets.GetPresetById(created.Id));
            Assert.DoesNotContain(await presets.GetPresetsByMachine(Desktop), p => p.Id == created.Id);
        }

        [Fact]
        public async Task ServerSideAdbAnswersTheUserAsAdbDoesAndDeviceKeysMustBeAGuidAndAnIpAddress()
        {
            var answer = new TaskCompletionSource<AdbNotification>();
            var web = await Hub.ConnectAsync(InProcessSite.Url, _site.Token, p => p.On<AdbNotification>("NotifyUserAdb", n => answer.TrySetResult(n)));
            await web.Invoke("RegisterToWebUserGroup");

            // Nothing listens on port 1, so the server's own adb connect fails. Its message,
            // naming the address, reaches the user under the command name ConnectDeviceByServer.
            await Service<IAdbService>().ConnectDeviceByServerAsync("127.0.0.1:1");

            var notification = await Hub.Within(answer.Task);
            Assert.Equal("ConnectDeviceByServer", notification.Command);
            Assert.Contains("failed to connect to '127.0.0.1:1'", (string)notification.Result);
            // RegisterDeviceKey returns false unless the key parses as a Guid and the address as
            // an IP address; only the third call has both.
            Assert.False(Service<IAdbService>().RegisterDeviceKey("not-a-key", "127.0.0.1"));
            Assert.False(Service<IAdbService>().RegisterDeviceKey(Guid.NewGuid().ToString(), "no-address"));
            Assert.True(Service<IAdbService>().RegisterDeviceKey(Guid.NewGuid().ToString(), "127.0.0.1"));
        }

        // The 006 client on a machine with no video-wall driver answers with an empty name, through Web API's own
        // pipeline as the site configures it (binding, model-state filter), signed in as the administrator.
        [Fact]
        public async Task WallClientWithNoApplicationNameReachesTheUserWithAnEmptyName()
        {
            var name = new TaskCompletionSource<string>();
            var web = await Hub.ConnectAsync(InProcessSite.Url, _site.Token, p => p.On<string>("NotifyUserWithApplicationName", n => name.TrySetResult(n)));
            await web.Invoke("RegisterToWebUserGroup");
            // A separate HttpConfiguration shares the Gateway's dependency resolver, so
            // controllers get the same services, while routes and filters come from
            // WebApiConfig.Register.
            var config = new HttpConfiguration { DependencyResolver = GlobalConfiguration.Configuration.DependencyResolver };
            WebApiConfig.Register(config);
            // The empty applicationName value must get through binding and the model-state filter
            // and reach the user as "".
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://localhost/api/walls/wall-drivers/notify-user-with-application-name/{_site.UserId}?applicationName=");
            // The principal is put straight on the request context with UserId and LoggedOn claims
            // under the Bearer type, so no token is needed.
            request.SetRequestContext(new HttpRequestContext { Principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("UserId", _site.UserId), new Claim("LoggedOn", DateTime.Now.ToString()) }, "Bearer")) });

            // HttpServer runs the request through the whole Web API pipeline in memory, with no
            // socket.
            var response = await new HttpClient(new HttpServer(config)).SendAsync(request);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("", await Hub.Within(name.Task));
        }

        /// <summary>
        /// A service as the Gateway's container makes it, for a request of the signed-in administrator.
        /// </summary>
        private T Service<T>() => Startup.Container.Resolve<T>(TypedParameter.From<ICurrentUserDataService>(new MonitorTests.User(_site.UserId)));

        /// <summary>
        /// Uses the fixture's token, then joins the group for Desktop through Hub.Machine, so
        /// commands addressed to Desktop reach this connection.
        /// </summary>
        private async Task ConnectDesktopAsync(Action<IHubProxy> handlers)
        {
            var desktop = await Hub.ConnectAsync(InProcessSite.Url, _site.Token, handlers);
            await desktop.Invoke("RegisterToDesktopMachineGroup", Hub.Machine(Desktop));
        }

        /// <summary>
        /// The Gateway's pipeline in process over a new database made as at the site's first start (schema and the
        /// administrator of the tests' config); the server's adb uses its own daemon on port 18961, ended at the close.
        /// </summary>
        public sealed class InProcessSite : SnapshotRelayTests.InProcessGateway
        {
            /// <summary>
            /// Hides the base class's Url; the same address is given to the base constructor, which
            /// serves the pipeline there.
            /// </summary>
            public static new readonly Uri Url = new Uri("http://127.0.0.1:18960/");

            public InProcessSite() : base(Url)
            {
                // adb reads ANDROID_ADB_SERVER_PORT, so the server-side adb starts and uses its
                // own daemon on 18961 rather than the default one.
                Environment.SetEnvironmentVariable("ANDROID_ADB_SERVER_PORT", "18961");
                // A new folder per fixture, so each run starts with an empty database.
                Data = Path.Combine(Path.GetTempPath(), "walls-tests-" + Guid.NewGuid().ToString("N")) + "/";
                Directory.CreateDirectory(Data);
                AppDomain.CurrentDomain.SetData("DataDirectory", Data);
                // Climbs five folders from the test output to the Gateway's App_Data schema and
                // creates the database as at the site's first start.
                DatabaseInitializer.EnsureCreated(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../005_Gateway/src/App_Data/schema.sql"));
                using (var client = new HttpClient { BaseAddress = Url })
                {
                    // Signs in as the administrator over the real token endpoint; .Result blocks
                    // because a constructor cannot await.
                    var token = JObject.Parse(client.PostAsync("desktopToken", new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "password", ["username"] = GatewayFixture.AdminEmail, ["password"] = GatewayFixture.AdminPassword
                    })).Result.Content.ReadAsStringAsync().Result);
                    Token = (string)token["access_token"];
                    UserId = (string)token["UserId"];
                }
            }

            public string Data { get; }

            public string Token { get; }

            public string UserId { get; }

            public override void Dispose()
            {
                base.Dispose();
                // adb inherits the port variable set above, so kill-server ends the daemon on
                // 18961; the wait is capped at 10 seconds.
                Process.Start(new ProcessStartInfo("adb", "kill-server") { UseShellExecute = false }).WaitForExit(10000);
                // The folder is removed only after base.Dispose, once the pipeline that used the
                // database has been disposed.
                Directory.Delete(Data, true);
            }
        }
    }
}
