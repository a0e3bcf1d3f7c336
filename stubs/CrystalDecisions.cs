// Stand-in for Crystal Reports (CrystalDecisions.CrystalReports.Engine and CrystalDecisions.Shared),
// which no registry serves here. It has only what CrystalReport uses and does not lay a report out
// as its template says: the template file must exist, and the report is exported as a plain listing
// of its name, its parameters and its data source's columns and rows, as a simple PDF (Latin-1
// text; other letters show as '?'), an HTML table, or tab-separated text for Excel.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CrystalDecisions.Shared;

namespace CrystalDecisions.Shared
{
    public enum ExportFormatType { PortableDocFormat, Excel, HTML40 }

    public enum ExportDestinationType { DiskFile }

    public class HTMLFormatOptions
    {
        public string HTMLBaseFolderName { get; set; }
        public string HTMLFileName { get; set; }
        public bool HTMLHasPageNavigator { get; set; }
        public bool HTMLEnableSeparatedPages { get; set; }
    }

    public class PdfFormatOptions
    {
    }

    public class DiskFileDestinationOptions
    {
        public string DiskFileName { get; set; }
    }

    public class ExportOptions
    {
        public ExportFormatType ExportFormatType { get; set; }
        public object ExportFormatOptions { get; set; }
        public ExportDestinationType ExportDestinationType { get; set; }
        public object DestinationOptions { get; set; }
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        string name;
        DataTable data = new DataTable();
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public void Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Report template " + path + " was not found", path);
            }
            name = Path.GetFileNameWithoutExtension(path);
        }

        public void SetDataSource(DataTable table)
        {
            data = table;
        }

        /// <summary>
        /// Any field name is accepted and kept here, whereas Crystal Reports throws when the name
        /// is not a parameter defined in the loaded report.
        /// </summary>
        public void SetParameterValue(string field, object value)
        {
            parameters[field] = value;
        }

        public Stream ExportToStream(ExportFormatType format)
        {
            return new MemoryStream(Render(format));
        }

        public void Export(ExportOptions options)
        {
            string path = ((DiskFileDestinationOptions)options.DestinationOptions).DiskFileName;
            if (options.ExportFormatOptions is HTMLFormatOptions html)
            {
                path = Path.Combine(html.HTMLBaseFolderName, html.HTMLFileName);
            }
            File.WriteAllBytes(path, Render(options.ExportFormatType));
        }

        public void Close()
        {
            data = new DataTable();
            parameters.Clear();
        }

        public void Dispose()
        {
            Close();
        }

        byte[] Render(ExportFormatType format)
        {
            var rows = new List<string[]> { data.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() };
            rows.AddRange(data.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => Convert.ToString(v)).ToArray()));
            var heading = new List<string> { name };
            heading.AddRange(parameters.Select(p => p.Key + ": " + p.Value));
            switch (format)
            {
                case ExportFormatType.HTML40:
                    var html = new StringBuilder("<html><body>");
                    heading.ForEach(line => html.Append("<p>" + WebUtility.HtmlEncode(line) + "</p>"));
                    html.Append("<table>");
                    rows.ForEach(row => html.Append("<tr>" + string.Concat(row.Select(v => "<td>" + WebUtility.HtmlEncode(v) + "</td>")) + "</tr>"));
                    return Encoding.UTF8.GetBytes(html.Append("</table></body></html>").ToString());
                case ExportFormatType.Excel:
                    return Encoding.UTF8.GetBytes(string.Concat(rows.Select(row => string.Join("\t", row) + "\r\n")));
                default:
                    return Pdf(heading.Concat(new[] { "" }).Concat(rows.Select(row => string.Join(" | ", row))).ToList());
            }
        }

        // A PDF of A4 pages, 60 lines to a page, in Helvetica.
        static byte[] Pdf(List<string> lines)
        {
            const int linesPerPage = 60;
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            for (int first = 0; first == 0 || first < lines.Count; first += linesPerPage)
            {
                var content = new StringBuilder("BT /F1 10 Tf 12 TL 40 812 Td\n");
                foreach (var line in lines.Skip(first).Take(linesPerPage))
                {
                    var text = new string(line.Select(c => c > 255 ? '?' : c).ToArray());
                    content.Append("(" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
                }
                content.Append("ET");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objects.Count + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            offsets.ForEach(offset => pdf.Append(offset.ToString("D10") + " 00000 n \n"));
            pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Latin1.GetBytes(pdf.ToString());
        }
    }
}
