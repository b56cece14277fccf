/*
 * Registers the MVC area named Walls with one conventional route,
 * api/Walls/{controller}/{action}/{id}, where id is optional and controller lookup is limited to
 * the Gateway.Areas.Walls.Controllers namespace.
 */
namespace Gateway.Areas.Walls
{
    using System.Web.Mvc;

    public class WallsAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Walls";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "Walls",
                "api/Walls/{controller}/{action}/{id}",
                new { id = UrlParameter.Optional },
                new[] { "Gateway.Areas.Walls.Controllers" }
            );
        }
    }
}
