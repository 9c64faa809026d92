/*
 * Registers the Student area so that URLs of the form Student/{controller}/{action}/{id} reach its
 * controllers, with Index as the default action and the id optional.
 */
using System.Web.Mvc;

namespace TorteVan.Areas.Student
{
    public class StudentAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "Student";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "Student_default",
                "Student/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
