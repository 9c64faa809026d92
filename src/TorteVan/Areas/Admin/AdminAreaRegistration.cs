/*
 * Registers an MVC area named Admin with one route, Admin/{controller}/{action}/{id}, where the
 * action defaults to Index and the id may be omitted.
 */
using System.Web.Mvc;

namespace TorteVan.Areas.Admin
{
    public class AdminAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "Admin";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "Admin_default",
                "Admin/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
