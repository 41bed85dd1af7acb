// Stand-in for Microsoft.Reporting.WebForms (not served here): a plain renderer that writes the report's description and each data source's rows (property name: value) into a PDF with PDFsharp.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using iTextSharp.text;

namespace Microsoft.Reporting.WebForms
{
    public class ReportViewer
    {
        public LocalReport LocalReport { get; } = new LocalReport();
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, object dataSourceValue)
        {
            Name = name;
            Value = dataSourceValue;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class Warning
    {
    }

    public class LocalReport
    {
        private string _title;

        public bool EnableExternalImages { get; set; }

        public List<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        public void LoadReportDefinition(Stream reportDefinition)
        {
            _title = XDocument.Load(reportDefinition).Root.Elements().FirstOrDefault(e => e.Name.LocalName == "Description")?.Value;
        }

        // Render always reads the data sources as they are now.
        public void Refresh()
        {
        }

        /// <summary>
        /// format and deviceInfo are ignored and the result is PDF whatever format is named,
        /// whereas the real LocalReport renders to the requested format, such as Excel or Word.
        /// </summary>
        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding, out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            var blocks = new List<IElement> { new TextBlock { Text = _title ?? "", Bold = true } };
            foreach (var source in DataSources)
            {
                blocks.Add(new TextBlock { Text = source.Name, Bold = true });
                foreach (var row in (IEnumerable)source.Value)
                    blocks.Add(new TextBlock { Text = string.Join("; ", row.GetType().GetProperties().Select(p => p.Name + ": " + p.GetValue(row, null))) });
            }
            mimeType = "application/pdf";
            encoding = null;
            fileNameExtension = "pdf";
            streams = new string[0];
            warnings = new Warning[0];
            using (var output = new MemoryStream())
            {
                PdfLayout.Write(blocks, PageSize.A4, 36, 36, 36, 36, output);
                return output.ToArray();
            }
        }
    }
}
