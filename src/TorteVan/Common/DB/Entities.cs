/*
 * Defines the entities that the Entity Framework context maps to tables. Students register for
 * classes, and each class has one subject and one lecturer. Student payments and lecturer payments
 * are each a header row with detail rows under it. An int property named like a related entity's
 * key, next to a virtual navigation property, is the foreign key EF pairs with that navigation by
 * convention. The navigations load on first read because the context enables lazy loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TorteVan.Common.DB
{
    public class Student
    {
        public int StudentID { get; set; }
        public string RFID { get; set; }
        public string Initials { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Gender Gender { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string Address { get; set; }
        public string GuardianName { get; set; }
        public string ContactNo { get; set; }
        public string SchoolName { get; set; }
        public StuCategory StudCategory { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        /// <summary>
        /// Nullable while CreatedDate is not, so a row that was never edited can leave both
        /// Modified fields empty.
        /// </summary>
        public DateTime? ModifiedDate { get; set; }
        /// <summary>
        /// Set by the database on each insert and update. EF puts the loaded value in the WHERE
        /// clause of every update and delete, so if another user saved first, no row matches and
        /// SaveChanges throws DbUpdateConcurrencyException, which
        /// BaseController.ShowConcurrencyErrors reports. The other [Timestamp] columns below work
        /// the same way.
        /// </summary>
        [Timestamp]
        public byte[] RowVersion { get; set; }

        /// <summary>
        /// Virtual so that EF can override it in a proxy that loads the matching rows on first
        /// access; that load needs the context to be still undisposed.
        /// </summary>
        public virtual ICollection<ClassRegistration> ClassRegistrations { get; set; }
        public virtual ICollection<StudentPayment> StudentPayments { get; set; }
    }

    public class Lecturer
    {
        public int LecturerID { get; set; }
        public Title Title { get; set; }
        public string Initials { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string NICNo { get; set; }
        public string ContactNo { get; set; }
        public string Email { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        [Timestamp]
        public byte[] RowVersion { get; set; }

        public virtual ICollection<Class> Classes { get; set; }
        public virtual ICollection<LecturerPayment> LecturerPayments { get; set; }
        public virtual ICollection<LecturerRate> LecturerRates { get; set; }
    }

    /// <summary>
    /// A class taught by one lecturer in one subject. SubjectID and LecturerID are the foreign keys
    /// behind the Subject and Lecturer navigations, and ClassRegistrations holds the enrollments.
    /// </summary>
    public class Class
    {
        public int ClassID { get; set; }
        public string ClassCode { get; set; }
        public string Description { get; set; }
        public int SubjectID { get; set; }
        public int LecturerID { get; set; }
        public ClassCategory Category { get; set; }
        public ClassType Type { get; set; }
        public DateOfConduct DateOfConduct { get; set; }
        public decimal AdmissionFee { get; set; }
        public decimal MonthlyFee { get; set; }

        public virtual Subject Subject { get; set; }
        public virtual Lecturer Lecturer { get; set; }
        public virtual ICollection<ClassRegistration> ClassRegistrations { get; set; }
    }

    /// <summary>
    /// Links one Student to one Class through StudentID and ClassID. Student payment details point
    /// at this row rather than at the class, so each payment line is tied to an enrollment.
    /// </summary>
    public class ClassRegistration
    {
        /// <summary>
        /// [Key] is needed because ClassRegID matches neither ID nor ClassRegistrationID, the names
        /// EF looks for; without it the entity has no key and building the model fails.
        /// </summary>
        [Key]
        public int ClassRegID { get; set; }
        public int ClassID { get; set; }
        public int StudentID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        [Timestamp]
        public byte[] RowVersion { get; set; }

        public virtual Class Class { get; set; }
        public virtual Student Student { get; set; }
        public virtual ICollection<StudentPaymentDetail> StudentPaymentDetails { get; set; }
    }

    /// <summary>
    /// Header of one payment by a student, with its receipt number and total. The items paid are
    /// the StudentPaymentDetails whose StudPaymentID equals this key.
    /// </summary>
    public class StudentPayment
    {
        /// <summary>
        /// Marked for the same reason as ClassRegID, as are StudPayDetailsID, LecPaymentID and
        /// LecPayDetailsID below.
        /// </summary>
        [Key]
        public int StudPaymentID { get; set; }
        public int StudentID { get; set; }
        public string PaymentReceiptNo { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime? PaidDate { get; set; }
        public string Remark { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        [Timestamp]
        public byte[] RowVersion { get; set; }

        public virtual Student Student { get; set; }
        public virtual ICollection<StudentPaymentDetail> StudentPaymentDetails { get; set; }
    }

    /// <summary>
    /// One paid item. StudPaymentID points at its header and ClassRegID at the enrollment it pays
    /// for; EF pairs these with the StudentPayment and ClassRegistration navigations because the
    /// names match those entities' keys. PaidMonth is nullable, so an item need not name a month.
    /// </summary>
    public class StudentPaymentDetail
    {
        [Key]
        public int StudPayDetailsID { get; set; }
        public int StudPaymentID { get; set; }
        public int ClassRegID { get; set; }
        public StudentPaymentType Type { get; set; }
        public decimal Amount { get; set; }
        public PaidMonth? PaidMonth { get; set; }
        public bool Paid { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        [Timestamp]
        public byte[] RowVersion { get; set; }

        public virtual ClassRegistration ClassRegistration { get; set; }
        public virtual StudentPayment StudentPayment { get; set; }
    }

    public class LecturerPayment
    {
        [Key]
        public int LecPaymentID { get; set; }
        public int LecturerID { get; set; }
        public string PaymentReceiptNo { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime? PaidDate { get; set; }
        public string Remark { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        [Timestamp]
        public byte[] RowVersion { get; set; }

        public virtual Lecturer Lecturer { get; set; }
        public virtual ICollection<LecturerPaymentDetail> LecturerPaymentDetails { get; set; }
    }

    /// <summary>
    /// One item of a lecturer payment, for one class and one rate row. PaidStudentCount and
    /// LectureRate are stored on this row itself, so they keep the values saved with it even if the
    /// LecturerRate row changes later.
    /// </summary>
    public class LecturerPaymentDetail
    {
        [Key]
        public int LecPayDetailsID { get; set; }
        public int LecPaymentID { get; set; }
        public int ClassID { get; set; }
        public int LecturerRateID { get; set; }
        public decimal Amount { get; set; }
        public int PaidStudentCount { get; set; }
        public decimal LectureRate { get; set; }
        public PaidMonth? MonthForPay { get; set; }
        public bool Paid { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        [Timestamp]
        public byte[] RowVersion { get; set; }

        public virtual Class Class { get; set; }
        public virtual LecturerPayment LecturerPayment { get; set; }
        public virtual LecturerRate LecturerRate { get; set; }
    }

    public class LecturerRate
    {
        public int LecturerRateID { get; set; }
        public int LecturerID { get; set; }
        public int SubjectID { get; set; }
        public decimal PaymentRate { get; set; }
        public string Remark { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        [Timestamp]
        public byte[] RowVersion { get; set; }

        public virtual Lecturer Lecturer { get; set; }
        public virtual Subject Subject { get; set; }
    }

    /// <summary>
    /// Subject, Hall, Employee and Role have no RowVersion, so updates to them are not checked for
    /// concurrent edits.
    /// </summary>
    public class Subject
    {
        public int SubjectID { get; set; }
        public string Name { get; set; }
        public SubjectCategory Category { get; set; }
    }

    public class Hall
    {
        public int HallID { get; set; }
        public string HallName { get; set; }
        public int StudentCapacity { get; set; }
    }

    public class Employee
    {
        public int EmployeeID { get; set; }
        public string Initials { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string NICNo { get; set; }
    }

    public class Role
    {
        public int RoleID { get; set; }
        public string Name { get; set; }
    }
}
