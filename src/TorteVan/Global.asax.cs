/*
 * Registers every area's routes first, then ignores .axd handler requests and maps the empty URL
 * to the Home action of the Base area's DashBoard controller.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace TorteVan
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();

            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // The site's root opens the dashboard.
            RouteTable.Routes.MapRoute("Default", "", new { controller = "DashBoard", action = "Home" },
                new[] { "TorteVan.Areas.Base.Controllers" }).DataTokens["area"] = "Base";
        }
    }
}
