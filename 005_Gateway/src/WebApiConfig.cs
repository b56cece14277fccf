/*
 * Configures Web API with a JSON formatter that ignores reference loops, attribute routes, global
 * exception and model-state filters, and a conventional api/{controller}/{id} route.
 */
using System.Web.Http;
using Gateway.Filters;
using Newtonsoft.Json;
using System.Net.Http.Formatting;
using Zenlelin.Domain.Core.Constants.Web;

namespace Gateway
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            var json = new JsonMediaTypeFormatter
            {
                SerializerSettings = {ReferenceLoopHandling = ReferenceLoopHandling.Ignore}
            };
            // Index 0 puts this formatter ahead of the defaults, so it is chosen first for JSON.
            // Looping object graphs are then serialized with the repeated reference skipped
            // instead of throwing.
            config.Formatters.Insert(0,json);

            // Web API routes
            config.MapHttpAttributeRoutes();
            
            config.Filters.Add(new CustomExceptionFilterAttribute());
            config.Filters.Add(new WebApiModelStateFilterAttribute());
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
