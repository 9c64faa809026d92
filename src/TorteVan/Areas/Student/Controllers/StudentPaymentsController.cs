/*
 * Index fills the bound view model from the ClassRegistrations query and renders it.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using TorteVan.Areas.Base.Controllers;
using TorteVan.Areas.Student.Models;
using TorteVan.Common;
using TorteVan.Common.DB;

namespace TorteVan.Areas.Student.Controllers
{
    public class StudentPaymentsController : BaseController
    {
        public ActionResult Index(BaseViewModel<ClassRegVM> vm)
        {
            // StudentName is passed to SetList alongside the unfiltered registrations query.
            vm.SetList(db.ClassRegistrations.AsQueryable(), "StudentName");
            return View(vm);
        }
    }
}
