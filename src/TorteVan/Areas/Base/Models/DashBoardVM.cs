namespace TorteVan.Areas.Base.Models
{
    public class DashBoardVM
    {
        public ChartConfig StudentCount { get; set; }
        public ChartConfig TotalIncomeClassTypeWise { get; set; }
        public ChartConfig ClassCountByClassType { get; set; }
        public int TotalStudents { get; set; }
        public decimal TotalIncome { get; set; }
        public int TotalClassCount { get; set; }
        public ChartConfig GetStudentCountLecturerWise { get; set; }
        public ChartConfig GetStudentCountForThisMonth { get; set; }
        public ChartConfig GetLecturePaymentsForThisMonth { get; set; }
    }

    /// <summary>
    /// A chart as Chart.js 2.x takes it: new Chart(canvas, { type, data, options }).
    /// </summary>
    public class ChartConfig
    {
        public string type { get; set; }
        public object data { get; set; }
        public object options { get; set; }
    }

    /// <summary>
    /// One message for the layout's alert box.
    /// </summary>
    public class Alert
    {
        public string AlertStyle { get; set; }
        public string Message { get; set; }
        public bool Dismissable { get; set; }
        public bool IconAnimated { get; set; }
    }
}
