/*
 * Holds the From and To dates that bound a payment report. Both are displayed and edited as
 * yyyy-MM-dd, so forms show only the date part.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace TorteVan.Areas.Report.Models
{
    public class ReportVM
    {
        [DisplayName("From Date")]
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime FromDate { get; set; }

        [DisplayName("To Date")]
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime ToDate { get; set; }

    }
}
