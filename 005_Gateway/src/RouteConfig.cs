/*
 * Registers MVC's conventional route. A URL like /Foo/Bar/5 maps to controller Foo, action Bar, id
 * "5", and missing segments fall back to the defaults.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace Gateway
{
    public class RouteConfig
    {
        /// <summary>
        /// MVC's route, after Web API's: "/" is Home/Index.
        /// </summary>
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
