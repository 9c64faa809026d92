/*
 * Registers the Report MVC area so that URLs beginning with Report/ route to this area's
 * controllers. When the action is missing it defaults to Index, and the id segment is optional.
 */
using System.Web.Mvc;

namespace TorteVan.Areas.Report
{
    public class ReportAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Report";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "Report_default",
                "Report/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
