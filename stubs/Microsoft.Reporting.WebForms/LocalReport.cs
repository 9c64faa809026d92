// Stand-in for the report viewer's local renderer: reads the .rdlc and writes a plain PDF of its parameters and data rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Reporting.WebForms
{
    public class ReportParameter
    {
        /// <summary>
        /// The library's ReportParameter keeps its values in a Values collection and also has other
        /// constructors and a visibility setting; this stub holds one string in Value.
        /// </summary>
        public ReportParameter(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class ReportDataSource
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class LocalReport
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public string ReportPath { get; set; }
        public IList<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        XElement Root => XDocument.Load(ReportPath).Root;
        static IEnumerable<XElement> All(XElement e, string name) => e.Descendants().Where(x => x.Name.LocalName == name);
        static List<string> Parameters(XElement root) => All(root, "ReportParameter").Select(p => (string)p.Attribute("Name")).ToList();

        /// <summary>
        /// The library's LocalReport accepts a single parameter or a list of them; this stub
        /// accepts only a single one.
        /// </summary>
        public void SetParameters(ReportParameter parameter)
        {
            if (!Parameters(Root).Contains(parameter.Name))
                throw new ArgumentException($"An attempt was made to set a report parameter '{parameter.Name}' that is not defined in this report.");
            values[parameter.Name] = parameter.Value;
        }

        /// <summary>
        /// The report viewer lays out the .rdlc body and evaluates its expressions. This stub
        /// instead writes a title (the first literal textbox value, else the file name), each
        /// parameter with its value, and each data set's rows as a plain text table. Only "PDF" is
        /// accepted here, while the viewer also renders other formats such as Excel and Word.
        /// </summary>
        public byte[] Render(string format)
        {
            if (format != "PDF") throw new NotSupportedException($"The rendering extension '{format}' is not supported.");
            var root = Root;
            var pdf = new Pdf();
            pdf.Line(All(root, "Textbox").Select(t => All(t, "Value").FirstOrDefault()?.Value).FirstOrDefault(v => v != null && !v.StartsWith("="))
                ?? Path.GetFileNameWithoutExtension(ReportPath), 14, true);
            foreach (var p in Parameters(root)) pdf.Line(p + ": " + (values.TryGetValue(p, out var v) ? v : ""), 10, false);
            foreach (var ds in All(root, "DataSet"))
            {
                var name = (string)ds.Attribute("Name");
                var src = DataSources.LastOrDefault(s => s.Name == name)
                    ?? throw new InvalidOperationException($"A data source instance has not been supplied for the data source '{name}'.");
                var fields = All(ds, "Field").Select(f => (string)f.Attribute("Name")).ToArray();
                var cols = All(ds, "Field").Select(f => All(f, "DataField").FirstOrDefault()?.Value ?? (string)f.Attribute("Name")).ToArray();
                IEnumerable<Func<string, object>> rows = src.Value is DataTable t
                    ? t.Rows.Cast<DataRow>().Select(r => (Func<string, object>)(c => t.Columns.Contains(c) ? r[c] : "#Error"))
                    : ((IEnumerable)src.Value ?? new object[0]).Cast<object>().Select(o => (Func<string, object>)(c =>
                    {
                        var pr = o.GetType().GetProperty(c);
                        return pr == null ? "#Error" : pr.GetValue(o);
                    }));
                var lines = rows.Select(g => cols.Select(g).Select(Fmt).ToArray()).ToList();
                pdf.Line("", 6, false);
                pdf.Line(name, 11, true);
                pdf.Table(fields, lines);
            }
            return pdf.Bytes();
        }

        static string Fmt(object o) => o is decimal d ? d.ToString("0.00", Inv) : o is DateTime dt ? dt.ToString("yyyy-MM-dd", Inv)
            : o is IFormattable f ? f.ToString(null, Inv) : o is DBNull ? "" : o?.ToString() ?? "";

        class Pdf
        {
            readonly List<StringBuilder> pages = new List<StringBuilder>();
            float y;

            static string N(float f) => f.ToString("0.##", Inv);

            void Need(float h)
            {
                if (pages.Count == 0 || y - h < 40) { pages.Add(new StringBuilder()); y = 802; }
                y -= h;
            }

            void Text(float x, float size, bool bold, string s) => pages[pages.Count - 1].Append(
                $"BT /F{(bold ? 2 : 1)} {N(size)} Tf {N(x)} {N(y)} Td ({s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace('\r', ' ').Replace('\n', ' ')}) Tj ET\n");

            public void Line(string s, float size, bool bold) { Need(size * 1.4f); Text(40, size, bold, s); }

            public void Table(string[] head, List<string[]> rows)
            {
                var w = head.Select((h, i) => rows.Select(r => (r[i] ?? "").Length).Concat(new[] { h.Length }).Max()).ToArray();
                float size = Math.Max(4, Math.Min(9, (515 - 8f * (w.Length - 1)) / (0.6f * Math.Max(1, w.Sum()))));
                var xs = new float[w.Length];
                for (int i = 1; i < w.Length; i++) xs[i] = xs[i - 1] + w[i - 1] * 0.6f * size + 8;
                foreach (var r in new[] { head }.Concat(rows))
                {
                    Need(size * 1.4f);
                    for (int i = 0; i < w.Length; i++)
                        if (!string.IsNullOrEmpty(r[i])) Text(40 + xs[i], size, r == head, r[i]);
                }
            }

            public byte[] Bytes()
            {
                var font = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica{0} /Encoding /WinAnsiEncoding >>";
                var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", string.Format(font, ""), string.Format(font, "-Bold") };
                var kids = new List<string>();
                foreach (var p in pages)
                {
                    objs.Add($"<< /Length {p.Length} >>\nstream\n{p}endstream");
                    objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {objs.Count} 0 R >>");
                    kids.Add(objs.Count + " 0 R");
                }
                objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
                var sb = new StringBuilder("%PDF-1.4\n");
                var offsets = new List<int>();
                for (int i = 0; i < objs.Count; i++)
                {
                    offsets.Add(sb.Length);
                    sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
                }
                int xref = sb.Length;
                sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
                foreach (var o in offsets) sb.Append(o.ToString("D10") + " 00000 n \n");
                sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
                return sb.ToString().Select(c => c < 256 ? (byte)c : (byte)'?').ToArray();
            }
        }
    }
}
