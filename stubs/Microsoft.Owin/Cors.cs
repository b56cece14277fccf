// Stand-in for Katana's Microsoft.Owin.Cors (not served here): CORS middleware with the AllowAll policy (any origin,
// method and header, with credentials). Preflight requests are answered here; others get the allow headers and go on.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll => new CorsOptions();

        internal async Task Invoke(IOwinContext context, Func<Task> next)
        {
            IOwinRequest request = context.Request;
            string origin = request.Headers.Get("Origin");
            if (origin == null)
            {
                await next();
                return;
            }
            IHeaderDictionary headers = context.Response.Headers;
            headers["Access-Control-Allow-Origin"] = origin;
            headers["Access-Control-Allow-Credentials"] = "true";
            string method = request.Headers.Get("Access-Control-Request-Method");
            if (!string.Equals(request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase) || method == null)
            {
                await next();
                return;
            }
            headers["Access-Control-Allow-Methods"] = method;
            string requestHeaders = request.Headers.Get("Access-Control-Request-Headers");
            if (!string.IsNullOrEmpty(requestHeaders)) headers["Access-Control-Allow-Headers"] = requestHeaders;
            context.Response.StatusCode = 200;
        }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options) =>
            app.Use(new Func<IOwinContext, Func<Task>, Task>(options.Invoke));
    }
}
