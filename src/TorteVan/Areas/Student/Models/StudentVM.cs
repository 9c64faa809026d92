/*
 * Holds a student's form and display data, with validation attributes on the editable fields. The
 * parameterless constructor builds the mapping set, which pairs expressions over the Student
 * entity with view model properties. The entity constructor chains to it, so the mappings exist
 * before SetEntity runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using TorteVan.Common;
using TorteVan.Common.DB;

namespace TorteVan.Areas.Student.Models
{
    public class StudentVM : IModel<Common.DB.Student, StudentVM>
    {
        public StudentVM()
        {
            // Starts empty, so a model built without an entity has a non-null registration list.
            ClassRegistrations = new List<ClassRegVM>();

            mappings = new ObjMappings<Common.DB.Student, StudentVM>();
            // Maps each of the entity's registrations to a ClassRegVM for the ClassRegistrations
            // property.
            mappings.Add(x => x.ClassRegistrations
                    .Select(y => new ClassRegVM(y))
                    .ToList(), x => x.ClassRegistrations);
            // FullName is derived, not edited: initials "A.B.", first name John and last name
            // Smith give "A.B. John Smith".
            mappings.Add(x => x.Initials + " " + x.FirstName + " " + x.LastName, x => x.FullName);
        }

        public ObjMappings<Common.DB.Student, StudentVM> mappings { get; set; }

        public StudentVM(Common.DB.Student obj) : this()
        {
            this.SetEntity(obj);
        }

        public int StudentID { get; set; }

        [DisplayName("RFID No")]
        [Required]
        public string RFID { get; set; }

        /// <summary>
        /// Each initial is a capital letter and a dot: "A.B." passes, while "AB" and "a." fail.
        /// </summary>
        [Required]
        [RegularExpression("^(?:[A-Z]\\.)+$", ErrorMessage = "Invalid")]
        public string Initials { get; set; }

        /// <summary>
        /// Needs a capital and then at least one letter or hyphen, so a one-letter name such as "J"
        /// fails.
        /// </summary>
        [DisplayName("First Name")]
        [Required]
        [RegularExpression("^[A-Z][-a-zA-Z]+$", ErrorMessage = "Invalid")]
        public string FirstName { get; set; }

        [DisplayName("Last Name")]
        [Required]
        [RegularExpression("^[A-Z][-a-zA-Z]+$", ErrorMessage = "Invalid")]
        public string LastName { get; set; }

        [DisplayName("Student Name")]
        public string FullName { get; set; }

        public Gender Gender { get; set; }

        [DisplayName("Date of Birth")]
        [Required]
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime DateOfBirth { get; set; }

        [DataType(DataType.MultilineText)]
        [Required]
        public string Address { get; set; }

        /// <summary>
        /// An apostrophe may follow the first capital, as in "O'Neil", and spaces are allowed after
        /// it.
        /// </summary>
        [DisplayName("Guardian Name")]
        [Required]
        [RegularExpression("^[A-Z]'?[- a-zA-Z]+$", ErrorMessage = "Invalid")]
        public string GuardianName { get; set; }

        /// <summary>
        /// Exactly ten digits starting with 0, such as "0712345678".
        /// </summary>
        [DisplayName("Contact No")]
        [Required]
        [RegularExpression("^(0\\d{9})$", ErrorMessage = "Invalid Number")]
        public string ContactNo { get; set; }

        [DisplayName("School Name")]
        [Required]
        [RegularExpression("^[A-Z]'?[- a-zA-Z]+$", ErrorMessage = "Invalid")]
        public string SchoolName { get; set; }

        [DisplayName("Student Category")]
        public Common.StuCategory StudCategory { get; set; }

        public string CreatedBy { get; set; }

        public DateTime CreatedDate { get; set; }

        public string ModifiedBy { get; set; }

        public DateTime? ModifiedDate { get; set; }

        public byte[] RowVersion { get; set; }

        public virtual ICollection<ClassRegVM> ClassRegistrations { get; set; }

        public virtual ICollection<StudentPayment> StudentPayments { get; set; }
    }
}
