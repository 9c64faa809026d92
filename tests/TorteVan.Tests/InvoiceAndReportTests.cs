/*
 * Runs student and lecturer payments end to end over HTTP, using helpers in StudentTests and
 * LecturerTests to create them. It fetches each invoice as a PDF and searches it as raw text. It
 * then requests the payment reports twice: once for the form's default date range and once for a
 * range in 2000 that must not include them. Mails counts sent messages in a mail log, so a test
 * can check that printing an invoice sends one mail. Each Post follows a Page of the same form so
 * that the current antiforgery token goes with it.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace TorteVan.Tests
{
    public class InvoiceAndReportTests
    {
        private static async Task<string> Pdf(HttpResponseMessage res)
        {
            Assert.Equal("application/pdf", res.Content.Headers.ContentType.MediaType);
            // Latin1 maps every byte to one character and fails on none. The Contains checks
            // therefore find only text the PDF writes uncompressed, such as literal strings in
            // parentheses.
            var text = Encoding.Latin1.GetString(await res.Content.ReadAsByteArrayAsync());
            Assert.StartsWith("%PDF-", text);
            return text;
        }

        /// <summary>The report's PDF for the form's own range (required dates, ending today), and for a range in the year 2000.</summary>
        private static async Task<(string Now, string Past)> Report(App app, string name)
        {
            var path = "/Report/Report/" + name;
            var form = await app.Page(path);
            Assert.Contains("href=\"/Lecturer/LecturerReg\"", form);
            // Matches only a required date input whose attributes come in exactly this order. Any
            // other form gives an empty value.
            string Date(string field) => Regex.Match(form, $"name=\"{field}\" required=\"required\" type=\"date\" value=\"([^\"]+)\"").Groups[1].Value;
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Date("ToDate"));
            var now = await Pdf(await app.Post(path, ("FromDate", Date("FromDate")), ("ToDate", Date("ToDate"))));
            // Payments created moments ago lie outside this range, so they must be absent from
            // this report.
            var past = await Pdf(await app.Post(path, ("FromDate", "2000-01-01"), ("ToDate", "2000-12-31")));
            return (now, past);
        }

        private static int Mails()
        {
            // Walks up from the test binaries until a folder holding .run is found. If none
            // exists, Parent becomes null and the loop throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, ".run"))) dir = dir.Parent;
            var log = Path.Combine(dir.FullName, ".run", "mail.log");
            // Counts every payment mail in the log, so callers compare the count before and after
            // an action.
            return Regex.Matches(File.ReadAllText(log), "Subject: Regarding your monthly payment").Count;
        }

        [Fact]
        public async Task StudentInvoiceMarksThePaymentPaidAndTheReportListsItInRange()
        {
            var app = new App();
            var (sid, cr) = await StudentTests.OpenPayments(app);
            await StudentTests.AddFee(app, cr, "AdmissionFee", "", 500);
            await StudentTests.AddFee(app, cr, "ClassFee", "March", 1000);
            var receipt = "SR" + App.Unique();
            // The total of 1500 is the sum of the two fees above. The unique receipt lets the
            // checks on the PDFs match this payment alone.
            await app.Post("/Student/StudentReg/Payments", ("StudentID", sid), ("ClassRegID", cr), ("StudPaymentID", 0), ("PaymentReceiptNo", receipt), ("TotalAmount", 1500), ("Remark", "r"));
            // Unpaid lines send Payments on to PaymentEdit.
            Assert.Equal(HttpStatusCode.Redirect, (await app.Get("/Student/StudentReg/Payments/" + cr)).StatusCode);

            // Printing the invoice is what marks the payment paid: before it, Payments redirects,
            // and afterwards it answers 200.
            var invoice = await Pdf(await app.Get("/Student/StudentReg/PrintInvoice/" + cr));
            Assert.Contains(receipt, invoice);
            Assert.Contains("(Admission Fee)", invoice);
            Assert.Contains("(March)", invoice);
            // PDF text writes the amount with two decimals inside parentheses.
            Assert.Contains("(1500.00)", invoice);
            Assert.Equal(HttpStatusCode.OK, (await app.Get("/Student/StudentReg/Payments/" + cr)).StatusCode);

            var (now, past) = await Report(app, "StudentsPaymentReport");
            Assert.Contains(receipt, now);
            Assert.DoesNotContain(receipt, past);
        }

        [Fact]
        public async Task EachClassInvoicesAndReportsOnlyItsOwnPayment()
        {
            // A student in two classes, with an unpaid payment for each.
            const string Reg = "/Student/StudentReg/";
            var app = new App();
            var c = await StudentTests.Classes(app);
            var sid = await StudentTests.Register(app, "R" + App.Unique(), c[0].Id, c[1].Id);
            // The class registration IDs come from the PaymentDetails links, in page order, so
            // regs[0] and regs[1] are the two classes.
            var regs = Regex.Matches(await app.Page(Reg + "Details/" + sid), "PaymentDetails/(\\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            var receipts = new List<string>();
            foreach (var cr in regs)
            {
                // Opening Payments first fetches a fresh antiforgery token for the fee and payment
                // posts that follow.
                await app.Page(Reg + "Payments/" + cr);
                await StudentTests.AddFee(app, cr, "AdmissionFee", "", 500);
                receipts.Add("SR" + App.Unique());
                await app.Post(Reg + "Payments", ("StudentID", sid), ("ClassRegID", cr), ("StudPaymentID", 0), ("PaymentReceiptNo", receipts[^1]), ("TotalAmount", 500), ("Remark", "r"));
            }

            var second = await Pdf(await app.Get(Reg + "PrintInvoice/" + regs[1]));
            Assert.Contains(receipts[1], second);
            // Each invoice must hold only its own class's payment, not every payment of the
            // student.
            Assert.DoesNotContain(receipts[0], second);
            Assert.Contains(receipts[0], await Pdf(await app.Get(Reg + "PrintInvoice/" + regs[0])));

            var (now, _) = await Report(app, "StudentsPaymentReport");
            // Receipts are letters only, so each works as a regex pattern. Single then proves each
            // payment is listed exactly once, not once per class.
            foreach (var r in receipts) Assert.Single(Regex.Matches(now, r));
        }

        [Fact]
        public async Task LecturerInvoiceMarksThePaymentPaidMailsAndTheReportListsItInRange()
        {
            var app = new App();
            var (id, receipt) = await LecturerTests.CreatePayment(app);
            // The count is taken before the invoice is printed, because printing is what sends the
            // mail.
            var mails = Mails();
            // Mail goes out only with the invoice; sending it is no action of its own.
            Assert.Equal(HttpStatusCode.NotFound, (await app.Get("/Lecturer/LecturePayment/SendEmail")).StatusCode);

            var invoice = await Pdf(await app.Get("/Lecturer/LecturePayment/PrintInvoice/" + id));
            Assert.Contains(receipt, invoice);
            Assert.Contains("(1200.00)", invoice);
            Assert.Contains("(2500.00)", invoice);
            // After printing, the payment's details show it as paid.
            Assert.Contains("<td>Yes</td>", await app.Page("/Lecturer/LecturePayment/Details/" + id));
            // Exactly one mail follows a single print.
            Assert.Equal(mails + 1, Mails());

            var (now, past) = await Report(app, "LecturerPaymentReport");
            Assert.Contains(receipt, now);
            Assert.DoesNotContain(receipt, past);
        }
    }
}
