/*
 * Holds a lecturer's editable details as a form model, with validation rules on each input field,
 * and registers how the entity's rate records are turned into LecturerRateVM objects when an
 * entity is loaded into this model.
 */
using TorteVan.Common;
using TorteVan.Common.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;

namespace TorteVan.Areas.Lecturer.Models
{
    public class LecturerVM : IModel<TorteVan.Common.DB.Lecturer, LecturerVM>
    {
        public ObjMappings<TorteVan.Common.DB.Lecturer, LecturerVM> mappings { get; set; }
        public LecturerVM()
        {
            this.LecturerRates = new List<LecturerRateVM>();

            // The first lambda builds a new LecturerRateVM list from the entity's rate records;
            // the second names the LecturerRates property on this side of the mapping.
            this.mappings = new ObjMappings<TorteVan.Common.DB.Lecturer, LecturerVM>();
            this.mappings.Add<ICollection<LecturerRateVM>>(x => x.LecturerRates.Select(y => new LecturerRateVM(y)).ToList(), x => x.LecturerRates);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the mappings and the empty rates list
        /// already exist when SetEntity runs.
        /// </summary>
        public LecturerVM(TorteVan.Common.DB.Lecturer obj) : this()
        {
            this.SetEntity(obj);
        }
        
        public int LecturerID { get; set; }

        [DisplayName("Title")]
        [Required]
        public TorteVan.Common.Title Title { get; set; }

        [DisplayName("Initials")]
        [Required]
        public string Initials { get; set; }

        [DisplayName("First Name")]
        [Required]
        [RegularExpression(@"^[A-Z][-a-zA-Z]+$",
            ErrorMessage = "Invalid Format")]
        public string FirstName { get; set; }

        [DisplayName("Last Name")]
        [Required]
        [RegularExpression(@"^[A-Z][-a-zA-Z]+$",
            ErrorMessage = "Invalid Format")]
        public string LastName { get; set; }

        [DisplayName("Address")]
        [Required]
        public string Address { get; set; }

        [DisplayName("NIC Number")]
        [Required]
        public string NICNo { get; set; }

        [DisplayName("Contact Number")]
        [Required]
        [RegularExpression(@"^(0\d{9})$",
            ErrorMessage = "Invalid Format")]
        public string ContactNo { get; set; }

        [DisplayName("Emaìl Address")]
        [Required]
        public string Email { get; set; }

        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public byte[] RowVersion { get; set; }

        public virtual ICollection<Class> Classes { get; set; }
        public virtual ICollection<LecturerPayment> LecturerPayments { get; set; }
        public virtual ICollection<LecturerRateVM> LecturerRates { get; set; }
    }

}
