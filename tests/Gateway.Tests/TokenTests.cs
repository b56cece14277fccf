/*
 * Drives the token endpoint through GatewayFixture's HTTP helpers and checks the JSON it returns.
 * It covers the password grant on desktopToken, refusals for wrong credentials and for accounts
 * the status checks reject, the refresh grant with issued and made-up refresh tokens, and the
 * lifetimes of desktop and web tokens. Each test posts form fields and parses the body, so the
 * assertions pin the exact field names and error codes the client reads. The fixture is shared by
 * every class in the "Gateway" collection, and xUnit runs that collection's classes one after
 * another.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gateway.Tests
{
    /// <summary>
    /// The token endpoints (Startup, ApplicationOAuthProvider, ApplicationRefreshTokenProvider) as the desktop client
    /// and the web use them.
    /// </summary>
    [Collection("Gateway")]
    public class TokenTests
    {
        /// <summary>
        /// Given by xUnit from the collection; every request in these tests goes through it.
        /// </summary>
        private readonly GatewayFixture _gateway;

        public TokenTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        [Fact]
        public async Task PasswordGrantIssuesTheTokenTheDesktopClientReads()
        {
            // PostToken sends the given pairs as form fields to the named path; "desktopToken" is
            // the desktop client's path, "token" the web's.
            var response = await _gateway.PostToken("desktopToken",
                ("grant_type", "password"), ("username", GatewayFixture.AdminEmail), ("password", GatewayFixture.AdminPassword));
            var token = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("bearer", (string)token["token_type"]);
            Assert.False(string.IsNullOrEmpty((string)token["access_token"]));
            Assert.False(string.IsNullOrEmpty((string)token["refresh_token"]));
            Assert.False(string.IsNullOrEmpty((string)token["UserId"]));
            Assert.Equal("Administrator", (string)token["roles"]);
            // The expiry only has to lie past now plus 29 days, which leaves a day's slack for
            // clock and parsing differences on a 30-day token.
            Assert.True(DateTime.Parse((string)token[".expires"]) > DateTime.Now.AddDays(29));
        }

        /// <summary>
        /// A wrong password on a real account and an unknown address must get the same answer, so
        /// the reply never shows which part was wrong.
        /// </summary>
        [Theory]
        [InlineData(GatewayFixture.AdminEmail, "wrong password")]
        [InlineData("nobody@localhost", GatewayFixture.AdminPassword)]
        public async Task UnknownCredentialsAreRefusedAsUnknownUser(string userName, string password)
        {
            var response = await _gateway.PostToken("desktopToken", ("grant_type", "password"), ("username", userName), ("password", password));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // The body is compared as an exact string, so any extra field such as an error
            // description would fail the test.
            Assert.Equal("{\"error\":\"unknown_user\"}", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task StatusChecksRefuseDisabledAndDeletedAccounts()
        {
            // The first account is active but has accountStatus 1 and must be refused as
            // disabled_account. The second is inactive and must be refused as deleted_user,
            // through the web path, so both paths run the status checks.
            _gateway.AddUser("disabled@localhost", "Secret1!", accountStatus: 1, isActive: true);
            _gateway.AddUser("deleted@localhost", "Secret1!", accountStatus: 0, isActive: false);

            Assert.Equal("disabled_account", (string)(await _gateway.PasswordGrant("desktopToken", "disabled@localhost", "Secret1!"))["error"]);
            Assert.Equal("deleted_user", (string)(await _gateway.PasswordGrant("token", "deleted@localhost", "Secret1!"))["error"]);
        }

        [Fact]
        public async Task RefreshGrantIssuesANewTokenForTheSameUser()
        {
            var first = await _gateway.PasswordGrant("desktopToken", GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);

            // Only the refresh token from the first answer is posted back, with no user name or
            // password.
            var response = await _gateway.PostToken("desktopToken", ("grant_type", "refresh_token"), ("refresh_token", (string)first["refresh_token"]));
            var second = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal((string)first["UserId"], (string)second["UserId"]);
            // Same user but a different access token, so the refresh grant really issues a new
            // one.
            Assert.NotEqual((string)first["access_token"], (string)second["access_token"]);
        }

        [Fact]
        public async Task RefreshGrantRefusesATokenThatWasNotIssued()
        {
            var response = await _gateway.PostToken("desktopToken", ("grant_type", "refresh_token"), ("refresh_token", "not-a-token"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // An unrecognised refresh token gets the OAuth error invalid_grant with status 400,
            // not the unknown_user answer of the password grant.
            Assert.Equal("invalid_grant", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]);
        }

        [Fact]
        public async Task DesktopTokensLastThirtyDaysAndWebTokensSeven()
        {
            var desktop = await _gateway.PasswordGrant("desktopToken", GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            var web = await _gateway.PasswordGrant("token", GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);

            // expires_in is in seconds: 30 days is 2,592,000 and 7 days is 604,800.
            Assert.Equal((int)TimeSpan.FromDays(30).TotalSeconds, (int)desktop["expires_in"]);
            Assert.Equal((int)TimeSpan.FromDays(7).TotalSeconds, (int)web["expires_in"]);
        }
    }
}
