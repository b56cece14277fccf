using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AldeLix.Constants;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;
using AldeLix.Walls.Helpers;
using Microsoft.AspNet.SignalR.Client;
using Mono.Data.Sqlite;
using Xunit;

namespace AldeLix.Tests
{
    /// <summary>
    /// The client's jobs against the Gateway its settings name: signing in, synchronising (behind the licence),
    /// registering on the hub and taking its commands.
    /// </summary>
    [Collection("Gateway")]
    public class GatewayJobsTests
    {
        private readonly GatewayFixture _gateway;

        public GatewayJobsTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        private static async Task<string> LogIn()
        {
            Assert.False(await AuthenticationManager.IsTwoFactorEnabledForUserAsync(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword));
            var result = await AuthenticationManager.Login(GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            Assert.True(result.Success, result.Error);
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

            Assert.Null(ServerInteractionProvider.SynchMachineWithServer());
        }

        /// <summary>
        /// Registers on the hub, then a web user's request for the machine's schedule reaches the RenmeMex service.
        /// </summary>
        [Fact]
        public async Task HubRegistersTheMachineAndPassesItsCommands()
        {
            var token = await LogIn();
            ScreenManager.Init(false);
            SignalRService.Connection.OnCommandStarted += e => { };

            Assert.True(SignalRService.Connection.Init());
            SignalRService.Connection.RegisterMachine();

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

            var service = new System.Net.HttpListener();
            service.Prefixes.Add("http://127.0.0.1:18654/");
            service.Start();
            ClientService.Uri = "http://127.0.0.1:18654/";
            using (var web = new HubConnection("http://127.0.0.1:18651/", new Dictionary<string, string> { { "access_token", token } }))
            {
                var request = service.GetContextAsync();
                var hub = web.CreateHubProxy("GatewayHub");
                await web.Start();
                await hub.Invoke("TriggerScheduleData", PhysicalAddressHelper.GetLocalPhysicalAddress());

                Assert.Same(request, await Task.WhenAny(request, Task.Delay(30000)));
                var context = await request;
                Assert.Equal("/GetSchedule", context.Request.Url.AbsolutePath);
                context.Response.Close();
            }
            service.Close();
        }
    }
}
