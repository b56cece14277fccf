// Stand-in for Katana's Microsoft.Owin.Host.SystemWeb (not served here): the IHttpModule (registered in Web.config's
// system.web/httpModules) that builds the OWIN pipeline from the site's [assembly: OwinStartup] once and runs it on each
// request. What the pipeline answers ends the request; what it passes on goes to Web API and MVC with
// HttpContext.User set from the OWIN user ("server.User").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using Microsoft.Owin.Builder;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Host.SystemWeb
{
    public sealed class OwinHttpModule : IHttpModule
    {
        const string PassedOnKey = "Microsoft.Owin.Host.SystemWeb.PassedOn";
        static readonly Lazy<AppFunc> pipeline = new Lazy<AppFunc>(Build, LazyThreadSafetyMode.ExecutionAndPublication);

        public void Init(HttpApplication application)
        {
            var handler = new EventHandlerTaskAsyncHelper(RunAsync);
            // The whole pipeline runs at AuthenticateRequest here, unlike Katana, which runs
            // middleware without stage markers at PreHandlerExecute.
            application.AddOnAuthenticateRequestAsync(handler.BeginEventHandler, handler.EndEventHandler);
        }

        public void Dispose() { }

        static async Task RunAsync(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            HttpContext context = application.Context;
            var body = new ResponseStream(context.Response);
            IDictionary<string, object> env = body.Environment = Environment(context, body);
            await pipeline.Value(env);
            body.Commit();
            if (env.ContainsKey(PassedOnKey))
                context.User = env.TryGetValue("server.User", out object user) ? user as IPrincipal : null;
            else
                application.CompleteRequest();
        }

        // Startup.Configuration(app) of the type the site's assembly names; its end passes the request on.
        static AppFunc Build()
        {
            OwinStartupAttribute startup = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .SelectMany(a => a.GetCustomAttributes(typeof(OwinStartupAttribute), false).Cast<OwinStartupAttribute>())
                .FirstOrDefault();
            // With no such attribute this throws, unlike Katana, which also finds the startup
            // class through the owin:AppStartup app setting or a class named Startup.
            if (startup == null) throw new InvalidOperationException("No assembly of the site has an [assembly: OwinStartup] attribute.");
            var app = new AppBuilder();
            app.Properties["builder.DefaultApp"] = new AppFunc(env =>
            {
                env[PassedOnKey] = true;
                return Task.FromResult(0);
            });
            MethodInfo configuration = startup.StartupType.GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) });
            configuration.Invoke(Activator.CreateInstance(startup.StartupType), new object[] { app });
            return (AppFunc)app.Build(typeof(AppFunc));
        }

        static IDictionary<string, object> Environment(HttpContext context, ResponseStream body)
        {
            HttpRequest request = context.Request;
            string pathBase = request.ApplicationPath == "/" ? "" : request.ApplicationPath;
            int query = request.RawUrl.IndexOf('?');
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers.AllKeys) requestHeaders[name] = request.Headers.GetValues(name);
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestScheme"] = request.IsSecureConnection ? "https" : "http",
                ["owin.RequestPathBase"] = pathBase,
                ["owin.RequestPath"] = request.Path.Substring(pathBase.Length),
                ["owin.RequestQueryString"] = query < 0 ? "" : request.RawUrl.Substring(query + 1),
                ["owin.RequestHeaders"] = requestHeaders,
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseStatusCode"] = 200,
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                ["owin.ResponseBody"] = body,
                ["server.LocalIpAddress"] = request.ServerVariables["LOCAL_ADDR"],
                ["server.LocalPort"] = request.Url.Port.ToString(),
                ["server.User"] = context.User,
            };
        }

        // The OWIN response body: status and headers go to System.Web's response before the first byte (or when the
        // pipeline ends), then the bytes are written through. It holds the response, not HttpContext.Current, which
        // an awaiting middleware no longer has.
        sealed class ResponseStream : Stream
        {
            readonly HttpResponse response;
            bool committed;

            public ResponseStream(HttpResponse response) { this.response = response; }

            public IDictionary<string, object> Environment { get; set; }

            public void Commit()
            {
                IDictionary<string, object> env = Environment;
                if (committed) return;
                committed = true;
                response.StatusCode = env.TryGetValue("owin.ResponseStatusCode", out object status) && status is int code ? code : 200;
                foreach (var header in (IDictionary<string, string[]>)env["owin.ResponseHeaders"])
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = header.Value.LastOrDefault();
                    else if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)) // System.Web counts the body itself
                        foreach (string value in header.Value) response.AppendHeader(header.Key, value);
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Commit();
                response.OutputStream.Write(buffer, offset, count);
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Write(buffer, offset, count);
                return Task.FromResult(0);
            }

            public override void Flush()
            {
                Commit();
                response.Flush();
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
