// Stand-in for Katana's Microsoft.Owin.Security.OAuth (not served here): the OAuth 2 authorization server's token
// endpoint (password and refresh_token grants through the application's provider and refresh-token provider; errors as
// {"error":"code"} with 400; tokens as JSON with access_token, token_type, expires_in, refresh_token and the provider's
// extra parameters) and bearer authentication of requests with the access tokens it issued.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.OAuth
{
    public static class OAuthDefaults
    {
        public const string AuthenticationType = "Bearer";
    }

    public class OAuthAuthorizationServerOptions
    {
        public string AuthenticationType { get; set; } = OAuthDefaults.AuthenticationType;
        public PathString TokenEndpointPath { get; set; }
        public OAuthAuthorizationServerProvider Provider { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public IAuthenticationTokenProvider RefreshTokenProvider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public ISecureDataFormat<AuthenticationTicket> RefreshTokenFormat { get; set; }
        public bool AllowInsecureHttp { get; set; }
    }

    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) => Task.FromResult(0);
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) => Task.FromResult(0);

        // a refresh token's ticket is accepted as it is unless the application says otherwise
        public virtual Task GrantRefreshToken(OAuthGrantRefreshTokenContext context)
        {
            context.Validated();
            return Task.FromResult(0);
        }

        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context) => Task.FromResult(0);
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext<OAuthAuthorizationServerOptions>
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId) : base(context, options)
        {
            ClientId = clientId;
        }

        public string ClientId { get; }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId, string userName, string password)
            : base(context, options, null)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
        }

        public string ClientId { get; }
        public string UserName { get; }
        public string Password { get; }
    }

    public class OAuthGrantRefreshTokenContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantRefreshTokenContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket, string clientId)
            : base(context, options, ticket)
        {
            ClientId = clientId;
        }

        public string ClientId { get; }
    }

    public class OAuthTokenEndpointContext : BaseContext<OAuthAuthorizationServerOptions>
    {
        public OAuthTokenEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket) : base(context, options)
        {
            Properties = ticket.Properties;
        }

        public AuthenticationProperties Properties { get; }
        public IDictionary<string, object> AdditionalResponseParameters { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
    }

    // Answers POSTs to its token endpoint; every other request goes on.
    class OAuthAuthorizationServerMiddleware
    {
        readonly OAuthAuthorizationServerOptions options;

        public OAuthAuthorizationServerMiddleware(OAuthAuthorizationServerOptions options) { this.options = options; }

        public async Task Invoke(IOwinContext context, Func<Task> next)
        {
            IOwinRequest request = context.Request;
            if (!options.TokenEndpointPath.HasValue || request.Path != options.TokenEndpointPath)
            {
                await next();
                return;
            }
            if (!options.AllowInsecureHttp && !string.Equals(request.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                await next(); // as Katana: the endpoint does not exist over plain HTTP
                return;
            }
            if (!string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                await SendError(context, "invalid_request", null);
                return;
            }
            IFormCollection form = await request.ReadFormAsync();
            // ClientId is read from the form and set before validation here, unlike Katana, where
            // it stays null until the provider calls Validated with an id it may take from the
            // form or from a Basic Authorization header.
            var client = new OAuthValidateClientAuthenticationContext(context, options, form["client_id"]);
            await options.Provider.ValidateClientAuthentication(client);
            if (!client.IsValidated)
            {
                await SendError(context, client.Error ?? "invalid_client", client.ErrorDescription);
                return;
            }

            BaseValidatingTicketContext<OAuthAuthorizationServerOptions> grant;
            string grantType = form["grant_type"];
            if (grantType == "password")
            {
                var credentials = new OAuthGrantResourceOwnerCredentialsContext(context, options, client.ClientId, form["username"], form["password"]);
                await options.Provider.GrantResourceOwnerCredentials(credentials);
                grant = credentials;
            }
            else if (grantType == "refresh_token")
            {
                var receive = new AuthenticationTokenReceiveContext(context, options.RefreshTokenFormat, form["refresh_token"]);
                await options.RefreshTokenProvider.ReceiveAsync(receive);
                AuthenticationTicket refreshTicket = receive.Ticket;
                if (refreshTicket == null || refreshTicket.Properties.ExpiresUtc < DateTimeOffset.UtcNow)
                {
                    await SendError(context, "invalid_grant", null);
                    return;
                }
                var refresh = new OAuthGrantRefreshTokenContext(context, options, refreshTicket, client.ClientId);
                await options.Provider.GrantRefreshToken(refresh);
                grant = refresh;
            }
            else
            {
                // Only password and refresh_token are granted here, unlike Katana, which also
                // handles authorization_code and client_credentials and passes other grant types
                // to the provider's GrantCustomExtension.
                await SendError(context, "unsupported_grant_type", null);
                return;
            }
            if (!grant.IsValidated || grant.Ticket == null)
            {
                await SendError(context, grant.Error ?? "invalid_grant", grant.ErrorDescription);
                return;
            }

            AuthenticationTicket ticket = grant.Ticket;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            ticket.Properties.IssuedUtc = now;
            ticket.Properties.ExpiresUtc = now.Add(options.AccessTokenExpireTimeSpan);
            var endpoint = new OAuthTokenEndpointContext(context, options, ticket);
            await options.Provider.TokenEndpoint(endpoint);

            string accessToken = options.AccessTokenFormat.Protect(ticket);
            string refreshToken = null;
            if (options.RefreshTokenProvider != null)
            {
                // a copy: the refresh token's own lifetime must not change the access token's
                var copy = new AuthenticationTicket(ticket.Identity, new AuthenticationProperties(new Dictionary<string, string>(ticket.Properties.Dictionary)));
                var create = new AuthenticationTokenCreateContext(context, options.RefreshTokenFormat, copy);
                await options.RefreshTokenProvider.CreateAsync(create);
                refreshToken = create.Token;
            }

            var json = new StringBuilder("{");
            AppendJson(json, "access_token", accessToken);
            AppendJson(json, "token_type", "bearer");
            AppendJson(json, "expires_in", (long)(ticket.Properties.ExpiresUtc.Value - ticket.Properties.IssuedUtc.Value).TotalSeconds);
            if (!string.IsNullOrEmpty(refreshToken)) AppendJson(json, "refresh_token", refreshToken);
            foreach (var parameter in endpoint.AdditionalResponseParameters) AppendJson(json, parameter.Key, parameter.Value);
            await SendJson(context, 200, json.Append('}').ToString());
        }

        static Task SendError(IOwinContext context, string error, string description)
        {
            var json = new StringBuilder("{");
            AppendJson(json, "error", error);
            if (description != null) AppendJson(json, "error_description", description);
            return SendJson(context, 400, json.Append('}').ToString());
        }

        static Task SendJson(IOwinContext context, int statusCode, string json)
        {
            IOwinResponse response = context.Response;
            response.StatusCode = statusCode;
            response.ContentType = "application/json;charset=UTF-8";
            response.Headers["Cache-Control"] = "no-cache";
            response.Headers["Pragma"] = "no-cache";
            response.Headers["Expires"] = "-1";
            return response.WriteAsync(json);
        }

        static void AppendJson(StringBuilder json, string name, object value)
        {
            if (json.Length > 1) json.Append(',');
            json.Append(HttpUtility.JavaScriptStringEncode(name, true)).Append(':');
            if (value is long || value is int || value is double) json.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is bool flag) json.Append(flag ? "true" : "false");
            else if (value == null) json.Append("null");
            else json.Append(HttpUtility.JavaScriptStringEncode(value.ToString(), true));
        }
    }

    public class OAuthBearerAuthenticationOptions
    {
        public OAuthBearerAuthenticationProvider Provider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    public class OAuthRequestTokenContext : BaseContext
    {
        public OAuthRequestTokenContext(IOwinContext context, string token) : base(context) { Token = token; }

        public string Token { get; set; }
    }

    public class OAuthValidateIdentityContext : BaseValidatingTicketContext<OAuthBearerAuthenticationOptions>
    {
        public OAuthValidateIdentityContext(IOwinContext context, OAuthBearerAuthenticationOptions options, AuthenticationTicket ticket) : base(context, options, ticket) { }
    }

    public class OAuthBearerAuthenticationProvider
    {
        // the token found in the Authorization header ("Bearer <token>") may be replaced here
        public virtual Task RequestToken(OAuthRequestTokenContext context) => Task.FromResult(0);
        public virtual Task ValidateIdentity(OAuthValidateIdentityContext context) => Task.FromResult(0);
    }

    // Signs the request in with the identity of a valid, unexpired access token; always passes the request on.
    class OAuthBearerAuthenticationMiddleware
    {
        readonly OAuthBearerAuthenticationOptions options;

        public OAuthBearerAuthenticationMiddleware(OAuthBearerAuthenticationOptions options) { this.options = options; }

        public async Task Invoke(IOwinContext context, Func<Task> next)
        {
            string authorization = context.Request.Headers.Get("Authorization");
            string token = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim() : null;
            var requestToken = new OAuthRequestTokenContext(context, token);
            await options.Provider.RequestToken(requestToken);
            AuthenticationTicket ticket = options.AccessTokenFormat.Unprotect(requestToken.Token);
            if (ticket?.Identity != null && !(ticket.Properties.ExpiresUtc < DateTimeOffset.UtcNow))
            {
                var validate = new OAuthValidateIdentityContext(context, options, ticket);
                if (ticket.Identity.IsAuthenticated) validate.Validated();
                await options.Provider.ValidateIdentity(validate);
                // The request's user is replaced by the token's identity here, unlike Katana,
                // which adds the identity to the user already on the request.
                if (validate.IsValidated) context.Request.User = new ClaimsPrincipal(validate.Ticket.Identity);
            }
            // No challenge is sent here, unlike Katana's bearer middleware, which adds a
            // WWW-Authenticate: Bearer header to 401 responses.
            await next();
        }
    }
}

namespace Owin
{
    public static class OAuthExtensions
    {
        const string Purpose = "Microsoft.Owin.Security.OAuth";

        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            options.AccessTokenFormat = options.AccessTokenFormat ?? new TicketDataFormat(Protection(app).Create(Purpose, "Access_Token", "v1"));
            options.RefreshTokenFormat = options.RefreshTokenFormat ?? new TicketDataFormat(Protection(app).Create(Purpose, "Refresh_Token", "v1"));
            options.Provider = options.Provider ?? new OAuthAuthorizationServerProvider();
            return app.Use(new Func<IOwinContext, Func<Task>, Task>(new OAuthAuthorizationServerMiddleware(options).Invoke));
        }

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            options.AccessTokenFormat = options.AccessTokenFormat ?? new TicketDataFormat(Protection(app).Create(Purpose, "Access_Token", "v1"));
            options.Provider = options.Provider ?? new OAuthBearerAuthenticationProvider();
            return app.Use(new Func<IOwinContext, Func<Task>, Task>(new OAuthBearerAuthenticationMiddleware(options).Invoke));
        }

        // the host's provider when it put one in the properties, else the site's key
        static IDataProtectionProvider Protection(IAppBuilder app) =>
            app.Properties.TryGetValue("security.DataProtectionProvider", out object provider) && provider is IDataProtectionProvider host
                ? host : KeyDataProtectionProvider.Site;
    }
}
