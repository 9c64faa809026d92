using Xunit;

namespace TorteVan.Tests
{
    public class ReportFormTests
    {
        [Fact]
        public async Task StudentsPaymentReportFormShowsFromDateThroughTheLayout()
        {
            var html = await new App().Page("/Report/Report/StudentsPaymentReport");

            Assert.Contains("From Date", html);
            Assert.Contains("name=\"FromDate\"", html);
            Assert.Contains("href=\"/Lecturer/LecturerReg\"", html);
        }
    }
}
