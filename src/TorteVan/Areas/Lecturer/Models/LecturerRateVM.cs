/*
 * View model for a lecturer's payment rate on one subject, filled from a LecturerRate entity. The
 * constructor registers mappings that copy the subject's name and category into flat properties.
 * The entity constructor passes the entity to SetEntity after those mappings exist. The lecturer,
 * subject and rate fields carry Required, so model validation reports them when they are missing.
 */
using TorteVan.Common;
using TorteVan.Common.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.WebPages;

namespace TorteVan.Areas.Lecturer.Models
{
    public class LecturerRateVM : IModel<LecturerRate, LecturerRateVM>
    {

        public ObjMappings<LecturerRate, LecturerRateVM> mappings { get; set; }


        public LecturerRateVM()
        {
            mappings = new ObjMappings<LecturerRate, LecturerRateVM>();
            // Both mappings read through the Subject navigation property, so the subject must be
            // loaded on the entity for SubjectName and Category to be filled.
            mappings.Add(x => x.Subject.Name, x => x.SubjectName);
            mappings.Add(x => x.Subject.Category, x => x.Category);
        }

        public LecturerRateVM(LecturerRate obj) : this()
        {
            // this() runs first, so the mapping table is in place before SetEntity uses the
            // entity.
            this.SetEntity(obj);
        }




        [DisplayName("Lecturer Name")]
        [Required()]
        public int LecturerID { get; set; }

        public int LecturerRateID { get; set; }

        [DisplayName("Subject Name")]
        [Required()]
        public int SubjectID { get; set; }

        [DisplayName("Payment Rate")]
        [Required()]
        public decimal PaymentRate { get; set; }

        [DisplayName("Remark")]
        public string Remark { get; set; }

        public string CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }

        public string ModifiedBy { get; set; }
        public Nullable<System.DateTime> ModifiedDate { get; set; }

        public byte[] RowVersion { get; set; }

        [DisplayName("Subject Name")]
        public string SubjectName { get; set; }

        [DisplayName("Subject Category")]
        public SubjectCategory Category { get; set; }

        public virtual ICollection<LecturerPayment> LecturerPayments { get; set; }
        public virtual Common.DB.Lecturer Lecturer { get; set; }
        public virtual Subject Subject { get; set; }
    }
}
