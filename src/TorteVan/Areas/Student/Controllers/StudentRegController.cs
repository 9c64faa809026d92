/*
 * Registers students, attaches them to classes, records fee payments per class registration and
 * prints a PDF invoice. Editing works at two levels. The parent page puts a view model in
 * Session[sskCrtdObj], and the Child* actions add, edit or remove rows of that session object over
 * AJAX, answering with JSON that carries a URL for reloading the partial list. Rows added this way
 * get negative temporary IDs, so the parent POST can tell new rows (Find returns nothing) from
 * stored ones and bring the database in line with the session list. The slot holds a StudentVM on
 * student pages and a ClassRegVM on payment pages, so each child action depends on its parent page
 * having filled it first.
 */
using Microsoft.Reporting.WebForms;
using TorteVan.Areas.Base.Controllers;
using TorteVan.Areas.Student.Models;
using TorteVan.Common;
using TorteVan.Common.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace TorteVan.Areas.Student.Controllers
{
    /// <summary>
    /// Uses db, sskCrtdObj, GetCurrUser and the alert and error helpers from BaseController;
    /// GetClassFee alone opens its own context.
    /// </summary>
    public class StudentRegController : BaseController
    {
        // GET: Student/StudentReg
        public ActionResult Index(BaseViewModel<StudentVM> vm)
        {
            // Hands the whole Students query and the string "RFID" to the view model; any shaping
            // of the list happens inside SetList, not here.
            vm.SetList(db.Students.AsQueryable(), "RFID");
            return View(vm);
        }

        // GET: Student/StudentReg/Create
        public ActionResult Create()
        {
            var studentVM = new StudentVM();
            // Prefills DateOfBirth with today, not the DateTime default of year 1, so the form
            // opens with a usable value.
            studentVM.DateOfBirth = DateTime.Now;
            // Seeds an empty StudentVM whose StudentID is 0; ChildCreate reads 0 as "student not
            // saved yet" and skips its database lookup.
            Session[sskCrtdObj] = studentVM;
            return View(studentVM);
        }

        // POST: Student/StudentReg/Create
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create([Bind(Include = "StudentID,RFID,Initials,FirstName,LastName,Gender,FullName,DateOfBirth,Address,GuardianName,ContactNo,SchoolName,StudCategory")] StudentVM studentVM)
        {
            try
            {
                // The class registrations come from this session copy, built up by ChildCreate,
                // ChildEdit and ChildDelete; the Bind list of the form has no collection in it.
                var objSession = (StudentVM)Session[sskCrtdObj];
                // Any stored student with the same RFID blocks the insert.
                var hasRow = db.Students.Where(x => x.RFID == studentVM.RFID).FirstOrDefault();
                if (studentVM.RFID == null)
                {
                    ModelState.AddModelError("RFID", "RFID No Cannot be Empty.");
                }
                if (hasRow != null)
                {
                    ModelState.AddModelError("RFID", "RFID No already Exist");
                }
                // ModelState also holds the model binder's own errors, so a failed binding stops
                // the save here as well.
                if (ModelState.IsValid)
                {
                    studentVM.CreatedBy = GetCurrUser();
                    studentVM.CreatedDate = DateTime.Now;
                    // The student and its class registrations are stored together or not at all.
                    using var transaction = db.Database.BeginTransaction();
                    // Add returns the tracked entity, so after the first SaveChanges its StudentID
                    // holds the key assigned on save, which the registrations below need as their
                    // foreign key.
                    var student = db.Students.Add(studentVM.GetEntity<Common.DB.Student>());

                    db.SaveChanges();
                    // Every session row is inserted as a new registration; a student that has just
                    // been created can't have stored registrations yet.
                    foreach (var classReg in objSession.ClassRegistrations)
                    {
                        classReg.StudentID = student.StudentID;
                        classReg.CreatedBy = GetCurrUser();
                        classReg.CreatedDate = DateTime.Now;
                        db.ClassRegistrations.Add(classReg.GetEntity<ClassRegistration>());
                    }
                    db.SaveChanges();
                    // Commit runs only after both saves succeed; an exception skips it, and
                    // disposing the uncommitted transaction rolls both inserts back.
                    transaction.Commit();

                    this.AddAlert(AlertStyles.success, "Student created successfully.", dismissable: true, animateIcon: true);
                    return RedirectToAction("Index");
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                // Entity Framework validation errors go to the page, and the form is shown again
                // with the posted values.
                this.ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {

                this.AddAlert(AlertStyles.danger, ex.GetInnerException().Message, dismissable: true, animateIcon: true);
            }

            // Reached on any validation or save failure; the session copy is not touched, so the
            // class registrations added so far are still there when the form is shown again.
            return View(studentVM);
        }

        // GET: Student/StudentReg/Details/5
        public ActionResult Details(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            // Find searches by primary key and may answer from entities this context already
            // tracks before it queries the database.
            Common.DB.Student student = db.Students.Find(id);
            if (student == null)
            {
                return HttpNotFound();
            }

            return View(new StudentVM(student));
        }

        /// <summary>
        /// Read-only payment page for one class registration; the session copy stored here lets
        /// ChildPaymentIndex with isToEdit list the details without another query.
        /// </summary>
        public ActionResult PaymentDetails(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            var classReg = db.ClassRegistrations.Find(id);
            if (classReg == null)
            {
                return HttpNotFound();
            }
            ClassRegVM classRegVM = new ClassRegVM(classReg);
            Session[sskCrtdObj] = classRegVM;

            return View(classRegVM);
        }

        /// <summary>
        /// Opens the payment page for a class registration and prefills it from the student's open
        /// payment header when one already covers this registration.
        /// </summary>
        public ActionResult Payments(int? id, bool IsPaymentEdit = false)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            var classReg = db.ClassRegistrations.Find(id);
            if (classReg == null)
            {
                return HttpNotFound();
            }
            ClassRegVM classRegVM = new ClassRegVM(classReg);


            // An open header has no PaidDate and at least one detail row for this class
            // registration; only the first match is used, so the header fields below come from it
            // alone.
            var hasRow = db.StudentPayments.Where(x => x.StudentID == classRegVM.StudentID && x.PaidDate == null && x.StudentPaymentDetails.Select(y => y.ClassRegID).ToList().Contains(classRegVM.ClassRegID)).FirstOrDefault();
            if (hasRow != null)
            {
                classRegVM.StudPaymentID = hasRow.StudPaymentID;
                classRegVM.PaymentReceiptNo = hasRow.PaymentReceiptNo;
                // Rounded to two decimals for display, e.g. 1250.456 becomes 1250.46.
                classRegVM.TotalAmount = Math.Round(hasRow.TotalAmount, 2);
                classRegVM.Remark = hasRow.Remark;
                // RowVersion goes to the view so the POST can notice a header that someone else
                // changed in the meantime.
                classRegVM.RowVersion = hasRow.RowVersion;
            }


            // The child payment actions and the POST work on the StudentPaymentDetails of this
            // session object.
            Session[sskCrtdObj] = classRegVM;

            // If unpaid details already exist and edit mode wasn't asked for, the user is sent to
            // PaymentEdit; IsPaymentEdit=true shows this page anyway. Example: a registration with
            // one unpaid ClassFee row redirects, and one whose rows are all Paid stays here.
            if (classReg.StudentPaymentDetails.ToList().Where(x => x.Paid == false).Count() > 0 && IsPaymentEdit == false)
            {
                return RedirectToAction("PaymentEdit", new { id = classReg.ClassRegID });
            }
            return View(classRegVM);
        }
        /// <summary>
        /// Like Payments, but an open header must exist; without one the request ends in 404 rather
        /// than an empty form.
        /// </summary>
        public ActionResult PaymentEdit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            var classReg = db.ClassRegistrations.Find(id);
            if (classReg == null)
            {
                return HttpNotFound();
            }
            ClassRegVM classRegVM = new ClassRegVM(classReg);


            var prevHdr = db.StudentPayments.Where(x => x.StudentID == classRegVM.StudentID && x.PaidDate == null && x.StudentPaymentDetails.Select(y => y.ClassRegID).ToList().Contains(classRegVM.ClassRegID)).FirstOrDefault();
            if (prevHdr == null)
            {
                return HttpNotFound();
            }
            classRegVM.StudPaymentID = prevHdr.StudPaymentID;
            classRegVM.PaymentReceiptNo = prevHdr.PaymentReceiptNo;
            classRegVM.TotalAmount = Math.Round(prevHdr.TotalAmount, 2);
            classRegVM.Remark = prevHdr.Remark;
            classRegVM.RowVersion = prevHdr.RowVersion;

            Session[sskCrtdObj] = classRegVM;

            return View(classRegVM);
        }
        // POST: Student/StudentReg/Payments
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Payments([Bind(Include = "StudentID,ClassRegID,PaymentReceiptNo,TotalAmount,Remark,StudPaymentID,StudentName,ClassCode,SubjectName,Description,LecturerName,Category,Type,DateOfConduct,RowVersion")] ClassRegVM classRegVM)
        {
            // Holds the RowVersion read from the database in this request, so that after a
            // concurrency failure the form can carry the version now stored.
            byte[] rowVersion = null;
            try
            {
                // Detail rows come only from the session ClassRegVM filled by Payments or
                // PaymentEdit and by the ChildPayment* actions; the form posts header fields only.
                var objSession = (ClassRegVM)Session[sskCrtdObj];
                var oldClassReg = db.ClassRegistrations.Find(classRegVM.ClassRegID);
                if (classRegVM.PaymentReceiptNo == null)
                {
                    ModelState.AddModelError("PaymentReceiptNo", "Payment Receipt No Cannot be Empty.");
                }
                // Zero and negative totals are rejected; the total is entered by hand and not
                // summed from the detail amounts here.
                if (classRegVM.TotalAmount <= 0)
                {
                    ModelState.AddModelError("TotalAmount", "Total Amount Cannot be zero or minus.");
                }
                // Only rows with StudPaymentID 0, i.e. not yet under any header, are checked
                // against rows already marked Paid in the database: an admission fee once per
                // registration, a class fee once per PaidMonth. Example: a new ClassFee row for a
                // month that already has a Paid ClassFee detail adds an error.
                foreach (var det in objSession.StudentPaymentDetails)
                {
                    if (det.StudPaymentID == 0 && det.Type == StudentPaymentType.AdmissionFee)
                    {
                        if (oldClassReg.StudentPaymentDetails.ToList().Where(x => x.Type == StudentPaymentType.AdmissionFee && x.Paid == true).Count() > 0)
                        {
                            ModelState.AddModelError("", "Admission Fee already paid.");
                        }
                    }
                    if (det.StudPaymentID == 0 && det.Type == StudentPaymentType.ClassFee)
                    {
                        if (oldClassReg.StudentPaymentDetails.ToList().Where(x => x.Type == StudentPaymentType.ClassFee && x.Paid == true && x.PaidMonth == det.PaidMonth).Count() > 0)
                        {
                            ModelState.AddModelError("", $"{det.PaidMonth} Class Fee already paid.");
                        }
                    }
                }
                if (ModelState.IsValid)
                {

                    Common.DB.StudentPayment paymentHeader = new Common.DB.StudentPayment();

                    // The posted StudPaymentID picks the branch: a matching header is updated in
                    // place, and a value that finds no row leads to a new header.
                    var oldHeader = db.StudentPayments.Find(classRegVM.StudPaymentID);
                    if (oldHeader != null)
                    {
                        rowVersion = oldHeader.RowVersion;
                        var studentPaymentHeaderVM = new StudentPaymentVM()
                        {
                            PaymentReceiptNo = classRegVM.PaymentReceiptNo,
                            TotalAmount = classRegVM.TotalAmount,
                            Remark = classRegVM.Remark,
                        };
                        // GetEntity builds an entity from the temporary VM, and CopyContent
                        // carries only the three named properties onto the tracked header, so
                        // StudentID and the creation fields keep their stored values.
                        studentPaymentHeaderVM.GetEntity<StudentPayment>().CopyContent(oldHeader, "PaymentReceiptNo,TotalAmount,Remark");
                        oldHeader.ModifiedBy = GetCurrUser();
                        oldHeader.ModifiedDate = DateTime.Now;
                        // With the form's RowVersion put into OriginalValues, SaveChanges throws
                        // DbUpdateConcurrencyException when the stored header has a different
                        // version by the time of the save.
                        db.Entry(oldHeader).OriginalValues["RowVersion"] = classRegVM.RowVersion;

                        // Stored details of this header whose ID is missing from the session list
                        // were removed through ChildPaymentDelete, so they are deleted here.
                        // Example: stored IDs 11, 12 and 13 with session IDs 11, 13 and -1 delete
                        // 12.
                        db.StudentPaymentDetails.RemoveRange(oldHeader.StudentPaymentDetails.Where(x => !objSession.StudentPaymentDetails.Select(y => y.StudPayDetailsID).ToList().Contains(x.StudPayDetailsID)));

                        foreach (var studDet in objSession.StudentPaymentDetails)
                        {
                            // Rows from ChildPaymentCreate carry negative IDs, so Find returns
                            // null and they are inserted under this header; rows with a stored ID
                            // get only Type, PaidMonth and Amount updated.
                            var oldDet = db.StudentPaymentDetails.Find(studDet.StudPayDetailsID);
                            if (oldDet == null)
                            {
                                studDet.StudPaymentID = oldHeader.StudPaymentID;
                                studDet.ClassRegID = classRegVM.ClassRegID;
                                studDet.CreatedBy = GetCurrUser();
                                studDet.CreatedDate = DateTime.Now;
                                db.StudentPaymentDetails.Add(studDet.GetEntity<Common.DB.StudentPaymentDetail>());
                            }
                            else
                            {
                                oldDet.ModifiedBy = GetCurrUser();
                                oldDet.ModifiedDate = DateTime.Now;
                                studDet.GetEntity<Common.DB.StudentPaymentDetail>().CopyContent(oldDet, "Type,PaidMonth,Amount");
                            }
                        }
                    }
                    else
                    {

                        var studentPaymentHeaderVM = new StudentPaymentVM()
                        {
                            CreatedBy = GetCurrUser(),
                            CreatedDate = DateTime.Now,
                            PaymentReceiptNo = classRegVM.PaymentReceiptNo,
                            TotalAmount = classRegVM.TotalAmount,
                            StudentID = classRegVM.StudentID,
                            Remark = classRegVM.Remark,
                        };
                        // The new header is saved at once so that its StudPaymentID exists before
                        // the detail rows that point to it are added.
                        paymentHeader = db.StudentPayments.Add(studentPaymentHeaderVM.GetEntity<Common.DB.StudentPayment>());
                        db.SaveChanges();

                        // Same insert-or-update split as in the update branch, but every new
                        // detail goes under the new header, and no stored details are removed
                        // here.
                        foreach (var studDet in objSession.StudentPaymentDetails)
                        {
                            var oldDet = db.StudentPaymentDetails.Find(studDet.StudPayDetailsID);
                            if (oldDet == null)
                            {
                                studDet.StudPaymentID = paymentHeader.StudPaymentID;
                                studDet.ClassRegID = classRegVM.ClassRegID;
                                studDet.CreatedBy = GetCurrUser();
                                studDet.CreatedDate = DateTime.Now;
                                db.StudentPaymentDetails.Add(studDet.GetEntity<Common.DB.StudentPaymentDetail>());
                            }
                            else
                            {
                                oldDet.ModifiedBy = GetCurrUser();
                                oldDet.ModifiedDate = DateTime.Now;
                                studDet.GetEntity<Common.DB.StudentPaymentDetail>().CopyContent(oldDet, "Type,PaidMonth,Amount");
                            }
                        }


                    }

                    // One save writes the header update, the deletions, inserts and detail
                    // updates; in the update branch the RowVersion check fires here.
                    db.SaveChanges();

                    this.AddAlert(AlertStyles.success, "Payment created successfully.", dismissable: true, animateIcon: true);
                    // Goes to PaymentEdit so the next GET reloads the saved header and details,
                    // including the new RowVersion.
                    return RedirectToAction("PaymentEdit", new { id = classRegVM.ClassRegID });
                }
            }
            catch (DbUpdateConcurrencyException ex)
            {
                this.ShowConcurrencyErrors(ex, rowVersionEditWillClose: false);
                // The form gets the version read in this request, so the next submit is compared
                // with the row as it is now stored.
                classRegVM.RowVersion = rowVersion;
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                this.ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                this.AddAlert(AlertStyles.danger, ex.GetInnerException().Message, dismissable: true, animateIcon: true);
            }

            return View(classRegVM);
        }

        // GET: Student/StudentReg/Edit/5
        public ActionResult Edit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            Common.DB.Student student = db.Students.Find(id);
            if (student == null)
            {
                return HttpNotFound();
            }
            return View(new StudentVM(student));
        }

        // POST: Student/StudentReg/Edit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit([Bind(Include = "StudentID,RFID,Initials,FirstName,LastName,Gender,FullName,DateOfBirth,Address,GuardianName,ContactNo,SchoolName,StudCategory,RowVersion")] StudentVM studentVM)
        {
            byte[] rowVersion = null;
            try
            {
                // Registrations come from the session StudentVM loaded by ChildIndex and changed
                // by the Child* actions.
                var objSession = (StudentVM)Session[sskCrtdObj];
                if (ModelState.IsValid)
                {
                    var oldStudent = db.Students.Find(studentVM.StudentID);
                    if (oldStudent == null)
                    {
                        // A student that no longer exists is reported through the same concurrency
                        // path as a student that was changed.
                        throw new DbUpdateConcurrencyException();
                    }
                    rowVersion = oldStudent.RowVersion;
                    // RFID is not in the copied list, so this edit never changes a student's RFID,
                    // even though the form posts it.
                    studentVM.GetEntity<Common.DB.Student>().CopyContent(oldStudent, "Initials,FirstName,LastName,Gender,FullName,DateOfBirth,Address,GuardianName,ContactNo,SchoolName,StudCategory");
                    oldStudent.ModifiedBy = GetCurrUser();
                    oldStudent.ModifiedDate = DateTime.Now;
                    // Same RowVersion check as in the Payments POST: the form's version goes into
                    // OriginalValues, so SaveChanges throws if the stored row has moved on.
                    db.Entry(oldStudent).OriginalValues["RowVersion"] = studentVM.RowVersion;

                    // Registrations that are stored but no longer in the session list are deleted;
                    // e.g. stored IDs 4 and 5 with session IDs 5 and -1 delete 4.
                    db.ClassRegistrations.RemoveRange(oldStudent.ClassRegistrations.Where(x => !objSession.ClassRegistrations.Select(y => y.ClassRegID).ToList().Contains(x.ClassRegID)));

                    // Negative temporary IDs from ChildCreate find nothing and become inserts;
                    // stored registrations get only ClassID copied over.
                    foreach (var classReg in objSession.ClassRegistrations)
                    {
                        var oldClassReg = db.ClassRegistrations.Find(classReg.ClassRegID);
                        if (oldClassReg == null)
                        {
                            classReg.StudentID = oldStudent.StudentID;
                            classReg.CreatedBy = GetCurrUser();
                            classReg.CreatedDate = DateTime.Now;
                            db.ClassRegistrations.Add(classReg.GetEntity<Common.DB.ClassRegistration>());
                        }
                        else
                        {
                            oldClassReg.ModifiedBy = GetCurrUser();
                            oldClassReg.ModifiedDate = DateTime.Now;

                            classReg.GetEntity<Common.DB.ClassRegistration>().CopyContent(oldClassReg, "ClassID");
                        }
                    }
                    // The student update, deletions, inserts and updates all go through this
                    // single SaveChanges call.
                    db.SaveChanges();

                    this.AddAlert(AlertStyles.success, "Student modified successfully.", dismissable: true, animateIcon: true);
                    return RedirectToAction("Details", new { id = oldStudent.StudentID });
                }
            }
            catch (DbUpdateConcurrencyException ex)
            {
                this.ShowConcurrencyErrors(ex, rowVersionEditWillClose: false);
                studentVM.RowVersion = rowVersion;
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                this.ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                this.AddAlert(AlertStyles.danger, ex.GetInnerException().Message, dismissable: true, animateIcon: true);
            }
            return View(studentVM);
        }

        // POST: Student/StudentReg/Delete/5
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteConfirmed(StudentVM studentVM)
        {
            try
            {
                // Only confirms that the student still exists; the loaded row is then detached so
                // the posted StudentVM can be attached for the same key.
                Common.DB.Student student = db.Students.Find(studentVM.StudentID);
                if (student == null)
                {
                    // The empty message marks a student that is already gone; the handler below
                    // uses it to send the user back to Index.
                    throw new DbUpdateConcurrencyException("");
                }

                db.Detach(student);

                // Attaching the posted entity as Unchanged makes its posted values, RowVersion
                // included, the OriginalValues that the delete is checked against.
                var entry = db.Entry(studentVM.GetEntity<Common.DB.Student>());
                entry.State = System.Data.Entity.EntityState.Unchanged;
                // Loads that student's registrations so they can be queued for removal before the
                // student row itself.
                entry.Collection(x => x.ClassRegistrations).Load();
                db.ClassRegistrations.RemoveRange(entry.Entity.ClassRegistrations);
                // The state changes to Deleted only after the children are queued, so a single
                // SaveChanges removes registrations and student together.
                entry.State = System.Data.Entity.EntityState.Deleted;

                db.SaveChanges();
                this.AddAlert(AlertStyles.success, "Student deleted successfully.", dismissable: true, animateIcon: true);
                return RedirectToAction("Index");
            }
            catch (DbUpdateConcurrencyException ex)
            {

                ShowConcurrencyErrors(ex, rowVersionEditWillClose: true);
                // Only the exception thrown above has an empty message; a conflict raised by
                // SaveChanges has a message and falls through to Details.
                if (ex.Message == "")
                {
                    return RedirectToAction("Index");
                }
            }
            catch (Exception ex)
            {
                this.AddAlert(AlertStyles.danger, ex.GetInnerException().Message, dismissable: true, animateIcon: true);
            }
            // Reached after any other failure; the Details page shows the student again along with
            // the alert.
            return RedirectToAction("Details", new { id = studentVM.StudentID });

        }

        [HttpPost, ActionName("ChildDelete")]
        [ValidateAntiForgeryToken]
        public ActionResult ChildDeleteConfirmed(int id)
        {
            string message = string.Empty;
            try
            {
                // Removes the row from the session list only; the database changes when the parent
                // Edit POST saves.
                var classRegList = ((StudentVM)Session[sskCrtdObj]).ClassRegistrations;
                var classReg = classRegList.FirstOrDefault(x => x.ClassRegID == id);

                classRegList.Remove(classReg);

                this.AddAlert(AlertStyles.success, "Class Registration removed successfully.", dismissable: true, animateIcon: true);

            }
            catch (Exception ex)
            {
                message = ex.GetInnerException().Message;
                this.AddAlert(AlertStyles.danger, message, dismissable: true, animateIcon: true);
            }
            var url = "";
            // On failure the URL stays empty, and success is true either way, so errorMsg is what
            // tells the outcome. The URL needs no id, because ChildIndex with isToEdit reads the
            // session.
            if (message.IsBlank())
            {
                url = Url.Action("ChildIndex", new { isToEdit = true });
            }
            return Json(new
            {
                success = true,
                url = url,
                errorMsg = message
            });

        }

        public ActionResult ChildIndex(int? id, bool isToEdit = false)
        {
            StudentVM student = new StudentVM();
            // With isToEdit and a StudentVM already in the session, the unsaved session list is
            // shown; otherwise the list is reloaded from the database and replaces whatever the
            // slot held, including a ClassRegVM from a payment page.
            if (isToEdit && Session[sskCrtdObj] is StudentVM)
            {
                student = (StudentVM)Session[sskCrtdObj];
            }
            else
            {
                if (id == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                }
                var s = db.Students.Where(x => x.StudentID == id).FirstOrDefault();
                if (s == null)
                {
                    return HttpNotFound();
                }

                student = new StudentVM(s);
            }

            ViewBag.IsToEdit = isToEdit;
            ViewBag.StudentID = student.StudentID;
            // Stored back so the Child* actions that follow work on the same object.
            Session[sskCrtdObj] = student;

            // Sorted by ClassCode for display only; the session list keeps the order in which rows
            // were added.
            return PartialView("_ChildIndex", student.ClassRegistrations.OrderBy(x => x.ClassCode));
        }
        public ActionResult ChildPaymentIndex(int? id, bool isToEdit = false, bool isDetail = false)
        {
            ClassRegVM classReg = new ClassRegVM();
            // Same choice as ChildIndex, applied to the ClassRegVM of a payment page.
            if (isToEdit && Session[sskCrtdObj] is ClassRegVM)
            {
                classReg = (ClassRegVM)Session[sskCrtdObj];
            }
            else
            {
                if (id == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                }
                var s = db.ClassRegistrations.Where(x => x.ClassRegID == id).FirstOrDefault();
                if (s == null)
                {
                    return HttpNotFound();
                }

                classReg = new ClassRegVM(s);
            }

            // haveUnpaid is the number of unpaid detail rows, 0 when there are none.
            var list = classReg.StudentPaymentDetails.Where(x => x.Paid == false).ToList();
            if (list != null)
            {
                ViewBag.haveUnpaid = list.Count();
            }

            ViewBag.IsToEdit = isToEdit;
            ViewBag.isDetail = isDetail;
            ViewBag.ClassRegID = classReg.ClassRegID;
            Session[sskCrtdObj] = classReg;

            // Detail mode lists every row, paid or not, ordered by Type; otherwise only unpaid
            // rows are listed, since those are the ones a payment can still change.
            if (isDetail)
            {
                return PartialView("_ChildPaymentIndex", classReg.StudentPaymentDetails.OrderBy(x => x.Type));
            }
            return PartialView("_ChildPaymentIndex", classReg.StudentPaymentDetails.Where(x => x.Paid == false).ToList().OrderBy(x => x.Type));
        }



        public ActionResult ChildCreate(int? StudentID)
        {
            // StudentID 0 means the student is still being created (see Create), so there is
            // nothing to look up; any other value must name a stored student.
            if (StudentID != 0)
            {
                // A missing StudentID ends up here, because null is not equal to 0.
                if (StudentID == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                }
                var s = db.Students.Find(StudentID);
                if (s == null)
                {
                    return HttpNotFound();
                }

            }

            var objSession = (StudentVM)Session[sskCrtdObj];

            // The ClassIDs already in the session list go to the view.
            ViewBag.Classes = objSession.ClassRegistrations.Select(x => x.ClassID).ToList();
            // StudentID can't be null here: null already returned BadRequest above.
            ClassRegVM classReg = new ClassRegVM
            {
                StudentID = StudentID.Value
            };
            return PartialView("_ChildCreate", classReg);
        }

        // POST: Student/StudentReg/ChildCreate
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChildCreate([Bind(Include = "ClassRegID,ClassID,StudentID")] ClassRegVM classReg)
        {
            try
            {
                var objSession = (StudentVM)Session[sskCrtdObj];
                if (classReg.ClassID == 0)
                {
                    ModelState.AddModelError("ClassID", "Class should be selected.");
                }
                // A class may appear only once per student; the check runs on the session list, so
                // it covers rows not yet saved as well.
                if (objSession.ClassRegistrations.Where(x => x.ClassID == classReg.ClassID).FirstOrDefault() != null)
                {
                    ModelState.AddModelError("", "Class already added.");
                }

                if (ModelState.IsValid)
                {
                    // Gives the new row an ID below zero and below every existing one: IDs 5 and 7
                    // give -1, IDs -1 and 3 give -2. If MinOrDefault returns 0 for an empty list,
                    // the first row gets -1. Negative IDs keep these rows apart from stored ones
                    // in Edit.
                    classReg.ClassRegID = Math.Min(objSession.ClassRegistrations.Select(x => x.ClassRegID).MinOrDefault(), 0) - 1;

                    // Display fields are copied from the Class entity now, so the partial list can
                    // show them without querying again.
                    var cls = db.Classes.Find(classReg.ClassID);
                    classReg.ClassCode = cls.ClassCode;
                    classReg.Description = cls.Description;
                    // Initials, first name and last name joined with single spaces.
                    classReg.LecturerName = cls.Lecturer.Initials + " " + cls.Lecturer.FirstName + " " + cls.Lecturer.LastName;
                    classReg.SubjectName = cls.Subject.Name;
                    classReg.Category = cls.Category.ToEnumChar();
                    classReg.Type = cls.Type.ToEnumChar();
                    classReg.DateOfConduct = cls.DateOfConduct;
                    objSession.ClassRegistrations.Add(classReg);

                    this.AddAlert(AlertStyles.success, "Class Registration added successfully.", dismissable: true, animateIcon: true);

                    // The JSON URL tells the client which partial to reload; isToEdit makes
                    // ChildIndex show the session list that now holds this row.
                    var url = Url.Action("ChildIndex", new { id = classReg.StudentID, isToEdit = true });

                    return Json(new
                    {
                        success = true,
                        url = url
                    });
                }

            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                this.ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                this.AddAlert(AlertStyles.danger, ex.GetInnerException().Message, dismissable: true, animateIcon: true);
            }

            // On validation errors the response is the partial form as HTML, not JSON.
            return PartialView("_ChildCreate", classReg);
        }

        public ActionResult ChildEdit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            // Looked up in the session, not the database, so rows with temporary negative IDs are
            // found too.
            var classReg = ((StudentVM)Session[sskCrtdObj]).ClassRegistrations.FirstOrDefault(x => x.ClassRegID == id);
            if (classReg == null)
            {
                return HttpNotFound();
            }
            var objSession = (StudentVM)Session[sskCrtdObj];

            ViewBag.Classes = objSession.ClassRegistrations.Select(x => x.ClassID).ToList();
            return PartialView("_ChildEdit", classReg);
        }

        // POST: Student/StudentReg/ChildEdit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChildEdit([Bind(Include = "ClassRegID,ClassID,StudentID,RowVersion")] ClassRegVM classReg)
        {
            try
            {
                var objSession = (StudentVM)Session[sskCrtdObj];
                if (classReg.ClassID == 0)
                {
                    ModelState.AddModelError("ClassID", "Class should be selected.");
                }
                // Same duplicate rule as ChildCreate, skipping the row being edited, so the row
                // may keep its own class.
                if (objSession.ClassRegistrations.Where(x => x.ClassRegID != classReg.ClassRegID && x.ClassID == classReg.ClassID).FirstOrDefault() != null)
                {
                    ModelState.AddModelError("", "Class already added.");
                }
                if (ModelState.IsValid)
                {
                    var editingClsReg = ((StudentVM)Session[sskCrtdObj]).ClassRegistrations.FirstOrDefault(x => x.ClassRegID == classReg.ClassRegID);
                    // Only ClassID is copied onto the session row.
                    classReg.CopyContent(editingClsReg, "ClassID");

                    this.AddAlert(AlertStyles.success, "Class Registration modified successfully.", dismissable: true, animateIcon: true);

                    var url = Url.Action("ChildIndex", new { id = classReg.StudentID, isToEdit = true });

                    return Json(new
                    {
                        success = true,
                        url = url
                    });
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                this.ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                this.AddAlert(AlertStyles.danger, ex.GetInnerException().Message, dismissable: true, animateIcon: true);
            }
            return PartialView("_ChildEdit", classReg);
        }

        // GET: Student/StudentReg/ChildPaymentCreate
        public ActionResult ChildPaymentCreate(int? ClassRegID)
        {
            Common.DB.ClassRegistration classReg = null;

            // ClassRegID 0 skips the lookup and leaves Amount at 0; otherwise the default amount
            // is the class's admission fee.
            if (ClassRegID != 0)
            {
                if (ClassRegID == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                }
                classReg = db.ClassRegistrations.Find(ClassRegID);
                if (classReg == null)
                {
                    return HttpNotFound();
                }

            }
            StudentPaymentDetailVM studentPaymentDetailVM = new StudentPaymentDetailVM
            {
                ClassRegID = ClassRegID.Value,
                Amount = classReg?.Class.AdmissionFee ?? 0
            };
            return PartialView("_ChildPaymentCreate", studentPaymentDetailVM);
        }

        // POST: Student/StudentReg/ChildPaymentCreate
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChildPaymentCreate([Bind(Include = "StudPayDetailsID,ClassRegID,Type,PaidMonth,Amount")] StudentPaymentDetailVM studDetVM)
        {
            try
            {
                var objSession = (ClassRegVM)Session[sskCrtdObj];

                // At most one admission fee row per registration in the session list, paid or not.
                if (studDetVM.Type == StudentPaymentType.AdmissionFee && objSession.StudentPaymentDetails.Where(x => x.Type == studDetVM.Type).Count() != 0)
                {
                    ModelState.AddModelError("", "Admision Fee Already Paid.");
                }
                // For a class fee, the month test looks at every session row with the same
                // PaidMonth, whatever its Type.
                if (studDetVM.Type == StudentPaymentType.ClassFee && objSession.StudentPaymentDetails.Where(x => x.PaidMonth == studDetVM.PaidMonth).Count() != 0)
                {
                    ModelState.AddModelError("", "This Month Fee Already Paid.");
                }
                if (studDetVM.Amount <= 0)
                {
                    ModelState.AddModelError("Amount", "Amount Cannot be Zero or Minus.");
                }

                if (ModelState.IsValid)
                {
                    // Same negative temporary ID scheme as ChildCreate; e.g. existing IDs 20 and
                    // -1 give -2.
                    studDetVM.StudPayDetailsID = Math.Min(objSession.StudentPaymentDetails.Select(x => x.StudPayDetailsID).MinOrDefault(), 0) - 1;

                    var classReg = db.ClassRegistrations.Find(studDetVM.ClassRegID);
                    // ClassRegID is set again from the stored registration that Find returned.
                    studDetVM.ClassRegID = classReg.ClassRegID;
                    objSession.StudentPaymentDetails.Add(studDetVM);

                    this.AddAlert(AlertStyles.success, "Payment added successfully.", dismissable: true, animateIcon: true);

                    var url = Url.Action("ChildPaymentIndex", new { id = studDetVM.ClassRegID, isToEdit = true });

                    return Json(new
                    {
                        success = true,
                        url = url
                    });
                }

            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                this.ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                this.AddAlert(AlertStyles.danger, ex.GetInnerException().Message, dismissable: true, animateIcon: true);
            }

            return PartialView("_ChildPaymentCreate", studDetVM);
        }

        // GET: Student/StudentReg/ChildPaymentEdit/5
        public ActionResult ChildPaymentEdit(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            // Read from the session ClassRegVM, so unsaved rows with negative IDs can be edited as
            // well.
            var studDet = ((ClassRegVM)Session[sskCrtdObj]).StudentPaymentDetails.FirstOrDefault(x => x.StudPayDetailsID == id);
            if (studDet == null)
            {
                return HttpNotFound();
            }
            return PartialView("_ChildPaymentEdit", studDet);
        }

        // POST: Student/StudentReg/ChildPaymentEdit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChildPaymentEdit([Bind(Include = "StudPayDetailsID,ClassRegID,Type,PaidMonth,Amount,RowVersion")] StudentPaymentDetailVM studDetVM)
        {
            try
            {
                var objSession = (ClassRegVM)Session[sskCrtdObj];
                // Same rules as ChildPaymentCreate, except that the row being edited doesn't count
                // against itself.
                if (studDetVM.Type == StudentPaymentType.AdmissionFee && objSession.StudentPaymentDetails.Where(x => x.StudPayDetailsID != studDetVM.StudPayDetailsID && x.Type == studDetVM.Type).Count() != 0)
                {
                    ModelState.AddModelError("", "Admision Fee Already Paid.");
                }
                if (studDetVM.Type == StudentPaymentType.ClassFee && objSession.StudentPaymentDetails.Where(x => x.StudPayDetailsID != studDetVM.StudPayDetailsID && x.PaidMonth == studDetVM.PaidMonth).Count() != 0)
                {
                    ModelState.AddModelError("", "This Month Fee Already Paid.");
                }
                if (studDetVM.Amount <= 0)
                {
                    ModelState.AddModelError("Amount", "Amount Cannot be Zero or Minus.");
                }
                if (ModelState.IsValid)
                {
                    var editingStudDet = ((ClassRegVM)Session[sskCrtdObj]).StudentPaymentDetails.FirstOrDefault(x => x.StudPayDetailsID == studDetVM.StudPayDetailsID);
                    // Only Type, PaidMonth and Amount are copied into the session row;
                    // StudPaymentID and Paid keep their values.
                    studDetVM.CopyContent(editingStudDet, "Type,PaidMonth,Amount");

                    this.AddAlert(AlertStyles.success, "Payment modified successfully.", dismissable: true, animateIcon: true);

                    var url = Url.Action("ChildPaymentIndex", new { id = studDetVM.ClassRegID, isToEdit = true });

                    return Json(new
                    {
                        success = true,
                        url = url
                    });
                }

            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                this.ShowEntityErrors(ex);
            }
            catch (Exception ex)
            {
                this.AddAlert(AlertStyles.danger, ex.GetInnerException().Message, dismissable: true, animateIcon: true);
            }
            return PartialView("_ChildPaymentEdit", studDetVM);
        }

        [HttpPost, ActionName("ChildPaymentDelete")]
        [ValidateAntiForgeryToken]
        public ActionResult ChildPaymentDeleteConfirmed(int id)
        {
            string message = string.Empty;
            try
            {
                // Removes the row from the session list only; the Payments POST deletes the stored
                // row once it no longer sees this ID.
                var studDetList = ((ClassRegVM)Session[sskCrtdObj]).StudentPaymentDetails;
                var studDet = studDetList.FirstOrDefault(x => x.StudPayDetailsID == id);

                studDetList.Remove(studDet);

                this.AddAlert(AlertStyles.success, "Payment removed successfully.", dismissable: true, animateIcon: true);

            }
            catch (Exception ex)
            {
                message = ex.GetInnerException().Message;
                this.AddAlert(AlertStyles.danger, message, dismissable: true, animateIcon: true);
            }
            var url = "";
            if (message.IsBlank())
            {
                // No id in the URL; ChildPaymentIndex with isToEdit takes the registration from
                // the session.
                url = Url.Action("ChildPaymentIndex", new { isToEdit = true });
            }
            return Json(new
            {
                success = true,
                url = url,
                errorMsg = message
            });

        }

        /// <summary>
        /// Builds a PDF invoice for the open payment of a class registration and closes that
        /// payment in the database.
        /// </summary>
        public ActionResult PrintInvoice(int id)
        {
            var classReg = db.ClassRegistrations.Find(id);
            if (classReg == null)
            {
                return HttpNotFound();
            }
            // Headers are turned into a list before the projection, so the interpolation,
            // ToEnumChar and date formatting run in memory; each row repeats the class fields of
            // this registration, and PaidDateTime shows CreatedDate as year-month-day.
            var lstHdr = db.StudentPayments.Where(x => x.StudentID == classReg.StudentID && x.PaidDate == null && x.StudentPaymentDetails.Select(y => y.ClassRegID).ToList().Contains(classReg.ClassRegID)).ToList()
                    .Select(x => new
                    {
                        StudPaymentID = x.StudPaymentID,
                        PaymentReceiptNo = x.PaymentReceiptNo,
                        TotalAmount = x.TotalAmount,
                        PaidDate = x.PaidDate,
                        Remark = x.Remark,
                        StudentName = $"{x.Student.Initials} {x.Student.FirstName} {x.Student.LastName}",
                        RFID = x.Student.RFID,
                        ClassCode = classReg.Class.ClassCode,
                        Type = classReg.Class.Type.ToEnumChar(),
                        Category = classReg.Class.Category.ToEnumChar(),
                        ClassDescription = classReg.Class.Description,
                        PaidDateTime = x.CreatedDate.ToString("yyyy-MM-dd"),
                    }).ToList();
            // Detail lines are the unpaid rows of this registration under the first open header;
            // with no header the ID is compared with null and no row matches.
            var lstDet = classReg.StudentPaymentDetails.Where(y => !y.Paid && y.StudPaymentID == lstHdr.FirstOrDefault()?.StudPaymentID).ToList().Select(x => new
            {
                FeeType = x.Type.ToEnumChar(),
                PaidMonth = x.PaidMonth.ToEnumChar(),
                Amount = x.Amount,
            }).OrderBy(x => x.FeeType).ToList();
            // Both lists are already in memory, so marking the payment paid below doesn't change
            // what the report prints; the header still shows PaidDate as empty.
            if (lstHdr.Count == 0)
            {
                return HttpNotFound();
            }
            // Same open-header query again, this time for the tracked entity that gets updated.
            var studentPay = db.StudentPayments.Where(y => y.StudentID == classReg.StudentID && y.PaidDate == null && y.StudentPaymentDetails.Select(z => z.ClassRegID).ToList().Contains(classReg.ClassRegID)).FirstOrDefault();
            studentPay.PaidDate = DateTime.Now;
            // Every detail of that header is marked paid, including rows for the student's other
            // class registrations if the header holds any.
            foreach (var item in studentPay.StudentPaymentDetails)
            {
                item.Paid = true;
            }
            // The payment is closed in the database before the report is built.
            db.SaveChanges();

            LocalReport report = new LocalReport
            {
                ReportPath = System.Web.HttpContext.Current.Server.MapPath("~/Reports/StudentPaymentInvoice.rdlc"),
            };
            // IsSponsorPay is fixed to "false" here and is passed as a string.
            report.SetParameters(new ReportParameter("IsSponsorPay", "false"));

            var hdrDataSource = new ReportDataSource();
            // The data source names must match the dataset names defined in the report file.
            hdrDataSource.Name = "dsStudentInvoiceHeader";
            hdrDataSource.Value = lstHdr;
            report.DataSources.Add(hdrDataSource);

            hdrDataSource = new ReportDataSource();
            hdrDataSource.Name = "dsStudentInvoiceDetails";
            hdrDataSource.Value = lstDet;
            report.DataSources.Add(hdrDataSource);

            // Render("PDF") returns the whole file as a byte array; the inline disposition lets
            // the browser show it instead of downloading it.
            byte[] bytes = report.Render("PDF");
            Response.AppendHeader("content-disposition", "inline; filename=file.pdf");
            return new FileStreamResult(new MemoryStream(bytes), "application/pdf");
        }

        /// <summary>
        /// AJAX lookup of the default fee for a payment type; an unknown registration or a type
        /// that is neither fee returns 0.
        /// </summary>
        public ActionResult GetClassFee(int classRegID, int type)
        {
            decimal fee = 0;
            // Opens and disposes its own context instead of using the shared db field.
            using (var db = new Common.DB.dbTorteVanEntities())
            {
                var classReg = db.ClassRegistrations.Find(classRegID);
                if (classReg != null)
                {
                    if (type == (int)StudentPaymentType.AdmissionFee)
                    {
                        fee = classReg.Class.AdmissionFee;
                    }
                    else if (type == (int)StudentPaymentType.ClassFee)
                    {
                        fee = classReg.Class.MonthlyFee;
                    }
                }
            }
            // AllowGet is needed because MVC refuses to return JSON to GET requests by default.
            return Json(new { fee = fee}, JsonRequestBehavior.AllowGet);
        }
    }
}
