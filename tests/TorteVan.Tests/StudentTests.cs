/*
 * Drives student registration, class registrations and fee payments over HTTP. Class lines go
 * through ChildCreate, ChildEdit and ChildDelete against the form object opened by Create or Edit.
 * Fee lines go through ChildPaymentCreate and ChildPaymentEdit against the Payments page opened
 * for one class registration. In both cases the parent post stores the lines. Ids come from
 * regexes over rendered pages, and RowVersion and StudPaymentID are read from hidden inputs and
 * sent back.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace TorteVan.Tests
{
    public class StudentTests
    {
        const string Reg = "/Student/StudentReg/";

        /// <summary>
        /// The rfid tells students apart, and the details page shows the name as "A.B. Nimal
        /// Perera", or with another firstName after an edit.
        /// </summary>
        static (string, object)[] Student(string rfid, int id = 0, string rowVersion = "", string firstName = "Nimal") => new (string, object)[]
        {
            ("StudentID", id), ("RowVersion", rowVersion), ("RFID", rfid), ("Initials", "A.B."), ("FirstName", firstName), ("LastName", "Perera"),
            ("Gender", "Male"), ("StudCategory", "Local"), ("DateOfBirth", "2010-05-01"), ("Address", "1 Main Street"),
            ("GuardianName", "Sunil Perera"), ("ContactNo", "0771234567"), ("SchoolName", "Royal College"),
        };

        /// <summary>
        /// Allows other attributes between name and value, and HTML-decodes the value so it is
        /// posted back without the page's encoding. With no match it answers an empty string.
        /// </summary>
        static string Value(string html, string name) => WebUtility.HtmlDecode(Regex.Match(html, "name=\"" + name + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value);

        /// <summary>
        /// Singleline lets .*? span lines between the anchor and the id. With no match, int.Parse
        /// throws.
        /// </summary>
        static int Id(string html, string pattern) => int.Parse(Regex.Match(html, pattern, RegexOptions.Singleline).Groups[1].Value);

        /// <summary>
        /// The tests index up to c[3], so at least four classes must exist.
        /// </summary>
        internal static async Task<(int Id, string Code)[]> Classes(App app)
        {
            var rows = JsonDocument.Parse(await app.PostText("/Base/Data/GetClass", ("pageSize", 100))).RootElement.GetProperty("rows");
            return rows.EnumerateArray().Select(r => (r.GetProperty("ClassID").GetInt32(), r.GetProperty("ClassCode").GetString())).ToArray();
        }

        /// <summary>
        /// studentId 0 adds to a student not yet saved. An accepted line answers content containing
        /// "ChildIndex".
        /// </summary>
        static async Task<string> AddClass(App app, int classId, int studentId = 0)
            => await app.PostText(Reg + "ChildCreate", ("ClassRegID", 0), ("StudentID", studentId), ("ClassID", classId));

        /// <summary>Registers a student with the given classes the way the Create page does; returns the new StudentID.</summary>
        internal static async Task<int> Register(App app, string rfid, params int[] classIds)
        {
            await app.Page(Reg + "Create");
            // Opens the editable class list for the unsaved student (id 0) before lines are added.
            await app.Page(Reg + "ChildIndex/0?isToEdit=true");
            foreach (var c in classIds) Assert.Contains("ChildIndex", await AddClass(app, c));
            Assert.Equal(HttpStatusCode.Redirect, (await app.Post(Reg + "Create", Student(rfid))).StatusCode);
            // Lists students newest first and takes the first Details link after the rfid's cell.
            return Id(await app.Page("/Student/StudentReg?sortBy=StudentID&inReverse=true&pageSize=100"), rfid + "</td>.*?Details/(\\d+)");
        }

        /// <summary>
        /// id 0 creates a fee line, and any other id edits that line. Admission fees pass an empty
        /// month.
        /// </summary>
        internal static async Task<string> AddFee(App app, int classRegId, string type, string month, decimal amount, int id = 0)
            => await app.PostText(Reg + (id == 0 ? "ChildPaymentCreate" : "ChildPaymentEdit"), ("StudPayDetailsID", id), ("ClassRegID", classRegId), ("Type", type), ("PaidMonth", month), ("Amount", amount));

        /// <summary>A new student with one class, and the Payments page of that registration opened; returns (StudentID, ClassRegID).</summary>
        internal static async Task<(int, int)> OpenPayments(App app)
        {
            var sid = await Register(app, "R" + App.Unique(), (await Classes(app))[0].Id);
            // The details page links each class registration as PaymentDetails/{ClassRegID}.
            var cr = Id(await app.Page(Reg + "Details/" + sid), "PaymentDetails/(\\d+)");
            // Opening Payments for the registration sets up the payment form that AddFee posts
            // lines into.
            await app.Page(Reg + "Payments/" + cr);
            return (sid, cr);
        }

        [Fact]
        public async Task RegisterStudentWithTwoClasses()
        {
            var app = new App();
            var c = await Classes(app);
            var rfid = "R" + App.Unique();
            var id = await Register(app, rfid, c[0].Id, c[1].Id);
            var html = await app.Page(Reg + "Details/" + id);
            Assert.Contains(rfid, html);
            Assert.Contains("A.B. Nimal Perera", html);
            Assert.Contains(c[0].Code, html);
            Assert.Contains(c[1].Code, html);
            // One PaymentDetails link per registration, so two classes give two links.
            Assert.Equal(2, Regex.Matches(html, "PaymentDetails/\\d+").Count);
        }

        [Fact]
        public async Task EditRegistrationsThenDelete()
        {
            var app = new App();
            var c = await Classes(app);
            var rfid = "R" + App.Unique();
            var id = await Register(app, rfid, c[0].Id, c[1].Id);
            var edit = await app.Page(Reg + "Edit/" + id);
            var list = await app.Page(Reg + "ChildIndex/" + id + "?isToEdit=true");
            // The student is saved, so its registrations have positive ids and the pattern needs
            // no minus sign.
            var regs = Regex.Matches(list, "ChildEdit/(\\d+)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, regs.Length);
            Assert.Contains("ChildIndex", await app.PostText(Reg + "ChildDelete/" + regs[0]));
            // Moves the second registration to class c[2], while c[3] is added next.
            Assert.Contains("ChildIndex", await app.PostText(Reg + "ChildEdit", ("ClassRegID", regs[1]), ("StudentID", id), ("ClassID", c[2].Id)));
            Assert.Contains("ChildIndex", await AddClass(app, c[3].Id, id));
            var res = await app.Post(Reg + "Edit/" + id, Student(rfid, id, Value(edit, "RowVersion"), "Kamal"));
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            var html = await app.Page(Reg + "Details/" + id);
            Assert.Contains("A.B. Kamal Perera", html);
            // Wrapping codes in <td> matches whole cells only, not codes that appear inside longer
            // text.
            foreach (var k in new[] { 2, 3 }) Assert.Contains("<td>" + c[k].Code + "</td>", html);
            foreach (var k in new[] { 0, 1 }) Assert.DoesNotContain("<td>" + c[k].Code + "</td>", html);
            res = await app.Post(Reg + "Delete", ("StudentID", id), ("RowVersion", Value(html, "RowVersion")));
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            // After deletion the details page answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await app.Get(Reg + "Details/" + id)).StatusCode);
        }

        [Fact]
        public async Task TakeAndEditPayment()
        {
            var app = new App();
            var (sid, cr) = await OpenPayments(app);
            Assert.Contains("ChildPaymentIndex", await AddFee(app, cr, "AdmissionFee", "", 500));
            Assert.Contains("ChildPaymentIndex", await AddFee(app, cr, "ClassFee", "March", 1000));
            // StudPaymentID 0 and an empty RowVersion create a new payment. TotalAmount 1500 is
            // 500 + 1000, and success redirects to PaymentEdit for the registration.
            var res = await app.Post(Reg + "Payments", ("StudentID", sid), ("ClassRegID", cr), ("StudPaymentID", 0), ("RowVersion", ""), ("PaymentReceiptNo", "PR-1"), ("TotalAmount", 1500), ("Remark", "first"));
            Assert.EndsWith("PaymentEdit/" + cr, res.Headers.Location.ToString());

            var page = await app.Page(Reg + "PaymentEdit/" + cr);
            Assert.Contains("PR-1", page);
            // The ChildPaymentEdit id follows the text "March", and the pattern admits a negative
            // id.
            var line = Id(await app.Page(Reg + "ChildPaymentIndex/" + cr + "?isToEdit=true"), "March.*?ChildPaymentEdit/(-?\\d+)");
            Assert.Contains("ChildPaymentIndex", await AddFee(app, cr, "ClassFee", "April", 1200, line));
            // The total becomes 1700 = 500 + 1200 once March is replaced by April. StudPaymentID
            // and RowVersion come from the PaymentEdit page.
            res = await app.Post(Reg + "Payments", ("StudentID", sid), ("ClassRegID", cr), ("StudPaymentID", Value(page, "StudPaymentID")), ("RowVersion", Value(page, "RowVersion")), ("PaymentReceiptNo", "PR-2"), ("TotalAmount", 1700), ("Remark", "edited"));
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);

            var details = await app.Page(Reg + "ChildPaymentIndex/" + cr + "?isDetail=true");
            // The type "AdmissionFee" is shown as "Admission Fee".
            Assert.Contains("Admission Fee", details);
            Assert.Contains("April", details);
            Assert.DoesNotContain("March", details);
            Assert.Contains("1,700.00", details);
            Assert.Contains("PR-2", await app.Page(Reg + "PaymentEdit/" + cr));
        }

        [Fact]
        public async Task RfidMustBeGivenAndUnique()
        {
            var app = new App();
            var rfid = "R" + App.Unique();
            await Register(app, rfid);
            await app.Page(Reg + "Create");
            Assert.Contains("RFID No already Exist", await app.PostText(Reg + "Create", Student(rfid)));
            // An empty RFID fails the required-field check.
            Assert.Contains("The RFID No field is required.", await app.PostText(Reg + "Create", Student("")));
        }

        [Fact]
        public async Task CreateWhoseSessionObjectIsGoneStoresNothing()
        {
            // As after the session expired: the form's object is gone, the save fails, and no student stays.
            var app = new App();
            await app.Page("/Lecturer/LecturerReg/Create");
            var rfid = "R" + App.Unique();
            // The lecturer Create page was opened last, so this student post finds no student form
            // object and nothing is saved.
            await app.Post(Reg + "Create", Student(rfid));
            Assert.DoesNotContain(rfid, await app.Page(Reg + "?sortBy=StudentID&inReverse=true&pageSize=100"));
        }

        [Fact]
        public async Task ClassMustBeChosenOnce()
        {
            var app = new App();
            var c = await Classes(app);
            await app.Page(Reg + "Create");
            await app.Page(Reg + "ChildIndex/0?isToEdit=true");
            Assert.Contains("ChildIndex", await AddClass(app, c[0].Id));
            // The same class twice is refused, and class 0 is refused too.
            Assert.Contains("Class already added.", await AddClass(app, c[0].Id));
            Assert.Contains("Class should be selected.", await AddClass(app, 0));
        }

        [Fact]
        public async Task FeeLinesAndTotalAreChecked()
        {
            var app = new App();
            var (sid, cr) = await OpenPayments(app);
            Assert.Contains("ChildPaymentIndex", await AddFee(app, cr, "AdmissionFee", "", 500));
            // A second admission fee is refused, as are a repeated month and a zero amount.
            Assert.Contains("Admision Fee Already Paid.", await AddFee(app, cr, "AdmissionFee", "", 500));
            Assert.Contains("ChildPaymentIndex", await AddFee(app, cr, "ClassFee", "May", 1000));
            Assert.Contains("This Month Fee Already Paid.", await AddFee(app, cr, "ClassFee", "May", 1000));
            Assert.Contains("Amount Cannot be Zero or Minus.", await AddFee(app, cr, "ClassFee", "June", 0));
            // An empty receipt number and a zero total are both reported in the same re-rendered
            // page.
            var html = await app.PostText(Reg + "Payments", ("StudentID", sid), ("ClassRegID", cr), ("StudPaymentID", 0), ("PaymentReceiptNo", ""), ("TotalAmount", 0));
            Assert.Contains("Total Amount Cannot be zero or minus.", html);
            Assert.Contains("Payment Receipt No Cannot be Empty.", html);
        }

        [Fact]
        public async Task StaleRowVersionOnEditIsRefused()
        {
            var app = new App();
            var rfid = "R" + App.Unique();
            var id = await Register(app, rfid);
            var edit = await app.Page(Reg + "Edit/" + id);
            // The first edit succeeds and changes the stored RowVersion.
            Assert.Equal(HttpStatusCode.Redirect, (await app.Post(Reg + "Edit/" + id, Student(rfid, id, Value(edit, "RowVersion"), "Kamal"))).StatusCode);
            await app.Page(Reg + "Edit/" + id);
            // This post reuses the old RowVersion after the page reload, so it is refused and
            // Kamal stays.
            var html = await app.PostText(Reg + "Edit/" + id, Student(rfid, id, Value(edit, "RowVersion"), "Sunil"));
            Assert.Contains("modified by another user", html);
            Assert.Contains("A.B. Kamal Perera", await app.Page(Reg + "Details/" + id));
        }

        [Fact]
        public async Task PaymentsListSortsThroughTheMappings()
        {
            var app = new App();
            await Register(app, "R" + App.Unique(), (await Classes(app))[0].Id);
            // Reads the first three cells of each row, where cell 1 holds the student name and
            // cell 3 the class code.
            async Task<List<string>> Column(string query, int column) => Regex.Matches(await app.Page("/Student/StudentPayments?" + query),
                "<tr><td>(.*?)</td><td>(.*?)</td><td>(.*?)</td>").Select(m => m.Groups[column].Value).ToList();

            // StudentName and ClassCode are mapped from the student and the class; an unknown key keeps the default.
            var names = await Column("pageSize=1000", 1);
            Assert.Equal(names.OrderBy(x => x, System.StringComparer.Ordinal), names);
            // An unknown sort key gives the same order as the default.
            Assert.Equal(names, await Column("pageSize=1000&sortBy=Nope", 1));
            var codes = await Column("pageSize=1000&sortBy=ClassCode&inReverse=true", 3);
            Assert.Equal(codes.OrderByDescending(x => x, System.StringComparer.Ordinal), codes);
            // A startIndex far past the end restarts at the first page.
            Assert.Equal(names.Take(1), await Column("pageSize=1&startIndex=100000", 1));
        }
    }
}
