/*
 * Registers the Base area so that URLs of the form Base/{controller}/{action}/{id} reach its
 * controllers, with Index as the default action and the id optional.
 */
using System.Web.Mvc;

namespace TorteVan.Areas.Base
{
    public class BaseAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "Base";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "Base_default",
                "Base/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
