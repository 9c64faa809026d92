/*
 * Produces student and lecturer payment reports as PDFs for a chosen date range. Each report has a
 * GET action that fills the form with a default range and a POST action that does the work. The
 * POST runs a parameterised SQL query into a DataTable and hands the table to an RDLC local report
 * under a fixed data-source name. It then renders the report to PDF bytes and streams them back
 * inline.
 */
using TorteVan.Areas.Base.Controllers;
using TorteVan.Areas.Report.Models;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Mvc;

namespace TorteVan.Areas.Report.Controllers
{
    public class ReportController : BaseController
    {
        public ActionResult StudentsPaymentReport()
        {
            ReportVM reportVM = new ReportVM();
            // Defaults the range to the first of the current month through today; the POST
            // covers the whole of the To Date.
            reportVM.FromDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // Built from year, month and day, so the time part is midnight. The POST extends it to
            // the end of the day.
            reportVM.ToDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            return View(reportVM);
        }


        /// <summary>
        /// Bind Include restricts model binding to the two dates, so any other posted fields are
        /// ignored.
        /// </summary>
        [HttpPost]
        public ActionResult StudentsPaymentReport([Bind(Include = "FromDate,ToDate")] ReportVM reportVM)
        {
            // ConfigurationManager reads the DefaultConnection entry from the application's
            // config. An indexer miss returns null, and reading ConnectionString on it would
            // throw.
            SqlConnection sqlConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString);
            // BETWEEN is inclusive at both ends, so @ToDate is the To Date's last datetime value,
            // 23:59:59.997. Each payment is joined to the class registration its details belong
            // to, so it is listed once, under its own class.
            string sql = @"SELECT Classes.ClassCode, Students.RFID, (Students.FirstName+' '+Students.LastName) as StudentName , StudentPayments.PaymentReceiptNo, Convert(decimal(18,2),StudentPayments.TotalAmount) as TotalAmount, StudentPayments.PaidDate FROM Classes INNER JOIN ClassRegistrations ON Classes.ClassID = ClassRegistrations.ClassID INNER JOIN Students ON ClassRegistrations.StudentID = Students.StudentID INNER JOIN StudentPayments ON Students.StudentID = StudentPayments.StudentID AND EXISTS (SELECT 1 FROM StudentPaymentDetails WHERE StudentPaymentDetails.StudPaymentID = StudentPayments.StudPaymentID AND StudentPaymentDetails.ClassRegID = ClassRegistrations.ClassRegID) WHERE StudentPayments.PaidDate BETWEEN @FromDate AND @ToDate";


            DataTable dataTable = new DataTable();
            SqlDataAdapter adapter = new SqlDataAdapter(sql, sqlConnection);
            adapter.SelectCommand.Parameters.Add("@FromDate", SqlDbType.DateTime);
            adapter.SelectCommand.Parameters["@FromDate"].Value = reportVM.FromDate;

            adapter.SelectCommand.Parameters.Add("@ToDate", SqlDbType.DateTime);
            // SQL Server datetime stores time in steps of about 3 ms, ending in .000, .003 or
            // .007. A value ending in .999 would round up to the next midnight and pull in the
            // next day's payments. A midnight To Date plus one day minus 3 ms gives 23:59:59.997,
            // the last value still on that day.
            adapter.SelectCommand.Parameters["@ToDate"].Value = reportVM.ToDate.AddDays(1).AddMilliseconds(-3);

            // Fill opens the closed connection itself, runs the SELECT and loads the rows into
            // dataTable.
            adapter.Fill(dataTable);
            sqlConnection.Close();

            Microsoft.Reporting.WebForms.LocalReport lr = new Microsoft.Reporting.WebForms.LocalReport();
            // MapPath turns the app-relative path into the file's physical location on the server.
            lr.ReportPath = System.Web.HttpContext.Current.Server.MapPath("~/Reports/StudentsPaymentReport.rdlc");

            // Report parameters take strings. DateTime.ToString uses the current culture and
            // includes the time, so the report receives the date in that format.
            lr.SetParameters(new Microsoft.Reporting.WebForms.ReportParameter("FromDate", reportVM.FromDate.ToString()));
            lr.SetParameters(new Microsoft.Reporting.WebForms.ReportParameter("ToDate", reportVM.ToDate.ToString()));


            Microsoft.Reporting.WebForms.ReportDataSource rs = new Microsoft.Reporting.WebForms.ReportDataSource();
            // LocalReport matches a data source to a report dataset by name, so this string must
            // match the dataset defined in StudentsPaymentReport.rdlc.
            rs.Name = "StudentPaymentReportDataSet";
            rs.Value = dataTable;
            lr.DataSources.Add(rs);


            // Render returns the whole PDF document as one byte array held in memory.
            byte[] renderedByteOutPut = lr.Render("PDF");

            // The inline disposition asks the browser to display the PDF rather than download it,
            // with file.pdf as the suggested name.
            Response.AppendHeader("content-disposition", "inline; filename=file.pdf");

            return new FileStreamResult(new System.IO.MemoryStream(renderedByteOutPut), "application/pdf");
        }


        public ActionResult LecturerPaymentReport()
        {
            ReportVM reportVM = new ReportVM();
            reportVM.FromDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            reportVM.ToDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            return View(reportVM);
        }


        [HttpPost]
        public ActionResult LecturerPaymentReport([Bind(Include = "FromDate,ToDate")] ReportVM reportVM)
        {
            SqlConnection sqlConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString);
            // There is one row per payment-detail class. A payment covering three classes
            // therefore appears three times, each row repeating the payment's TotalAmount. The
            // Lecturers join requires the class's lecturer and the payment's lecturer to be the
            // same person.
            string sql = @"SELECT Classes.ClassCode, LecturerPayments.PaymentReceiptNo, Convert(decimal(18,2),LecturerPayments.TotalAmount) as TotalAmount, LecturerPayments.PaidDate, ( Lecturers.FirstName+' '+ Lecturers.LastName) as LecturerName FROM Classes INNER JOIN  LecturerPaymentDetails ON Classes.ClassID = LecturerPaymentDetails.ClassID INNER JOIN LecturerPayments ON LecturerPaymentDetails.LecPaymentID = LecturerPayments.LecPaymentID INNER JOIN Lecturers ON Classes.LecturerID = Lecturers.LecturerID AND LecturerPayments.LecturerID = Lecturers.LecturerID WHERE LecturerPayments.PaidDate BETWEEN @FromDate AND @ToDate";


            DataTable dataTable = new DataTable();
            SqlDataAdapter adapter = new SqlDataAdapter(sql, sqlConnection);
            adapter.SelectCommand.Parameters.Add("@FromDate", SqlDbType.DateTime);
            adapter.SelectCommand.Parameters["@FromDate"].Value = reportVM.FromDate;

            adapter.SelectCommand.Parameters.Add("@ToDate", SqlDbType.DateTime);
            // Same end-of-day bound as the student report: the last datetime value on the To Date.
            adapter.SelectCommand.Parameters["@ToDate"].Value = reportVM.ToDate.AddDays(1).AddMilliseconds(-3);

            adapter.Fill(dataTable);
            sqlConnection.Close();

            Microsoft.Reporting.WebForms.LocalReport lr = new Microsoft.Reporting.WebForms.LocalReport();
            lr.ReportPath = System.Web.HttpContext.Current.Server.MapPath("~/Reports/LecturerPaymentReport.rdlc");

            lr.SetParameters(new Microsoft.Reporting.WebForms.ReportParameter("FromDate", reportVM.FromDate.ToString()));
            lr.SetParameters(new Microsoft.Reporting.WebForms.ReportParameter("ToDate", reportVM.ToDate.ToString()));


            Microsoft.Reporting.WebForms.ReportDataSource rs = new Microsoft.Reporting.WebForms.ReportDataSource();
            // This name must match the dataset defined in LecturerPaymentReport.rdlc.
            rs.Name = "LecturerPaymentReportDataSet";
            rs.Value = dataTable;
            lr.DataSources.Add(rs);


            byte[] renderedByteOutPut = lr.Render("PDF");

            Response.AppendHeader("content-disposition", "inline; filename=file.pdf");

            return new FileStreamResult(new System.IO.MemoryStream(renderedByteOutPut), "application/pdf");
        }

    }
}
