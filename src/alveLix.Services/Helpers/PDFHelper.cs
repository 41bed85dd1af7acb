/*
 * Writes PDF files to a caller-given path in three independent ways. The first renders an RDLC
 * report template, embedded in the services assembly, with the ReportViewer local-report engine.
 * The second converts HTML styled by CSS files through the iTextSharp XMLWorker pipeline. The
 * third converts HTML with the simpler iTextSharp HTMLWorker. The methods share only the three
 * template resource names, and each one replaces any existing file at the target path.
 */
using alveLix.Core.Domain.Auctions;
using alveLix.Services.Models;
using Microsoft.Reporting.WebForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;


// IText 

using iTextSharp.text;
using iTextSharp.text.pdf;

// IText XMLWorker
using iTextSharp.tool.xml;
using iTextSharp.tool.xml.css;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.pipeline.css;
using iTextSharp.tool.xml.pipeline.end;
using iTextSharp.tool.xml.pipeline.html;

namespace alveLix.Services.Helpers
{
    public class PDFHelper
    {
        /// <summary>
        /// Manifest resource names, looked up with GetManifestResourceStream in the assembly that
        /// GenerateAuctionPDF loads from the bin folder.
        /// </summary>
        public static string ReportAuctionsPicking = "alveLix.Services.Report.ReportAuction_Picking.rdlc";
        public static string ReportAuctionsGlobal = "alveLix.Services.Report.ReportAuction_Global.rdlc";
        public static string ReportAuctionsLot = "alveLix.Services.Report.ReportAuction_Lot.rdlc";

        /// <summary>
        /// Each list is bound to a fixed data set name, so the chosen RDLC definition must declare
        /// data sets with exactly those names for its fields to resolve.
        /// </summary>
        public void GenerateAuctionPDF(AuctionModel auction, 
                                       List<ReportModel> datasource, 
                                       List<ReportBidderModel> datasource1, 
                                       List<ReportBidderBidModel> datasourcebids, 
                                       List<ReportBidderModel1> datasource1a, 
                                       List<ReportItemModel> datasource2, 
                                       List<ReportBidModel> datasource3, 
                                       List<ReportAuctionStatsModel> datasource4, 
                                       Dictionary<string, string> language,
                                       string filePath)
        {
            // The language dictionary becomes one ReportLanguageModel row in a one-element list,
            // because a report data source takes a collection and the template reads its labels
            // from that single row.
            ReportLanguageModel langModel = new ReportLanguageModel();
            langModel.Bootstap(language);
            List<ReportLanguageModel > dataLanguage = new List<ReportLanguageModel>();
            dataLanguage.Add(langModel);

            string folderPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
           
            // The assembly is loaded from the bytes of the DLL in the bin folder under the
            // application base directory, so that file must exist there at run time.
            var assembly = Assembly.Load(File.ReadAllBytes(Path.Combine(folderPath, "alveLix.Services.dll")));

            string ReportAuctionTemplate = string.Empty;

            // The version code is compared as a string with the enum member names, so Picking, Lot
            // and Global each select their own template.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Picking.ToString())
                ReportAuctionTemplate = ReportAuctionsPicking;
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                ReportAuctionTemplate = ReportAuctionsLot;
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                ReportAuctionTemplate = ReportAuctionsGlobal;

            // The using block keeps the resource stream open until rendering is done, since
            // LoadReportDefinition reads the template from it.
            using (Stream stream = assembly.GetManifestResourceStream(ReportAuctionTemplate))
            {
                ReportViewer reportViewer = new ReportViewer();
                reportViewer.LocalReport.EnableExternalImages = true;
                reportViewer.LocalReport.LoadReportDefinition(stream);

                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DataSetReportModel", datasource));
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DataSetReportBidderModel", datasource1));
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DataSetReportBidderBidsModel", datasourcebids));
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DataSetReportBidderModel1", datasource1a));
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DataSetReportItemModel", datasource2));
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DataSetReportBidModel", datasource3));
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DataSetReportStatsModel", datasource4));
                // Language
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DataSetReportLanguage", dataLanguage));

                // Render with device info null returns the whole PDF as one byte array.
                reportViewer.LocalReport.Refresh();

                Microsoft.Reporting.WebForms.Warning[] warnings;
                string[] streamids;

                string mimeType, encoding, extension;

                byte[] bytes = reportViewer.LocalReport.Render(
                   "PDF", null, out mimeType, out encoding, out extension,
                   out streamids, out warnings);

                // FileMode.Create truncates a file that already exists instead of failing.
                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                {
                    fs.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// The page is landscape A4, with margins of 25 points left and right and 30 points top and
        /// bottom.
        /// </summary>
        public void GenerateHtmlToPDF(string auctionId, string htmlStream, string filePath, List<string> cssList)
        {
            FileStream fs = new FileStream(filePath, FileMode.Create);

            Document doc = new Document(PageSize.A4.Rotate(), 25, 25, 30, 30);

            try
            {
                // Registers the system font directories, so font names in the HTML or CSS can
                // resolve to installed fonts.
                FontFactory.RegisterDirectories();

                // step 2
                PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                // step 3
                doc.Open();

                StyleAttrCSSResolver cssResolver = new StyleAttrCSSResolver();
                // The CSS files are parsed into the resolver in list order, and each file stream
                // is closed right after it is read.
                foreach (string css in cssList)
                {
                    using (var cssStream = new FileStream(css, FileMode.Open))
                        cssResolver.AddCss(XMLWorkerHelper.GetCSS(cssStream));
                }

                // The chain runs CSS resolution, then HTML tag processing, then an element handler
                // that collects the iText elements into elementList. The null arguments mean no
                // further pipeline follows.
                HtmlPipelineContext hpc = new HtmlPipelineContext(null);
                hpc.SetTagFactory(Tags.GetHtmlTagProcessorFactory());

                ElementList elementList = new ElementList();
                ElementHandlerPipeline pipeline = new ElementHandlerPipeline(elementList, null);
                HtmlPipeline htmlpipeline = new HtmlPipeline(hpc, pipeline);
                CssResolverPipeline cssPipeline = new CssResolverPipeline(cssResolver, htmlpipeline);

                // The true argument makes the worker parse the input as HTML rather than strict
                // XML.
                XMLWorker w = new XMLWorker(cssPipeline, true);
                XMLParser xmlParse = new XMLParser(w);
                // step 5
                xmlParse.Parse(new StringReader(htmlStream));

                // Elements are added only after the whole string has been parsed, in the order the
                // handler collected them.
                foreach (IElement element in elementList)
                {
                    doc.Add(element);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // The document is closed before the file stream, because closing the document
                // writes the final PDF structure through the writer into that stream.
                doc.Close();
                fs.Close();
            }
        }

        /// <summary>
        /// Portrait A4 with the same margins. HTMLWorker parses the HTML string straight into the
        /// open document, with no external CSS.
        /// </summary>
        public void GeneratePdfConversation(string conversation, string filePath)
        {
            FileStream fs = new FileStream(filePath, FileMode.Create);

            Document doc = new Document(PageSize.A4, 25, 25, 30, 30);

            try
            {
                // step 2
                PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                // step 3
                doc.Open();

                HTMLWorker worker = new HTMLWorker(doc);
                worker.Parse(new StringReader(conversation));
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // The same close order applies here: the document flushes its output into the
                // stream before the stream is closed.
                doc.Close();
                fs.Close();
            }
        }
    }
}
