/*
 * Checks over HTTP, through the shared gateway fixture, how callers are signed in and what the
 * licence check then answers. A bearer token from a password grant and an ApiKey header holding
 * email, colon and password both get past sign-in and are then stopped with 423. Wrong or disabled
 * credentials get 401 with a bare error code as the body. Anonymous calls are refused on a
 * protected route, but the home page still renders.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Gateway.Tests
{
    /// <summary>
    /// Requests signed in with a bearer token or the API-key header (ApiTokenAuthenticationMiddleware), and the licence
    /// check behind them (LicenseCheckMiddleware): a fresh install has no licence.
    /// </summary>
    [Collection("Gateway")]
    public class AuthenticationTests
    {
        /// <summary>
        /// One running gateway and its users are shared by every test in the "Gateway" collection.
        /// </summary>
        private readonly GatewayFixture _gateway;

        public AuthenticationTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        [Fact]
        public async Task SignedInRequestToACheckedRouteIsLockedWithoutLicence()
        {
            // Uses the "token" grant type; only the access_token field of the JSON answer is sent
            // on.
            var token = await _gateway.PasswordGrant("token", GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);

            var response = await _gateway.Get("api/Playlist", "Bearer", (string)token["access_token"]);

            // 423 has no HttpStatusCode member, so it is cast. Getting 423 rather than 401 shows
            // that sign-in succeeded and the licence check refused.
            Assert.Equal((HttpStatusCode)423, response.StatusCode);
            Assert.Equal("License is not active", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ApiKeyHeaderSignsTheCallerIn()
        {
            // The value is email, a colon, then the password.
            var response = await _gateway.Get("api/Playlist", "ApiKey", GatewayFixture.AdminEmail + ":" + GatewayFixture.AdminPassword);

            Assert.Equal((HttpStatusCode)423, response.StatusCode);
        }

        [Theory]
        [InlineData(GatewayFixture.AdminEmail + ":wrong", "unknown_user")]
        [InlineData("apikey-disabled@localhost:Secret1!", "disabled_account")]
        public async Task ApiKeyHeaderIsRefused(string credentials, string error)
        {
            // Runs before both cases so the second row's account exists; accountStatus 1 makes it
            // refused as disabled_account even though isActive is true.
            _gateway.AddUser("apikey-disabled@localhost", "Secret1!", accountStatus: 1, isActive: true);

            var response = await _gateway.Get("api/Playlist", "ApiKey", credentials);

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal(error, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task CustomAuthorizeRefusesAnonymousRequests()
        {
            var response = await _gateway.Get("api/File/GetRecentFiles?Count=1");

            // No scheme or credentials are sent at all.
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task AnonymousHomePageRenders()
        {
            var response = await _gateway.Get("");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<title>Home Page</title>", await response.Content.ReadAsStringAsync());
        }
    }
}
