/*
 * Registers the Lecturer MVC area so that URLs beginning with Lecturer/ route to this area's
 * controllers. When the action is missing it defaults to Index, and the id segment is optional.
 */
using System.Web.Mvc;

namespace TorteVan.Areas.Lecturer
{
    public class LecturerAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Lecturer";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "Lecturer_default",
                "Lecturer/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
