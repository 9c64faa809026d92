/*
 * View model for a whole lecturer payment, with its detail lines and a display name for the
 * lecturer. The constructor starts an empty detail list and registers two mappings. One turns each
 * detail entity into a LecturePaymentDetailsVM, which runs that class's own mappings. The other
 * builds a single name string from the lecturer's parts. The entity constructor applies the
 * mappings through SetEntity.
 */
using TorteVan.Common;
using TorteVan.Common.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.WebPages;

namespace TorteVan.Areas.Lecturer.Models
{
    public class LecturePaymentVM : IModel<LecturerPayment, LecturePaymentVM>
    {

        public ObjMappings<LecturerPayment, LecturePaymentVM> mappings { get; set; }


        public LecturePaymentVM()
        {
            // Starting with an empty list means a view model built without an entity still has a
            // non-null collection to iterate.
            LecturerPaymentDetails = new List<LecturePaymentDetailsVM>();
            mappings = new ObjMappings<LecturerPayment, LecturePaymentVM>();
            // ToList materialises the entity's details first. Each detail then goes through the
            // LecturePaymentDetailsVM(entity) constructor, so the nested mappings run once per
            // line.
            mappings.Add(x => x.LecturerPaymentDetails.ToList().Select(y => new LecturePaymentDetailsVM(y)).ToList(), x => x.LecturerPaymentDetails);
            // Joins title, first name and last name with single spaces. For example, "Mr", "A" and
            // "B" give "Mr A B". A null part concatenates as an empty string, which leaves its
            // spaces in place.
            mappings.Add(x => x.Lecturer.Title + " " + x.Lecturer.FirstName + " " + x.Lecturer.LastName, x => x.LectureName);
        }

        public LecturePaymentVM(LecturerPayment obj) : this()
        {
            this.SetEntity(obj);
        }





        public int LecPaymentID { get; set; }
        [DisplayName("Lecturer")]
        public int LecturerID { get; set; }
        [DisplayName("Payment Receipt No")]
        public string PaymentReceiptNo { get; set; }
        [DisplayName("Total Amount")]
        public decimal TotalAmount { get; set; }
        [DisplayName("Paid Date")]
        public Nullable<DateTime> PaidDate { get; set; }
        public string Remark { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public Nullable<System.DateTime> ModifiedDate { get; set; }
        public byte[] RowVersion { get; set; }

        [DisplayName("Lecture Name")]
        public string LectureName { get; set; }

        public string IsPaid { get; set; }

        public virtual ICollection<LecturePaymentDetailsVM> LecturerPaymentDetails { get; set; }
        public virtual LecturerRate LecturerRate { get; set; }

        public virtual Common.DB.Lecturer Lecturer { get; set; }
    }
}
