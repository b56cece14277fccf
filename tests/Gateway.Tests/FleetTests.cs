/*
 * Drives the fleet services (clients, machines, monitors, playlists), the admin and Android
 * controllers and the hub's remote-control relays against one shared in-process gateway and
 * database. Each test signs in as the admin through the token endpoint and connects real SignalR
 * clients that join as a machine or as a web user. It then calls a service built for a given user
 * id and awaits what the hub pushed to those connections. Events are captured per connection by
 * name, keeping only the first arguments heard for each. Tests run one at a time because all of
 * them resolve the database through the process-wide DataDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Http.Results;
using Gateway.Areas.Admin.Controllers;
using Gateway.Controllers.ApiControllers;
using Gateway.Controllers.ClientControllers;
using Gateway.Hubs;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlelin.Common.Domain.BindingModels;
using Zenlelin.Common.Domain.Models.RemoteDesktopModels;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Zenlelin.Domain.Core.ViewModels.AndroidViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using Zenlelin.Infrastructure;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services;

namespace Gateway.Tests
{
    /// <summary>
    /// Fleet operations: the client, machine and monitor services that the web's routes call (behind the licence
    /// check), companies, Android sessions and the hub's remote-control relays. The Gateway's OWIN pipeline (Startup)
    /// is served in process on 127.0.0.1:18920 over a database made by the site's initializer, so the services push
    /// through the hub that the real SignalR 2.4.2 clients (a machine, a web page) are connected to.
    /// </summary>
    public class FleetTests : IClassFixture<FleetTests.Fleet>
    {
        private static readonly Uri Url = new Uri("http://127.0.0.1:18920/");

        /// <summary>
        /// xUnit makes a new instance for every test while the fixture is shared, so DataDirectory
        /// is pointed back at this fleet's folder each time in case another fixture in the process
        /// moved it.
        /// </summary>
        public FleetTests(Fleet fleet)
        {
            AppDomain.CurrentDomain.SetData("DataDirectory", fleet.Data);
        }

        /// <summary>
        /// Every service built here pushes through the GatewayHub context that the connected
        /// clients are listening on.
        /// </summary>
        private static IHubContext HubContext => GlobalHost.ConnectionManager.GetHubContext<GatewayHub>();

        [Fact]
        public async Task MachineGetsPowerScheduleCleanLogsAndSignOutFromItsUsersOnly()
        {
            // The owner is the signed-in admin's user id, which the service helpers use as the
            // current user.
            var (token, owner) = await SignIn();
            // Only the events named here are subscribed; awaiting any other name through the
            // returned function fails with a missing dictionary key.
            var (_, heard) = await Machine(token, "AB0000000A01", "Restart", "ShutDown", "SetMachineSchedule", "CleanMonitors", "ReloginDesktop", "DownloadLogs", "AdbConnectDevice");
            var machine = new List<string> { "AB0000000A01" };
            var service = Clients(owner);

            await service.RestartAsync(machine);
            await service.ShutDownAsync(machine);
            await service.SetScheduleDataAsync(new MachineScheduleViewModel { MachineAddresses = machine, ShutdownTimeHour = 22, ShutdownTimeMinute = 30 });
            await service.CleanByPhysicalAddressesAsync(machine);
            await service.DisconnectAsync(machine, true);
            service.DownloadLogsFromAllMachines(machine);
            service.ConnectDevice(new ConnectDeviceViewModel { PhysicalAddress = "AB0000000A01", IpAddress = "127.0.0.1" });

            await heard("Restart");
            await heard("ShutDown");
            // The schedule arrives as the first argument and round-trips the 22:30 shutdown time.
            var schedule = (await heard("SetMachineSchedule"))[0].ToObject<MachineSchedule>();
            Assert.Equal((22, 30), (schedule.ShutdownTimeHour, schedule.ShutdownTimeMinute));
            // The clean call is expected to resolve the machine's addresses to its monitor
            // handlers, and the registered machine carries one called screen-1.
            Assert.Equal(new[] { "screen-1" }, (await heard("CleanMonitors"))[0].ToObject<string[]>());
            Assert.False(string.IsNullOrEmpty((string)(await heard("ReloginDesktop"))[0]));
            await heard("DownloadLogs");
            // The ADB connect request carries the caller's user id first, then the device IP.
            Assert.Equal(new[] { owner, "127.0.0.1" }, (await heard("AdbConnectDevice")).Select(a => (string)a));
            // A user with no rights to the machine is refused before anything is sent.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => Clients("someone-else").RestartAsync(machine));
            // The owner is refused too for an address that was never registered.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => service.ShutDownAsync(new List<string> { "AB0000000AFF" }));
            // An empty address list is rejected by the controller as a bad request rather than
            // passed on.
            Assert.IsType<BadRequestErrorMessageResult>(new ClientServiceController(service).DownloadLogs(new List<string>()));
        }

        [Fact]
        public async Task MachineUpdatesToTheServerVersionFromTheUploadedInstaller()
        {
            var (token, owner) = await SignIn();
            // Captured with its typed three-argument handler rather than through Connect, so the
            // version, source and link can be compared directly.
            var update = new TaskCompletionSource<(string, ClientInstallerSources, string)>();
            var desktop = await Hub.ConnectAsync(Url, token, p => p.On<string, ClientInstallerSources, string>("UpdateClient", (v, s, l) => update.TrySetResult((v, s, l))));
            await desktop.Invoke("RegisterToDesktopMachineGroup", Hub.Machine("AB0000000A02"));
            var controller = new ClientServiceController(Clients(owner));
            var upload = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 7, 8, 9 }), "file", "setup.msi" } };
            // The upload action takes no arguments, so it reads the multipart body through
            // HttpContext.Current, which is set to a hand-built POST of the three bytes.
            HttpContext.Current = new HttpContext(new PostRequest(await upload.ReadAsByteArrayAsync(), upload.Headers.ContentType.ToString()));
            try
            {
                await controller.UploadClientInstallerAsync();
            }
            finally
            {
                // Cleared in finally so later code in the process never sees this fake request.
                HttpContext.Current = null;
            }

            // No link is given, so the machine is expected to be told to take the installer from
            // the server with a null link.
            await controller.UpdateClientAsync(new List<string> { "AB0000000A02" }, null);

            var (version, source, link) = await Hub.Within(update.Task);
            // The version sent to the machine must match the one the controller reports for the
            // server.
            Assert.Equal(((OkNegotiatedContentResult<string>)await controller.GetServerVersionAsync()).Content, version);
            Assert.False(string.IsNullOrEmpty(version));
            Assert.Equal((ClientInstallerSources.FromRenmemexApp, null), (source, link));
            // The stored installer is served back byte for byte.
            Assert.Equal(new byte[] { 7, 8, 9 }, await (await controller.GetClientInstallerAsync()).Content.ReadAsByteArrayAsync());
            // Pointing the settings at a file name absent from disk makes the installer download
            // throw FileNotFoundException.
            new ServerSettings().UpdateFileName = "missing.msi";
            await Assert.ThrowsAsync<FileNotFoundException>(() => controller.GetClientInstallerAsync());
        }

        [Fact]
        public async Task MachineAndScheduleDataReachTheWebConnectionThatAsked()
        {
            var (token, owner) = await SignIn();
            var (_, machineHeard) = await Machine(token, "AB0000000A03", "FetchScheduleData");
            var (web, webHeard) = await Web(token, "ScheduleDataFetched", "MachineDataFetched");
            // The web asks for a machine's schedule and the hub forwards the request to that
            // machine.
            await web.Invoke("TriggerScheduleData", "AB0000000A03");
            // The first argument of the forwarded request identifies the asking web connection;
            // the machine's replies pass it back so the data reaches only that connection.
            var contextId = (string)(await machineHeard("FetchScheduleData"))[0];

            await Clients(owner).GetScheduleDataAsync(new ScheduleData { PhysicalAddress = "AB0000000A03", DisplaysOffTimeHour = 20 }, contextId);
            await Clients(owner).GetDesktopDataAsync(new MachineData { PhysicalAddress = "AB0000000A03", HostName = "hall-pc" }, contextId);

            Assert.Equal(20, (int)(await webHeard("ScheduleDataFetched"))[0]["DisplaysOffTimeHour"]);
            Assert.Equal("hall-pc", (string)(await webHeard("MachineDataFetched"))[0]["HostName"]);
            // The stored machine data is visible to its owner only, as the empty result for
            // another user shows.
            Assert.Contains((IEnumerable<MachineData>)await Clients(owner).GetAllMachineDataAsync(), d => d.HostName == "hall-pc");
            Assert.Empty((IEnumerable<MachineData>)await Clients("someone-else").GetAllMachineDataAsync());
        }

        [Fact]
        public async Task ProfilesPlaylistReachesTheSynchronisationAndOutlivesARegistration()
        {
            var (token, owner) = await SignIn();
            var (desktop, _) = await Machine(token, "AB0000000A04");
            var (_, webHeard) = await Web(token, "MonitorProfileUpdated");
            // One item with a single five-second link to menu.html.
            var item = new PlaylistItem { PlaylistItemLinks = { new PlaylistItemLink { Link = "menu.html", Duration = TimeSpan.FromSeconds(5) } } };
            var playlist = (Playlist)await new PlaylistService(new MonitorTests.User(owner), HubContext).AddPlaylistAsync(new CreatePlaylistViewModel { PlaylistTitle = "Menu", PlaylistItems = { item } });
            var profile = new UpdateMonitorProfileViewModel
            {
                MachinePhysicalAddress = "AB0000000A04", MonitorHandler = "screen-1", MonitorTitle = "Bar", StartOptions = StartOptions.AutoStart, IdAssignedPlaylist = playlist.Id
            };

            // The profile is stored before the machine registers, so the registration below must
            // not overwrite it.
            await Monitors(owner).UpdateMonitorProfileAsync(profile);
            var machine = Hub.Machine("AB0000000A04");
            machine.HostName = "bar-pc";
            // The registration itself marks the first monitor primary and sets the host name; both
            // must end up in the stored data.
            machine.Monitors[0].IsPrimary = true;
            await desktop.Invoke("RegisterToDesktopMachineGroup", machine);

            Assert.Equal("Bar", (string)(await webHeard("MonitorProfileUpdated"))[0]["MonitorTitle"]);
            // The synchronisation package combines the stored profile, its assigned playlist and
            // the primary flag from the registration.
            var synced = ((MachineSynchPackage)await Machines(owner).GetSynchDataAsync("AB0000000A04")).MonitorProfiles.Single();
            Assert.Equal(("Bar", StartOptions.AutoStart, "menu.html", true),
                (synced.MonitorTitle, synced.StartOptions, synced.AssignedPlaylist.PlaylistItems[0].PlaylistItemLinks[0].Link, synced.IsPrimary));
            Assert.Equal("bar-pc", (await new UnitOfWork().MachinesRepository.GetOneAsync("AB0000000A04")).HostName);
            // Updating a profile on a machine the user cannot reach is refused.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => Monitors("someone-else").UpdateMonitorProfileAsync(profile));
        }

        [Fact]
        public async Task OnlyMachinesWithoutRecentSnapshotsAreDeleted()
        {
            var (token, owner) = await SignIn();
            await Machine(token, "AB0000000A05");
            await Machine(token, "AB0000000A06");
            // Only A06 gets a snapshot in the cache, so only it counts as recently active.
            var cache = new MonitorCache(new UnitOfWork(), HubContext);
            cache.SetAll(new List<ClientScreen> { new ClientScreen { ScreenId = "screen-1" } }, "AB0000000A06");

            // Both addresses are offered for deletion; the service is expected to keep any machine
            // that still has snapshots.
            await Clients(owner, cache).DeleteInactiveMachinesAsync(new List<string> { "AB0000000A05", "AB0000000A06" });

            // The second argument of GetByUserAsync is passed as false.
            var left = (await new UnitOfWork().MachinesRepository.GetByUserAsync(owner, false)).Select(m => m.PhysicalAddress).ToList();
            Assert.DoesNotContain("AB0000000A05", left);
            Assert.Contains("AB0000000A06", left);
        }

        [Fact]
        public async Task MachineMembersReachTheMachineAndItsUsers()
        {
            var (token, owner) = await SignIn();
            var (_, machineHeard) = await Machine(token, "AB0000000A07", "ShowImageInSnapshot", "GetActiveWindows", "SetTemporarySnapshotInterval");
            var (_, webHeard) = await Web(token, "MachineProfileUpdated", "NotifyUserWithInfo", "ActiveWindows");
            var machines = Machines(owner);

            await machines.UpdateMachineShowPrimaryFlagAsync(new MachineShowPrimaryFlagViewModel { PhysicalAddress = "AB0000000A07", ShowPrimaryFlag = true });
            await machines.NotifyWebUserWithInfoAsync(new Notification { PhysicalAddress = "AB0000000A07", Message = "Disk almost full" });
            // Addresses take the form physical address, underscore, monitor handler; the machine
            // hears only the handler and the flag.
            await machines.ShowImageInSnapshotAsync(new List<string> { "AB0000000A07_screen-1" }, false);
            await machines.GetActiveWindowsAsync("AB0000000A07");
            await Monitors(owner).ConnectedToWebMonitorGroupAsync(new List<string> { "AB0000000A07" }, true);

            Assert.True((bool)(await webHeard("MachineProfileUpdated"))[0]["ShowPrimaryFlag"]);
            Assert.Equal("Disk almost full", (string)(await webHeard("NotifyUserWithInfo"))[0]["Message"]);
            Assert.Equal("screen-1 False", string.Join(" ", await machineHeard("ShowImageInSnapshot")));
            // Among the calls above the machine is expected to get a temporary snapshot interval,
            // heard as the string 2.
            Assert.Equal("2", (string)(await machineHeard("SetTemporarySnapshotInterval"))[0]);
            // The active-windows request sent to the machine carries the asking user's id, which
            // the reply uses to find that user's web connections.
            machines.SendActiveWindows(new MachineWindowsInfoViewModel { UserId = (string)(await machineHeard("GetActiveWindows"))[0], Windows = { "Player" } });
            Assert.Equal("Player", (string)(await webHeard("ActiveWindows"))[0]["Windows"][0]);
            await Assert.ThrowsAsync<AccessRestrictedException>(() => Machines("someone-else").ShowImageInSnapshotAsync(new List<string> { "AB0000000A07_screen-1" }, true));
        }

        [Fact]
        public async Task UserLocationsAreTheMachinesSharedWithTheUser()
        {
            var (token, owner) = await SignIn();
            await Machine(token, "AB0000000A08");
            await Machine(token, "AB0000000A09");
            var machines = Machines(owner);

            // Setting the locations a second time replaces the first list instead of adding to it,
            // leaving only A09.
            await machines.SetUserLocationAsync(new UpdateUserLocationViewModel { UserId = "located-user", PhysicalAddresses = { "AB0000000A08", "AB0000000A09" } });
            await machines.SetUserLocationAsync(new UpdateUserLocationViewModel { UserId = "located-user", PhysicalAddresses = { "AB0000000A09" } });

            Assert.Equal(new[] { "AB0000000A09" }, ((IEnumerable<Machine>)await machines.GetUserLocationAsync("located-user")).Select(m => m.PhysicalAddress));
            // The located user sees monitors only on the machines shared with them.
            Assert.Equal("AB0000000A09", Assert.Single(await Monitors("located-user").GetMonitorsByCurrentUserAsync()).MachinePhysicalAddress);
        }

        [Fact]
        public async Task WebsRemoteControlReachesTheMachine()
        {
            var (token, _) = await SignIn();
            // The first name is the connect call; the rest are the input relays, and all are
            // subscribed on the machine in this order.
            var names = new[] { "ConnectToDesktopForRemoteControl", "SetCursorPosition", "SetClickEvent", "SetScrollEvent", "SetScrollEventHorizontal", "SetKeyCode" };
            var (_, machineHeard) = await Machine(token, "AB0000000A10", names);
            var (web, _) = await Web(token);

            // Every relay ends with the target machine's physical address, which the hub uses to
            // pick the machine and which is not forwarded.
            await web.Invoke(names[0], "screen-1", 768, 1024, true, "AB0000000A10");
            await web.Invoke(names[1], 10, 20, true, "screen-1", "AB0000000A10");
            await web.Invoke(names[2], ClickType.Right, 30, 40, "AB0000000A10");
            await web.Invoke(names[3], 3, "AB0000000A10");
            await web.Invoke(names[4], -3, "AB0000000A10");
            await web.Invoke(names[5], 65, ShortcutKey.Ctrl, "AB0000000A10");

            var heard = new List<string>();
            foreach (var name in names)
            {
                heard.Add(string.Join(" ", await machineHeard(name)));
            }

            // Enums travel as numbers: ClickType.Right arrives as 1 and ShortcutKey.Ctrl as 1, so
            // the click reads 1 30 40 and the key 65 1.
            Assert.Equal(new[] { "screen-1 768 1024 True", "10 20 True screen-1", "1 30 40", "3", "-3", "65 1" }, heard);
        }

        [Fact]
        public async Task CompaniesAndAndroidSessionsComeFromTheControllersTheRequestMakes()
        {
            // The company is written straight into the fleet's SQLite file; DataDirectory ends
            // with a slash so the file name can be appended.
            using (var connection = new SqliteConnection("Data Source=" + AppDomain.CurrentDomain.GetData("DataDirectory") + "Gateway.sqlite"))
            {
                connection.Open();
                new SqliteCommand("INSERT INTO Companies (Name) VALUES ('Acme')", connection).ExecuteNonQuery();
            }

            // A scope from Web API's dependency resolver builds the controllers with the same
            // services a real request would get.
            var request = System.Web.Http.GlobalConfiguration.Configuration.DependencyResolver.BeginScope();
            var companies = (OkNegotiatedContentResult<object>)await ((AdminUtilsController)request.GetService(typeof(AdminUtilsController))).GetCompanies();
            var android = (AndroidController)request.GetService(typeof(AndroidController));
            var session = ((OkNegotiatedContentResult<TemporarySessionViewModel>)await android.Assign("device-1")).Content;

            Assert.Equal("Acme", (string)JArray.FromObject(companies.Content).Single()["Name"]);
            // Assigning the same device again returns the same session key, while another device
            // gets a new one.
            Assert.Equal(session.SessionKey, ((OkNegotiatedContentResult<TemporarySessionViewModel>)await android.Assign("device-1")).Content.SessionKey);
            Assert.NotEqual(session.SessionKey, ((OkNegotiatedContentResult<TemporarySessionViewModel>)await android.Assign("device-2")).Content.SessionKey);
            // A blank device id is rejected with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => android.Assign(" "));
        }

        /// <summary>
        /// The cache defaults to null; the deletion test passes one holding the snapshots that
        /// decide which machines stay.
        /// </summary>
        private static ClientService Clients(string userId, MonitorCache cache = null) => new ClientService(new UnitOfWork(), new MonitorTests.User(userId), cache, HubContext);

        /// <summary>
        /// Each call builds a fresh unit of work and a fresh, empty monitor cache, so nothing
        /// carries over between services.
        /// </summary>
        private static MachineService Machines(string userId) => new MachineService(new UnitOfWork(), new MonitorTests.User(userId), new MonitorCache(new UnitOfWork(), HubContext), HubContext);

        private static MonitorService Monitors(string userId) => new MonitorService(new UnitOfWork(), new MonitorTests.User(userId), new MonitorCache(new UnitOfWork(), HubContext), HubContext);

        /// <summary>
        /// A password grant at desktopToken with the admin account; the response carries the bearer
        /// token and the user's id.
        /// </summary>
        private static async Task<(string Token, string UserId)> SignIn()
        {
            using (var client = new HttpClient { BaseAddress = Url })
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password", ["username"] = GatewayFixture.AdminEmail, ["password"] = GatewayFixture.AdminPassword
                });
                var token = JObject.Parse(await (await client.PostAsync("desktopToken", form)).Content.ReadAsStringAsync());
                return ((string)token["access_token"], (string)token["UserId"]);
            }
        }

        /// <summary>
        /// Joins the machine group with the machine model that Hub.Machine builds for the address.
        /// </summary>
        private static Task<(IHubProxy, Func<string, Task<IList<JToken>>>)> Machine(string token, string physicalAddress, params string[] events) =>
            Connect(token, "RegisterToDesktopMachineGroup", new object[] { Hub.Machine(physicalAddress) }, events);

        /// <summary>
        /// Joins the web user group; the hub takes no arguments for it.
        /// </summary>
        private static Task<(IHubProxy, Func<string, Task<IList<JToken>>>)> Web(string token, params string[] events) =>
            Connect(token, "RegisterToWebUserGroup", new object[0], events);

        /// <summary>
        /// A hub connection with the token, joined by the hub method named; the first arguments of each event named
        /// are kept for the test to await.
        /// </summary>
        private static async Task<(IHubProxy, Func<string, Task<IList<JToken>>>)> Connect(string token, string join, object[] arguments, string[] events)
        {
            // One completion source per event name; TrySetResult keeps only the first arrival, so
            // later repeats are ignored.
            var heard = events.ToDictionary(e => e, e => new TaskCompletionSource<IList<JToken>>());
            // Subscriptions are set up in the configure callback passed to Hub.ConnectAsync, so
            // they exist before the join below can trigger any event.
            var proxy = await Hub.ConnectAsync(Url, token, p => events.ToList().ForEach(e => p.Subscribe(e).Received += a => heard[e].TrySetResult(a)));
            await proxy.Invoke(join, arguments);
            // The returned function awaits the stored task through Hub.Within and gives the
            // event's argument list.
            return (proxy, e => Hub.Within(heard[e].Task));
        }

        /// <summary>
        /// A form post to the site as IIS hands it to ASP.NET, its body read at once.
        /// </summary>
        private sealed class PostRequest : SimpleWorkerRequest
        {
            private readonly byte[] _body;
            private readonly string _contentType;

            /// <summary>
            /// The page path is the upload route, the query is empty and the response is written to
            /// TextWriter.Null, so nothing of it is kept.
            /// </summary>
            public PostRequest(byte[] body, string contentType) : base("/", AppDomain.CurrentDomain.BaseDirectory, "api/Client/ClientService/Upload-client", "", TextWriter.Null)
            {
                _body = body;
                _contentType = contentType;
            }

            /// <summary>
            /// Virtual paths are mapped under the test's base directory with the leading slash
            /// dropped, so Path.Combine treats them as relative.
            /// </summary>
            public override string MapPath(string virtualPath) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('/'));

            public override string GetHttpVerbName() => "POST";

            /// <summary>
            /// Content type and length are supplied so ASP.NET can parse the multipart body; other
            /// headers fall back to the base class.
            /// </summary>
            public override string GetKnownRequestHeader(int index) =>
                index == HeaderContentType ? _contentType : index == HeaderContentLength ? _body.Length.ToString() : base.GetKnownRequestHeader(index);

            public override byte[] GetPreloadedEntityBody() => _body;

            /// <summary>
            /// Declaring the whole body preloaded stops ASP.NET from asking for more of it.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;
        }

        public sealed class Fleet : IDisposable
        {
            private readonly SnapshotRelayTests.InProcessGateway _gateway;

            public Fleet()
            {
                // A unique temp folder per fixture; the trailing slash lets the database file name
                // be appended to it directly.
                Data = Path.Combine(Path.GetTempPath(), "fleet-tests-" + Guid.NewGuid().ToString("N")) + "/";
                Directory.CreateDirectory(Data);
                // Set before the initializer runs so the database is created in this folder.
                AppDomain.CurrentDomain.SetData("DataDirectory", Data);
                // The schema file is found by climbing five levels from the test output to the
                // repository root.
                DatabaseInitializer.EnsureCreated(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../005_Gateway/src/App_Data/schema.sql")));
                // Starts the in-process gateway on the shared URL once the database exists, so its
                // services find it at start.
                _gateway = new SnapshotRelayTests.InProcessGateway(Url);
            }

            public string Data { get; }

            public void Dispose()
            {
                // The gateway is stopped before the folder is deleted, so nothing still holds its
                // files.
                _gateway.Dispose();
                Directory.Delete(Data, true);
            }
        }
    }
}
