/*
 * Exercises physical-button playback, playlist timers, schedule queries, widget applications and
 * launchers, mostly with services built in process over the content tests' site database. Register
 * yields a token and an owner id for a new machine. Assign creates a playlist from links and
 * assigns it to that machine. Commands the services send are read back from _hub by machine
 * address and method name, while the button test listens on a real hub connection. Sql writes
 * fixture rows straight into the site's SQLite file, binding one @value.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using Zenlelin.Domain.Core.ViewModels.WidgetsViewModel;
using Zenlelin.Infrastructure;
using Zenlelin.Services;

namespace Gateway.Tests
{
    /// <summary>
    /// The rest of content and playback: physical buttons, timers, schedule queries, widget applications, launcher
    /// images and features, over the content tests' site.
    /// </summary>
    public partial class ContentTests
    {
        /// <summary>
        /// Button calls authenticate with the admin's email and password joined by a colon and
        /// escaped for the query string. Tests that call the service directly unescape it again.
        /// </summary>
        private static readonly string ButtonKey = Uri.EscapeDataString(GatewayFixture.AdminEmail + ":" + GatewayFixture.AdminPassword);

        /// <summary>
        /// The button endpoints are plain GETs with the machine and the credential in the query. A
        /// wrong password and an unknown machine both answer 400. The lead button starts the first
        /// item and the other button starts the remaining ones, each through a ChangeScreen sent to
        /// the desktop.
        /// </summary>
        [Fact]
        public async Task MachinesButtonStartsTheLeadItemOrTheItemsAfterItThroughTheHub()
        {
            var (token, owner) = await Register("AA-00-00-00-03-01");
            // Holds every ChangeScreen in arrival order, since two are expected; TryTake then
            // waits up to 10000 ms for each.
            var started = new BlockingCollection<JObject>();
            var desktop = await Hub.ConnectAsync(_gateway.Client.BaseAddress, token, p => p.On<JObject>("ChangeScreen", started.Add));
            await desktop.Invoke("RegisterToDesktopMachineGroup", Hub.Machine("AA-00-00-00-03-01"));
            await Assign(owner, "AA-00-00-00-03-01", "lead", "b", "c");

            // {0} is the action and {1} the machine; the apiKey is appended after formatting.
            var button = "api/Player/{0}?machinePhysicalAddress={1}&apiKey=";
            Assert.Equal(HttpStatusCode.BadRequest, (await _gateway.Client.GetAsync(string.Format(button, "StartLeadItemOnMonitorFromButton", "AA-00-00-00-03-01") + "admin@localhost:wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _gateway.Client.GetAsync(string.Format(button, "StartLeadItemOnMonitorFromButton", "AA-00-00-00-03-99") + ButtonKey)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _gateway.Client.GetAsync(string.Format(button, "StartLeadItemOnMonitorFromButton", "AA-00-00-00-03-01") + ButtonKey)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _gateway.Client.GetAsync(string.Format(button, "StartNotLeadItemsOnMonitorFromButton", "AA-00-00-00-03-01") + ButtonKey)).StatusCode);

            // The lead call went first, so the first command taken should hold the lead item and
            // the second the items after it.
            Assert.True(started.TryTake(out var lead, 10000));
            Assert.True(started.TryTake(out var rest, 10000));
            Assert.Equal("screen-1", (string)lead["ScreenId"]);
            Assert.Equal(new[] { "lead" }, Links(lead));
            Assert.Equal(new[] { "b", "c" }, Links(rest));
        }

        /// <summary>
        /// Tag 61 belongs to the owner and holds the machine's screen-1, tag 62 belongs to another
        /// user, and tag 63 does not exist. With false, tag 61 starts b, the item after the lead.
        /// Tag 62 is restricted and tag 63 is not found.
        /// </summary>
        [Fact]
        public async Task TagsButtonStartsItsMonitorsForTheTagsOwnerOnly()
        {
            var (_, owner) = await Register("AA-00-00-00-03-02");
            await Assign(owner, "AA-00-00-00-03-02", "lead", "b");
            // One batch inserts both tags and links tag 61 to screen-1; @value is the owner id for
            // tag 61.
            Sql("INSERT INTO MonitorTags (Id, Name, UserId) VALUES (61, 'Door', @value), (62, 'Other', 'other-user'); INSERT INTO MonitorTagMonitors VALUES (61, 'AA-00-00-00-03-02', 'screen-1')", owner);
            // Built with a null user id, so the button key passed to each call is what identifies
            // the caller.
            var player = new PlayerService(new UnitOfWork(), new MonitorTests.User(null), _hub);

            await player.StartItemsOnMonitorTagFromButtonAsync(61, Uri.UnescapeDataString(ButtonKey), false);

            Assert.Equal(new[] { "b" }, Links(_hub.Single("AA-00-00-00-03-02", "ChangeScreen")));
            await Assert.ThrowsAsync<AccessRestrictedException>(() => player.StartItemsOnMonitorTagFromButtonAsync(62, Uri.UnescapeDataString(ButtonKey), true));
            await Assert.ThrowsAsync<RecordNotFoundException>(() => player.StartItemsOnMonitorTagFromButtonAsync(63, Uri.UnescapeDataString(ButtonKey), true));
        }

        /// <summary>
        /// Starting with a 300 ms timer sends ChangeScreen at once, and that first timer stops the
        /// playlist during the first 1.5 s wait. The timer is then started again and stopped
        /// straight away, so after the second wait exactly one HandlePlaylist, with
        /// PlayerAction.Stop, has been sent.
        /// </summary>
        [Fact]
        public async Task TimerStopsTheStartedPlaylistOnceUnlessItIsStopped()
        {
            var (_, owner) = await Register("AA-00-00-00-03-03");
            await Assign(owner, "AA-00-00-00-03-03", "a");
            var player = new PlayerService(new UnitOfWork(), new MonitorTests.User(owner), _hub);
            var key = new MonitorKey { PhysicalAddress = "AA-00-00-00-03-03", MonitorHandler = "screen-1" };

            await player.StartAssignedPlaylistAsync(TimeSpan.FromMilliseconds(300), keys: key);
            // The stop is timed, so nothing has gone out right after the start.
            Assert.Empty(_hub.Of("AA-00-00-00-03-03", "HandlePlaylist"));
            await Task.Delay(1500);
            await player.HandleTimerOnPlaylistAsync(TimeSpan.FromMilliseconds(300), TimerAction.Start, key);
            // Stop comes before the restarted timer's 300 ms are up, which is why Single still
            // finds only one HandlePlaylist.
            await player.HandleTimerOnPlaylistAsync(TimeSpan.Zero, TimerAction.Stop, key);
            await Task.Delay(1500);

            Assert.Equal(new[] { "a" }, Links(_hub.Single("AA-00-00-00-03-03", "ChangeScreen")));
            Assert.Equal((int)PlayerAction.Stop, (int)_hub.Single("AA-00-00-00-03-03", "HandlePlaylist")["PlayerAction"]);
            // Another user may not stop the timer on this monitor.
            await Assert.ThrowsAsync<AccessRestrictedException>(() => new PlayerService(new UnitOfWork(), new MonitorTests.User("other-user"), _hub).HandleTimerOnPlaylistAsync(TimeSpan.Zero, TimerAction.Stop, key));
        }

        /// <summary>
        /// Three schedules for the same screen: weekly on "1", a two-day date period, and an
        /// inactive daily one. Asking for the second playlist with active only finds the date
        /// period. Over the seven days from today, each day counts one for the date period on today
        /// and tomorrow, plus one on Mondays for the weekly schedule; the inactive daily schedule
        /// counts on no day.
        /// </summary>
        [Fact]
        public async Task ScheduleRequestsAndTimelineAnswerWhatTheDatabaseHolds()
        {
            await Register("AA-00-00-00-03-04");
            // The timeline query has no machine filter, so giving this machine a user of its own
            // keeps other tests' schedules out of the counts.
            Sql("UPDATE Machines SET UserId = @value WHERE PhysicalAddress = 'AA-00-00-00-03-04'", "schedules-user");
            var user = new MonitorTests.User("schedules-user");
            var playlists = new PlaylistService(user, _hub);
            var first = (Playlist)await playlists.AddPlaylistAsync(new CreatePlaylistViewModel { PlaylistTitle = "First" });
            var second = (Playlist)await playlists.AddPlaylistAsync(new CreatePlaylistViewModel { PlaylistTitle = "Second" });
            var schedules = new ScheduleService(new UnitOfWork(), user, _hub);
            await schedules.AddScheduleAsync(new CreateScheduleDTO { PhysicalAddress = "AA-00-00-00-03-04", MonitorHandler = "screen-1", PlaylistId = first.Id, ScheduleType = ScheduleType.Weekly, DaysOfWeek = "1" });
            await schedules.AddScheduleAsync(new CreateScheduleDTO { PhysicalAddress = "AA-00-00-00-03-04", MonitorHandler = "screen-1", PlaylistId = second.Id, ScheduleType = ScheduleType.DatePeriod, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(1) });
            await schedules.AddScheduleAsync(new CreateScheduleDTO { PhysicalAddress = "AA-00-00-00-03-04", MonitorHandler = "screen-1", PlaylistId = second.Id, ScheduleType = ScheduleType.Daily, IsActive = false });

            var found = JArray.FromObject(await schedules.GetScheduleByScheduleRequestAsync(new ScheduleRequestParameters { PhysicalAddress = "AA-00-00-00-03-04", PlaylistId = second.Id, IsActive = true }));
            var timeline = JArray.FromObject(await schedules.GetByTimelineRequestAsync(new TimelineRequestParameters { StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(6) }));

            Assert.Equal((int)ScheduleType.DatePeriod, (int)Assert.Single(found)["ScheduleType"]);
            // Filtering by screen and machine alone returns all three schedules, the inactive one
            // included.
            Assert.Equal(3, JArray.FromObject(await schedules.GetScheduleByScheduleRequestAsync(new ScheduleRequestParameters { MonitorHandler = "screen-1", PhysicalAddress = "AA-00-00-00-03-04" })).Count);
            Assert.Equal(7, timeline.Count);
            // For example, if today is Sunday: Sunday counts 1, Monday counts 1 + 1 = 2, and
            // Tuesday to Saturday count 0.
            Assert.All(timeline, day => Assert.Equal(
                ((DateTime)day["Date"] <= DateTime.Today.AddDays(1) ? 1 : 0) + (((DateTime)day["Date"]).DayOfWeek == DayOfWeek.Monday ? 1 : 0),
                day["Schedules"].Count()));
            // A user with no machines gets nothing, even with an empty filter.
            Assert.Empty(JArray.FromObject(await new ScheduleService(new UnitOfWork(), new MonitorTests.User("other-user"), _hub).GetScheduleByScheduleRequestAsync(new ScheduleRequestParameters())));
        }

        /// <summary>
        /// An array is refused as a front-end schema, and malformed JSON is refused on create. The
        /// app is then created, updated, listed and deleted by its user, while another user's
        /// update and delete are not found and their list is empty.
        /// </summary>
        [Fact]
        public async Task ApplicationsAreCreatedUpdatedListedAndDeletedByTheirUserWithAJsonSchema()
        {
            var applications = new ApplicationService(new UnitOfWork(), new MonitorTests.User("apps-user"), _hub);
            var other = new ApplicationService(new UnitOfWork(), new MonitorTests.User("other-user"), _hub);
            Assert.Throws<ArgumentException>(() => applications.ValidateSchemaToFrontEnd(new SchemaFEValidationViewModel { Schema = "[1, 2]" }));
            await Assert.ThrowsAsync<ArgumentException>(() => applications.CreateAppAsync(new SchemaDeploymentViewModel { Title = "Clock", Schema = "{ broken" }));

            await applications.CreateAppAsync(new SchemaDeploymentViewModel { Title = "Clock", Schema = "{\"type\":\"object\"}" });
            // GetAllApplicationsAsync returns object, hence the cast. The list has one entry
            // because apps-user appears only in this test.
            var created = Assert.Single((System.Collections.Generic.List<UpdateSchemaDeploymentViewModel>)await applications.GetAllApplicationsAsync());
            await Assert.ThrowsAsync<RecordNotFoundException>(() => other.UpdateAppAsync(new UpdateSchemaDeploymentViewModel { Id = created.Id, Title = "Mine", Schema = "{}" }));
            await applications.UpdateAppAsync(new UpdateSchemaDeploymentViewModel { Id = created.Id, Title = "Weather", Schema = "{\"city\":\"x\"}" });

            var updated = Assert.Single((System.Collections.Generic.List<UpdateSchemaDeploymentViewModel>)await applications.GetAllApplicationsAsync());
            Assert.Equal(("Weather", "{\"city\":\"x\"}"), (updated.Title, updated.Schema));
            Assert.Empty((System.Collections.Generic.List<UpdateSchemaDeploymentViewModel>)await other.GetAllApplicationsAsync());
            await Assert.ThrowsAsync<RecordNotFoundException>(() => other.DeleteAppAsync(created.Id));
            await applications.DeleteAppAsync(created.Id);
            Assert.Empty((System.Collections.Generic.List<UpdateSchemaDeploymentViewModel>)await applications.GetAllApplicationsAsync());
        }

        /// <summary>
        /// Launcher 70 of company 99 is inserted by SQL. The upload stores logo.png as a file
        /// record, and its bytes land under Files in the base directory. Setting the default image
        /// clears ImageFileId. Features are kept per launcher and playlist item, and a second zoom
        /// replaces the first.
        /// </summary>
        [Fact]
        public async Task LaunchersImageIsAMediaFileAndItsFeaturesAreKeptPerPlaylistItem()
        {
            var (_, owner) = await Register("AA-00-00-00-03-06");
            var launchers = new LauncherService(new MonitorTests.User(owner), new UnitOfWork());
            Sql("INSERT INTO Launchers (Id, Title, CompanyId) VALUES (70, @value, 99)", "Viewer");
            var launcher = new Launcher { Id = 70 };
            // Multipart body with the launcher id in field launcherId and the bytes as file
            // logo.png.
            var upload = new MultipartFormDataContent { { new StringContent(launcher.Id.ToString()), "launcherId" }, { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "logo.png" } };

            var withImage = (Launcher)await launchers.UploadLauncherImageAsync(new HttpRequestMessage { Content = upload });

            var image = await new UnitOfWork().FilesRepository.GetOneAsync(withImage.ImageFileId);
            Assert.Equal("logo.png", image.Title);
            Assert.Equal(new byte[] { 1, 2, 3 }, System.IO.File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files", image.FileName)));
            Assert.Equal(image.Id, Assert.Single(await launchers.GetAllGenericLaunchersByCompanyAsync(99)).ImageFileId);
            Assert.Null(((Launcher)await launchers.SetDefaultLauncherImageAsync(launcher.Id)).ImageFileId);
            await Assert.ThrowsAsync<RecordNotFoundException>(() => launchers.SetDefaultLauncherImageAsync(-1));

            // A one-item playlist gives the PlaylistItemId that the features are stored against.
            var item = ((Playlist)await new PlaylistService(new MonitorTests.User(owner), _hub).AddPlaylistAsync(new CreatePlaylistViewModel { PlaylistTitle = "Apps", PlaylistItems = { Item("v") } })).PlaylistItems[0].Id;
            await launchers.SetLauncherFeaturesAsync(new LauncherFeature { LauncherId = launcher.Id, PlaylistItemId = item, Name = "zoom", Value = "120" });
            await launchers.SetLauncherFeaturesAsync(new LauncherFeature { LauncherId = launcher.Id, PlaylistItemId = item, Name = "zoom", Value = "150" });
            await launchers.SetLauncherFeaturesAsync(new LauncherFeature { LauncherId = launcher.Id, PlaylistItemId = item, Name = "muted", Value = "true" });

            // Three sets with two names leave two features; the list comes back as muted=true,
            // then zoom=150.
            Assert.Equal(new[] { "muted=true", "zoom=150" }, (await launchers.GetLauncherFeaturesByLauncherIdAsync(launcher.Id, item)).Select(f => f.Name + "=" + f.Value));
            await Assert.ThrowsAsync<AccessRestrictedException>(() => new LauncherService(new MonitorTests.User("other-user"), new UnitOfWork()).GetLauncherFeaturesByLauncherIdAsync(launcher.Id, item));
            await Assert.ThrowsAsync<RecordNotFoundException>(() => launchers.SetLauncherFeaturesAsync(new LauncherFeature { LauncherId = -1, PlaylistItemId = item, Name = "zoom" }));
        }

        /// <summary>
        /// Takes the first link of each item in the command's playlist, in item order.
        /// </summary>
        private static string[] Links(JToken command) => command["Playlist"]["PlaylistItems"].Select(i => (string)i["PlaylistItemLinks"][0]["Link"]).ToArray();

        /// <summary>
        /// Builds one playlist item per link, in the given order, then assigns the playlist through
        /// the owner's monitor service.
        /// </summary>
        private async Task Assign(string owner, string physicalAddress, params string[] links)
        {
            var playlist = new CreatePlaylistViewModel { PlaylistTitle = "Button" };
            playlist.PlaylistItems.AddRange(links.Select(Item));
            var created = (Playlist)await new PlaylistService(new MonitorTests.User(owner), _hub).AddPlaylistAsync(playlist);
            await Monitors(owner).AssignPlaylistToMonitorsAsync(Assignment(created.Id, physicalAddress));
        }

        private void Sql(string sql, string value)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(_gateway.Site, "App_Data/Gateway.sqlite")))
            {
                connection.Open();
                var command = new SqliteCommand(sql, connection);
                command.Parameters.AddWithValue("@value", value);
                command.ExecuteNonQuery();
            }
        }
    }
}
