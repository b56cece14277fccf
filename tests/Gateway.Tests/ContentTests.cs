/*
 * Tests playlists, monitor assignment, playback, schedules, monitor tags and launchers against a
 * site that the fixture runs on port 18860. Each test first registers a machine with the monitor
 * "screen-1" over HTTP to get the administrator's token and user id. It then builds the services
 * in process, with UnitOfWork over the site database and the recording Pushes hub context, and
 * checks both the stored rows and which events were pushed to the machine's group. Only the first
 * test uses the running gateway's content routes, which answer 423, and its anonymous button
 * route, whose command arrives on a real SignalR client. Each test uses its own physical address
 * so that pushes to groups do not mix.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Hubs;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using Zenlelin.Infrastructure;
using Zenlelin.Services;


namespace Gateway.Tests
{
    /// <summary>
    /// Content and playback. Its routes sit behind the licence check (423 on a fresh install), so the services
    /// are called in process over the database of the site on 127.0.0.1:18860, with the hub's pushes recorded; the
    /// anonymous physical-button route is called through the Gateway and reaches a machine on its hub.
    /// </summary>
    public partial class ContentTests : IClassFixture<ContentTests.Site>
    {
        private readonly GatewayFixture _gateway;
        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts with an empty record of
        /// pushes.
        /// </summary>
        private readonly Pushes _hub = new Pushes();

        public ContentTests(Site site)
        {
            _gateway = site.Gateway;
            // UnitOfWork instances created by the services open the site's database through this
            // setting.
            AppDomain.CurrentDomain.SetData("DataDirectory", System.IO.Path.Combine(_gateway.Site, "App_Data") + "/");
        }

        [Fact]
        public async Task ContentRoutesAnswer423AndAButtonStepsTheMachineWithItsKey()
        {
            var (token, _) = await Register("AA-00-00-00-02-01");
            var step = new TaskCompletionSource<JObject>();
            // The first HandlePlaylist push the connection receives completes the task;
            // TrySetResult ignores any later ones.
            var desktop = await Hub.ConnectAsync(_gateway.Client.BaseAddress, token, p => p.On<JObject>("HandlePlaylist", c => step.TrySetResult(c)));
            // Joins the machine's group, so pushes addressed to its physical address reach this
            // connection.
            await desktop.Invoke("RegisterToDesktopMachineGroup", Hub.Machine("AA-00-00-00-02-01"));
            var request = new HttpRequestMessage(HttpMethod.Get, "api/Playlist");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            // The same token that works for registration is refused with 423 on a licence-checked
            // route.
            Assert.Equal(423, (int)(await _gateway.Client.SendAsync(request)).StatusCode);

            // The apiKey query value is the escaped email followed by a colon; each call appends
            // only the escaped password part.
            var button = "api/Player/ForwardOnMonitor?machinePhysicalAddress=AA-00-00-00-02-01&monitorHandler=screen-1&apiKey=" + Uri.EscapeDataString(GatewayFixture.AdminEmail + ":");
            // A wrong password gives 400 here, not 401.
            Assert.Equal(HttpStatusCode.BadRequest, (await _gateway.Client.GetAsync(button + "wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _gateway.Client.GetAsync(button + Uri.EscapeDataString(GatewayFixture.AdminPassword))).StatusCode);

            // Waits for the push captured by the handler above.
            var command = await Hub.Within(step.Task);
            Assert.Equal("screen-1", (string)command["ScreenId"]);
            // A forward press reaches the machine as the Next player action on the chosen screen.
            Assert.Equal((int)PlayerAction.Next, (int)command["PlayerAction"]);
            Assert.Equal("Next", (string)command["NotifyIconText"]);
        }

        [Fact]
        public async Task ChangedPlaylistKeepsItsItemsIdsAndReachesTheMachinesPlayingIt()
        {
            var (_, owner) = await Register("AA-00-00-00-02-02");
            var playlists = new PlaylistService(new MonitorTests.User(owner), _hub);
            // Two items whose links are "a" and "b".
            var playlist = (Playlist)await playlists.AddPlaylistAsync(new CreatePlaylistViewModel { PlaylistTitle = "Menu", PlaylistItems = { Item("a"), Item("b") } });
            // Assigns the playlist to this machine's screen-1, so the later change is pushed to
            // that machine.
            await Monitors(owner).AssignPlaylistToMonitorsAsync(Assignment(playlist.Id, "AA-00-00-00-02-02"));

            // The first item keeps its Id while its link changes to "a2". A new item "c" goes
            // before it and "b" is left out of the update.
            var kept = playlist.PlaylistItems[0];
            kept.PlaylistItemLinks[0].Link = "a2";
            await playlists.UpdatePlaylistAsync(new UpdatePlaylistViewModel { Id = playlist.Id, PlaylistTitle = "Menu", PlaylistItems = { Item("c"), kept } });

            var changed = (Playlist)await playlists.GetPlaylistByIdAsync(playlist.Id);
            // The update keeps the order given: "c" first, then the edited item.
            Assert.Equal(new[] { "c", "a2" }, changed.PlaylistItems.Select(i => i.PlaylistItemLinks[0].Link));
            // The kept item keeps its Id, and the dropped item no longer exists.
            Assert.Equal(kept.Id, changed.PlaylistItems[1].Id);
            Assert.DoesNotContain(changed.PlaylistItems, i => i.Id == playlist.PlaylistItems[1].Id);
            // Exactly one PlaylistChanged push reaches the machine that plays the playlist.
            var push = _hub.Single("AA-00-00-00-02-02", "PlaylistChanged");
            Assert.Equal(playlist.Id, (int)push["Playlist"]["Id"]);
            Assert.Equal("screen-1", (string)push["ScreenId"]);
            // The notify text is the playlist title wrapped in quotes.
            Assert.Equal("\"Menu\"", (string)push["NotifyIconText"]);
        }

        [Fact]
        public async Task APlaylistIsSeenByItsOwnerAndThoseItIsSharedWithAndDeletedByItsOwnerOnly()
        {
            var (_, owner) = await Register("AA-00-00-00-02-03");
            var playlists = new PlaylistService(new MonitorTests.User(owner), _hub);
            // A user with no relation to the playlist, until it is shared below.
            var other = new PlaylistService(new MonitorTests.User("other-user"), _hub);
            var playlist = (Playlist)await playlists.AddPlaylistAsync(new CreatePlaylistViewModel { PlaylistTitle = "News" });
            // Before sharing, another user is refused with AccessRestrictedException.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => other.GetPlaylistByIdAsync(playlist.Id));

            await playlists.SharePlaylistWithUserAsync(new UserPlaylistRelation { PlaylistId = playlist.Id, UserId = "other-user" });

            Assert.Equal("News", ((Playlist)await other.GetPlaylistByIdAsync(playlist.Id)).PlaylistTitle);
            Assert.Contains((List<Playlist>)await other.GetPlaylistsByUserAsync("other-user"), p => p.Id == playlist.Id);
            // A user the playlist is shared with may read it but not delete it.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => other.DeletePlaylistAsync(playlist.Id));
            await playlists.DiscardPlaylistFromUserAsync(new UserPlaylistRelation { PlaylistId = playlist.Id, UserId = "other-user" });
            // Discarding removes the share, so the other user's list is empty again.
            Assert.Empty((List<Playlist>)await other.GetPlaylistsByUserAsync("other-user"));
            await playlists.DeletePlaylistAsync(playlist.Id);
            // After deletion, even the owner gets RecordNotFoundException rather than an access
            // error.
            await Assert.ThrowsAsync<RecordNotFoundException>(() => playlists.GetPlaylistByIdAsync(playlist.Id));
        }

        [Fact]
        public async Task AssignedPlaylistPlaysOnItsMonitorsAndStops()
        {
            var (_, owner) = await Register("AA-00-00-00-02-04");
            var playlist = (Playlist)await new PlaylistService(new MonitorTests.User(owner), _hub).AddPlaylistAsync(new CreatePlaylistViewModel { PlaylistTitle = "Lobby", PlaylistItems = { Item("x") } });
            // A user who does not own the playlist cannot assign it.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => Monitors("other-user").AssignPlaylistToMonitorsAsync(Assignment(playlist.Id, "AA-00-00-00-02-04")));

            // Assigning and playing pushes ChangeScreen once and starting on all assigned monitors
            // pushes it again, which is where the count of 2 below comes from.
            await Monitors(owner).AssignPlaylistToMonitorsAndPlayAsync(Assignment(playlist.Id, "AA-00-00-00-02-04"));
            var player = new PlayerService(new UnitOfWork(), new MonitorTests.User(owner), _hub);
            await player.StartPlaylistOnAllAssignedMonitors(playlist.Id);
            await player.StopPlaylistsOnAllAssignedMonitorsAsync(new[] { playlist.Id });

            // Stopping leaves the playlist assigned to the monitor.
            Assert.Equal(playlist.Id, (await new UnitOfWork().MonitorsRepository.GetOneAsync("AA-00-00-00-02-04", "screen-1")).IdAssignedPlaylist);
            var started = _hub.Of("AA-00-00-00-02-04", "ChangeScreen");
            Assert.Equal(2, started.Count);
            Assert.All(started, c => Assert.Equal("x", (string)c["Playlist"]["PlaylistItems"][0]["PlaylistItemLinks"][0]["Link"]));
            // StopContent carries the monitor handler as a bare string.
            Assert.Equal("screen-1", (string)_hub.Single("AA-00-00-00-02-04", "StopContent"));
        }

        [Fact]
        public async Task MachineSynchronisesItsActiveSchedulesAndIsToldOfTheirChanges()
        {
            var (_, owner) = await Register("AA-00-00-00-02-05");
            var user = new MonitorTests.User(owner);
            var playlist = (Playlist)await new PlaylistService(user, _hub).AddPlaylistAsync(new CreatePlaylistViewModel { PlaylistTitle = "Evening", PlaylistItems = { Item("e") } });
            var schedules = new ScheduleService(new UnitOfWork(), user, _hub);
            // A weekly schedule on days "1,3" from 18:00 to 20:00.
            var weekly = new CreateScheduleDTO { PhysicalAddress = "AA-00-00-00-02-05", MonitorHandler = "screen-1", PlaylistId = playlist.Id, ScheduleType = ScheduleType.Weekly, DaysOfWeek = "1,3", StartTime = TimeSpan.FromHours(18), EndTime = TimeSpan.FromHours(20) };
            await schedules.AddScheduleAsync(weekly);
            // A date period that ended two days ago, so it is not active today.
            await schedules.AddScheduleAsync(new CreateScheduleDTO { PhysicalAddress = "AA-00-00-00-02-05", MonitorHandler = "screen-1", PlaylistId = playlist.Id, ScheduleType = ScheduleType.DatePeriod, StartDate = DateTime.Today.AddDays(-9), EndDate = DateTime.Today.AddDays(-2) });
            // A daily schedule that is switched off.
            await schedules.AddScheduleAsync(new CreateScheduleDTO { PhysicalAddress = "AA-00-00-00-02-05", MonitorHandler = "screen-1", PlaylistId = playlist.Id, ScheduleType = ScheduleType.Daily, IsActive = false });

            // The synch package lists only the active schedules, so the single entry is the weekly
            // one, with its playlist included.
            var synch = (MachineSynchPackage)await new MachineService(new UnitOfWork(), user, new MonitorCache(new UnitOfWork(), _hub), _hub).GetSynchDataAsync("AA-00-00-00-02-05");
            var active = synch.ActiveSchedules.Single();
            Assert.Equal(TimeSpan.FromHours(18), active.StartTime);
            Assert.Equal("e", active.Playlist.PlaylistItems[0].PlaylistItemLinks[0].Link);
            // This is the next Monday, or today if today is Monday. If today is Wednesday (3),
            // then (1 - 3 + 7) % 7 = 5 days ahead.
            var monday = DateTime.Today.AddDays(((int)DayOfWeek.Monday - (int)DateTime.Today.DayOfWeek + 7) % 7);
            // On a Monday only the weekly schedule matches; the daily one is off and the period
            // has ended.
            Assert.Single((IEnumerable<ScheduleService.ScheduleRow>)await schedules.GetAllSchedulesByDateAsync(monday));
            // Tuesday is day 2, which is not in "1,3", so nothing matches.
            Assert.Empty((IEnumerable<ScheduleService.ScheduleRow>)await schedules.GetAllSchedulesByDateAsync(monday.AddDays(1)));

            await schedules.TurnOffScheduleAsync(active.Id);

            // The three adds produce only two Create pushes, and turning a schedule off produces
            // one TurnOff push, in that order.
            Assert.Equal(new[] { (int)ScheduleAction.Create, (int)ScheduleAction.Create, (int)ScheduleAction.TurnOff }, _hub.Of("AA-00-00-00-02-05", "ScheduleUpdated").Select(c => (int)c["ScheduleAction"]));
            Assert.Equal("TurnOff", (string)_hub.Of("AA-00-00-00-02-05", "ScheduleUpdated").Last()["NotifyIconText"]);
            // With true, the list also counts the inactive and expired schedules, so all three are
            // returned.
            Assert.Equal(3, ((IEnumerable<ScheduleService.ScheduleRow>)await schedules.GetSchedulesByMachineAsync("AA-00-00-00-02-05", true)).Count());
            // Only the owner may remove a schedule.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => new ScheduleService(new UnitOfWork(), new MonitorTests.User("other-user"), _hub).RemoveScheduleAsync(active.Id));
        }

        [Fact]
        public async Task TagMonitorsStartOnlyForTheTagsOwnerAndLaunchersKeepTheirOrder()
        {
            var (_, owner) = await Register("AA-00-00-00-02-06");
            using (var connection = new SqliteConnection("Data Source=" + System.IO.Path.Combine(_gateway.Site, "App_Data/Gateway.sqlite")))
            {
                connection.Open();
                // The tag with Id 60 and its link to this machine's screen-1 are inserted directly
                // into the database, owned by the registering user.
                var command = new SqliteCommand("INSERT INTO MonitorTags (Id, Name, UserId) VALUES (60, 'Hall', @owner); " +
                    "INSERT INTO MonitorTagMonitors VALUES (60, 'AA-00-00-00-02-06', 'screen-1')", connection);
                command.Parameters.AddWithValue("@owner", owner);
                command.ExecuteNonQuery();
            }

            // Starting playback by tag is refused for a user who does not own the tag.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => new PlayerService(new UnitOfWork(), new MonitorTests.User("other-user"), _hub).StartAssignedPlaylistAsync(monitorTagId: 60));
            // Serialising to a JObject lets the grouped result be read by property names.
            var tags = JObject.FromObject(await new MonitorTagService(new MonitorTests.User(owner)).GetAllMonitorTagsGroupedByUserAsync());
            Assert.Equal("screen-1", (string)tags["MonitorTags"][0]["Monitors"][0]["MonitorHandler"]);

            var launchers = new LauncherService(new MonitorTests.User(owner), new UnitOfWork());
            var first = await launchers.SetLauncherAsync(new Launcher { Title = "Browser", ExecutableName = "browser.exe" });
            var second = await launchers.SetLauncherAsync(new Launcher { Title = "Player", ExecutableName = "player.exe" });
            // Only the first launcher is given position 5; the second keeps the position it was
            // saved with, and the list below puts it first.
            await launchers.UpdateLaunchersPositions(new List<Zenlelin.Domain.Core.ViewModels.LauncherViewModels.LauncherPositionViewModel> { new() { Id = first.Id, Position = 5 } });
            // null is passed as the company for both launcher lists.
            Assert.Equal(new[] { "Player", "Browser" }, (await launchers.GetAllGenericLaunchersByCompanyAsync(null)).Select(l => l.Title));
            // After the second launcher is deleted, only the first remains.
            await launchers.DeleteLauncher(second.Id);
            Assert.Equal(new[] { "Browser" }, (await launchers.GetAllLaunchersByCompanyAsync(null)).Select(l => l.Title));
        }

        /// <summary>
        /// One link with a five-second duration.
        /// </summary>
        private static PlaylistItem Item(string link) => new PlaylistItem { PlaylistItemLinks = { new PlaylistItemLink { Link = link, Duration = TimeSpan.FromSeconds(5) } } };

        /// <summary>
        /// Targets only the monitor "screen-1" of the given machine.
        /// </summary>
        private static PluralAssignment Assignment(int playlistId, string physicalAddress) =>
            new PluralAssignment { PlaylistId = playlistId, Monitors = { new MonitorKey { PhysicalAddress = physicalAddress, MonitorHandler = "screen-1" } } };

        /// <summary>
        /// Each call builds fresh units of work and a fresh MonitorCache over the recording hub.
        /// </summary>
        private MonitorService Monitors(string userId) => new MonitorService(new UnitOfWork(), new MonitorTests.User(userId), new MonitorCache(new UnitOfWork(), _hub), _hub);

        /// <summary>
        /// The administrator's desktop token and user id, after the machine registered its monitor "screen-1".
        /// </summary>
        private async Task<(string Token, string UserId)> Register(string physicalAddress)
        {
            // The "desktopToken" grant answer also carries the UserId that the in-process services
            // need.
            var token = await _gateway.PasswordGrant("desktopToken", GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            var request = new HttpRequestMessage(HttpMethod.Post, "api/Monitor/RegisterMonitors")
            {
                Content = new StringContent(JsonConvert.SerializeObject(Hub.Machine(physicalAddress)), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token["access_token"]);
            // Registration must succeed, or the later in-process calls would find no monitor
            // "screen-1".
            Assert.Equal(HttpStatusCode.OK, (await _gateway.Client.SendAsync(request)).StatusCode);
            return ((string)token["access_token"], (string)token["UserId"]);
        }

        /// <summary>
        /// The hub's pushes as the services make them: group, event name and the argument as JSON.
        /// </summary>
        private sealed class Pushes : IHubContext, IHubConnectionContext<object>
        {
            /// <summary>
            /// Every push in send order, with one entry per target group.
            /// </summary>
            private readonly List<(string Group, string Name, JToken Argument)> _sent = new List<(string, string, JToken)>();

            /// <summary>
            /// Clients returns this object, so a service's Clients.Group(...) call lands in this
            /// class.
            /// </summary>
            IHubConnectionContext<dynamic> IHubContext.Clients => this;

            IGroupManager IHubContext.Groups => null;

            /// <summary>
            /// Pushes to all clients are recorded under the group "*".
            /// </summary>
            public object All => Group("*");

            /// <summary>
            /// The arguments of the pushes with this group and event name, in the order they were
            /// sent.
            /// </summary>
            public List<JToken> Of(string group, string name) => _sent.Where(p => p.Group == group && p.Name == name).Select(p => p.Argument).ToList();

            /// <summary>
            /// Assert.Single fails unless there is exactly one such push.
            /// </summary>
            public JToken Single(string group, string name) => Assert.Single(Of(group, name));

            /// <summary>
            /// Connection ids and user ids are recorded as if they were group names.
            /// </summary>
            public object Client(string connectionId) => Group(connectionId);

            public object User(string userId) => Group(userId);

            public object Group(string groupName) => new Sender(this, new[] { groupName });

            public object Groups(IList<string> groupNames) => new Sender(this, groupNames);

            private sealed class Sender : DynamicObject
            {
                private readonly Pushes _pushes;
                private readonly IList<string> _groups;

                public Sender(Pushes pushes, IList<string> groups)
                {
                    _pushes = pushes;
                    _groups = groups;
                }

                /// <summary>
                /// A dynamic call such as Group(g).PlaylistChanged(x) ends here, with binder.Name
                /// as the event name. Only the first argument is kept, or null if there is none,
                /// and it is serialised so that assertions read it as JSON.
                /// </summary>
                public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
                {
                    foreach (var group in _groups)
                    {
                        _pushes._sent.Add((group, binder.Name, args.Length == 0 ? null : JToken.FromObject(args[0])));
                    }

                    // Returns a completed task, so services that await a send carry on at once.
                    result = Task.FromResult(0);
                    return true;
                }
            }
        }

        public sealed class Site : IDisposable
        {
            /// <summary>
            /// Port 18860; the empty callback leaves the site as created.
            /// </summary>
            public GatewayFixture Gateway { get; } = new GatewayFixture(18860, site => { });

            public void Dispose() => Gateway.Dispose();
        }
    }
}
