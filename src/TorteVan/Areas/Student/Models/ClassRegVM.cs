/*
 * View models for the student area that pair database entities with display-ready properties: a
 * class registration, one payment detail line, and a student payment. Each type implements IModel
 * over its entity and builds an ObjMappings table in its parameterless constructor. The
 * constructor that takes an entity chains to that one first, then passes the entity to SetEntity.
 * ClassRegVM's table flattens the related class, lecturer, subject and student into plain values,
 * and wraps each payment detail in a StudentPaymentDetailVM built the same way; the other two
 * tables are empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Linq.Expressions;
using TorteVan.Common;
using TorteVan.Common.DB;

namespace TorteVan.Areas.Student.Models
{
    public class ClassRegVM : IModel<ClassRegistration, ClassRegVM>
    {
        public ClassRegVM()
        {
            // Starting with an empty list keeps StudentPaymentDetails non-null on instances
            // created through this constructor alone.
            this.StudentPaymentDetails = new List<StudentPaymentDetailVM>();

            // Each entry pairs an expression over the ClassRegistration entity (left) with the
            // ClassRegVM property it targets (right). The left-hand paths reach through the Class,
            // Lecturer, Subject and Student navigation properties. Names are joined with single
            // spaces, so Initials "A.", FirstName "B" and LastName "C" give "A. B C".
            mappings = new ObjMappings<ClassRegistration, ClassRegVM>()
            {
                { x => x.Class.Lecturer.Initials + " " + x.Class.Lecturer.FirstName + " " + x.Class.Lecturer.LastName, x => x.LecturerName },
                { x => x.Class.ClassCode, x => x.ClassCode },
                { x => x.Class.Description, x => x.Description },
                { x => x.Class.Category .ToEnumChar("") , x => x.Category },
                { x => x.Class.Type .ToEnumChar("")     , x => x.Type },
                { x => x.Class.DateOfConduct          , x => x.DateOfConduct },
                { x => x.Class.Subject.Name          , x => x.SubjectName },
                                
                { x => x.Student.Initials + " " + x.Student.FirstName + " " + x.Student.LastName, x => x.StudentName },
                { x => x.Student.RFID, x => x.RFIDNo },
                
                { x => x.StudentPaymentDetails.Select(y=> new StudentPaymentDetailVM(y) ).ToList(), x => x.StudentPaymentDetails },                
            };

        }

        /// <summary>
        /// Chaining to this() assigns the mappings and the payment list before SetEntity is called
        /// with obj.
        /// </summary>
        public ClassRegVM(ClassRegistration obj) : this()
        {
            this.SetEntity(obj);
        }



        /// <summary>
        /// Public and settable, so a caller can replace the table built in the constructor.
        /// </summary>
        public ObjMappings<ClassRegistration, ClassRegVM> mappings { get; set; }
        public int ClassRegID { get; set; }
        [DisplayName("Class")]
        public int ClassID { get; set; }
        [DisplayName("Student")]
        public int StudentID { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public Nullable<System.DateTime> ModifiedDate { get; set; }
        public byte[] RowVersion { get; set; }
        [DisplayName("Class Code")]
        public string ClassCode { get; set; }
        [DisplayName("Description")]        
        public string Description { get; set; }
        [DisplayName("Lecturer")]
        public string LecturerName { get; set; }
        [DisplayName("Subject")]
        public string SubjectName { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public DateOfConduct DateOfConduct { get; set; }
        [DisplayName("Student")]
        public string StudentName { get; set; }
        [DisplayName("Payment Receipt No")]
        public string PaymentReceiptNo { get; set; }
        [DisplayName("Total Amount")]
        public decimal TotalAmount { get; set; }
        public Nullable<System.DateTime> PaidDate { get; set; }
        public string Remark { get; set; }
        public int StudPaymentID { get; set; }

        [DisplayName("RFID")]
        public string RFIDNo { get; set; }

        public virtual Class Class { get; set; }
        public virtual Common.DB.Student Student { get; set; }
        /// <summary>
        /// Holds view models, not entities; the mapping converts each entity detail by calling the
        /// StudentPaymentDetailVM(StudentPaymentDetail) constructor.
        /// </summary>
        public virtual ICollection<StudentPaymentDetailVM> StudentPaymentDetails { get; set; }

        
    }

    public class StudentPaymentDetailVM : IModel<StudentPaymentDetail, StudentPaymentDetailVM>
    {
        

        public StudentPaymentDetailVM()
        {
            // No entries are added, so this table pairs no entity expressions with properties.
            mappings = new ObjMappings<StudentPaymentDetail, StudentPaymentDetailVM>()
            {
            };
        }

        /// <summary>
        /// As in ClassRegVM, chaining to this() creates the mappings before SetEntity receives obj.
        /// </summary>
        public StudentPaymentDetailVM(StudentPaymentDetail obj) : this()
        {
            this.SetEntity(obj);
        }


        public ObjMappings<StudentPaymentDetail, StudentPaymentDetailVM> mappings { get; set; }
        public int StudPayDetailsID { get; set; }
        public int StudPaymentID { get; set; }
        public int ClassRegID { get; set; }

        [DisplayName("Payment Type")]
        public Common.StudentPaymentType Type { get; set; }
        public decimal Amount { get; set; }
        [DisplayName("Paid Month")]
        public Nullable<Common.PaidMonth> PaidMonth { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public Nullable<System.DateTime> ModifiedDate { get; set; }
        public byte[] RowVersion { get; set; }
        public bool Paid { get; set; }

        public virtual ClassRegistration ClassRegistration { get; set; }
        public virtual StudentPayment StudentPayment { get; set; } 
    }

    public class StudentPaymentVM : IModel<StudentPayment, StudentPaymentVM>
    {

        public StudentPaymentVM()
        {
            // Left empty, like the detail model's table.
            mappings = new ObjMappings<StudentPayment, StudentPaymentVM>()
            {                
            };
        }

        public StudentPaymentVM(StudentPayment obj) : this()
        {
            this.SetEntity(obj);
        }

        public ObjMappings<StudentPayment, StudentPaymentVM> mappings { get; set; }
        public int StudPaymentID { get; set; }
        public int StudentID { get; set; }
        [DisplayName("Payment Receipt No")]
        public string PaymentReceiptNo { get; set; }
        
        [DisplayName("Total Amount")]
        public decimal TotalAmount { get; set; }
        
        [DisplayName("Paid Date")]
        public DateTime? PaidDate { get; set; }
        public string Remark { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public Nullable<System.DateTime> ModifiedDate { get; set; }
        public byte[] RowVersion { get; set; }
        /// <summary>
        /// Unlike ClassRegVM, this collection holds StudentPaymentDetail entities rather than
        /// StudentPaymentDetailVM instances, and neither constructor here assigns it.
        /// </summary>
        public virtual ICollection<StudentPaymentDetail> StudentPaymentDetails { get; set; }
        
        public virtual Common.DB.Student Student { get; set; } 
        
    }



}
