/*
 * Checks machine and monitor ownership, both over HTTP and through the services called directly,
 * on a GatewayFixture of its own. HTTP calls carry a bearer token from a password grant. Token
 * records each token's UserId, so in-process services can be built for the same account through
 * the User class. The constructor points DataDirectory at the site's App_Data before any
 * UnitOfWork is created, so these services use the database the gateway writes. Each test first
 * registers a machine address of its own through RegisterMonitors.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.DeviceCategoriesViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using Zenlelin.Infrastructure;
using Zenlelin.Services;
using Zenlelin.Services.Interfaces;

namespace Gateway.Tests
{
    /// <summary>
    /// Machines and monitors. api/Monitor is outside the licence check, so it is called through the Gateway
    /// on 127.0.0.1:18820; the machine, device-category and client services sit behind the check (423 on a fresh
    /// install), so they are called in process over the same site's database.
    /// </summary>
    [Collection("Site database")]
    public class MonitorTests : IClassFixture<MonitorTests.Site>
    {
        private readonly GatewayFixture _gateway;

        public MonitorTests(Site site)
        {
            _gateway = site.Gateway;
            // Set for each test instance, so every UnitOfWork the test creates later resolves the
            // gateway site's App_Data.
            AppDomain.CurrentDomain.SetData("DataDirectory", System.IO.Path.Combine(_gateway.Site, "App_Data") + "/");
        }

        /// <summary>
        /// Register marks screen-1 as primary. The owner renames it and finds the new title in
        /// all-monitors, and the single-monitor endpoint, called without a token, reports the
        /// monitor as primary.
        /// </summary>
        [Fact]
        public async Task RegisteredMonitorsAreListedAndRenamedByTheirOwner()
        {
            var admin = await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            await Register(admin, "AA-00-00-00-01-01");

            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "api/Monitor/UpdateMonitorTitle", admin,
                new UpdateMonitorTitleViewModel { MachinePhysicalAddress = "AA-00-00-00-01-01", MonitorHandler = "screen-1", Title = "Entrance" })).StatusCode);

            var all = JArray.Parse(await (await Send(HttpMethod.Get, "api/Monitor/all-monitors", admin)).Content.ReadAsStringAsync());
            Assert.Contains(all, m => (string)m["MachinePhysicalAddress"] == "AA-00-00-00-01-01" && (string)m["MonitorTitle"] == "Entrance");
            var one = JObject.Parse(await (await Send(HttpMethod.Get, "api/Monitor/AA-00-00-00-01-01/screen-1", null)).Content.ReadAsStringAsync());
            Assert.True((bool)one["IsPrimary"]);
        }

        /// <summary>
        /// Renaming another user's monitor answers 400. The other user's monitor list is empty, and
        /// an unknown handler on a known machine answers 410 Gone.
        /// </summary>
        [Fact]
        public async Task OtherUserCannotRenameTheMonitorAndUnknownMonitorIsGone()
        {
            await Register(await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword), "AA-00-00-00-01-02");
            _gateway.AddUser("viewer@localhost", "Viewer123!", 0, true);
            var other = await Token("viewer@localhost", "Viewer123!");

            var renamed = await Send(HttpMethod.Post, "api/Monitor/UpdateMonitorTitle", other,
                new UpdateMonitorTitleViewModel { MachinePhysicalAddress = "AA-00-00-00-01-02", MonitorHandler = "screen-1", Title = "Mine" });

            Assert.Equal(HttpStatusCode.BadRequest, renamed.StatusCode);
            // The error body must not expose a server stack trace.
            Assert.DoesNotContain("StackTrace", await renamed.Content.ReadAsStringAsync());
            Assert.Empty(JArray.Parse(await (await Send(HttpMethod.Get, "api/Monitor/all-monitors", other)).Content.ReadAsStringAsync()));
            Assert.Equal(HttpStatusCode.Gone, (await Send(HttpMethod.Get, "api/Monitor/AA-00-00-00-01-02/none", null)).StatusCode);
        }

        /// <summary>
        /// The anonymous fullscreen request is refused with 400 until the owner allows anonymous
        /// access. After that the same request answers 200, the desktop receives SetRefreshRate
        /// with 500, and the machine appears in get-fullscreen.
        /// </summary>
        [Fact]
        public async Task AnonymousFullscreenViewReachesTheMachineOnlyOnceAllowed()
        {
            var admin = await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            var rate = new TaskCompletionSource<int?>();
            // SetRefreshRate carries a monitor handler and a nullable rate; only the rate is kept.
            var desktop = await Hub.ConnectAsync(_gateway.Client.BaseAddress, admin, p => p.On<string, int?>("SetRefreshRate", (h, r) => rate.TrySetResult(r)));
            await desktop.Invoke("RegisterToDesktopMachineGroup", Hub.Machine("AA-00-00-00-01-03"));
            var fullscreen = new SetFullscreenParametersViewModel { PhysicalAddress = "AA-00-00-00-01-03", MonitorHandler = "screen-1", IsFullscreen = true, RefreshRate = 500 };

            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Put, "api/Monitor/set-fullscreen-parameters", null, fullscreen)).StatusCode);
            var allowed = await Send(HttpMethod.Put, "api/Monitor/set-anonymous-parameter", admin,
                new SetFullscreenAnonymousViewModel { PhysicalAddress = "AA-00-00-00-01-03", MonitorHandler = "screen-1", IsAnonymousAllowed = true });
            // The endpoint answers with the new flag as the bare JSON body true.
            Assert.Equal("true", await allowed.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Put, "api/Monitor/set-fullscreen-parameters", null, fullscreen)).StatusCode);

            Assert.Equal(500, await Hub.Within(rate.Task));
            var open = JArray.Parse(await (await Send(HttpMethod.Get, "api/Monitor/get-fullscreen", admin)).Content.ReadAsStringAsync());
            Assert.Contains(open, m => (string)m["MachinePhysicalAddress"] == "AA-00-00-00-01-03");
        }

        [Fact]
        public async Task MachineTitleIsItsLocationAndOnlyItsUsersChangeIt()
        {
            var admin = await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            await Register(admin, "AA-00-00-00-01-04");
            // Over HTTP this endpoint is behind the licence check and answers 423 on a fresh
            // install, so the following calls go through MachineService in process for the same
            // user.
            Assert.Equal(423, (int)(await Send(HttpMethod.Get, "api/Machine/GetSynchDataAsync/AA-00-00-00-01-04", admin)).StatusCode);
            var owner = Machines(UserId(admin));

            await owner.UpdateMachineTitleAsync(new MachineTitleReportViewModel("AA-00-00-00-01-04", "Hall", 5));

            Assert.Equal("Hall", await owner.GetLocationNameByPhysicalAddressAsync("AA-00-00-00-01-04"));
            var package = (MachineSynchPackage)await owner.GetSynchDataAsync("AA-00-00-00-01-04");
            // Hub.Machine registered only screen-1, so the package holds a single monitor profile.
            Assert.Equal("screen-1", package.MonitorProfiles.Single().MonitorHandler);
            // A user with no link to the machine gets AccessRestrictedException; an address that
            // was never registered gets RecordNotFoundException.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => Machines("someone-else").UpdateMachineTitleAsync(new MachineTitleReportViewModel("AA-00-00-00-01-04", "Mine", 5)));
            await Assert.ThrowsAsync<RecordNotFoundException>(() => owner.GetLocationNameByPhysicalAddressAsync("AA-00-00-00-01-99"));
        }

        /// <summary>
        /// The admin puts the machine in a new category and shares the category with a user who
        /// owns nothing; that user then sees the machine's monitors. Deleting the category clears
        /// the machine's CategoryId and leaves the machine in place.
        /// </summary>
        [Fact]
        public async Task SharingACategoryGivesItsMachinesToTheUser()
        {
            var admin = await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            await Register(admin, "AA-00-00-00-01-05");
            var unitOfWork = new UnitOfWork();
            var categories = new DeviceCategoriesService(unitOfWork, new User(UserId(admin)), HubContext());
            await categories.CreateCategoryAsync(new CreateCategoryViewModel { Name = "Lobby" });
            // GetAllCategoriesByCurrentUserAsync returns object, hence the cast. The name is the
            // only handle on the new category's Id.
            var category = ((System.Collections.Generic.IEnumerable<DeviceCategory>)await categories.GetAllCategoriesByCurrentUserAsync()).Single(c => c.Name == "Lobby");
            await Machines(UserId(admin)).AssignDevicesToCategoryAsync(new AssignDeviceToCategoryViewModel { PhysicalAddresses = { "AA-00-00-00-01-05" }, CategoryId = category.Id });

            await categories.ShareDeviceCategoryWithUserAsync(new UserDeviceCategoryRelation { CategoryId = category.Id, UserId = "shared-user" }, true);

            var monitors = new MonitorService(unitOfWork, new User("shared-user"), new MonitorCache(unitOfWork, HubContext()), HubContext());
            Assert.Contains(await monitors.GetMonitorsByCurrentUserAsync(), m => m.MachinePhysicalAddress == "AA-00-00-00-01-05");
            // -1 is never a category Id, so the delete reports not found.
            await Assert.ThrowsAsync<RecordNotFoundException>(() => categories.DeleteCategoryAsync(-1));
            await categories.DeleteCategoryAsync(category.Id);
            // The final read uses the same UnitOfWork that made the changes.
            Assert.Null((await unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync("AA-00-00-00-01-05")).CategoryId);
        }

        /// <summary>
        /// The owner's RenameLocationAsync becomes the Machines title. Another user setting the IP
        /// address is refused with AccessRestrictedException.
        /// </summary>
        [Fact]
        public async Task RenamedLocationBecomesTheMachineTitleForItsUsersOnly()
        {
            var admin = await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            await Register(admin, "AA-00-00-00-01-06");
            var unitOfWork = new UnitOfWork();

            await new ClientService(unitOfWork, new User(UserId(admin)), null, HubContext()).RenameLocationAsync("AA-00-00-00-01-06", "Reception");

            Assert.Equal("Reception", (await unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync("AA-00-00-00-01-06")).Title);
            await Assert.ThrowsAsync<AccessRestrictedException>(() => new ClientService(unitOfWork, new User("someone-else"), null, HubContext()).SetIpAddressAsync("AA-00-00-00-01-06", "127.0.0.1"));
        }

        /// <summary>
        /// Looks up GatewayHub's context by name from SignalR's GlobalHost, for services built in
        /// process.
        /// </summary>
        private static Microsoft.AspNet.SignalR.IHubContext HubContext() => Microsoft.AspNet.SignalR.GlobalHost.ConnectionManager.GetHubContext("GatewayHub");

        /// <summary>
        /// A fresh UnitOfWork per call, shared by the service and its MonitorCache.
        /// </summary>
        private static MachineService Machines(string userId)
        {
            var unitOfWork = new UnitOfWork();
            return new MachineService(unitOfWork, new User(userId), new MonitorCache(unitOfWork, HubContext()), HubContext());
        }

        /// <summary>
        /// Registers the machine with screen-1 marked primary and asserts 200, so later calls can
        /// rely on the machine and monitor existing.
        /// </summary>
        private async Task Register(string token, string physicalAddress)
        {
            var machine = Hub.Machine(physicalAddress);
            machine.Monitors[0].IsPrimary = true;
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "api/Monitor/RegisterMonitors", token, machine)).StatusCode);
        }

        private async Task<string> Token(string email, string password)
        {
            // The grant answer also carries UserId, which is stored under the token so
            // UserId(token) can build in-process services for the same account.
            var token = await _gateway.PasswordGrant("desktopToken", email, password);
            _userIds[(string)token["access_token"]] = (string)token["UserId"];
            return (string)token["access_token"];
        }

        /// <summary>
        /// A token not obtained through Token is not in the map, and the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private string UserId(string token) => _userIds[token];

        /// <summary>
        /// Lives per test instance, because xUnit builds a new instance for every test.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _userIds = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Sends a request on the fixture's client, adding a bearer header when a token is given
        /// and a JSON body when a body is given. A null token sends the request anonymously.
        /// </summary>
        private Task<HttpResponseMessage> Send(HttpMethod method, string path, string token, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            }

            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            return _gateway.Client.SendAsync(request);
        }

        /// <summary>
        /// Acts as a given user without going through authentication: a fixed UserId, with no name
        /// and no company.
        /// </summary>
        internal sealed class User : ICurrentUserDataService
        {
            public User(string userId)
            {
                // The id is captured as passed, so a null userId gives a user whose UserId.Value
                // is null.
                UserId = new Lazy<string>(() => userId);
            }

            public Lazy<string> UserId { get; }

            public Lazy<string> UserName { get; } = new Lazy<string>(() => null);

            public Lazy<int?> CompanyId { get; } = new Lazy<int?>(() => null);
        }

        /// <summary>
        /// Class fixture that starts a gateway on port 18820 with a site setup that does nothing,
        /// and disposes it after the class's tests.
        /// </summary>
        public sealed class Site : IDisposable
        {
            public GatewayFixture Gateway { get; } = new GatewayFixture(18820, site => { });

            public void Dispose() => Gateway.Dispose();
        }
    }
}
