/*
 * Serves as the base of the site's MVC controllers. Each instance opens its own Entity Framework
 * context and disposes it with the controller. It also turns save failures into feedback for the
 * user. Entity validation errors become ModelState errors keyed by property name, so the form
 * shows them beside the fields. Concurrency failures and other notices are queued as Alert objects
 * in TempData under "Alerts" for the next view that reads them.
 */
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using System.Web.Mvc;
using TorteVan.Areas.Base.Models;
using TorteVan.Common;
using TorteVan.Common.DB;

namespace TorteVan.Areas.Base.Controllers
{
    public abstract class BaseController : Controller
    {
        protected dbTorteVanEntities db = new dbTorteVanEntities();

        /// <summary>
        /// Session key of the object being created or edited, one per controller.
        /// </summary>
        protected string sskCrtdObj
        {
            // GetType gives the concrete controller, so a derived class named StudentController
            // gets "CrtdObj_StudentController", and controllers with different class names keep
            // separate session entries.
            get { return "CrtdObj_" + GetType().Name; }
        }

        protected string GetCurrUser()
        {
            // A missing principal or a blank name, as on an unauthenticated request, gives
            // "Anonymous" rather than an empty user.
            return User != null && !User.Identity.Name.IsBlank() ? User.Identity.Name : "Anonymous";
        }

        /// <summary>
        /// Keeps the alert in TempData until the layout shows it.
        /// </summary>
        protected void AddAlert(AlertStyles alertStyle, string message, bool dismissable = false, bool animateIcon = false)
        {
            // Adds to any alerts already queued, so two calls before a redirect show both; writing
            // the list back keeps it for the next request.
            var alerts = TempData["Alerts"] as List<Alert> ?? new List<Alert>();
            alerts.Add(new Alert { AlertStyle = alertStyle.ToString(), Message = message, Dismissable = dismissable, IconAnimated = animateIcon });
            TempData["Alerts"] = alerts;
        }

        protected void ShowEntityErrors(DbEntityValidationException ex)
        {
            foreach (var error in ex.EntityValidationErrors.SelectMany(x => x.ValidationErrors))
            {
                ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
            }
        }

        /// <summary>
        /// When the record is gone, or the form will close, says so; else asks to save again over
        /// the other user's values.
        /// </summary>
        protected void ShowConcurrencyErrors(DbUpdateConcurrencyException ex, bool rowVersionEditWillClose = false)
        {
            if (ex.Entries.Any() && !rowVersionEditWillClose)
            {
                AddAlert(AlertStyles.warning, "The record was modified by another user after you loaded it. Save again to overwrite those changes, or leave the page.", true);
            }
            else if (ex.Entries.Any())
            {
                AddAlert(AlertStyles.warning, "The record was modified by another user after you loaded it. The operation was canceled.", true);
            }
            else
            {
                AddAlert(AlertStyles.danger, "The record was deleted by another user.", true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
