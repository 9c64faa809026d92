/*
 * Manages lecturer payments: a header with receipt number, lecturer and total, plus detail lines
 * per class and month. Create and Edit GET put a LecturePaymentVM into Session[sskCrtdObj]. The
 * Child actions then add, change and remove detail lines only in that session copy, giving new
 * lines negative temporary IDs. Nothing reaches the database until Create or Edit is posted; those
 * posts write the header and reconcile the lines, taking each line's LecturerRateID from its
 * class's subject and lecturer. PrintInvoice marks a payment and its lines paid, emails the
 * lecturer and returns a PDF built from an RDLC report.
 */
using Microsoft.Reporting.WebForms;
using TorteVan.Areas.Base.Controllers;
using TorteVan.Areas.Lecturer.Models;
using TorteVan.Common;
using TorteVan.Common.DB;
using SS.Utility;
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace TorteVan.Areas.Lecturer.Controllers
{
    public class LecturePaymentController : BaseController
    {
        public ActionResult Index(BaseViewModel<LecturePaymentVM> vm)
        {
            // The list is built from every stored payment; SetList gets "PaymentReceiptNo" as its
            // second argument.
            vm.SetList(db.LecturerPayments.AsQueryable(), "PaymentReceiptNo");
            return View(vm);
        }
        

        public ActionResult Create()
        {
            LecturePaymentVM vm = new LecturePaymentVM();

            // A fresh session copy starts an empty detail list, so lines from an earlier create or
            // edit don't leak into this one; the Child actions and the Create POST all read this
            // object.
            Session[sskCrtdObj] = vm;

            return View(vm);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create([Bind(Include = "LecPaymentID,PaymentReceiptNo,LecturerID,Remark,TotalAmount")]LecturePaymentVM lecPayVM)

        {
            try
            {

                // The posted form binds only header fields, so the detail lines come from the
                // session copy built up by ChildCreate, ChildEdit and ChildDeleteConfirmed.
                LecturePaymentVM objSess = (LecturePaymentVM)Session[sskCrtdObj];

                // Receipt numbers must be unique across all payments; Edit repeats this check but
                // skips its own record.
                var pay = db.LecturerPayments.Where(x => x.PaymentReceiptNo == lecPayVM.PaymentReceiptNo).FirstOrDefault();

                if (lecPayVM.PaymentReceiptNo == null)
                {
                    ModelState.AddModelError("PaymentReceiptNo", "PaymentReceiptNo Cannot be Empty.");
                }
                if (pay != null)
                {
                    ModelState.AddModelError("PaymentReceiptNo", "PaymentReceiptNo already Exist");
                }
                if (lecPayVM.TotalAmount == 0)
                {
                    ModelState.AddModelError("TotalAmount", "TotalAmount Cannot be Zero.");
                }
                if (lecPayVM.LecturerID == 0)
                {
                    ModelState.AddModelError("LecturerID", "Lecturer Cannot be Empty.");
                }
                if (ModelState.IsValid)
                {

                    lecPayVM.CreatedBy = GetCurrUser();
                    lecPayVM.CreatedDate = DateTime.Now;

                    // The header and its lines are stored together or not at all.
                    using var transaction = db.Database.BeginTransaction();
                    var entLecturePayment = db.LecturerPayments.Add(lecPayVM.GetEntity<LecturerPayment, LecturePaymentVM>());

                    // The header is saved first so the database assigns LecPaymentID, which each
                    // detail line needs as its foreign key below.
                    db.SaveChanges();

                    foreach (var item in objSess.LecturerPaymentDetails)
                    {
                        item.LecPaymentID = entLecturePayment.LecPaymentID;
                        item.CreatedBy = GetCurrUser();
                        item.CreatedDate = DateTime.Now;

                        var curClass = db.Classes.Find(item.ClassID);
                        // The rate is looked up by the class's subject and lecturer, so the stored
                        // LecturerRateID follows the class rather than anything posted from the
                        // form.
                        var lecRate = db.LecturerRates.Where(x => x.SubjectID == curClass.SubjectID && x.LecturerID == curClass.LecturerID).FirstOrDefault();
                        item.LecturerRateID = lecRate.LecturerRateID;

                        db.LecturerPaymentDetails.Add(item.GetEntity<LecturerPaymentDetail, LecturePaymentDetailsVM>());


                    }

                    // Detail lines are saved in a second round inside the same transaction; an
                    // exception skips Commit, and disposing the transaction rolls the header back
                    // too.
                    db.SaveChanges();
                    transaction.Commit();
                    AddAlert(AlertStyles.success, "Payment created successfully.");
                    return RedirectToAction("Index");
                }

            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            // On failure the session copy is left as it was, so the user can correct the header
            // and post again without losing the lines.
            return View(lecPayVM);

        }
        /// <summary>
        /// Returns the detail grid as a partial, sorted by ClassCode. With isToEdit it shows the
        /// session working copy; otherwise it reloads the payment from the database and replaces
        /// the session copy with it.
        /// </summary>
        public ActionResult ChildIndex(int? id, bool isToEdit = false)
        {
            LecturePaymentVM vm = new LecturePaymentVM();

            //when the user is editing
            if (isToEdit == true && Session[sskCrtdObj] is LecturePaymentVM)
            {
                vm = (LecturePaymentVM)Session[sskCrtdObj];
            }
            else //whene the user is not editing
            {
                if (id == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                }

                LecturerPayment payment = db.LecturerPayments.Where(x=>x.LecPaymentID==id).FirstOrDefault();

                if (payment == null)
                {
                    return HttpNotFound();
                }

                vm = new LecturePaymentVM(payment);
            }

            ViewBag.IsToEdit = isToEdit;


            ViewBag.LecPaymentID = vm.LecPaymentID;

            // Stored back so that later Child calls and the Edit POST work on exactly the list
            // shown here.
            Session[sskCrtdObj] = vm;

            return PartialView("_ChildIndex", vm.LecturerPaymentDetails.OrderBy(x => x.ClassCode));

        }
        /// <summary>
        /// An ID of 0 is what the Create page passes before the header exists, so no lookup is
        /// done; any other ID must name a stored payment. A null ID fails the first test and
        /// returns BadRequest before .Value is read.
        /// </summary>
        public ActionResult ChildCreate(int? LecPayID, int? lecturerId)
        {

            if (LecPayID != 0)
            {
                if (LecPayID == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                }

                LecturerPayment lecturerPay = db.LecturerPayments.Find(LecPayID);

                if (lecturerPay == null)
                {
                    return HttpNotFound();
                }
            }

            // The lecturer ID is handed to the partial through ViewBag only; it is not stored on
            // the detail model.
            ViewBag.lecturerId = lecturerId;

            LecturePaymentDetailsVM vm = new LecturePaymentDetailsVM()
            {
                LecPaymentID = LecPayID.Value
            };

            return PartialView("_ChildCreate", vm);

        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChildCreate([Bind(Include = "LecPayDetailsID,ClassID,LecPaymentID,Amount,PaidStudentCount,LecturerRateID,LectureRate,MonthForPay")]LecturePaymentDetailsVM lecPayDetVM)
        {
            try
            {

                // Nothing in this action writes to the database; the new line is only added to the
                // session copy.
                LecturePaymentVM objSession = (LecturePaymentVM)Session[sskCrtdObj];

                if (lecPayDetVM.ClassID == 0)
                {
                    ModelState.AddModelError("ClassID", "Class should be selected.");
                }
                if (lecPayDetVM.MonthForPay == null)
                {
                    ModelState.AddModelError("MonthForPay", "Month should be selected.");
                }
                if (lecPayDetVM.Amount == 0)
                {
                    ModelState.AddModelError("Amount", "Amount cannot be zero.");
                }
                // A class may appear once per month in one payment; the "" key makes this a
                // model-level error rather than one tied to a field.
                if (objSession.LecturerPaymentDetails.Where(x => x.ClassID == lecPayDetVM.ClassID && x.MonthForPay == lecPayDetVM.MonthForPay).Count() > 0)
                {
                    ModelState.AddModelError("", "Payment already added.");
                }
                if (ModelState.IsValid)
                {
                    // Temporary IDs count downward from -1 so they never clash with stored,
                    // positive keys. For example, existing IDs {5, 7} give Math.Min(5, 0) - 1 =
                    // -1, and {-1, -2, 7} give -2 - 1 = -3.
                    lecPayDetVM.LecPayDetailsID = Math.Min(objSession.LecturerPaymentDetails.Select(x => x.LecPayDetailsID).MinOrDefault(), 0) - 1;

                    Class curClass = db.Classes.Find(lecPayDetVM.ClassID);

                    // Class code and type are copied onto the line so the grid can show and sort
                    // them without another query.
                    lecPayDetVM.ClassCode = curClass.ClassCode;
                    lecPayDetVM.ClassType = curClass.Type;

                    objSession.LecturerPaymentDetails.Add(lecPayDetVM);

                    AddAlert(AlertStyles.success, "Payment added successfully.");

                    string url = Url.Action("ChildIndex", new { ID = lecPayDetVM.LecPaymentID, isToEdit = true });

                    // A JSON answer tells the client script to reload the grid from this URL; the
                    // invalid path below returns the partial instead, so the form shows with its
                    // errors.
                    return Json(new { result = true, urlToGo = url });
                }

            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            return PartialView("_ChildCreate", lecPayDetVM);

        }

        /// <summary>
        /// Suggests figures for a detail line: the lecturer's rate for the class's subject, and how
        /// many students paid for the month. With a rate of 1500 and registrations having 1, 0 and
        /// 1 paid entries for that month, it gives totalPaidStudents 2 and total 3000. If the class
        /// or rate is missing, all three stay 0.
        /// </summary>
        public ActionResult GetLectureRate(int classID, PaidMonth month)
        {
            decimal amount = 0.00M;
            decimal total = 0.00M;
            int totalPaidStudents = 0;



            // A separate context is opened here and disposed at the end of the block; its
            // lazy-loaded ClassRegistrations and StudentPaymentDetails are read before it is
            // disposed.
            using (dbTorteVanEntities includeCxt = new dbTorteVanEntities())
            {
                Class curClass = includeCxt.Classes.Find(classID);

                LecturerRate lecRate = curClass == null ? null : includeCxt.LecturerRates.Where(x => x.SubjectID == curClass.SubjectID && x.LecturerID == curClass.LecturerID).FirstOrDefault();

                if (curClass != null && lecRate != null)
                {

                    amount = lecRate.PaymentRate;

                    totalPaidStudents = curClass.ClassRegistrations.Select(x => x.StudentPaymentDetails.Where(y => y.PaidMonth == month && y.Paid == true).Count()).Sum();

                    total = amount * totalPaidStudents;

                }
            }


            // AllowGet is required because MVC blocks JSON responses to GET requests by default.
            return Json(new { amount, totalPaidStudents, total }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult ChildEdit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // Edits are looked up in the session copy by LecPayDetailsID, so both stored lines and
            // new ones with negative IDs can be edited.
            LecturePaymentDetailsVM vm = ((LecturePaymentVM)Session[sskCrtdObj]).LecturerPaymentDetails.Where(x => x.LecPayDetailsID == id).FirstOrDefault();

            if (vm == null)
            {
                return HttpNotFound();
            }

            return PartialView("_ChildEdit", vm);

        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChildEdit([Bind(Include = "LecPayDetailsID,ClassID,LecPaymentID,Amount,PaidStudentCount,LecturerRateID,LectureRate,MonthForPay,RowVersion")]LecturePaymentDetailsVM lecPayDetVM)
        {
            try
            {

                LecturePaymentVM objSession = (LecturePaymentVM)Session[sskCrtdObj];

                if (lecPayDetVM.MonthForPay == null)
                {
                    ModelState.AddModelError("MonthForPay", "Month should be selected.");
                }
                if (lecPayDetVM.Amount == 0)
                {
                    ModelState.AddModelError("Amount", "Amount cannot be zero.");
                }
                // Same rule as ChildCreate, but the line being edited is excluded so that keeping
                // its own class and month does not count as a duplicate.
                if (objSession.LecturerPaymentDetails.Where(x => x.ClassID == lecPayDetVM.ClassID && x.LecPayDetailsID != lecPayDetVM.LecPayDetailsID && x.MonthForPay == lecPayDetVM.MonthForPay).Count() > 0)
                {
                    ModelState.AddModelError("", "Payment already added.");
                }

                if (ModelState.IsValid)
                {
                    var vm = ((LecturePaymentVM)Session[sskCrtdObj]).LecturerPaymentDetails.Where(x => x.LecPayDetailsID == lecPayDetVM.LecPayDetailsID).FirstOrDefault();


                    Class curClass = db.Classes.Find(lecPayDetVM.ClassID);
                    lecPayDetVM.ClassCode = curClass.ClassCode;
                    lecPayDetVM.ClassType = curClass.Type;

                    // Only these four fields are copied onto the session item, so the class of an
                    // existing line cannot be changed here.
                    lecPayDetVM.CopyContent(vm, "Amount,PaidStudentCount,MonthForPay,LectureRate");

                    AddAlert(AlertStyles.success, "Payment modified successfully.");

                    string url = Url.Action("ChildIndex", new { ID = lecPayDetVM.LecPaymentID, isToEdit = true });

                    return Json(new { result = true, urlToGo = url });
                }

            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            return PartialView("_ChildEdit", lecPayDetVM);

        }
        public ActionResult Details(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // The pattern match turns a missing record into null, so a single null test covers
            // both the lookup and the view model construction.
            LecturePaymentVM lecPay = db.LecturerPayments.Find(id) is LecturerPayment entLecPay ? new LecturePaymentVM(entLecPay) : null;

            if (lecPay == null)
            {
                return HttpNotFound();
            }
            // Decimal rounding defaults to round-half-to-even, so 12.345 shows as 12.34 and 12.355
            // as 12.36.
            lecPay.TotalAmount = Math.Round(lecPay.TotalAmount, 2);


            // The payment counts as paid only when no line has Paid false; a payment with no lines
            // shows "Yes". PrintInvoice is what sets the lines to paid.
            if (db.LecturerPaymentDetails.Where(x => x.LecPaymentID == lecPay.LecPaymentID && x.Paid == false).FirstOrDefault() != null)
            {
                lecPay.IsPaid = "No";
            }
            else
            {
                lecPay.IsPaid = "Yes";
            }


            return View(lecPay);

        }
        public ActionResult Edit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            LecturerPayment lecPay = db.LecturerPayments.Find(id);

            if (lecPay == null)
            {
                return HttpNotFound();
            }

            LecturePaymentVM vm = new LecturePaymentVM(lecPay);

            // The stored lines go into the session so the Child actions edit this copy and the
            // Edit POST can compare it with the database.
            Session[sskCrtdObj] = vm;

            return View(vm);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit([Bind(Include = "LecPaymentID,PaymentReceiptNo,LecturerID,Remark,TotalAmount,RowVersion")]LecturePaymentVM lecPayVM)
        {
            byte[] curRowVersion = null;

            try
            {
                // The receipt number must not match any other payment; the record being edited is
                // excluded so it can keep its own number.
                var pay = db.LecturerPayments.Where(x => x.LecPaymentID != lecPayVM.LecPaymentID && x.PaymentReceiptNo == lecPayVM.PaymentReceiptNo).FirstOrDefault();

                if (lecPayVM.PaymentReceiptNo == null)
                {
                    ModelState.AddModelError("PaymentReceiptNo", "PaymentReceiptNo Cannot be Empty.");
                }
                if (pay != null)
                {
                    ModelState.AddModelError("PaymentReceiptNo", "PaymentReceiptNo already Exist");
                }
                if (lecPayVM.TotalAmount == 0)
                {
                    ModelState.AddModelError("TotalAmount", "TotalAmount Cannot be Zero.");
                }

                LecturePaymentVM objSession = (LecturePaymentVM)Session[sskCrtdObj];

                if (ModelState.IsValid)
                {
                    var entLecPayment = db.LecturerPayments.Find(lecPayVM.LecPaymentID);

                    if (entLecPayment == null)
                    {
                        // A record deleted since the page loaded is reported through the same
                        // concurrency path as a changed one; curRowVersion stays null in that
                        // case.
                        throw new DbUpdateConcurrencyException();
                    }

                    // The current database version is kept so that, after a conflict, the form can
                    // be re-posted against the latest row instead of failing again.
                    curRowVersion = entLecPayment.RowVersion;

                    var entLecPaymentNew = lecPayVM.GetEntity<LecturerPayment, LecturePaymentVM>();

                    // Only receipt number, remark and total are copied onto the tracked entity, so
                    // LecturerID and the audit fields are never changed from the form.
                    entLecPaymentNew.CopyContent<LecturerPayment>(entLecPayment, "PaymentReceiptNo,Remark,TotalAmount");

                    entLecPayment.ModifiedBy = GetCurrUser();
                    entLecPayment.ModifiedDate = DateTime.Now;

                    // Setting the original RowVersion to the value the user loaded makes
                    // SaveChanges check it against the database; if someone else saved in between,
                    // DbUpdateConcurrencyException is thrown.
                    db.Entry(entLecPayment).OriginalValues["RowVersion"] = lecPayVM.RowVersion;
                    // Stored lines whose IDs are no longer in the session list were removed with
                    // ChildDeleteConfirmed, and are deleted here. The ID list is rebuilt for each
                    // stored line checked.
                    db.LecturerPaymentDetails.RemoveRange(
                      entLecPayment.LecturerPaymentDetails.Where(x => !objSession.LecturerPaymentDetails.Select(y => y.LecPayDetailsID).ToList().Contains(x.LecPayDetailsID))
                      );

                    foreach (var item in objSession.LecturerPaymentDetails)
                    {
                        // A line that Find cannot locate is inserted and one it finds is updated.
                        // The negative IDs from ChildCreate take the insert branch as long as no
                        // stored row has that key.
                        var det = db.LecturerPaymentDetails.Find(item.LecPayDetailsID);

                        if (det == null)
                        {

                            item.LecPaymentID = entLecPayment.LecPaymentID;
                            item.CreatedBy = GetCurrUser();
                            item.CreatedDate = DateTime.Now;

                            Class curClass = db.Classes.Find(item.ClassID);
                            var lecRate = db.LecturerRates.Where(x => x.SubjectID == curClass.SubjectID && x.LecturerID == curClass.LecturerID).FirstOrDefault();
                            item.LecturerRateID = lecRate.LecturerRateID;

                            db.LecturerPaymentDetails.Add(item.GetEntity<LecturerPaymentDetail, LecturePaymentDetailsVM>());

                        }
                        else
                        {
                            det.ModifiedBy = GetCurrUser();
                            det.ModifiedDate = DateTime.Now;

                            Class curClass = db.Classes.Find(item.ClassID);
                            var lecRate = db.LecturerRates.Where(x => x.SubjectID == curClass.SubjectID && x.LecturerID == curClass.LecturerID).FirstOrDefault();
                            item.LecturerRateID = lecRate.LecturerRateID;

                            // The session values are mapped to an entity first and then copied
                            // field by field onto the tracked row, so only the listed columns
                            // change.
                            item.GetEntity<LecturerPaymentDetail, LecturePaymentDetailsVM>().CopyContent<LecturerPaymentDetail>(det, "ClassID,Amount,LecturerRateID,PaidStudentCount,MonthForPay,LectureRate");
                        }
                    }

                    // No explicit transaction here: SaveChanges sends the header update,
                    // deletions, inserts and updates as one save.
                    db.SaveChanges();

                    AddAlert(AlertStyles.success, "Lecturer Payment modified successfully.", true);

                    return RedirectToAction("Details", new { id = entLecPayment.LecPaymentID });
                }

            }
            catch (DbUpdateConcurrencyException ex)
            {
                ShowConcurrencyErrors(ex);
                // The form is shown again with the current database version, so a second submit
                // overwrites the other user's change unless it changes again.
                lecPayVM.RowVersion = curRowVersion;
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                AddAlert(AlertStyles.danger, ex.GetInnerException().Message);
            }

            return View(lecPayVM);

        }
        /// <summary>
        /// Deletes a payment and all its lines, using the posted RowVersion for the concurrency
        /// check instead of the row just read.
        /// </summary>
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteConfirmed(LecturePaymentVM lecPayVM)
        {

            try
            {
                var entLecPayment = db.LecturerPayments.Find(lecPayVM.LecPaymentID);

                if (entLecPayment == null)
                {
                    // An empty message marks the "record not found" case, which the catch below
                    // sends to Index rather than to the deleted record's Details page.
                    throw new DbUpdateConcurrencyException("");
                }

                // The loaded instance has to be detached first because the context cannot track
                // two entities with the same key; the one built from the posted model is attached
                // in its place.
                db.Detach(entLecPayment);

                var entLecPaymentNew = lecPayVM.GetEntity<LecturerPayment, LecturePaymentVM>();

                var entry = db.Entry(entLecPaymentNew);
                // Attaching as Unchanged takes the posted values, RowVersion included, as the
                // original values that the delete will be checked against.
                entry.State = System.Data.Entity.EntityState.Unchanged;

                // The lines are loaded and removed explicitly so they are deleted in the same
                // SaveChanges as the header.
                entry.Collection(x => x.LecturerPaymentDetails).Load();

                db.LecturerPaymentDetails.RemoveRange(entry.Entity.LecturerPaymentDetails);

                entry.State = System.Data.Entity.EntityState.Deleted;

                db.SaveChanges();
                AddAlert(AlertStyles.success, "Lecturer Payment deleted successfully.", true);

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

            return RedirectToAction("Details", new { id = lecPayVM.LecPaymentID });
        }

        /// <summary>
        /// Removes a line only from the session copy; the database row is deleted when the Edit
        /// POST reconciles the list.
        /// </summary>
        [HttpPost, ActionName("ChildDelete")]
        [ValidateAntiForgeryToken]
        public ActionResult ChildDeleteConfirmed(int id)
        {

            string eMsg = string.Empty;
            string urlToGo;
            try
            {
                var lecPaymentVM = (LecturePaymentVM)Session[sskCrtdObj];

                var lstChldLecDet = lecPaymentVM.LecturerPaymentDetails;

                var lpd = lecPaymentVM.LecturerPaymentDetails.Where(x => x.LecPayDetailsID == id).FirstOrDefault();

                lstChldLecDet.Remove(lpd);


                AddAlert(AlertStyles.success, "Payment removed successfully.");
            }
            catch (Exception ex)
            {
                eMsg = ex.GetInnerException().Message;
                AddAlert(AlertStyles.danger, eMsg);
            }

            urlToGo = "";

            if (eMsg.IsBlank())
            {
                // The URL has no ID, and isToEdit makes ChildIndex read the updated session copy.
                // On error it stays empty, so the client gets the message in Err.
                urlToGo = Url.Action("ChildIndex", new { isToEdit = true });
            }

            return Json(new { result = true, urlToGo, Err = eMsg });

        }

        /// <summary>
        /// This GET action has side effects: every time it runs it sets PaidDate, marks every line
        /// paid, saves, and emails the lecturer before returning the PDF.
        /// </summary>
        public ActionResult PrintInvoice(int id)
        {

            LecturerPayment lecPay = db.LecturerPayments.Find(id);

            if (lecPay == null)
            {
                return HttpNotFound();
            }

            // ToList runs the query first so the projection runs in memory, where the date
            // ToString format and the name concatenation work on the loaded objects.
            var headerTuple = db.LecturerPayments.Where(y => y.LecPaymentID == id).ToList().Select(
               x => new
               {
                   x.PaymentReceiptNo,
                   x.TotalAmount,
                   x.PaidDate,
                   x.Remark,
                   fName = x.Lecturer.Initials + " " + x.Lecturer.FirstName + " " + x.Lecturer.LastName,
                   NIC = x.Lecturer.NICNo,
                   CreatedDate = x.CreatedDate.ToString("yyyy-MM-dd")
               }).ToList();

            // The lines are read here, before they are marked paid below. Class, rate and type are
            // resolved in memory through lazy navigation properties.
            var detailTuple = db.LecturerPaymentDetails.Where(y => y.LecPaymentID == lecPay.LecPaymentID).ToList().Select(
               x => new
               {
                   x.Class.ClassCode,
                   Type = x.Class.Type.ToEnumChar(),
                   x.LecturerRate.PaymentRate,
                   x.Class.Description,
                   x.Amount
               }).ToList()
               .OrderBy(x => x.ClassCode);

            // This check always passes once the Find above has succeeded, since both read the same
            // key.
            if (headerTuple.Count == 0)
            {
                return HttpNotFound();
            }

            lecPay.PaidDate = DateTime.Now;
            lecPay.ModifiedBy = GetCurrUser();
            lecPay.ModifiedDate = DateTime.Now;

            foreach (LecturerPaymentDetail lpd in lecPay.LecturerPaymentDetails)
            {

                lpd.Paid = true;
                lpd.ModifiedBy = GetCurrUser();
                lpd.ModifiedDate = DateTime.Now;

            }

            // The payment is stored as paid before the email and report, so a failure while
            // rendering still leaves it marked paid.
            db.SaveChanges();

            string receiver = lecPay.Lecturer.Email;

            string subject = "Regarding your monthly payment";

            string message = "Your payment reciept was generated.. Please collect your payment receipt";

            // SendEmail catches its own errors, so a failed email does not stop the report from
            // being produced.
            SendEmail(receiver, subject, message);

            LocalReport localReport = new LocalReport();
            localReport.ReportPath = HttpContext.Server.MapPath("~/Reports/LecturerPaymentInvoice.rdlc");

            ReportDataSource reportDataSource = new ReportDataSource();
            // Each data source name must match a dataset name defined in the RDLC file, or the
            // report has no rows for it.
            reportDataSource.Name = "dsLecturePaymentHeader";
            reportDataSource.Value = headerTuple;
            localReport.DataSources.Add(reportDataSource);

            reportDataSource = new ReportDataSource();
            reportDataSource.Name = "dsLecturePaymentDetails";
            reportDataSource.Value = detailTuple;
            localReport.DataSources.Add(reportDataSource);

            byte[] renderByte = localReport.Render("PDF");

            // The inline disposition asks the browser to show the PDF rather than download it.
            Response.AppendHeader("content-disposition", "inline; filename=file.pdf");
            return new FileStreamResult(new System.IO.MemoryStream(renderByte), "application/pdf");

        }
        /// <summary>
        /// Sends a plain-text email from a fixed sender account, with SMTP host, port and SSL taken
        /// from the SmtpHost, SmtpPort and SmtpEnableSsl app settings.
        /// </summary>
        private void SendEmail(string receiver, string subject, string message)
     {
            try
            {
                // No mail is sent when the request's ModelState holds errors.
                if (ModelState.IsValid)
                {
                    var senderEmail = new MailAddress("payments@academy.example", "Valbenia Academy");
                    var receiverEmail = new MailAddress(receiver, "Receiver");
                    var password = "<smtp-password>";
                    var body = message;
                    using var smtp = new SmtpClient
                    {
                        Host = System.Configuration.ConfigurationManager.AppSettings["SmtpHost"],
                        Port = int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"]),
                        EnableSsl = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpEnableSsl"]),
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        UseDefaultCredentials = false,
                        Credentials = new NetworkCredential(senderEmail.Address, password)
                    };
                    using (var mess = new MailMessage(senderEmail, receiverEmail)
                    {
                        Subject = subject,
                        Body = body
                    })
                    {
                        smtp.Send(mess);
                    }
                }
            }
            catch (Exception)
            {
                // Errors from parsing settings, bad addresses or the send itself are swallowed;
                // the caller is only told through ViewBag.Error, and PrintInvoice goes on to
                // return the PDF.
                ViewBag.Error = "Some Error";
            }
        }

    }
}
