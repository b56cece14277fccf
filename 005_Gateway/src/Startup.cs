/*
 * Builds the OWIN request pipeline at startup. It creates the Autofac container and hands it to
 * Web API, sets SignalR connection limits, and rejects HTTPS requests without a client certificate
 * when mutual TLS is on. It then serves SignalR under /signalr, with the token read from the query
 * string or a header, and issues OAuth tokens at four endpoints. Middleware runs in the order it
 * is registered, so the certificate check comes before everything below it. The bearer, API-token
 * and license middlewares at the end see only requests that nothing earlier handled.
 */
using System;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Autofac;
using Autofac.Integration.WebApi;
using AutoMapper;
using Gateway.Authentication;
using Gateway.Middlewares;
using Gateway.SignalRHubs;
using Gateway.Util;
using Gateway.Util.Autofac;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.OAuth;
using Owin;
using System.Net.Http;
using Zenlelin.Domain.Core.Constants;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Services.Interfaces;
using Zenlelin.Services.Singletones;
using UnauthorizedAccessException = System.UnauthorizedAccessException;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Owin;

[assembly: OwinStartup(typeof(Gateway.Startup))]
namespace Gateway
{
    public class Startup
    {

        /// <summary>
        /// Assigned once in Configuration and public static, so any code can resolve from the same
        /// container after startup.
        /// </summary>
        public static IContainer Container { get; set; }

        public void Configuration(IAppBuilder app)
        {
            HttpConfiguration config = GlobalConfiguration.Configuration;
            
            app.UseCors(CorsOptions.AllowAll);
           
            // Must come before the resolver assignment and the provider lookups below, which all
            // read from this container through GlobalConfiguration.
            Container = AutofacConfig.ConfigureContainer(app, config);

            // config is GlobalConfiguration.Configuration, so the later GetService calls on
            // GlobalConfiguration's resolver are answered by Autofac.
            config.DependencyResolver = new AutofacWebApiDependencyResolver(Container);

            // The result is discarded; resolving forces the container to build the service now
            // rather than on first use.
            Container.Resolve<IDirectoriesCheckerService>();

            GlobalHost.Configuration.TransportConnectTimeout = TimeSpan.FromSeconds(30);
            GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromHours(1);
            // Null removes SignalR's size limit on incoming WebSocket messages.
            GlobalHost.Configuration.MaxIncomingWebSocketMessageSize = null;
                                                
            app.Use(async (IOwinContext context, Func<Task> next) =>
            {
                // Plain HTTP requests, and HTTPS requests that carry a client certificate, pass
                // through. The exception is thrown only when the request is HTTPS, the server
                // config enables mutual TLS and the OWIN ssl.ClientCertificate entry is empty.
                if(context.Request.Uri.Scheme == System.Uri.UriSchemeHttps 
                   && ServerSettingsService.Instance.Config.IsMTls 
                   && context.Request.Get<X509Certificate2>("ssl.ClientCertificate") == null)
                {
                    throw new UnauthorizedAccessException(ExceptionMessagesWebConstants.CertificateDoesNotExists);
                }
                await next();
            });

            // Requests under /signalr enter this branch and do not continue to the token endpoints
            // or the middlewares registered after it.
            app.Map("/signalr", map =>
            {
                // should be mapped as /signalr/**
                var hubConfiguration = new HubConfiguration
                {
                    EnableDetailedErrors = true,
                    EnableJSONP = true,
                    EnableJavaScriptProxies = true,
                    Resolver = GlobalHost.DependencyResolver
                    
                };

                // Bearer authentication for this branch only. The provider is given four places a
                // token may come from: the bearer_token, access_token and token query values and
                // the X-Token header.
                map.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions()
                {
                    Provider = new QueryStringOAuthBearerProvider(
                        req => req.Query.Get("bearer_token"),
                        req => req.Query.Get("access_token"),
                        req => req.Query.Get("token"),
                        req => req.Headers.Get("X-Token")
                    )
                });

                map.RunSignalR(hubConfiguration);
            });

            // The resolved object must derive from OAuthAuthorizationServerProvider, or the cast
            // in the options below throws.
            var provider = (IAuthAuthorizationServerProviderCommonEdition)GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IAuthAuthorizationServerProviderCommonEdition));

            app.UseOAuthAuthorizationServer(new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new Microsoft.Owin.PathString("/token"),
                Provider = (OAuthAuthorizationServerProvider)provider,
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(7),
                RefreshTokenProvider = new ApplicationRefreshTokenProvider(),
                AllowInsecureHttp = true
            });

            // One desktop provider serves both /desktopToken, with 30-day tokens, and
            // /androidToken; only the token lifetime differs between the two.
            var providerDesktop = (IAuthAuthorizationServerProviderDesktopEdition)GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IAuthAuthorizationServerProviderDesktopEdition));

            //added for desktop edition
            app.UseOAuthAuthorizationServer(new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new Microsoft.Owin.PathString("/desktopToken"),
                Provider = (OAuthAuthorizationServerProvider)providerDesktop,
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(30),
                RefreshTokenProvider = new ApplicationRefreshTokenProvider(),
                AllowInsecureHttp = true
            });

            app.UseOAuthAuthorizationServer(new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new Microsoft.Owin.PathString("/androidToken"),
                Provider = (OAuthAuthorizationServerProvider)providerDesktop,
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(365000),
                RefreshTokenProvider = new ApplicationRefreshTokenProvider(),
                AllowInsecureHttp = true
            });


            // Resolves the same interface as the /token provider, so /apiToken issues tokens
            // through the same kind of provider, also with a 7-day lifetime.
            var providerApi = (IAuthAuthorizationServerProviderCommonEdition)GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IAuthAuthorizationServerProviderCommonEdition));
            //added for api edition (exporter)
            app.UseOAuthAuthorizationServer(new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new Microsoft.Owin.PathString("/apiToken"),
                Provider = (OAuthAuthorizationServerProvider)providerApi,
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(7),
                RefreshTokenProvider = new ApplicationRefreshTokenProvider(),
                AllowInsecureHttp = true
            });

            // With default options this validates bearer tokens on requests outside /signalr,
            // after the token endpoints have had their turn.
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());
            // Runs after bearer authentication, so any identity it set is already on the request;
            // the license check runs last.
            app.Use<ApiTokenAuthenticationMiddleware>();
            app.Use<LicenseCheckMiddleware>();
        }
    }
}
