/*
 * Manages lecturers and their payment rates. Lecturer pages read and write the database directly,
 * but rate rows are edited inside a LecturerVM kept in Session under sskCrtdObj. Create or
 * ChildIndex seeds that object, the Child actions change its LecturerRates list, and the Create
 * and Edit posts write the list to the database. One of those seeding actions must therefore run
 * before any Child action or post that reads the session. Rates that are not yet saved get
 * negative ids, and Child posts answer with JSON holding a URL that reloads the rate list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using TorteVan.Areas.Base.Controllers;
using TorteVan.Areas.Lecturer.Models;
using TorteVan.Common;
using TorteVan.Common.DB;

namespace TorteVan.Areas.Lecturer.Controllers
{
    /// <summary>
    /// Uses db, sskCrtdObj, GetCurrUser, AddAlert and the error display helpers, all inherited from
    /// BaseController.
    /// </summary>
    public class LecturerRegController : BaseController
    {
        public ActionResult Index(BaseViewModel<LecturerVM> vm)
        {
            // The model binder fills vm from the request; SetList then builds the listing from the
            // whole Lecturers query, with FirstName as its column argument.
            vm.SetList(db.Lecturers.AsQueryable(), "FirstName");

            return View(vm);
        }

        public ActionResult Create()
        {
            LecturerVM lecturerVM = new LecturerVM();

            // Seeds the session with an empty lecturer, so rates added through ChildCreate before
            // this form is posted collect in its LecturerRates list.
            Session[sskCrtdObj] = lecturerVM;

            return View(lecturerVM);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create([Bind(Include = "LecturerID,Title,Initials,FirstName,LastName,Address,NICNo,ContactNo,Email")] LecturerVM lecturerVM)
        {
            try
            {
                // The posted model binds only the listed scalar fields, so the rates to store are
                // taken from this session copy.
                LecturerVM objSession = (LecturerVM)Session[sskCrtdObj];

                if (ModelState.IsValid)
                {
                    lecturerVM.CreatedBy = GetCurrUser();
                    lecturerVM.CreatedDate = DateTime.Now;

                    // The lecturer and its rates are stored together or not at all.
                    using var transaction = db.Database.BeginTransaction();
                    var lecturerEF = db.Lecturers.Add(lecturerVM.GetEntity<Common.DB.Lecturer, LecturerVM>());
                    // This first save gives the tracked lecturerEF its stored LecturerID, which
                    // each rate below needs as its foreign key.
                    db.SaveChanges();

                    foreach (var child in objSession.LecturerRates)
                    {
                        child.LecturerID = lecturerEF.LecturerID;

                        child.CreatedBy = GetCurrUser();
                        child.CreatedDate = DateTime.Now;

                        db.LecturerRates.Add(child.GetEntity<LecturerRate, LecturerRateVM>());
                    }

                    db.SaveChanges();
                    // If anything throws before Commit, disposing the uncommitted transaction
                    // rolls back the lecturer insert as well.
                    transaction.Commit();

                    AddAlert(AlertStyles.success, "Lecturer created successfully.");

                    return RedirectToAction("Index");
                }
            }
            catch (DbEntityValidationException ex)
            {
                ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            // Reached on invalid input or a caught error. The form is shown again with the posted
            // values, and the session copy keeps the rates added so far.
            return View(lecturerVM);
        }

        public ActionResult Details(int? id)
        {
            // Details and Edit share the same guard: a missing id gives 400, and an id with no row
            // gives 404.
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            Common.DB.Lecturer lecturerEF = db.Lecturers.Find(id);

            if (lecturerEF == null)
            {
                return HttpNotFound();
            }

            LecturerVM lecturerVM = new LecturerVM(lecturerEF);

            return View(lecturerVM);
        }

        public ActionResult Edit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            Common.DB.Lecturer lecturerEF = db.Lecturers.Find(id);

            if (lecturerEF == null)
            {
                return HttpNotFound();
            }

            LecturerVM lecturerVM = new LecturerVM(lecturerEF);

            return View(lecturerVM);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit([Bind(Include = "LecturerID,Title,Initials,FirstName,LastName,Address,NICNo,ContactNo,Email,RowVersion")] LecturerVM lecturerVM)
        {
            // Holds the stored RowVersion read before the update. After a concurrency failure the
            // form is given this newer value, so a resubmit compares against the current row. For
            // example, a user posts version A while the row is at B: the save fails, the form gets
            // B, and the next post succeeds unless the row changed again.
            byte[] timestamp = null;

            try
            {
                LecturerVM objSession = (LecturerVM)Session[sskCrtdObj];

                if (ModelState.IsValid)
                {
                    //Only selected Timestamp is detected in Concurrency Exception.
                    //Therefore, a temporary Timestamp is inserted.
                    var entity = db.Lecturers.Find(lecturerVM.LecturerID);
                    if (entity == null)
                    {
                        // The record has been deleted before the modification.
                        // User should insert or cancel the record.
                        throw new DbUpdateConcurrencyException();
                    }

                    timestamp = entity.RowVersion;

                    // Copies only the listed fields into the tracked entity, so RowVersion and the
                    // Created fields on the stored row are left as they are.
                    lecturerVM.GetEntity<Common.DB.Lecturer, LecturerVM>().CopyContent(entity, "LecturerID,Title,Initials,FirstName,LastName,Address,NICNo,ContactNo,Email");

                    entity.ModifiedBy = GetCurrUser();
                    entity.ModifiedDate = DateTime.Now;

                    // The check compares the version the user loaded with the row, not the value
                    // Find just read.
                    db.Entry(entity).OriginalValues["RowVersion"] = lecturerVM.RowVersion;

                    //These codes were added to handle modifications to Dependent entities.
                    //Without this, both existing and modified rows are added into the Child
                    //table (Duplication of rows)
                    db.LecturerRates.RemoveRange(entity.LecturerRates.Where(x => !objSession.LecturerRates.Select(y => y.LecturerRateID).ToList().Contains(x.LecturerRateID)));

                    // Rows in the database that are missing from the session list were removed
                    // above. Each session rate is then added or updated. For example, stored 5 and
                    // 6 with session 6 and -1 gives: 5 deleted, 6 updated, -1 inserted. Rates made
                    // in ChildCreate have negative ids so that Find returns null and they reach
                    // the Add branch.
                    foreach (var child in objSession.LecturerRates)
                    {
                        LecturerRate lecturerRateEF = db.LecturerRates.Find(child.LecturerRateID);
                        if (lecturerRateEF == null)
                        {
                            //This is a new record
                            child.LecturerID = entity.LecturerID;

                            child.CreatedBy = GetCurrUser();
                            child.CreatedDate = DateTime.Now;

                            db.LecturerRates.Add(child.GetEntity<LecturerRate, LecturerRateVM>());
                        }
                        else
                        {
                            //This is a existing record
                            lecturerRateEF.ModifiedBy = GetCurrUser();
                            lecturerRateEF.ModifiedDate = DateTime.Now;

                            child.GetEntity<LecturerRate, LecturerRateVM>().CopyContent(lecturerRateEF,
                                "LecturerID,SubjectID,PaymentRate,Remark");
                            //Not required to call entry method for Modified State for LecturerRate.
                            //Change tracker automatically detects modified rows in a collection.
                        }
                    }

                    // One SaveChanges sends the lecturer update and every rate delete, insert and
                    // update together. EF runs this call in its own transaction.
                    db.SaveChanges();

                    AddAlert(AlertStyles.success, "Lecturer modified successfully.");

                    return RedirectToAction("Details", new { id = entity.LecturerID });
                }
            }
            catch (DbUpdateConcurrencyException ex)
            {
                ShowConcurrencyErrors(ex);

                // Not reached as a rollback of user input. The posted fields stay on screen, and
                // only the version is replaced.
                lecturerVM.RowVersion = timestamp;
            }
            catch (DbEntityValidationException ex)
            {
                ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            return View(lecturerVM);
        }

        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteConfirmed(LecturerVM lecturerVM)
        {
            try
            {
                // The lookup only proves that the row still exists; the delete itself is made from
                // the posted model.
                var entity = db.Lecturers.Find(lecturerVM.LecturerID);
                if (entity == null)
                {
                    // The record has been deleted before the removal.
                    // User should cancel the operation.
                    throw new DbUpdateConcurrencyException("");
                }

                // The found instance must leave the context before a second instance with the same
                // key, carrying the posted RowVersion, can be attached. The delete is then checked
                // against the version the user saw.
                db.Detach(entity);

                var entry = db.Entry(lecturerVM.GetEntity<Common.DB.Lecturer, LecturerVM>());
                entry.State = EntityState.Unchanged;
                // The rates are loaded into the attached instance and marked for removal before
                // the lecturer is marked Deleted, so one SaveChanges deletes them all.
                entry.Collection(x => x.LecturerRates).Load();
                db.LecturerRates.RemoveRange(entry.Entity.LecturerRates);
                entry.State = EntityState.Deleted;

                db.SaveChanges();

                AddAlert(AlertStyles.success, "Lecturer deleted successfully.");

                return RedirectToAction("Index");
            }
            catch (DbUpdateConcurrencyException ex)
            {
                ShowConcurrencyErrors(ex, true);
                if (ex.Message == "")
                {
                    return RedirectToAction("Index");
                }
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            // Concurrency failures other than a missing row, and other errors, return to the
            // lecturer's Details page to show the alert.
            return RedirectToAction("Details", new { id = lecturerVM.LecturerID });
        }

        [HttpPost, ActionName("ChildDelete")]
        [ValidateAntiForgeryToken]
        public ActionResult ChildDeleteConfirmed(int id)
        {
            string error = string.Empty;

            try
            {
                // Removes the rate only from the session list. The database row is deleted when
                // the Edit post runs its RemoveRange.
                var collection = ((LecturerVM)Session[sskCrtdObj]).LecturerRates;

                var itemToRemove = collection.FirstOrDefault(x => x.LecturerRateID == id);

                collection.Remove(itemToRemove);

                AddAlert(AlertStyles.success, "Lecturer Rate removed successfully.");
            }
            catch (Exception ex)
            {
                error = ex.GetInnerException().Message;

                AddAlert(AlertStyles.danger, error);
            }

            string url = "";

            // On error the URL stays empty, and Error carries the message; Success is set to true
            // in both cases.
            if (error.IsBlank())
            {
                url = Url.Action("ChildIndex", new { isToEdit = true });
            }

            // For remote calls and response should be Json type to identify the request is over or not.
            return Json(new { Success = true, Url = url, Error = error });
        }

        public ActionResult ChildIndex(int? id, bool isToEdit = false)
        {
            LecturerVM lecturerVM = new LecturerVM();

            // With isToEdit and a lecturer already in the session, the in-progress list is reused.
            // Otherwise the lecturer is reloaded from the database, replacing the session copy and
            // any unsaved rate changes.
            if (isToEdit && Session[sskCrtdObj] is LecturerVM)
            {
                lecturerVM = (LecturerVM)Session[sskCrtdObj];
            }
            else
            {
                if (id == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                }

                var lecturerEF = db.Lecturers.Where(x => x.LecturerID == id).FirstOrDefault();

                if (lecturerEF == null)
                {
                    return HttpNotFound();
                }

                lecturerVM = new LecturerVM(lecturerEF);
            }

            ViewBag.IsToEdit = isToEdit;
            ViewBag.LecturerId = lecturerVM.LecturerID;

            // Stores the object back, so later Child actions and the Edit post see this same list.
            Session[sskCrtdObj] = lecturerVM;

            return PartialView("_ChildIndex", lecturerVM.LecturerRates.OrderBy(x => x.LecturerID));
        }

        public ActionResult ChildCreate(int? LecturerID)
        {
            // A LecturerID of 0 means the lecturer is still on the Create form and not yet stored,
            // so the existence check is skipped. A null id passes this test and gets 400.
            if (LecturerID != 0)
            {
                if (LecturerID == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                }

                if (db.Lecturers.Find(LecturerID) == null)
                {
                    return HttpNotFound();
                }
            }

            var objSession = (LecturerVM)Session[sskCrtdObj];

            // Gives the view the subject ids already used in the session list.
            ViewBag.LecturerRates = objSession.LecturerRates.Select(x => x.SubjectID).ToList();

            LecturerRateVM lecturerRateVM = new LecturerRateVM() { LecturerID = LecturerID.Value };

            return PartialView("_ChildCreate", lecturerRateVM);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChildCreate([Bind(Include = "LecturerRateID,LecturerID,SubjectID,PaymentRate,Remark")] LecturerRateVM lecturerRateVM)
        {
            try
            {
                if (lecturerRateVM.SubjectID == 0)
                {
                    ModelState.AddModelError("SubjectID", "Subject should be selected.");
                }

                if (ModelState.IsValid)
                {
                    LecturerVM objSession = (LecturerVM)Session[sskCrtdObj];

                    // New rates get the next id below both zero and every existing id. For ids 4
                    // and 7, Math.Min(4, 0) is 0, so the new id is -1. A later add, with -1 now
                    // present, gives -2.
                    lecturerRateVM.LecturerRateID = Math.Min(objSession.LecturerRates.Select(x => x.LecturerRateID).MinOrDefault(), 0) - 1;

                    // The subject is read from the database to fill the display name and category
                    // that the posted form does not bind.
                    var subjectEF = db.Subjects.Find(lecturerRateVM.SubjectID);
                    lecturerRateVM.SubjectID = subjectEF.SubjectID;
                    lecturerRateVM.SubjectName = subjectEF.Name;
                    lecturerRateVM.Category = subjectEF.Category;

                    objSession.LecturerRates.Add(lecturerRateVM);

                    AddAlert(AlertStyles.success, "Lecturer Rate added successfully.");

                    var url = Url.Action("ChildIndex", new { id = lecturerRateVM.LecturerID, isToEdit = true });

                    // For remote calls and response should be Json type to identify the request is over or not.
                    return Json(new { Success = true, Url = url });
                }
            }
            catch (DbEntityValidationException ex)
            {
                ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            return PartialView("_ChildCreate", lecturerRateVM);
        }

        public ActionResult ChildEdit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // Looks the rate up in the session list, not the database, so unsaved rates with
            // negative ids can be edited too.
            var lecturerRateVM = ((LecturerVM)Session[sskCrtdObj]).LecturerRates.FirstOrDefault(x => x.LecturerRateID == id);

            if (lecturerRateVM == null)
            {
                return HttpNotFound();
            }

            var objSession = (LecturerVM)Session[sskCrtdObj];

            ViewBag.LecturerRates = objSession.LecturerRates.Select(x => x.SubjectID).ToList();

            return PartialView("_ChildEdit", lecturerRateVM);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChildEdit([Bind(Include = "LecturerRateID,LecturerID,SubjectID,PaymentRate,Remark,RowVersion")] LecturerRateVM lecturerRateVM)
        {
            try
            {
                if (lecturerRateVM.SubjectID == 0)
                {
                    ModelState.AddModelError("SubjectID", "Subject should be selected.");
                }

                if (ModelState.IsValid)
                {
                    // The session item is changed in place. Its id and LecturerID are kept, and
                    // only the three listed fields are overwritten by the post.
                    var entity = ((LecturerVM)Session[sskCrtdObj]).LecturerRates.FirstOrDefault(x => x.LecturerRateID == lecturerRateVM.LecturerRateID);

                    lecturerRateVM.CopyContent(entity, "SubjectID,PaymentRate,Remark");

                    AddAlert(AlertStyles.success, "Lecturer Rate modified successfully.");

                    var url = Url.Action("ChildIndex", new { id = lecturerRateVM.LecturerID, isToEdit = true });

                    // For remote calls and response should be Json type to identify the request is over or not.
                    return Json(new { Success = true, Url = url });
                }
            }
            catch (DbEntityValidationException ex)
            {
                ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            return PartialView("_ChildEdit", lecturerRateVM);
        }
    }
}
