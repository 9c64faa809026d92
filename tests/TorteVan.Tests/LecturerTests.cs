/*
 * Drives the lecturer registration and lecturer payment pages over HTTP through an App instance.
 * It checks results by matching text in the returned HTML or JSON. Child lines (subject rates and
 * payment lines) are posted to ChildCreate, ChildEdit and ChildDelete, and they land in the form
 * object that the parent's Create or Edit page opened. They are stored only when that parent form
 * is posted, so each flow opens the parent page first and posts it last. New ids are found
 * afterwards through the /Base/Data lookups or by regex over list pages. RowVersion values scraped
 * from rendered pages are sent back on Edit and Delete.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace TorteVan.Tests
{
    public class LecturerTests
    {
        /// <summary>
        /// These are route prefixes joined with action names, so Reg + "Edit/" + 5 gives
        /// "/Lecturer/LecturerReg/Edit/5".
        /// </summary>
        private const string Reg = "/Lecturer/LecturerReg/", Pay = "/Lecturer/LecturePayment/";

        private static (string, object)[] Lecturer(string first, int id = 0, string rowVersion = "", string address = "2 Hill Street") => new (string, object)[]
        {
            ("LecturerID", id), ("RowVersion", rowVersion), ("Title", "Dr"), ("Initials", "K."), ("FirstName", first), ("LastName", "Silva"),
            ("Address", address), ("NICNo", "NIC" + first), ("ContactNo", "0771234567"), ("Email", first + "@example.com")
        };

        /// <summary>
        /// Formats money the way the details pages show it, with group separators and two decimals
        /// under the invariant culture: 1001 becomes "1,001.00".
        /// </summary>
        private static string Money(int x) => x.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// The pattern depends on the attributes appearing in the exact order name, type, value.
        /// With no match, Groups[1].Value is an empty string.
        /// </summary>
        private static string RowVersion(string html) => Regex.Match(html, "name=\"RowVersion\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value;

        /// <summary>
        /// A re-rendered HTML form instead of JSON makes JsonDocument.Parse throw, failing the test
        /// at that call.
        /// </summary>
        private static async Task<JsonElement> Json(App app, string path, params (string, object)[] fields)
            => JsonDocument.Parse(await app.PostText(path, fields)).RootElement;

        /// <summary>
        /// Adds pageSize 100 so that one call returns up to 100 rows, and answers just the "rows"
        /// array.
        /// </summary>
        private static async Task<List<JsonElement>> Rows(App app, string lookup, params (string, object)[] fields)
            => (await Json(app, "/Base/Data/" + lookup, fields.Append(("pageSize", 100)).ToArray())).GetProperty("rows").EnumerateArray().ToList();

        /// <summary>Registers a lecturer with a rate for each subject and answers its id.</summary>
        internal static async Task<int> Register(App app, string first, params int[] subjects)
        {
            // Opening Create first sets up the form object that the ChildCreate posts below add
            // their rates to. CreateWhoseSessionObjectIsGoneStoresNothing shows the save stores
            // nothing when another module's page was opened instead.
            await app.Page(Reg + "Create");
            foreach (var s in subjects)
            {
                // LecturerID is 0 because the lecturer is not saved yet. The rate 1000 + subject
                // id makes each rate recognisable on the details page, e.g. subject 4 gives 1004,
                // shown as "1,004.00".
                var res = await Json(app, Reg + "ChildCreate", ("LecturerRateID", 0), ("LecturerID", 0), ("SubjectID", s), ("PaymentRate", 1000 + s), ("Remark", "r" + s));
                Assert.Contains("ChildIndex", res.GetProperty("Url").GetString());
            }
            // A successful Create redirects, while a validation failure re-renders the form, so
            // this assertion fails.
            Assert.Equal(HttpStatusCode.Redirect, (await app.Post(Reg + "Create", Lecturer(first))).StatusCode);
            // The filter may match more than one lecturer, so Max takes the highest id, the one
            // most recently added.
            return (await Rows(app, "GetLecturer", ("filter", first.ToLower()))).Max(r => r.GetProperty("LecturerID").GetInt32());
        }

        /// <summary>
        /// The tests index up to s[2], so at least three subjects must exist.
        /// </summary>
        private static async Task<List<int>> Subjects(App app) => (await Rows(app, "GetSubject")).Select(r => r.GetProperty("SubjectID").GetInt32()).ToList();

        [Fact]
        public async Task LecturerIsRegisteredEditedAndDeleted()
        {
            var app = new App();
            var s = await Subjects(app);
            var first = "K" + App.Unique();
            var id = await Register(app, first, s[0], s[1]);

            var details = await app.Page(Reg + "Details/" + id);
            Assert.Contains(first, details);
            Assert.Contains(Money(1000 + s[0]), details);
            Assert.Contains(Money(1000 + s[1]), details);
            // A reversed FirstName sort with page size 1000 puts the lecturer on the single index
            // page.
            Assert.Contains(first, await app.Page(Reg + "?sortBy=FirstName&inReverse=true&pageSize=1000"));

            // Edit: the first rate changed, the second removed, a third added.
            var edit = await app.Page(Reg + "Edit/" + id);
            // isToEdit=true renders the rate list with ChildEdit links. The pattern admits a minus
            // sign because lines added in the session can carry negative ids, as RateNeedsASubject
            // edits line -1.
            var list = await (await app.Get(Reg + "ChildIndex/" + id + "?isToEdit=true")).Content.ReadAsStringAsync();
            var rateIds = Regex.Matches(list, "ChildEdit/(-?\\d+)").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, rateIds.Count);
            var form = await (await app.Get(Reg + "ChildEdit/" + rateIds[0])).Content.ReadAsStringAsync();
            // Reuses the subject the edit form has selected, so only the rate (777) and the remark
            // change.
            var changed = Regex.Match(form, "data-selected=\"(\\d+)\"").Groups[1].Value;
            await app.Post(Reg + "ChildEdit", ("LecturerRateID", rateIds[0]), ("LecturerID", id), ("SubjectID", changed), ("PaymentRate", 777), ("Remark", "changed"));
            await app.Post(Reg + "ChildDelete/" + rateIds[1]);
            await app.Post(Reg + "ChildCreate", ("LecturerRateID", 0), ("LecturerID", id), ("SubjectID", s[2]), ("PaymentRate", 888), ("Remark", "added"));
            // Sends the RowVersion read before the child edits. The child changes are only stored
            // by this post, together with the new address.
            var saved = await app.Post(Reg + "Edit/" + id, Lecturer(first, id, RowVersion(edit), "9 New Road"));
            Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);

            details = await app.Page(Reg + "Details/" + id);
            Assert.Contains("9 New Road", details);
            Assert.Contains("777.00", details);
            Assert.Contains("888.00", details);
            // The deleted second rate's amount must be gone.
            Assert.DoesNotContain(Money(1000 + s[1]), details);

            // Delete needs the current RowVersion, read here from the hidden input on the details
            // page.
            var deleted = await app.Post(Reg + "Delete", ("LecturerID", id), ("RowVersion", RowVersion(details)));
            Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
            Assert.Empty(await Rows(app, "GetLecturer", ("filter", first.ToLower())));
        }

        [Fact]
        public async Task RateNeedsASubject()
        {
            var app = new App();
            await app.Page(Reg + "Create");
            // SubjectID 0 is refused, and the re-rendered form carries the message instead of
            // JSON.
            var html = await app.PostText(Reg + "ChildCreate", ("LecturerRateID", 0), ("LecturerID", 0), ("SubjectID", 0), ("PaymentRate", 100));
            Assert.Contains("Subject should be selected.", html);
            // Adds a valid line so that line -1 exists to be edited next.
            await app.Post(Reg + "ChildCreate", ("LecturerRateID", 0), ("LecturerID", 0), ("SubjectID", (await Subjects(app))[0]), ("PaymentRate", 100));
            html = await app.PostText(Reg + "ChildEdit", ("LecturerRateID", -1), ("LecturerID", 0), ("SubjectID", 0), ("PaymentRate", 100));
            Assert.Contains("Subject should be selected.", html);
        }

        /// <summary>A lecturer with a rate for the subject of each of its classes, and two of those classes (or one twice).</summary>
        private static async Task<(int Lecturer, int[] Classes)> LecturerWithClasses(App app)
        {
            // Scans lecturers in lookup order and stops at the first one that GetClass, filtered
            // by lecturerId, shows with a class.
            foreach (var l in await Rows(app, "GetLecturer"))
            {
                var id = l.GetProperty("LecturerID").GetInt32();
                var classes = (await Rows(app, "GetClass", ("lecturerId", id))).Select(c => c.GetProperty("ClassID").GetInt32()).ToList();
                if (classes.Count > 0)
                {
                    // With only one class, it is returned twice, and callers then tell the two
                    // lines apart by month.
                    return (id, new[] { classes[0], classes[classes.Count > 1 ? 1 : 0] });
                }
            }
            throw new Exception("no lecturer has a class");
        }

        /// <summary>Adds a class line to the payment in the session; answers the JSON or the re-rendered form.</summary>
        private static Task<string> AddLine(App app, int payment, int cls, object month, decimal amount)
            => app.PostText(Pay + "ChildCreate", ("LecPayDetailsID", 0), ("LecPaymentID", payment), ("LecturerRateID", 0), ("ClassID", cls),
                ("MonthForPay", month), ("LectureRate", 100), ("PaidStudentCount", 3), ("Amount", amount));

        /// <summary>
        /// Adds two lines, January 1200 and February 1300, and posts the payment with TotalAmount
        /// 2500. It answers the payment's id and its receipt number.
        /// </summary>
        internal static async Task<(int Id, string Receipt)> CreatePayment(App app)
        {
            var (lecturer, classes) = await LecturerWithClasses(app);
            await app.Page(Pay + "Create");
            // Checks that GetLectureRate answers a positive amount for the class and month. The
            // lines then post their own amounts.
            var rate = JsonDocument.Parse(await (await app.Get(Pay + $"GetLectureRate?classID={classes[0]}&month=January")).Content.ReadAsStringAsync()).RootElement;
            Assert.True(rate.GetProperty("amount").GetDecimal() > 0);
            // A JSON reply holding "urlToGo" marks an accepted line, while a refused one comes
            // back as the form.
            Assert.Contains("urlToGo", await AddLine(app, 0, classes[0], "January", 1200));
            Assert.Contains("urlToGo", await AddLine(app, 0, classes[1], "February", 1300));
            // The receipt must be unique, since PaymentNeedsANewReceiptNoATotalAndALecturer shows
            // a repeated receipt number is refused.
            var receipt = "LP" + App.Unique();
            var res = await app.Post(Pay + "Create", ("LecPaymentID", 0), ("PaymentReceiptNo", receipt), ("LecturerID", lecturer), ("Remark", "test"), ("TotalAmount", 2500));
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            var index = await app.Page(Pay + "?pageSize=1000");
            // Singleline and the lazy .*? take the first Details link after the receipt's cell. If
            // the receipt is not listed, int.Parse throws.
            return (int.Parse(Regex.Match(index, receipt + "</td>.*?Details/(\\d+)", RegexOptions.Singleline).Groups[1].Value), receipt);
        }

        [Fact]
        public async Task LecturerPaymentIsCreatedEditedAndDeleted()
        {
            var app = new App();
            var (id, receipt) = await CreatePayment(app);
            var details = await app.Page(Pay + "Details/" + id);
            Assert.Contains(receipt, details);
            Assert.Contains("1,200.00", details);
            Assert.Contains("1,300.00", details);
            Assert.Contains("<td>No</td>", details);

            // Edit: the January line changed, the February line removed, a March line added.
            var edit = await app.Page(Pay + "Edit/" + id);
            var list = await (await app.Get(Pay + "ChildIndex/" + id + "?isToEdit=true")).Content.ReadAsStringAsync();
            var lines = Regex.Matches(list, "ChildEdit/(-?\\d+)").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, lines.Count);
            // The January line's id is the first ChildEdit link after the text "January".
            var jan = Regex.Match(list, "January.*?ChildEdit/(\\d+)", RegexOptions.Singleline).Groups[1].Value;
            var form = await (await app.Get(Pay + "ChildEdit/" + jan)).Content.ReadAsStringAsync();
            // Reads the class from the line's hidden ClassID input, so the edited line and the
            // added March line keep that class.
            var cls = int.Parse(Regex.Match(form, "name=\"ClassID\" type=\"hidden\" value=\"(\\d+)\"").Groups[1].Value);
            Assert.Contains("urlToGo", await app.PostText(Pay + "ChildEdit", ("LecPayDetailsID", jan), ("LecPaymentID", id), ("ClassID", cls), ("MonthForPay", "January"), ("Amount", 1111), ("LectureRate", 100), ("PaidStudentCount", 3)));
            // Single selects the other line, February, and throws unless exactly one other id
            // exists.
            await app.Post(Pay + "ChildDelete/" + lines.Single(l => l != jan));
            // A new month is used because the same class and month again is refused as a twin.
            Assert.Contains("urlToGo", await AddLine(app, id, cls, "March", 1400));
            // TotalAmount 2511 is 1111 + 1400, the lines left after the edits.
            var saved = await app.Post(Pay + "Edit/" + id, ("LecPaymentID", id), ("RowVersion", RowVersion(edit)), ("PaymentReceiptNo", receipt), ("Remark", "edited"), ("TotalAmount", 2511));
            Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);

            details = await app.Page(Pay + "Details/" + id);
            Assert.Contains("edited", details);
            Assert.Contains("1,111.00", details);
            Assert.Contains("1,400.00", details);
            Assert.DoesNotContain("1,300.00", details);

            Assert.Equal(HttpStatusCode.Redirect, (await app.Post(Pay + "Delete", ("LecPaymentID", id), ("RowVersion", RowVersion(details)))).StatusCode);
            Assert.DoesNotContain(receipt, await app.Page(Pay + "?pageSize=1000"));
        }

        [Fact]
        public async Task PaymentNeedsANewReceiptNoATotalAndALecturer()
        {
            var app = new App();
            var (_, receipt) = await CreatePayment(app);
            await app.Page(Pay + "Create");
            // One post triggers all three errors: a reused receipt, a zero total and LecturerID 0.
            var html = await app.PostText(Pay + "Create", ("LecPaymentID", 0), ("PaymentReceiptNo", receipt), ("LecturerID", 0), ("TotalAmount", 0));
            Assert.Contains("PaymentReceiptNo already Exist", html);
            Assert.Contains("TotalAmount Cannot be Zero.", html);
            Assert.Contains("Lecturer Cannot be Empty.", html);
        }

        [Fact]
        public async Task PaymentLineNeedsAClassAMonthAnAmountAndNoTwin()
        {
            var app = new App();
            var (_, classes) = await LecturerWithClasses(app);
            await app.Page(Pay + "Create");
            // Class 0, an empty month and a zero amount give three messages in one re-rendered
            // form.
            var html = await AddLine(app, 0, 0, "", 0);
            Assert.Contains("Class should be selected.", html);
            Assert.Contains("Month should be selected.", html);
            Assert.Contains("Amount cannot be zero.", html);
            Assert.Contains("urlToGo", await AddLine(app, 0, classes[0], "May", 100));
            // The same class and month is refused even with a different amount.
            Assert.Contains("Payment already added.", await AddLine(app, 0, classes[0], "May", 200));
        }

        [Fact]
        public async Task CreateWhoseSessionObjectIsGoneStoresNothing()
        {
            // As after the session expired: the form's object is gone, the save fails, and nothing of it stays.
            var app = new App();
            var (lecturer, _) = await LecturerWithClasses(app);
            // Opening the student Create page rather than the lecturer one leaves the lecturer and
            // payment Create posts below without their own form object.
            await app.Page("/Student/StudentReg/Create");
            var first = "K" + App.Unique();
            await app.Post(Reg + "Create", Lecturer(first));
            Assert.Empty(await Rows(app, "GetLecturer", ("filter", first.ToLower())));
            var receipt = "LP" + App.Unique();
            await app.Post(Pay + "Create", ("LecPaymentID", 0), ("PaymentReceiptNo", receipt), ("LecturerID", lecturer), ("TotalAmount", 100));
            Assert.DoesNotContain(receipt, await app.Page(Pay + "?pageSize=1000"));
        }

        [Fact]
        public async Task StaleRowVersionOnEditGivesTheConcurrencyMessage()
        {
            const string message = "modified by another user";
            var app = new App();
            var first = "K" + App.Unique();
            var lecturer = await Register(app, first, (await Subjects(app))[0]);
            var stale = RowVersion(await app.Page(Reg + "Edit/" + lecturer));
            // The first post carries the current RowVersion and succeeds, and the save changes it,
            // so the value held in stale becomes out of date.
            Assert.Equal(HttpStatusCode.Redirect, (await app.Post(Reg + "Edit/" + lecturer, Lecturer(first, lecturer, stale))).StatusCode);
            // Posting the same RowVersion again now gets the concurrency message.
            Assert.Contains(message, await app.PostText(Reg + "Edit/" + lecturer, Lecturer(first, lecturer, stale)));

            var (payment, receipt) = await CreatePayment(app);
            stale = RowVersion(await app.Page(Pay + "Edit/" + payment));
            (string, object)[] form = { ("LecPaymentID", payment), ("RowVersion", stale), ("PaymentReceiptNo", receipt), ("TotalAmount", 10) };
            Assert.Equal(HttpStatusCode.Redirect, (await app.Post(Pay + "Edit/" + payment, form)).StatusCode);
            // Reopens the Edit page so the second post has a form object to save and is refused
            // only on its RowVersion.
            await app.Page(Pay + "Edit/" + payment);
            Assert.Contains(message, await app.PostText(Pay + "Edit/" + payment, form));
        }
    }
}
