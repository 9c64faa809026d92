/*
 * Shared enumerations for log message kinds, alert styles, staff roles, student and class
 * attributes, currencies, titles, months and payment types, plus one generic interface typed by
 * entity and model. Most enum members carry System.ComponentModel Description attributes that hold
 * a readable label separate from the member name.
 */
using System.ComponentModel;


namespace TorteVan.Common
{
    /// <summary>
    /// Values are implicit and follow declaration order, so Error is 0, Warning is 1 and Info is 2.
    /// </summary>
    public enum Log4NetMsgType
    {
        Error,
        Warning,
        Info
    }

    /// <summary>
    /// Member names are lowercase, so ToString returns "success", "info", "warning" or "danger" as
    /// written.
    /// </summary>
    public enum AlertStyles
    {
        success,
        info,
        warning,
        danger
    }

    public enum EmpDesignation
    {
        [Description("Manager")]
        Manager,
        [Description("Cashier")]
        Cashier,
        [Description("Receptionist")]
        Receptionist,
        [Description("System Administrator")]
        SystemAdministrator
    }

    /// <summary>
    /// Values are set explicitly so Active maps to 1 and Inactive to 0, and default(ActiveState) is
    /// Inactive.
    /// </summary>
    public enum ActiveState
    {
        [Description("Active")]
        Active = 1,
        [Description("Inactive")]
        Inactive = 0
    }

    public enum Gender
    {
        [Description("Male")]
        Male,

        [Description("Female")]
        Female
    }

    /// <summary>
    /// Implicit values follow declaration order, from AdvancedLevel at 0 and Grade_11 at 1 down to
    /// Grade_1 at 11, so inserting a member shifts every later number.
    /// </summary>
    public enum ClassCategory
    {
        [Description("AdvancedLevel")]
        AdvancedLevel,
        [Description("Grade 11")]
        Grade_11,
        [Description("Grade 10")]
        Grade_10,
        [Description("Grade 9")]
        Grade_9,
        [Description("Grade 8")]
        Grade_8,
        [Description("Grade 7")]
        Grade_7,
        [Description("Grade 6")]
        Grade_6,
        [Description("Grade 5")]
        Grade_5,
        [Description("Grade 4")]
        Grade_4,
        [Description("Grade 3")]
        Grade_3,
        [Description("Grade 2")]
        Grade_2,
        [Description("Grade 1")]
        Grade_1
    }

    /// <summary>
    /// Monday is 0 and Sunday is 6 here, unlike System.DayOfWeek where Sunday is 0 and Monday is 1,
    /// so casting between the two shifts each day.
    /// </summary>
    public enum DateOfConduct
    {
        [Description("Monday")]
        Monday,
        [Description("Tuesday")]
        Tuesday,
        [Description("Wednesday")]
        Wednesday,
        [Description("Thursday")]
        Thursday,
        [Description("Friday")]
        Friday,
        [Description("Saturday")]
        Saturday,
        [Description("Sunday")]
        Sunday
    }

    public enum ClassType
    {
        [Description("Theory")]
        Theory,
        [Description("Revision")]
        Revision,
        [Description("Paper")]
        Paper
    }

    public enum Currency
    {
        [Description("Australian Dollar")]
        Australiandollar,
        [Description("Brazilian Real")]
        Brazilianreal,
        [Description("Canadian Dollar")]
        CanadianDollar,
        [Description("Chinese Yuan")]
        ChineseYuan,
        [Description("Indian Rupee")]
        IndianRupee,
        [Description("Japanese Yen")]
        JapaneseYen,
        [Description("Singapore Dollar")]
        SingaporeDollar,
        [Description("SriLankan Rupee")]
        SriLankanRupee,
        [Description("US Dollar")]
        USDollar
    }

    /// <summary>
    /// Implementers expose a settable mappings property whose ObjMappings type is parameterised by
    /// the same entity and model types as the interface.
    /// </summary>
    public interface IModel<Tentity, Tmodel>
    {
        ObjMappings<Tentity, Tmodel> mappings { get; set; }
    }

    public enum Title
    {
        [Description("Mr")]
        Mr,
        [Description("Mrs")]
        Mrs,
        [Description("Miss")]
        Miss,
        [Description("Dr")]
        Dr,
        [Description("Prof")]
        Prof
    }

    /// <summary>
    /// January is 0 and December is 11, one less than DateTime.Month, so a month number needs 1
    /// subtracted before it is cast here.
    /// </summary>
    public enum PaidMonth
    {
        [Description("January")]
        January,
        [Description("February")]
        February,
        [Description("March")]
        March,
        [Description("April")]
        April,
        [Description("May")]
        May,
        [Description("June")]
        June,
        [Description("July")]
        July,
        [Description("August")]
        August,
        [Description("September")]
        September,
        [Description("October")]
        October,
        [Description("November")]
        November,
        [Description("December")]
        December
    }

    /// <summary>
    /// GetClassFee reads 0 as the admission fee and 1 as the monthly class fee.
    /// </summary>
    public enum StudentPaymentType
    {
        [Description("Admission Fee")]
        AdmissionFee = 0,
        [Description("Class Fee")]
        ClassFee = 1
    }

    /// <summary>
    /// Local is 0 and Foreign is 1, so Local is the default value.
    /// </summary>
    public enum StuCategory
    {
        [Description("Local")]
        Local,
        [Description("Foreign")]
        Foreign
    }

    public enum SubjectCategory
    {
        [Description("Science")]
        Science,
        [Description("Commerce")]
        Commerce,
        [Description("Arts")]
        Arts,
        [Description("Technology")]
        Technology
    }
}
