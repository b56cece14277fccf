/*
 * Registers the Admin area's MVC route, mapping api/Admin/{controller}/{action}/{id} with an
 * optional id and looking up controllers only in Gateway.Areas.Admin.Controllers.
 */
namespace Gateway.Areas.Admin
{
    using System.Web.Mvc;

    public class AdminAreaRegistration : AreaRegistration 
    {
        public override string AreaName => "Admin";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "Admin_default",
                "api/Admin/{controller}/{action}/{id}",
                new { id = UrlParameter.Optional },
                new[] { "Gateway.Areas.Admin.Controllers" }
            );
        }
    }
}
