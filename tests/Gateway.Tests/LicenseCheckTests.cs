/*
 * Runs LicenseCheckMiddleware on hand-built OWIN contexts and reads the status it leaves behind.
 * The next middleware answers 204, so 204 means the request passed and any other status came from
 * the check. Anonymous requests pass; signed-in requests pass only on the exempt account paths and
 * get 423 elsewhere.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using Gateway.Middlewares;
using Microsoft.Owin;
using Xunit;

namespace Gateway.Tests
{
    /// <summary>
    /// LicenseCheckMiddleware in process, on a fresh install (no licence in the registry): which requests it lets on.
    /// </summary>
    public class LicenseCheckTests
    {
        /// <summary>
        /// Signed in means a Bearer identity with a UserId claim. Otherwise the identity has no
        /// authentication type, which makes it anonymous.
        /// </summary>
        [Theory]
        [InlineData("/api/Account/GetCaller", true, 204)]
        [InlineData("/api/AccountSettings", true, 204)]
        [InlineData("/api/Admin/AccountManagement/GetUsersByCompany", true, 423)]
        [InlineData("/api/Machine", false, 204)]
        public async Task OnlySignedInRequestsOutsideTheExemptPathsAreLocked(string path, bool signedIn, int status)
        {
            var context = new OwinContext(new Dictionary<string, object>
            {
                ["owin.RequestPath"] = path,
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(),
                ["owin.ResponseBody"] = new MemoryStream(),
                ["server.User"] = new ClaimsPrincipal(signedIn ? new ClaimsIdentity(new[] { new Claim("UserId", "1") }, "Bearer") : new ClaimsIdentity())
            });

            await new LicenseCheckMiddleware(new Answer()).Invoke(context);

            Assert.Equal(status, context.Response.StatusCode);
        }

        /// <summary>
        /// Last middleware in the chain, built with no next; its 204 shows that the request got
        /// through.
        /// </summary>
        private sealed class Answer : OwinMiddleware
        {
            public Answer() : base(null)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                context.Response.StatusCode = 204;
                return Task.FromResult(0);
            }
        }
    }
}
