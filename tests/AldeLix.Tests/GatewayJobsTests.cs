using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeLix.Constants;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Forms;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;
using AldeLix.Services.UIworkers;
using AldeLix.Walls.Helpers;
using Microsoft.AspNet.SignalR.Client;
using Mono.Data.Sqlite;
using Zenlelin.Domain.Core.Entities;
using Xunit;

namespace AldeLix.Tests
{
    /// <summary>
    /// The client's jobs against the Gateway its settings name: signing in, synchronising (behind the licence),
    /// registering on the hub and taking its commands. The client runs as Program starts it: its tray on a thread with
    /// the message loop (which shows the balloons), then a reload that joins the hub.
    /// </summary>
    [Collection("Gateway")]
    public class GatewayJobsTests
    {
        /// <summary>
        /// Static, so it outlives each test instance and is never cleared. Balloons from earlier
        /// tests stay in it, and checks use Contains rather than order.
        /// </summary>
        private static readonly ConcurrentQueue<string> Balloons = new ConcurrentQueue<string>();
        /// <summary>
        /// Built once per process on TrayThread, so the NotifyIcon belongs to the thread whose
        /// message loop shows balloons. SetupService.Instance is touched before the private field
        /// is read, so the setup is created on that thread too.
        /// </summary>
        private static readonly Lazy<NotifyIcon> Ui = new Lazy<NotifyIcon>(() => TrayThread.Invoke(() =>
        {
            _ = SetupService.Instance;
            // Reads TrayIconService's private instance field "notifyIcon" by reflection. If the
            // field is renamed, GetField returns null and this line throws.
            var icon = (NotifyIcon)typeof(TrayIconService).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TrayIconService.Instance);
            // The text is read at the moment the balloon is shown, so a later change of
            // BalloonTipText does not alter what was recorded.
            icon.BalloonTipShown += (s, e) => Balloons.Enqueue(icon.BalloonTipText);
            return icon;
        }));

        private readonly GatewayFixture _gateway;

        public GatewayJobsTests(GatewayFixture gateway)
        {
            _gateway = gateway;
            // Forces the lazy tray before any test body runs. Lazy keeps this to a single
            // creation, however many test instances xUnit constructs.
            _ = Ui.Value;
        }

        /// <summary>
        /// Signs in before the reload, so the reload finds a stored token. Returns the access token
        /// for direct Gateway API calls.
        /// </summary>
        private static async Task<string> Start()
        {
            var token = await LogIn();
            SetupService.Instance.ForceReload();
            return token;
        }

        private static async Task Within(Func<bool> condition, Action retry = null)
        {
            // Polls every 200 ms against one deadline set at the start. The condition is checked
            // before any delay, so a condition that is already true returns at once. After each
            // failed check, the assert fails past the deadline and otherwise retry runs; 25 failed
            // polls are about 5 seconds.
            for (var deadline = DateTime.Now.AddSeconds(90); !condition(); await Task.Delay(200))
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                retry?.Invoke();
            }
        }

        private HttpResponseMessage Post(string token, string route, string json)
        {
            // A fresh HttpClient per call, disposed on return. The call blocks until the response
            // arrives, and the caller checks its status.
            using (var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18651/") })
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                return client.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            }
        }

        /// <summary>
        /// The Gateway's own ChangeScreen push (api/Monitor/AssignAndPlay) for a playlist of the user.
        /// </summary>
        private int AssignAndPlay(string token, string title)
        {
            // Inserts the playlist row straight into the Gateway's database for the signed-in
            // user, whose id TokenManager holds since LogIn. last_insert_rowid in the same command
            // returns the new id as a long, which is narrowed to int.
            using (var connection = new SqliteConnection("Data Source=" + _gateway.Site + "/App_Data/Gateway.sqlite"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO Playlists (PlaylistTitle, UserId) VALUES (@title, @user); SELECT last_insert_rowid()";
                command.Parameters.AddWithValue("@title", title);
                command.Parameters.AddWithValue("@user", new TokenManager().UserId);
                var id = (int)(long)command.ExecuteScalar();
                Play(token, id);
                return id;
            }
        }

        private void Play(string token, int playlistId)
        {
            // Targets only the first local screen: the machine's physical address plus that
            // screen's id as MonitorHandler. Only the HTTP success is asserted here; callers poll
            // for the effect.
            var monitor = $"{{\"PhysicalAddress\":\"{PhysicalAddressHelper.GetLocalPhysicalAddress()}\",\"MonitorHandler\":\"{ScreenManager.ScreenInfoList.First().ScreenID}\"}}";
            Assert.True(Post(token, "api/Monitor/AssignAndPlay", $"{{\"PlaylistId\":{playlistId},\"Monitors\":[{monitor}]}}").IsSuccessStatusCode);
        }

        private static async Task<string> LogIn()
        {
            // Requires two-factor to be off for the admin before signing in with the password
            // alone.
            Assert.False(await AuthenticationManager.IsTwoFactorEnabledForUserAsync(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword));
            var result = await AuthenticationManager.Login(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            Assert.True(result.Success, result.Error);
            // Stores the token in TokenManager. A new TokenManager instance reads it back, as
            // LoginGivesATokenThatTheClientKeeps checks, so later client calls use it.
            new TokenManager().RefreshToken(result.Token);
            return result.Token.AccessToken;
        }

        [Fact]
        public async Task LoginGivesATokenThatTheClientKeeps()
        {
            var accessToken = await LogIn();

            Assert.Equal(accessToken, new TokenManager().Token);
        }

        [Fact]
        public async Task LoginWithAWrongPasswordTellsWhy()
        {
            var result = await AuthenticationManager.Login(GatewayFixture.AdminEmail, "wrong");

            Assert.False(result.Success);
            Assert.Equal(AuthenticationConstants.ErrorMessages.InvalidUsernameOrPassword, result.Error);
        }

        [Fact]
        public async Task SyncIsRefusedWithoutLicence()
        {
            await LogIn();

            // Signed in but unlicensed, the client's sync returns null instead of data.
            Assert.Null(ServerInteractionProvider.SynchMachineWithServer());
        }

        /// <summary>
        /// Registers on the hub, then a web user's request for the machine's schedule reaches the RenmeMex service.
        /// </summary>
        [Fact]
        public async Task HubRegistersTheMachineAndPassesItsCommands()
        {
            // Start's reload registers the machine on the hub. The Monitors row must carry the
            // first screen's id under this machine's address.
            var token = await Start();

            using (var connection = new SqliteConnection("Data Source=" + _gateway.Site + "/App_Data/Gateway.sqlite"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT MonitorHandler FROM Monitors WHERE MachinePhysicalAddress = @address";
                command.Parameters.AddWithValue("@address", PhysicalAddressHelper.GetLocalPhysicalAddress());
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(ScreenManager.ScreenInfoList.First().ScreenID, reader.GetString(0));
                }
            }

            // A listener on 18654 stands in for the local service. ClientService.Uri is pointed at
            // it so the client forwards hub commands there.
            var service = new System.Net.HttpListener();
            service.Prefixes.Add("http://127.0.0.1:18654/");
            service.Start();
            ClientService.Uri = "http://127.0.0.1:18654/";
            using (var web = new HubConnection("http://127.0.0.1:18651/", new Dictionary<string, string> { { "access_token", token } }))
            {
                // The wait for a request starts before the hub call, so a request arriving quickly
                // is not missed.
                var request = service.GetContextAsync();
                var hub = web.CreateHubProxy("GatewayHub");
                await web.Start();
                await hub.Invoke("TriggerScheduleData", PhysicalAddressHelper.GetLocalPhysicalAddress());

                // WhenAny returns the 30-second delay if no request came in time, and Assert.Same
                // then fails.
                Assert.Same(request, await Task.WhenAny(request, Task.Delay(30000)));
                var context = await request;
                Assert.Equal("/GetSchedule", context.Request.Url.AbsolutePath);
                // Closing the response answers the client's request before the listener is shut.
                context.Response.Close();
            }
            service.Close();
        }

        [Fact]
        public async Task TheGatewaysChangeScreenPlaysThePlaylistOnTheScreenAfterItsBalloon()
        {
            var token = await Start();

            var playlist = AssignAndPlay(token, "Menu");

            // Passes only when the first screen plays the new playlist and a balloon whose text is
            // exactly the title in double quotes has been shown.
            await Within(() => ScreenManager.ScreenInfoList.First().CurrentPlaylist?.Id == playlist && Balloons.Contains("\"Menu\""));
        }

        [Fact]
        public async Task AfterTheGatewayRestartsItsCommandsReachTheMachineAgain()
        {
            var token = await Start();

            // Restarts the Gateway after the client has joined its hub. The push follows
            // immediately, before the client is known to be back.
            _gateway.Restart();
            var playlist = AssignAndPlay(token, "After restart");

            var retries = 0;
            await Within(() => ScreenManager.ScreenInfoList.First().CurrentPlaylist?.Id == playlist, () =>
            {
                // Re-sends the push every 25th failed poll, about every 5 seconds, so a push sent
                // while the client is away from the hub is not the only try.
                if (++retries % 25 == 0)
                {
                    Play(token, playlist);
                }
            });
        }

        [Fact]
        public async Task IdentifyScreensShowsTheSplashOnTheScreenAndTakesItAway()
        {
            var token = await Start();
            var screen = ScreenManager.ScreenInfoList.First();

            // A JSON array holding one monitor: this machine's address and the first screen's id.
            var key = $"[{{\"PhysicalAddress\":\"{PhysicalAddressHelper.GetLocalPhysicalAddress()}\",\"MonitorHandler\":\"{screen.ScreenID}\"}}]";
            Assert.True(Post(token, "api/Monitor/enable-identify-screens?showScreenNameOnly=false", key).IsSuccessStatusCode);
            await Within(() => screen.Splash?.Visible == true);
            // The splash's picLogo box, searched recursively, must exist exactly once and have a
            // background image.
            Assert.NotNull(((PictureBox)screen.Splash.Controls.Find("picLogo", true).Single()).BackgroundImage);

            Assert.True(Post(token, "api/Monitor/disable-identify-screens", "").IsSuccessStatusCode);
            // Disabling takes no body. The splash must be both disposed and reported closed by the
            // screen.
            await Within(() => screen.Splash.IsDisposed && !screen.SplashIsOpen);
        }

        [Fact]
        public void TheTwoFactorDialogOpensWithItsIcon()
        {
            using (var dialog = new TwoFactorAuthenticationBox())
            {
                Assert.NotNull(dialog.Icon);
            }
        }

        /// <summary>
        /// The user logs out from the tray and in again through the login dialog: the screen keeps its id.
        /// </summary>
        [Fact]
        public async Task ARelogInKeepsTheScreensId()
        {
            await Start();
            var screenId = ScreenManager.ScreenInfoList.First().ScreenID;

            // ReLogin(false) runs on the tray thread. Its task completes only once the login
            // dialog it opens is answered.
            var relogin = TrayThread.Post(() => SetupService.ReLogin(false));
            LoginBox login = null;
            // The assignment inside the condition keeps the found LoginBox for the next step.
            await Within(() => (login = Application.OpenForms.OfType<LoginBox>().FirstOrDefault()) != null);
            login.Invoke(new Action(() =>
            {
                // Relies on the dialog's first two direct TextBoxes being e-mail then password,
                // and on it having exactly one direct Button. The edits run through Invoke on the
                // form's thread.
                var boxes = login.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = GatewayFixture.AdminEmail;
                boxes[1].Text = GatewayFixture.AdminPassword;
                login.Controls.OfType<Button>().Single().PerformClick();
            }));
            await Within(() => relogin.IsCompleted);
            // Awaited after completion so an exception thrown by ReLogin fails the test.
            await relogin;

            // Reads the screens back from the client's database; the id from before the relogin
            // must still be there.
            Assert.Contains(new UnitOfWork().ScreensRepository.GetAllScreensFromDB(), s => s.ScreenID == screenId);
        }

        [Fact]
        public async Task AReloadStopsThePlayerTimerOfTheLastOne()
        {
            await Start();
            var first = SetupService.playerTimer;

            // The reload swaps the static playerTimer; the old instance must be stopped, not just
            // replaced.
            SetupService.Instance.ForceReload();

            Assert.NotSame(first, SetupService.playerTimer);
            Assert.False(first.Enabled);
        }

        /// <summary>
        /// Fetches the files of items as a sync does, from a listener in place of the Gateway: each file once, however
        /// many items link it or have it as their feed; an item without its links makes it ask the Gateway anew.
        /// </summary>
        [Fact]
        public async Task SyncFetchesEachFileOnce()
        {
            await LogIn();
            var id = Guid.NewGuid().ToString("N");
            // One file gives a single file link; null gives an empty link list. One feed gives RSS
            // settings with that file; null leaves RssConfigs null. The same name serves as file
            // id and file name.
            PlaylistItem Item(string file, string feed) => new PlaylistItem
            {
                PlaylistItemLinks = file == null ? new List<PlaylistItemLink>() : new List<PlaylistItemLink> { new PlaylistItemLink { IsFile = true, FileId = file, File = new PlaylistFile { Id = file, FileName = file } } },
                RssConfigs = feed == null ? null : new RssTickerSettings { FileId = feed, File = new PlaylistFile { Id = feed, FileName = feed } }
            };
            // Captured by the listener's loop and answered to any path containing
            // GetSynchDataAsync. Every other request gets the body "file".
            var synch = "[]";
            var requests = new ConcurrentQueue<string>();
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18671/");
            listener.Start();
            // Serves one request at a time until the listener is closed, recording each request
            // path.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    requests.Enqueue(context.Request.Url.AbsolutePath);
                    var bytes = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath.Contains("GetSynchDataAsync") ? synch : "file");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            // Repointing the Gateway port sends the client's Gateway calls to the listener. The
            // finally block restores it.
            var config = Services.Singletones.SettingsService.SettingsService.Instance.Config;
            var port = config.GatewayPort;
            // A snapshot of synch.json, so the sync's write can be undone; null means the file did
            // not exist.
            var synchFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "zenlelin-client", "synch.json");
            var synchBefore = File.Exists(synchFile) ? File.ReadAllBytes(synchFile) : null;
            config.GatewayPort = 18671;
            try
            {
                // Three items: one links a and feeds f, one only feeds f, one has null links. For
                // id x, exactly "/api/File/GetFile/ax" and "/api/File/GetFile/fx" must appear. f
                // is fetched once despite two items, and the id filter ignores unrelated requests.
                SynchService.SynchFiles(new List<PlaylistItem> { Item("a" + id, "f" + id), Item(null, "f" + id), new PlaylistItem { PlaylistItemLinks = null } });
                Assert.Equal(new[] { "/api/File/GetFile/a" + id, "/api/File/GetFile/f" + id }, requests.Where(r => r.Contains(id)).OrderBy(r => r));

                // The sync answer now has a schedule with a null playlist and one holding item b.
                // The item with null links makes SynchFiles ask the Gateway, which leads to
                // fetching b.
                synch = "{\"ActiveSchedules\":[{\"Playlist\":null},{\"Playlist\":{\"PlaylistItems\":[" + Newtonsoft.Json.JsonConvert.SerializeObject(Item("b" + id, null)) + "]}}]}";
                SynchService.SynchFiles(new List<PlaylistItem> { new PlaylistItem { PlaylistItemLinks = null } });
                Assert.Contains("/api/File/GetFile/b" + id, requests);
            }
            finally
            {
                config.GatewayPort = port;
                listener.Close();
                // Deletes synch.json if it did not exist before, otherwise writes back the old
                // bytes. Then removes the three downloaded files from the playlist data folder.
                if (synchBefore == null) SynchService.Instance.DeleteFile(); else File.WriteAllBytes(synchFile, synchBefore);
                foreach (var file in new[] { "a", "f", "b" })
                {
                    File.Delete(Path.Combine(DraroLio.Util.DirectoryHelper.GetPlaylistDataFilesPath(), file + id));
                }
            }
        }

        /// <summary>
        /// A two-factor dialog that the user closes unanswered after one whose login failed gives no result.
        /// </summary>
        [Fact]
        public async Task ATwoFactorDialogClosedUnansweredGivesNoResult()
        {
            // Shows the dialog on the tray thread. result is captured by the lambda and holds
            // whatever Show sets through its out parameter once the dialog's task completes.
            async Task<AuthenticationManager.AuthenticationResult> Dialog(string password, bool submit)
            {
                AuthenticationManager.AuthenticationResult result = null;
                var dialog = TrayThread.Post(() => TwoFactorAuthenticationBox.Show(GatewayFixture.AdminEmail, password, out result));
                TwoFactorAuthenticationBox box = null;
                await Within(() => (box = Application.OpenForms.OfType<TwoFactorAuthenticationBox>().FirstOrDefault()) != null);
                if (submit)
                {
                    // With submit, the button is clicked without a code. The wait ends when
                    // errorLabel, read on the dialog's thread, has text, meaning the attempt was
                    // answered.
                    var error = box.Controls.Find("errorLabel", true).Single();
                    box.Invoke(new Action(((Button)box.Controls.Find("submitBtn", true).Single()).PerformClick));
                    await Within(() => (string)box.Invoke(new Func<string>(() => error.Text)) != "");
                }
                box.Invoke(new Action(box.Close));
                await Within(() => dialog.IsCompleted);
                await dialog;
                return result;
            }

            // A submitted attempt with the wrong password leaves an unsuccessful result.
            Assert.False((await Dialog("wrong", true)).Success);
            // Run after the failed one: closing without submitting gives null, not the earlier
            // failure.
            Assert.Null(await Dialog(GatewayFixture.AdminPassword, false));
        }
    }
}
