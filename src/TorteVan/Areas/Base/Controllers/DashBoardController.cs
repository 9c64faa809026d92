/*
 * Builds the dashboard page by running a set of database counts and sums over registrations,
 * payments, classes and students, and packing each result into the view model. Each chart method
 * returns a chart configuration with a chart type, labels, one dataset and display options, and
 * the view renders these. Most charts split figures by the three class types in a fixed order
 * (Theory, Revision, Paper) and colour each bar or slice from the constants keyed by that label.
 * The monthly charts limit their rows to the current calendar month by server clock, while the
 * plain totals cover all rows.
 */
using TorteVan.Areas.Base.Models;
using TorteVan.Common;
using TorteVan.Common.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;


namespace TorteVan.Areas.Base.Controllers
{
    public class DashBoardController : BaseController
    {
        /// <summary>
        /// Fill colours for the three class types. Every chart picks its colours by label text, so
        /// a label that is neither "Theory" nor "Revision" gets the Paper colour. The lecturer
        /// chart reuses the Theory and Revision colours.
        /// </summary>
        private const string Theory = "rgba(116,161,250,0.6)";
        private const string Paper = "rgba(144,242,247,0.8)";
        private const string Revision = "rgba(178,155,247,0.8)";

        protected override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            // The base handler runs first, then the name of the action that just ran is stored so
            // the dashboard view can tell which page is showing.
            base.OnActionExecuted(filterContext);
            ViewBag.DashBoardAction = ControllerContext.RouteData.Values["action"].ToString();
        }

        // GET: Base/DashBoard
        public ActionResult Home()
        {
            // Each property is filled by its own method, and each method sends its own queries to
            // the database, so one page load runs every query listed here.
            DashBoardVM model = new DashBoardVM
            {
                StudentCount = GetStudentCount(),
                TotalIncomeClassTypeWise = GetTotalIncomeClassTypeWise(),
                ClassCountByClassType = GetClassCountByClassType(),

                TotalStudents = GetTotalStudents(),
                TotalIncome = GetTotalIncome(),
                TotalClassCount = GetClassCount(),
                GetStudentCountLecturerWise = GetStudentCountLecturerWise(),
                GetStudentCountForThisMonth = GetStudentCountForThisMonth(),
                GetLecturePaymentsForThisMonth = GetLecturePaymentsForThisMonth()
            };

            return View(model);
        }

        public ChartConfig GetStudentCount()
        {
            // The order of these labels fixes the order of the counts and colours below; changing
            // one without the others misaligns bars and values.
            var labels = new List<string>() { "Theory", "Revision", "Paper" };

            var y = new List<int>();

            // One count query per class type. Registrations are counted across all dates, with no
            // filter on when they were made.
            y.Add(db.ClassRegistrations.Where(x => x.Class.Type == ClassType.Theory).Count());
            y.Add(db.ClassRegistrations.Where(x => x.Class.Type == ClassType.Revision).Count());
            y.Add(db.ClassRegistrations.Where(x => x.Class.Type == ClassType.Paper).Count());
            // A fourth value of 0 follows the three counts, so data has one more entry than
            // labels.
            y.Add(0);

            ChartConfig chart = new ChartConfig
            {
                type = "bar",
                data = new
                {
                    labels = labels,
                    datasets = new object[]{
                        new{data=y,label="Active",backgroundColor=labels.Select(x => x =="Theory" ? Theory : x == "Revision" ? Revision: Paper).ToList()}
                    }
                },
                options = new
                {
                    title = new
                    {
                        display = true,
                        text = ""
                    }
                }
            };

            return chart;
        }

        public ChartConfig GetTotalIncomeClassTypeWise()
        {
            var labels = new List<string>() { "Theory", "Revision", "Paper" };

            var y = new List<decimal>();

            // Only payment details marked Paid are loaded, one list per class type, and their
            // amounts are summed in memory below.
            var theory = db.StudentPaymentDetails.Where(x => x.ClassRegistration.Class.Type == ClassType.Theory && x.Paid).ToList();
            var revision = db.StudentPaymentDetails.Where(x => x.ClassRegistration.Class.Type == ClassType.Revision && x.Paid).ToList();
            var paper = db.StudentPaymentDetails.Where(x => x.ClassRegistration.Class.Type == ClassType.Paper && x.Paid).ToList();

            // An empty list gives 0. For example, paid Theory amounts of 100 and 250.50 give a
            // first value of 350.50.
            y.Add(theory.Count() > 0 ? theory.Sum(z => z.Amount) : 0);
            y.Add(revision.Count() > 0 ? revision.Sum(z => z.Amount) : 0);
            y.Add(paper.Count() > 0 ? paper.Sum(z => z.Amount) : 0);

            // As in the other charts, a trailing 0 follows the three totals.
            y.Add(0);

            ChartConfig chart = new ChartConfig
            {
                type = "doughnut",
                data = new
                {
                    labels = labels,
                    datasets = new object[]{
                        new
                        {
                            data = y,
                            backgroundColor = labels.Select(x => x == "Theory" ? Theory : x == "Revision" ? Revision : Paper).ToList()
                        }
                    }
                },
                options = new
                {
                    legend = new
                    {
                        position = "left"
                    },
                    layout = new
                    {
                        padding = new
                        {
                            top = 0,
                            left = 0,
                            right = 0,
                            bottom = 10
                        }
                    },
                    title = new
                    {
                        display = false
                    }
                }
            };

            return chart;
        }

        public ChartConfig GetClassCountByClassType()
        {
            // All classes are loaded once and the three counts below are taken from that in-memory
            // list, rather than one query per type.
            var classlist = db.Classes.ToList();

            var labels = new List<string>() { "Theory", "Revision", "Paper" };

            var theory = classlist.Where(x => x.Type == ClassType.Theory).Count();
            var revision = classlist.Where(x => x.Type == ClassType.Revision).Count();
            var paper = classlist.Where(x => x.Type == ClassType.Paper).Count();

            var y = new List<int>();

            y.Add(theory);
            y.Add(revision);
            y.Add(paper);

            // A trailing 0 follows the three counts here too.
            y.Add(0);

            ChartConfig chart = new ChartConfig
            {
                type = "pie",
                data = new
                {
                    labels = labels,
                    datasets = new object[]{
                        new
                        {
                            data = y,
                            backgroundColor = labels.Select(x => x == "Theory" ? Theory : x == "Revision" ? Revision : Paper).ToList()
                        }
                    }
                },
                options = new
                {
                    title = new
                    {
                        display = true,
                        text = "As at " + DateTime.Now.Date.ToString("yyyy-MM-dd")
                    }
                }
            };

            return chart;
        }

        public ChartConfig GetStudentCountLecturerWise()
        {
            // Labels are lecturer first names in the order the database returns them. The counts
            // below are added in the same order, one per lecturer.
            var lecturers = db.Lecturers.Select(x => new { x.LecturerID, x.FirstName }).ToList();
            // Labels are built from the same list as the counts, so label i and count i refer to
            // the same lecturer.
            var labels = lecturers.Select(x => x.FirstName).ToList();

            var y = new List<int>();
            foreach (var item in lecturers)
            {
                // Registrations are matched to a lecturer through the id of the class's lecturer,
                // so two lecturers with one first name keep their own counts.
                y.Add(db.ClassRegistrations.Where(x => x.Class.LecturerID == item.LecturerID).Count());
            }
            // One extra 0 follows the per-lecturer counts, so data has one more entry than labels.
            y.Add(0);

            ChartConfig chart = new ChartConfig
            {
                type = "bar",
                data = new
                {
                    labels = labels,
                    datasets = new object[]{
                        new{data=y,label="Active",backgroundColor=lecturers.Select(x => x.LecturerID==1 ? Theory : Revision).ToList()}
                    }
                },
                options = new
                {
                    title = new
                    {
                        display = true,
                        text = ""
                    }
                }
            };
            return chart;
        }

        public ChartConfig GetStudentCountForThisMonth()
        {
            // The period runs from midnight on the first of the current month to one tick before
            // the next month begins. For a date in March this is March 1 00:00:00 to March 31
            // 23:59:59.9999999, so both bounds below can be inclusive.
            var PeriodStartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            var PeriodEndDate = PeriodStartDate.AddMonths(1).AddTicks(-1);

            var labels = new List<string>() { "Theory", "Revision", "Paper" };

            var y = new List<int>();

            // Registrations are placed in the month by their CreatedDate, one count query per
            // class type.
            y.Add(db.ClassRegistrations.Where(x => x.Class.Type == ClassType.Theory && x.CreatedDate >= PeriodStartDate && x.CreatedDate <= PeriodEndDate).Count());
            y.Add(db.ClassRegistrations.Where(x => x.Class.Type == ClassType.Revision && x.CreatedDate >= PeriodStartDate && x.CreatedDate <= PeriodEndDate).Count());
            y.Add(db.ClassRegistrations.Where(x => x.Class.Type == ClassType.Paper && x.CreatedDate >= PeriodStartDate && x.CreatedDate <= PeriodEndDate).Count());

            // A trailing 0 follows the three monthly counts.
            y.Add(0);

            ChartConfig chart = new ChartConfig
            {
                type = "bar",
                data = new
                {
                    labels = labels,
                    datasets = new object[]{
                        new{data=y,label="Active",backgroundColor=labels.Select(x => x=="Theory" ? Theory : x == "Revision" ?  Revision : Paper).ToList()}
                    }
                },
                options = new
                {
                    title = new
                    {
                        display = true,
                        text = ""
                    }
                }
            };

            return chart;
        }

        public ChartConfig GetLecturePaymentsForThisMonth()
        {
            // The same first-of-month to end-of-month window as the registration chart, taken from
            // the server's local clock.
            var PeriodStartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            var PeriodEndDate = PeriodStartDate.AddMonths(1).AddTicks(-1);

            var labels = new List<string>() { "Theory", "Revision", "Paper" };

            var y = new List<decimal>();

            // A detail counts only when its parent lecturer payment has a PaidDate inside the
            // month; a null PaidDate is excluded. The class type comes from the detail's own
            // class.
            var theory = db.LecturerPaymentDetails.Where(x => x.Class.Type == ClassType.Theory && x.LecturerPayment.PaidDate != null && x.LecturerPayment.PaidDate >= PeriodStartDate
                        && x.LecturerPayment.PaidDate <= PeriodEndDate).ToList();
            var revision = db.LecturerPaymentDetails.Where(x => x.Class.Type == ClassType.Revision && x.LecturerPayment.PaidDate != null && x.LecturerPayment.PaidDate >= PeriodStartDate
                        && x.LecturerPayment.PaidDate <= PeriodEndDate).ToList();
            var paper = db.LecturerPaymentDetails.Where(x => x.Class.Type == ClassType.Paper && x.LecturerPayment.PaidDate != null && x.LecturerPayment.PaidDate >= PeriodStartDate
                        && x.LecturerPayment.PaidDate <= PeriodEndDate).ToList();

            // Amounts are summed per class type in memory, and an empty list gives 0.
            y.Add(theory.Count() > 0 ? theory.Sum(x => x.Amount) : 0);
            y.Add(revision.Count() > 0 ? revision.Sum(x => x.Amount) : 0);
            y.Add(paper.Count() > 0 ? paper.Sum(x => x.Amount) : 0);

            // A trailing 0 follows the three payment totals.
            y.Add(0);

            ChartConfig chart = new ChartConfig
            {
                type = "doughnut",
                data = new
                {
                    labels = labels,
                    datasets = new object[]{
                        new
                        {
                            data = y,
                            backgroundColor = labels.Select(x => x == "Theory" ? Theory : x == "Revision" ? Revision : Paper).ToList()
                        }
                    }
                },
                options = new
                {
                    legend = new
                    {
                        position = "left"
                    },
                    layout = new
                    {
                        padding = new
                        {
                            top = 0,
                            left = 0,
                            right = 0,
                            bottom = 10
                        }
                    },
                    title = new
                    {
                        display = false
                    },
                }
            };

            return chart;
        }

        public int GetTotalStudents()
        {
            // Counts every student row, with no filter on registrations or dates.
            return db.Students.Count();
        }

        public decimal GetTotalIncome()
        {
            // For each registration the paid detail amounts are summed as decimal?, so a
            // registration with no paid details yields null instead of failing when the sum runs
            // in the database. The outer sum adds these, ?? 0 turns an empty or all-null result
            // into 0, and the total is rounded to two places, for example 1234.567 becomes
            // 1234.57.
            return Math.Round(db.ClassRegistrations.Select(x => x.StudentPaymentDetails.Where(y => y.Paid).Sum(y => (decimal?)y.Amount)).Sum() ?? 0, 2);
        }

        public int GetClassCount()
        {
            // Counts every class row, of any type.
            return db.Classes.Count();
        }
    }
}
