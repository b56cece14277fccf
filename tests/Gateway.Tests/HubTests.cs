/*
 * Drives the gateway's SignalR hub from outside with real hub clients, and checks the
 * screen-snapshot relay and the monitor cache in process. The hub tests share one GatewayFixture
 * through the "Gateway" collection. They get bearer tokens by password grant, connect through
 * Hub.ConnectAsync, and read the site's SQLite file directly to see which machines were stored.
 * SnapshotRelayTests hosts the Startup pipeline on its own HttpListener, so a hub client and a
 * directly built ImageCacheController meet in the same process. Every awaited callback goes
 * through Hub.Within, which fails the test after ten seconds instead of letting it hang.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http.Results;
using Gateway.Controllers;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Builder;
using Mono.Data.Sqlite;
using Xunit;
using Zenlelin.Common.Domain.Models;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Zenlelin.Services;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Gateway.Tests
{
    /// <summary>
    /// The hub GatewayHub at /signalr of the Gateway run by the IIS stand-in, with the real SignalR 2.4.2 client.
    /// </summary>
    [Collection("Gateway")]
    public class HubTests
    {
        /// <summary>
        /// Shared by every test in the collection, so users, machines and rows added by one test
        /// stay visible to the others. That is why each test uses a physical address of its own.
        /// </summary>
        private readonly GatewayFixture _gateway;

        /// <summary>
        /// xUnit supplies the collection fixture, so the gateway is started once for the
        /// collection, not once per test.
        /// </summary>
        public HubTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        /// <summary>
        /// The web client joins the user group before the desktop registers, so it hears the
        /// ScreenCacheChanged that registration causes. Waiting on that signal makes sure
        /// registration has finished before the trigger is sent.
        /// </summary>
        [Fact]
        public async Task DesktopGetsFetchLocalDataWhenItsUserTriggersIt()
        {
            var token = await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            // TrySetResult rather than SetResult, because a handler can fire more than once and a
            // second SetResult would throw.
            var cacheChanged = new TaskCompletionSource<bool>();
            var web = await Hub.ConnectAsync(_gateway.Client.BaseAddress, token, p => p.On("ScreenCacheChanged", () => cacheChanged.TrySetResult(true)));
            await web.Invoke("RegisterToWebUserGroup");
            var fetched = new TaskCompletionSource<string>();
            var desktop = await Hub.ConnectAsync(_gateway.Client.BaseAddress, token, p => p.On<string>("FetchLocalData", c => fetched.TrySetResult(c)));
            // Registration sends the whole Machine model from Hub.Machine, which has the single
            // monitor screen-1. Exactly one Machines row is expected for this address afterwards.
            await desktop.Invoke("RegisterToDesktopMachineGroup", Hub.Machine("AA-00-00-00-00-01"));
            Assert.True(await Hub.Within(cacheChanged.Task));

            // Only the address is passed, so the hub has to reach the desktop connection through
            // the group that the desktop joined for that machine.
            await web.Invoke("TriggerFetchingLocalData", "AA-00-00-00-00-01");

            // The payload's content is not checked, only that a non-empty string arrived.
            Assert.False(string.IsNullOrEmpty(await Hub.Within(fetched.Task)));
            // Counting rows in the database shows that the machine was stored once and that
            // registration did not duplicate it.
            Assert.Equal(1, MachineRows("AA-00-00-00-00-01"));
        }

        /// <summary>
        /// The second account owns no machine, so the hub must refuse the trigger. A server-side
        /// hub error surfaces at the client as a failed Invoke, and ThrowsAnyAsync accepts
        /// InvalidOperationException or any subtype.
        /// </summary>
        [Fact]
        public async Task OtherUserCannotTriggerTheMachine()
        {
            var fetched = new TaskCompletionSource<string>();
            var desktop = await Hub.ConnectAsync(_gateway.Client.BaseAddress, await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword),
                p => p.On<string>("FetchLocalData", c => fetched.TrySetResult(c)));
            await desktop.Invoke("RegisterToDesktopMachineGroup", Hub.Machine("AA-00-00-00-00-02"));
            _gateway.AddUser("other@localhost", "Other123!", 0, true);
            var other = await Hub.ConnectAsync(_gateway.Client.BaseAddress, await Token("other@localhost", "Other123!"));

            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => other.Invoke("TriggerFetchingLocalData", "AA-00-00-00-00-02"));
            // Negative check with a one-second window. WhenAny returns the delay task unless
            // FetchLocalData arrived first, so NotSame passes only if the desktop heard nothing in
            // that second.
            Assert.NotSame(fetched.Task, await Task.WhenAny(fetched.Task, Task.Delay(1000)));
        }

        /// <summary>
        /// Three clients take part: the owner's desktop, the owner's viewer in the machine's
        /// remote-control group, and a second user. The second user is refused both group calls
        /// with the machine's address, then joins a temporary group by session key. Only the viewer
        /// may receive the frame.
        /// </summary>
        [Fact]
        public async Task RemoteControlStreamReachesOnlyTheMachinesViewers()
        {
            var token = await Token(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            var desktop = await Hub.ConnectAsync(_gateway.Client.BaseAddress, token);
            await desktop.Invoke("RegisterToDesktopMachineGroup", Hub.Machine("AA-00-00-00-00-06"));
            var viewerHeard = new TaskCompletionSource<string>();
            var viewer = await Hub.ConnectAsync(_gateway.Client.BaseAddress, token, p => p.On<string>("ReceiveRemoteControlStream", s => viewerHeard.TrySetResult(s)));
            await viewer.Invoke("AddRemoteControlGroup", "AA-00-00-00-00-06");
            _gateway.AddUser("other@localhost", "Other123!", 0, true);
            var otherHeard = new TaskCompletionSource<string>();
            var other = await Hub.ConnectAsync(_gateway.Client.BaseAddress, await Token("other@localhost", "Other123!"), p => p.On<string>("ReceiveRemoteControlStream", s => otherHeard.TrySetResult(s)));
            await other.Invoke("RegisterToWebUserGroup");
            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => other.Invoke("AddRemoteControlGroup", "AA-00-00-00-00-06"));
            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => other.Invoke("RegisterToTemporaryGroup", "AA-00-00-00-00-06"));
            // The session key comes from the JSON answered by api/Android/Assign for device-6.
            // This call succeeds where the call with the machine address failed, yet it must still
            // not make the other user one of the machine's viewers.
            await other.Invoke("RegisterToTemporaryGroup", (string)Newtonsoft.Json.Linq.JObject.Parse(await _gateway.Client.GetStringAsync("api/Android/Assign?deviceId=device-6"))["SessionKey"]);

            // The desktop names its own machine, and the hub relays "frame" to that machine's
            // remote-control group.
            await desktop.Invoke("RemoteControlStreaming", "frame", "AA-00-00-00-00-06");

            Assert.Equal("frame", await Hub.Within(viewerHeard.Task));
            // Same one-second window as above: passes only if the other user's handler stayed
            // silent.
            Assert.NotSame(otherHeard.Task, await Task.WhenAny(otherHeard.Task, Task.Delay(1000)));
        }

        /// <summary>
        /// A connection with no token is accepted when it connects. Only the registration call must
        /// fail, and no Machines row may appear for the address.
        /// </summary>
        [Fact]
        public async Task WithoutTokenNoMachineIsRegistered()
        {
            // A null token makes ConnectAsync build the connection without a query string, so no
            // access_token reaches the server.
            var anonymous = await Hub.ConnectAsync(_gateway.Client.BaseAddress, null);

            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => anonymous.Invoke("RegisterToDesktopMachineGroup", Hub.Machine("AA-00-00-00-00-03")));
            Assert.Equal(0, MachineRows("AA-00-00-00-00-03"));
        }

        /// <summary>
        /// Walks the long-polling handshake by hand over plain HTTP: negotiate to get a connection
        /// token, then connect, then abort. The abort of the open connection must answer 200.
        /// </summary>
        [Fact]
        public async Task AbortedConnectionIsAnsweredWithoutError()
        {
            // The query fixes protocol 1.5, the long-polling transport and the hub's connection
            // data. The same string is reused for every step, so the server sees one connection.
            const string hub = "clientProtocol=1.5&transport=longPolling&connectionData=%5B%7B%22name%22%3A%22gatewayhub%22%7D%5D";
            // The ConnectionToken from the negotiate JSON is escaped because it goes into a query
            // string.
            var token = Uri.EscapeDataString((string)Newtonsoft.Json.Linq.JObject.Parse(await _gateway.Client.GetStringAsync("signalr/negotiate?" + hub))["ConnectionToken"]);
            // The connect response is awaited, so the connection exists before abort is posted.
            await _gateway.Client.GetStringAsync($"signalr/connect?{hub}&connectionToken={token}");

            // abort is a POST; the empty StringContent just gives it a body.
            var abort = await _gateway.Client.PostAsync($"signalr/abort?{hub}&connectionToken={token}", new StringContent(""));

            Assert.Equal(HttpStatusCode.OK, abort.StatusCode);
        }

        /// <summary>
        /// Gets a token through the fixture's password grant, with "desktopToken" as the first
        /// argument, and keeps only the access_token field.
        /// </summary>
        private async Task<string> Token(string email, string password)
        {
            return (string)(await _gateway.PasswordGrant("desktopToken", email, password))["access_token"];
        }

        /// <summary>
        /// Counts the Machines rows for one address straight from App_Data/Gateway.sqlite, opening
        /// and disposing a connection per call. The address is bound as a parameter. SQLite returns
        /// COUNT(*) as a long, hence the cast.
        /// </summary>
        private long MachineRows(string physicalAddress)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(_gateway.Site, "App_Data/Gateway.sqlite")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM Machines WHERE PhysicalAddress = @address";
                command.Parameters.AddWithValue("@address", physicalAddress);
                return (long)command.ExecuteScalar();
            }
        }
    }

    /// <summary>
    /// The screen-snapshot relay: ImageCache/Post and ImageCache/Get sit behind the licence check, which refuses a
    /// fresh install, so the controller is called in process, where the Gateway's OWIN pipeline (Startup) is served on
    /// 127.0.0.1:18602 for the real SignalR 2.4.2 client.
    /// </summary>
    public class SnapshotRelayTests : IClassFixture<SnapshotRelayTests.InProcessGateway>
    {
        /// <summary>
        /// A viewer without a token joins the monitor group for screen-1 on machine 04. Post must
        /// push a ScreenFrame to that group, and the key inside the frame's ImageUrl must let Get
        /// return the same bytes.
        /// </summary>
        [Fact]
        public async Task MonitorGroupGetsPostedFrameAndImageCacheServesIt()
        {
            var frame = new TaskCompletionSource<ScreenFrame>();
            var viewer = await Hub.ConnectAsync(InProcessGateway.Url, null, p => p.On<ScreenFrame>("GetServerUpdate", f => frame.TrySetResult(f)));
            await viewer.Invoke("RegisterToWebMonitorGroup", "screen-1", "AA-00-00-00-00-04");
            var image = new byte[] { 0xFF, 0xD8, 1, 2, 3 };
            var controller = new ImageCacheController();

            // Each screen carries its image as base64; Get is expected to give back the original
            // bytes unchanged.
            controller.Post(new ScreenFramesContainer
            {
                MachinePhysicalAddress = "AA-00-00-00-00-04",
                Screens = new List<ClientScreen> { new ClientScreen { ScreenId = "screen-1", Image = Convert.ToBase64String(image) } }
            });

            var posted = await Hub.Within(frame.Task);
            Assert.Equal("screen-1", posted.MonitorHandler);
            // Cuts the key out of the ImageUrl query. Splitting on '?' and '&' yields the path and
            // each name=value pair, and Single requires exactly one key= pair; for example,
            // ".../Get?key=abc&v=1" gives abc.
            var key = posted.ImageUrl.Split('?', '&').Single(p => p.StartsWith("key=")).Substring("key=".Length);
            // Get runs for a signed-in principal: an identity with the Bearer authentication type
            // and a UserId claim.
            controller.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("UserId", "viewer") }, "Bearer"));
            var response = await controller.Get(key);
            Assert.Equal(image, await response.Content.ReadAsByteArrayAsync());
        }

        /// <summary>
        /// Two screens in one post, the first with an image that is not base64. Post answers with a
        /// bad-request message, yet screen-2 still reaches its group, so one bad screen does not
        /// stop the others.
        /// </summary>
        [Fact]
        public async Task ScreenWithABadImageIsReportedAndTheOthersStillGoOut()
        {
            var frame = new TaskCompletionSource<ScreenFrame>();
            var viewer = await Hub.ConnectAsync(InProcessGateway.Url, null, p => p.On<ScreenFrame>("GetServerUpdate", f => frame.TrySetResult(f)));
            await viewer.Invoke("RegisterToWebMonitorGroup", "screen-2", "AA-00-00-00-00-06");
            var controller = new ImageCacheController();

            var result = controller.Post(new ScreenFramesContainer
            {
                MachinePhysicalAddress = "AA-00-00-00-00-06",
                Screens = new List<ClientScreen> { new ClientScreen { ScreenId = "screen-1", Image = "not an image" }, new ClientScreen { ScreenId = "screen-2", Image = "AQID" } }
            });

            Assert.IsType<BadRequestErrorMessageResult>(result);
            Assert.Equal("screen-2", (await Hub.Within(frame.Task)).MonitorHandler);
            // Unlike Post, PostImage for a single screen lets the FormatException escape instead
            // of returning a result.
            Assert.Throws<FormatException>(() => controller.PostImage(new ClientScreenImage { MachinePhysicalAddress = "AA-00-00-00-00-06", ScreenId = "screen-2", Image = "not an image" }));
            // ChangeCachePolicy and ScreenCacheChanged only need to answer Ok for a machine that
            // has screens cached.
            Assert.IsType<OkResult>(controller.ChangeCachePolicy(5, "AA-00-00-00-00-06"));
            Assert.IsType<OkResult>(controller.ScreenCacheChanged("AA-00-00-00-00-06"));
        }

        [Fact]
        public async Task UnknownKeyIsRefusedToAnonymousViewer()
        {
            // A ClaimsIdentity built without an authentication type is not authenticated, so the
            // controller sees an anonymous user.
            var controller = new ImageCacheController { User = new ClaimsPrincipal(new ClaimsIdentity()) };

            // No image is cached under this key, and the expected answer for the anonymous caller
            // is 401.
            var response = await controller.Get("AA-00-00-00-00-05_none");

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        /// <summary>
        /// Hosts the Gateway's OWIN pipeline on an HttpListener, so the SignalR client reaches the
        /// same process the controller runs in. xUnit creates one instance per test class and
        /// disposes it after the class's tests.
        /// </summary>
        public class InProcessGateway : IDisposable
        {
            public static readonly Uri Url = new Uri("http://127.0.0.1:18602/");
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// The whole built pipeline as a plain OWIN delegate over the environment dictionary.
            /// </summary>
            private readonly AppFunc _app;

            public InProcessGateway() : this(Url)
            {
            }

            /// <summary>
            /// Builds the pipeline from Startup, starts listening, then starts the accept loop in
            /// the background. Start must come first, because Accept loops only while IsListening
            /// is true.
            /// </summary>
            protected internal InProcessGateway(Uri url)
            {
                var builder = new AppBuilder();
                new Startup().Configuration(builder);
                // Asking Build for the AppFunc type returns the pipeline in that delegate shape.
                _app = (AppFunc)builder.Build(typeof(AppFunc));
                _listener.Prefixes.Add(url.ToString());
                _listener.Start();
                // The accept loop runs on its own task, so the constructor returns as soon as the
                // listener is up.
                Task.Run(Accept);
            }

            /// <summary>
            /// Closing the listener clears IsListening, which ends the accept loop.
            /// </summary>
            public virtual void Dispose() => _listener.Close();

            /// <summary>
            /// Each accepted request goes to Serve on its own task, so a long-polling request that
            /// SignalR holds open does not block later requests.
            /// </summary>
            private async Task Accept()
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Serve(context));
                }
            }

            /// <summary>
            /// Turns one listener request into the OWIN environment that the pipeline expects, runs
            /// the pipeline, then copies the status and the buffered body back to the listener
            /// response.
            /// </summary>
            private async Task Serve(HttpListenerContext context)
            {
                var request = context.Request;
                // The pipeline writes into this buffer instead of the listener stream, so the full
                // length is known before anything is sent.
                var body = new MemoryStream();
                // PathBase is empty and the path is the full absolute path, so routes match as
                // Startup mounts them. The query is passed without its leading '?', and request
                // headers are keyed case-insensitively.
                var env = new Dictionary<string, object>
                {
                    ["owin.RequestMethod"] = request.HttpMethod,
                    ["owin.RequestScheme"] = "http",
                    ["owin.RequestPathBase"] = "",
                    ["owin.RequestPath"] = request.Url.AbsolutePath,
                    ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                    ["owin.RequestHeaders"] = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase),
                    ["owin.RequestBody"] = request.InputStream,
                    ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                    ["owin.ResponseBody"] = body
                };
                await _app(env);
                // OWIN lets a pipeline leave the status unset, so a missing
                // owin.ResponseStatusCode means 200.
                context.Response.StatusCode = env.TryGetValue("owin.ResponseStatusCode", out var status) ? (int)status : 200;
                var bytes = body.ToArray();
                // Setting the length before writing sends the body with a fixed length rather than
                // chunked.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// Tests MonitorCache alone. Null dependencies are enough, since only SetAll, ChangeCachePolicy
    /// and FilterActiveMachines are called.
    /// </summary>
    public class MonitorCacheTests
    {
        [Fact]
        public void ActiveMonitorsAreThoseOfTheLatestSnapshotWithinThePolicy()
        {
            var cache = new MonitorCache(null, null);
            cache.SetAll(new List<ClientScreen> { new ClientScreen { ScreenId = "s1" }, new ClientScreen { ScreenId = "s2" } }, "M1");
            // A second snapshot for M1 replaces the first, so s1 and s2 drop out and only s3
            // remains.
            cache.SetAll(new List<ClientScreen> { new ClientScreen { ScreenId = "s3" } }, "M1");
            cache.SetAll(new List<ClientScreen> { new ClientScreen { ScreenId = "s4" } }, "M2");
            // A policy of 0 for M2, followed by the 20 ms sleep, puts M2's snapshot outside its
            // policy, so M2 is no longer active.
            cache.ChangeCachePolicy(0, "M2");
            System.Threading.Thread.Sleep(20);

            // M3 never sent a snapshot. Only M1 with s3 is expected to survive the filter.
            var active = cache.FilterActiveMachines(new[] { "M1", "M2", "M3" }.Select(a => new Machine { PhysicalAddress = a }));

            Assert.Equal(new[] { "M1 s3" }, active.Select(k => k.PhysicalAddress + " " + k.MonitorHandler));
        }
    }

    internal static class Hub
    {
        /// <summary>
        /// The machine model the tests register: a fixed title and one monitor, screen-1, which
        /// later calls address by name.
        /// </summary>
        public static Machine Machine(string physicalAddress) => new Machine
        {
            PhysicalAddress = physicalAddress,
            Title = "Hall",
            Monitors = { new Monitor { MonitorHandler = "screen-1" } }
        };

        /// <summary>
        /// Connects to GatewayHub and sends the token as access_token in the query when one is
        /// given. Handlers are attached through the callback before Start, so a message that
        /// arrives right after the connection opens already has a receiver.
        /// </summary>
        public static async Task<IHubProxy> ConnectAsync(Uri url, string token, Action<IHubProxy> handlers = null)
        {
            var connection = token == null ? new HubConnection(url.ToString()) : new HubConnection(url.ToString(), new Dictionary<string, string> { ["access_token"] = token });
            var proxy = connection.CreateHubProxy("GatewayHub");
            handlers?.Invoke(proxy);
            await connection.Start();
            return proxy;
        }

        /// <summary>
        /// Waits at most ten seconds: WhenAny returns the delay when the task is late, and
        /// Assert.Same then fails the test. The second await only unwraps the result or rethrows
        /// the task's exception.
        /// </summary>
        public static async Task<T> Within<T>(Task<T> task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))));
            return await task;
        }
    }
}
