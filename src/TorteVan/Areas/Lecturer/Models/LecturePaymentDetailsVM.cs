/*
 * View model for one line of a lecturer payment, filled from a LecturerPaymentDetail entity. The
 * parameterless constructor builds a mapping table that flattens values from related entities into
 * plain properties. The entity constructor then passes the entity to SetEntity. The parent
 * LecturePaymentVM creates one of these for each detail entity.
 */
using TorteVan.Common;
using TorteVan.Common.DB;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.WebPages;

namespace TorteVan.Areas.Lecturer.Models
{
    public class LecturePaymentDetailsVM : IModel<LecturerPaymentDetail, LecturePaymentDetailsVM>
    {

        public ObjMappings<LecturerPaymentDetail, LecturePaymentDetailsVM> mappings { get; set; }


        public LecturePaymentDetailsVM()
        {
            mappings = new ObjMappings<LecturerPaymentDetail, LecturePaymentDetailsVM>();
            // Each mapping pairs a path read on the entity with the view-model property it fills.
            // These paths go through the Class and LecturerRate navigation properties, so both
            // must be loaded on the entity for ClassCode, ClassType and LectureRate to get values.
            mappings.Add(x => x.Class.ClassCode, y => y.ClassCode);
            mappings.Add(x => x.Class.Type, y => y.ClassType);
            mappings.Add(x => x.LecturerRate.PaymentRate, y => y.LectureRate);
        }

        public LecturePaymentDetailsVM(LecturerPaymentDetail obj) : this()
        {
            // Chaining to this() runs the parameterless constructor first, so the mapping table
            // exists before SetEntity is called.
            this.SetEntity(obj);
        }





        public int LecPayDetailsID { get; set; }

        public int LecPaymentID { get; set; }

        [DisplayName("Class")]
        public int ClassID { get; set; }

        public decimal Amount { get; set; }

        public string CreatedBy { get; set; }

        public DateTime CreatedDate { get; set; }

        public string ModifiedBy { get; set; }

        public Nullable<DateTime> ModifiedDate { get; set; }

        public byte[] RowVersion { get; set; }

        [DisplayName("Class Code")]
        public string ClassCode { get; set; }

        [DisplayName("Class Type")]
        public ClassType ClassType { get; set; }


        [DisplayName("Paid Student Count")]
        public int PaidStudentCount { get; set; }

        public int LecturerRateID { get; set; }

        public bool Paid { get; set; }

        [DisplayName("Lecture Rate")]
        public decimal LectureRate { get; set; }

        [DisplayName("Month For Pay")]
        public PaidMonth? MonthForPay { get; set; }


        public virtual Class Class { get; set; }
        public virtual LecturerPayment LecturerPayment { get; set; }
    }
}
