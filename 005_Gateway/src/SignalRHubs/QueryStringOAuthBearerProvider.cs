using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;

namespace Gateway.SignalRHubs
{
    /// <summary>
    /// Bearer authentication for SignalR connections, whose clients cannot always set the Authorization header: the
    /// access token is the first non-empty value the locators find in the request (query string or other headers);
    /// with none, the Authorization header's token stands.
    /// </summary>
    public class QueryStringOAuthBearerProvider : OAuthBearerAuthenticationProvider
    {
        private readonly Func<IOwinRequest, string>[] _tokenLocators;

        public QueryStringOAuthBearerProvider(params Func<IOwinRequest, string>[] tokenLocators)
        {
            _tokenLocators = tokenLocators;
        }

        public override Task RequestToken(OAuthRequestTokenContext context)
        {
            var token = _tokenLocators.Select(locate => locate(context.Request)).FirstOrDefault(value => !string.IsNullOrEmpty(value));
            if (token != null)
            {
                context.Token = token;
            }

            return Task.FromResult(0);
        }
    }
}
