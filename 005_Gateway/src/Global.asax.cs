using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using Gateway.App_Start;
using Gateway.Util;
using Zenlelin.Infrastructure.Util;

namespace Gateway
{
    /// <summary>
    /// The site's application: runs the registrations of the App_Start and config classes, and makes the database
    /// when it is missing. The OWIN pipeline (Startup) is built by the OWIN module on the first request.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            SwaggerConfig.Register();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            AreaRegistration.RegisterAllAreas();
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            BundleConfig.RegisterBundles(BundleTable.Bundles);
            JsonConfig.RegisterJsonConfig();
            AutoMapperConfig.ConfigureAutoMapper();
            DatabaseInitializer.EnsureCreated(Server.MapPath("~/App_Data/schema.sql"));
        }
    }
}
