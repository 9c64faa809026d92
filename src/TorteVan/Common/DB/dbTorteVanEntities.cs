/*
 * Exposes one DbSet per entity table to Entity Framework 6, over the connection string named
 * dbTorteVanEntities in the config file. The constructor enables lazy loading, so an entity's
 * virtual navigation properties query the database when first read, and that only works while the
 * context is undisposed.
 */
using System.Data.Entity;

namespace TorteVan.Common.DB
{
    /// <summary>
    /// Code first over the existing tables: no initializer, so the schema is never created or
    /// checked from here.
    /// </summary>
    public class dbTorteVanEntities : DbContext
    {
        static dbTorteVanEntities()
        {
            Database.SetInitializer<dbTorteVanEntities>(null);
        }

        /// <summary>
        /// The "name=" form makes EF require that config entry and fail when it is missing, instead
        /// of building a connection by convention.
        /// </summary>
        public dbTorteVanEntities() : base("name=dbTorteVanEntities")
        {
            Configuration.LazyLoadingEnabled = true;
        }

        public virtual DbSet<Student> Students { get; set; }
        public virtual DbSet<Lecturer> Lecturers { get; set; }
        public virtual DbSet<Class> Classes { get; set; }
        public virtual DbSet<ClassRegistration> ClassRegistrations { get; set; }
        public virtual DbSet<StudentPayment> StudentPayments { get; set; }
        public virtual DbSet<StudentPaymentDetail> StudentPaymentDetails { get; set; }
        public virtual DbSet<LecturerPayment> LecturerPayments { get; set; }
        public virtual DbSet<LecturerPaymentDetail> LecturerPaymentDetails { get; set; }
        public virtual DbSet<LecturerRate> LecturerRates { get; set; }
        public virtual DbSet<Subject> Subjects { get; set; }
        public virtual DbSet<Hall> Halls { get; set; }
        public virtual DbSet<Employee> Employees { get; set; }
        public virtual DbSet<Role> Roles { get; set; }
    }
}
