using System.Linq;
using System.Threading.Tasks;
using AldeLix.Constants;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Services.Auth;
using AldeLix.Services.Singletones;
using AldeLix.Walls.Helpers;
using Mono.Data.Sqlite;
using Xunit;

namespace AldeLix.Tests
{
    /// <summary>
    /// The client's jobs against the Gateway its settings name: signing in, synchronising (behind the licence) and
    /// registering on the hub.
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

        [Fact]
        public async Task HubRegistersTheMachineAndItsScreens()
        {
            await LogIn();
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
        }
    }
}
