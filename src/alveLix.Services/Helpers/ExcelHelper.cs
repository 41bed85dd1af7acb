/*
 * Builds Excel workbooks with EPPlus and reads one worksheet back into a DataTable. The auction
 * export first stores the caller's time-zone offset, language code and market code in
 * thread-static fields. It then creates every worksheet and fills each one through a private
 * static tab writer, and those writers read the shared fields. The auction's version code decides
 * which final-bid and bid-data writers run, and the writers share small query helpers for lots,
 * bid groups and ordering. The log and resource exports each fill a single sheet. The import reads
 * a header row and then the data rows beneath it, stopping at the first blank row.
 */
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Users;
using alveLix.Services.Helper;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace alveLix.Services.Helpers
{
    /// <summary>
    /// The only state is the three thread-static fields below. An auction export must therefore run
    /// from start to finish on one thread, because the static tab writers read those fields instead
    /// of taking the values as parameters.
    /// </summary>
    public class ExcelHelper
    {
        /// <summary>
        /// Hours added to every stored date before it is printed. GenerateAuctionXLS sets it, and
        /// the setup, bid-data and messages writers read it. Being thread-static, each thread keeps
        /// its own copy, so exports running at the same time on different threads do not overwrite
        /// each other's offset. Code on a thread that never ran GenerateAuctionXLS sees 0.
        /// </summary>
        [ThreadStatic] static double _timeZoneDiff;
        /// <summary>
        /// Language code printed on the setup sheet. It has the same per-thread lifetime as the
        /// offset and is null on a thread until GenerateAuctionXLS assigns it.
        /// </summary>
        [ThreadStatic] static string _languageCode;
        /// <summary>
        /// Market code printed on the setup sheet. Like the language code, it is null on a thread
        /// until GenerateAuctionXLS assigns it there.
        /// </summary>
        [ThreadStatic] static string _marketCode;

        /// <summary>
        /// Writes the full auction report to filePath. The sheets are setup, bidders, final bid,
        /// one bid-data sheet that depends on the auction version, and messages. The file is
        /// written only by the SaveAs call at the end, so an exception in any tab writer leaves no
        /// file from this call.
        /// </summary>
        public void GenerateAuctionXLS(string auctionId, Auction auction, List<BiddingBid> biddingBids, List<User> users, Dictionary<string, string> translations, string filePath, double timeZoneDiff, string languageCode, string marketCode)
        {
            // These assignments must come before every Set...Tab call below. The writers are
            // static and get the offset and codes only from these fields, so calling a writer
            // first would make it use the previous export's values on this thread, or the
            // defaults.
            _timeZoneDiff = timeZoneDiff;
            _languageCode = languageCode;
            _marketCode = marketCode;

            // The package exists only inside this using block, so SaveAs has to run inside it,
            // before the package is disposed.
            using (ExcelPackage pck = new ExcelPackage())
            {
                //Create the worksheets
                var ws = pck.Workbook.Worksheets.Add(AuxHelper.GetResource(translations, "Excel_Setup"));
                var ws1 = pck.Workbook.Worksheets.Add(AuxHelper.GetResource(translations, "Settings_Bidders"));
                var ws2 = pck.Workbook.Worksheets.Add(AuxHelper.GetResource(translations, "Excel_Final_Bid"));
                // Only one of ws3 and ws4 is ever created. The other stays null and is never
                // handed to a writer, because the same version test guards both the creation and
                // the filling of these sheets.
                ExcelWorksheet ws3 = null;
                ExcelWorksheet ws4 = null;
                // An exact, case-sensitive string match against the name of the Lot enum member.
                // Any other code, including null, takes the item branch.
                if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                {
                    ws3 = pck.Workbook.Worksheets.Add(AuxHelper.GetResource(translations, "Excel_Bid_Data"));
                }
                else
                {
                    ws4 = pck.Workbook.Worksheets.Add(AuxHelper.GetResource(translations, "Excel_Bid_Data_Items"));
                }
                // Sheets appear in the workbook in the order they are created. The messages sheet
                // is always last, and the final-bid sheet comes before the bid-data sheet even
                // though it is filled after it.
                var ws5 = pck.Workbook.Worksheets.Add(AuxHelper.GetResource(translations, "Tabs_Messages"));

                //Set data into the worksheets
                SetSetupTab(auction, biddingBids, ws, translations);
                // Both the setup writer and the bidders writer run for every auction version; only
                // the two writers below depend on the version code.
                SetBiddersTab(auction, biddingBids, ws1, translations);
                if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                {
                    // In the lot branch the bid-data sheet is filled before the final-bid sheet.
                    // Each writer only writes its own worksheet and only reads the shared auction
                    // and bid lists, so swapping the two calls would not change what either sheet
                    // contains.
                    SetBidDataTab(auction, biddingBids, users, ws3, translations);
                    SetFinalBidTab(auction, biddingBids, ws2, translations);
                }
                else
                {
                    // The item branch writes per-item sheets: bidder columns include the owner,
                    // and there are no lot summary rows.
                    SetBidDataItemsTab(auction, biddingBids, users, ws4, translations);
                    SetFinalBidItemsTab(auction, biddingBids, ws2, translations);
                }
                // Messages come last, and they read only the auction's chat history.
                SetMessagesTab(auction, biddingBids, ws5, translations);

                //Save file in specified folder
                pck.SaveAs(new FileInfo(filePath));
            }
        }

        /// <summary>
        /// Writes a DataTable to a single sheet named Resources, with the column names as the
        /// header row. The table passed in is modified: its first column is removed before loading,
        /// so the caller's instance has one column fewer afterwards. A table with no columns makes
        /// RemoveAt throw.
        /// </summary>
        public void GenerateResourceXLS(DataTable datable, string filePath)
        {
            using (ExcelPackage pck = new ExcelPackage())
            {
                //Create the worksheets
                var ws = pck.Workbook.Worksheets.Add("Resources");

                datable.Columns.RemoveAt(0);
                // With true as the second argument, LoadFromDataTable writes the column names into
                // row 1 and the data from row 2 downward.
                ws.Cells["A1"].LoadFromDataTable(datable, true);

                // Header styling covers exactly A1:F1, whatever the column count. If more than six
                // columns remain, the headers past F stay unstyled; if fewer remain, styled empty
                // cells are left in the header row.
                using (ExcelRange r = ws.Cells["A1:F1"])
                {
                    r.Style.Font.Bold = true;
                    r.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    r.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(79, 129, 189));
                    r.Style.Font.Color.SetColor(System.Drawing.Color.White);
                }

                //Save file in specified folder
                pck.SaveAs(new FileInfo(filePath));
            }
        }

        /// <summary>
        /// Writes log entries from a JSON array to a sheet named Logs, one row per entry starting
        /// at row 2. Dates are shifted by timeZoneDiff hours, or by 0 when it is null. Each entry
        /// is read as an object with the keys registerDate, eventHistoryTypeCode,
        /// eventHistorySubTypeCode, description, userCode and ipAddress. Rows always have six
        /// columns in that order, with the company name in column 5, whatever columnNames contains.
        /// </summary>
        public void GenerateLogXLS(JArray data, double? timeZoneDiff, string[] columnNames, List<User> users, string filePath)
        {
            // A null offset means no shift, so the dates are printed as stored.
            double diff = timeZoneDiff != null ? timeZoneDiff.Value : 0;

            using (ExcelPackage pck = new ExcelPackage())
            {
                // create the ExcelWorksheet
                var ws = pck.Workbook.Worksheets.Add("Logs");

                // Six fixed widths, matching the six values written on every data row.
                ws.Column(1).Width = 30;
                ws.Column(2).Width = 30;
                ws.Column(3).Width = 30;
                ws.Column(4).Width = 30;
                ws.Column(5).Width = 30;
                ws.Column(6).Width = 30;

                // char array from a to z
                char[] alphabet = Enumerable.Range('a', 'z' - 'a' + 1).Select(i => (char)i).ToArray();

                // add headers
                for (var i = 1; i < columnNames.Length + 1; i++)
                {
                    // The header address is built from a letter and row 1; for example, the third
                    // name goes to "c1". The letter table covers a to z only, so at most 26 names
                    // can be written, and a 27th would index past the array. This loop is the only
                    // place where columnNames is used.
                    ws.Cells[$"{alphabet[i - 1]}{1}"].LoadFromText(columnNames[i - 1]);
                }

                var timeOffset = TimeSpan.FromHours(diff);

                // Data starts at row 2, under the headers, and j moves down one row per entry.
                var j = 2;
                foreach (var line in data)
                {
                    // Compares the entry's userCode with each user's CompanyCode, not with a user
                    // code. With no match, column 5 stays empty; with several matches, the first
                    // one in the list is used.
                    var user = users.Where(x => x.CompanyCode == line["userCode"].ToString()).FirstOrDefault();

                    // Example: a registerDate of 10:00 with diff -3 prints 07:00 on the same day,
                    // while 01:00 with diff -3 moves to 22:00 on the previous day. The result is
                    // built with a fixed dd/MM/yyyy HH:mm:ss pattern, so the cell holds text, not
                    // an Excel date value.
                    ws.Cells[j, 1].Value = Convert.ToDateTime(line["registerDate"]).AddHours(diff).ToString("dd/MM/yyyy HH:mm:ss");
                    ws.Cells[j, 2].Value = line["eventHistoryTypeCode"].ToString();
                    ws.Cells[j, 3].Value = line["eventHistorySubTypeCode"].ToString();
                    ws.Cells[j, 4].Value = line["description"].ToString();
                    ws.Cells[j, 5].Value = user == null ? string.Empty : user.CompanyName;
                    ws.Cells[j, 6].Value = line["ipAddress"].ToString();

                    j++;
                }

                // Styling runs after the rows are written and always covers A1:F1, independent of
                // how many entries or header names there were.
                using (ExcelRange r = ws.Cells["A1:F1"])
                {
                    r.Style.Font.Bold = true;
                    r.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    r.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(79, 129, 189));
                    r.Style.Font.Color.SetColor(System.Drawing.Color.White);
                }

                // Save file in specified folder
                pck.SaveAs(new FileInfo(filePath));
            }
        }

        /// <summary>
        /// Reads one worksheet into a DataTable of strings. Row 1 gives the column names, and each
        /// following row becomes a DataRow until the first row that has no non-empty cell under any
        /// header. Rows after that blank row are never read, even if they contain data.
        /// </summary>
        public DataTable UploadExcel(FileInfo file)
        {
            var table = new DataTable();

            using (var package = new ExcelPackage(file))
            {
                // Only this single worksheet is read; all other sheets in the workbook are
                // ignored.
                ExcelWorksheet worksheet = package.Workbook.Worksheets[1];

                // i walks across columns and j is the row number; j stays at 1 while the headers
                // are scanned.
                var i = 1;
                var j = 1;
                var bContinue = true;

                while (bContinue)
                {
                    // A null or whitespace header cell ends the scan, so a blank header in the
                    // middle cuts off every column to its right. Duplicate header texts make
                    // Columns.Add throw, because column names in a DataTable must be unique.
                    if (worksheet.GetValue(j, i) != null && !string.IsNullOrWhiteSpace(worksheet.GetValue(j, i).ToString()))
                    {
                        table.Columns.Add(worksheet.GetValue(j, i).ToString());
                        i++;
                    }
                    else
                    {
                        bContinue = false;
                        // The scan overshoots by one. With names in A1 to C1 and D1 empty, i
                        // reaches 4 and is stepped back to 3, the number of columns read. An empty
                        // A1 leaves i at 0.
                        i--;
                    }
                }

                // Data rows start right below the header, at row 2.
                j = 2;
                bContinue = true;

                while (bContinue)
                {
                    // A fresh DataRow for each sheet row. Cells that are never assigned stay
                    // DBNull in the table.
                    var row = table.NewRow();
                    bool isEmptyRow = true;

                    // Only the header columns are read, so data to the right of the last header is
                    // ignored. When i is 0 the loop does nothing, the first row counts as empty,
                    // and the method returns a table with no columns and no rows.
                    for (var x = 1; x <= i; x++)
                    {
                        // Unlike the header test, only null and the empty string count as blank
                        // here. A cell holding just spaces is copied and keeps the row from being
                        // treated as empty.
                        if (worksheet.GetValue(j, x) != null && worksheet.GetValue(j, x).ToString() != "")
                        {
                            row[x - 1] = worksheet.GetValue(j, x).ToString();
                            isEmptyRow = false;
                        }
                    }

                    // A row that is blank in every header column ends the import and is not added
                    // to the table.
                    if (isEmptyRow)
                    {
                        bContinue = false;
                    }
                    else
                    {
                        // j moves on only after a row with content has been added, so the loop
                        // always stops on the first blank row.
                        table.Rows.Add(row);
                        j++;
                    }
                }
            }

            return table;
        }

        #region Tabs

        /// <summary>
        /// Writes the setup sheet as label/value pairs. Labels go down column A; then position is
        /// reset and the values go down column B in the same order. The two blocks must keep the
        /// same length and order: adding a setting means adding one line to each block at the same
        /// place. Row 13 is a section heading whose B cell is left empty and shaded.
        /// </summary>
        private static void SetSetupTab(Auction auction, List<BiddingBid> biddingBids, ExcelWorksheet ws, Dictionary<string, string> translations)
        {
            int position = 0;
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Header_Auction");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Chat_Buyer");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Market_Code");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Language_Code");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Header_Start_Date");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Header_End_Date");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Currency");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Auction_Type");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Auction_Version");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Total_Num");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Decimal_Num");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Test_Auction");
            // This label lands on row 13. StyleSeparatorCell shades B13 using the current
            // position, so it must be called right after this row, before position moves on.
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Excel_Main_Options_Setup");
            StyleSeparatorCell(ws, position);
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Allow_Automatic_Extra_time");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Activate_Extra_Time_Winner");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Extra_Time_Last_Minutes_Start_Period");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Bellow_Best_Bid");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Allowed_Bids");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Allow_Manual_Extra_time");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Allow_Pause");
            ws.Cells[++position, 1].Value = AuxHelper.GetResource(translations, "Settings_Hide_CurrentBid");

            // Column B is much wider than A because it holds the dates with their UTC suffix and
            // the auction title.
            ws.Column(1).Width = 35;
            ws.Column(2).Width = 90;

            // Resetting to 0 makes the value block start again at row 1, beside its matching
            // label.
            position = 0;

            // Offset used for the date suffixes. For example, 5.5 hours gives 05:30:00 and -3
            // gives -03:00:00.
            TimeSpan offset = TimeSpan.FromHours(_timeZoneDiff);

            ws.Cells[++position, 2].Value = auction.Title;
            // Needs a bidder flagged IsOwner; the first one found is shown as the buyer. If there
            // is none, FirstOrDefault returns null and reading CompanyName throws.
            ws.Cells[++position, 2].Value = auction.Bidders.FirstOrDefault(c => c.IsOwner).CompanyName; //customer
            ws.Cells[++position, 2].Value = _marketCode;
            ws.Cells[++position, 2].Value = _languageCode;
            // The date is shifted by the offset and given a UTC suffix. With an offset of 0 the
            // text ends in "(UTC)", with 1 it ends in "(UTC +01:00:00)", and with -3 it ends in
            // "(UTC -03:00:00)", where the minus sign comes from TimeSpan's own formatting. The
            // zero test compares the double's string form with "0".
            ws.Cells[++position, 2].Value = auction.StartDate.AddHours(_timeZoneDiff).ToString("dd/MM/yyyy HH:mm:ss") + " (UTC" + ((_timeZoneDiff.ToString().Equals("0")) ? "" : ((_timeZoneDiff > 0) ? " +" + offset.ToString() : " " + offset.ToString())) + ")";
            // The end date uses exactly the same shift and suffix as the start date on the row
            // above.
            ws.Cells[++position, 2].Value = auction.EndDate.AddHours(_timeZoneDiff).ToString("dd/MM/yyyy HH:mm:ss") + " (UTC" + ((_timeZoneDiff.ToString().Equals("0")) ? "" : ((_timeZoneDiff > 0) ? " +" + offset.ToString() : " " + offset.ToString())) + ")";
            ws.Cells[++position, 2].Value = auction.CurrencyCode;
            ws.Cells[++position, 2].Value = AuxHelper.GetAuctionTypeResource(translations, auction.AuctionTypeCode);
            ws.Cells[++position, 2].Value = AuxHelper.GetAuctionVersionResource(translations, auction.AuctionVersionCode);
            // Nullable numbers print their value, or an empty cell when they are unset.
            ws.Cells[++position, 2].Value = auction.TotalNum.HasValue ? auction.TotalNum.Value.ToString() : "";
            ws.Cells[++position, 2].Value = auction.DecimalNum.HasValue ? auction.DecimalNum.Value.ToString() : "";
            // Nullable flags print Yes only when they have a value and that value is true; null
            // and false both print No. The same rule applies to the other Yes/No rows below.
            ws.Cells[++position, 2].Value = (auction.TestAuction.HasValue && auction.TestAuction.Value) ? AuxHelper.GetResource(translations, "Settings_Yes") : AuxHelper.GetResource(translations, "Settings_No");
            // The empty value keeps row 13, the section heading, aligned with its label.
            ws.Cells[++position, 2].Value = "";
            ws.Cells[++position, 2].Value = (auction.ExtraTimeAutomaticAllow.HasValue && auction.ExtraTimeAutomaticAllow.Value) ? AuxHelper.GetResource(translations, "Settings_Yes") : AuxHelper.GetResource(translations, "Settings_No");
            ws.Cells[++position, 2].Value = (auction.ActivateExtraTimeWinner.HasValue && auction.ActivateExtraTimeWinner.Value) ? AuxHelper.GetResource(translations, "Settings_Yes") : AuxHelper.GetResource(translations, "Settings_No");
            // Prints the number of minutes when it is set, and an empty cell otherwise.
            ws.Cells[++position, 2].Value = auction.ExtraTimeLastMinutesStartPeriod.HasValue && auction.ExtraTimeLastMinutesStartPeriod.HasValue ? auction.ExtraTimeLastMinutesStartPeriod.Value.ToString() : "";
            // This flag is a plain bool, not a nullable one, so it is printed directly as Yes or
            // No.
            ws.Cells[++position, 2].Value = auction.AllowBidsBellowBestBid ? AuxHelper.GetResource(translations, "Settings_Yes") : AuxHelper.GetResource(translations, "Settings_No");
            // Three possible outcomes: the all-bids text wins when both flags are set, the
            // self-bids text comes next, and an empty cell is written when neither flag is set.
            ws.Cells[++position, 2].Value = auction.ShowBestBidsForAllBids ? AuxHelper.GetResource(translations, "Settings_Best_Bid_All") : auction.ShowBestBidsForSelfBids ? AuxHelper.GetResource(translations, "Settings_Best_Bid_Self") : "";
            ws.Cells[++position, 2].Value = (auction.ExtraTimeManualAllow.HasValue && auction.ExtraTimeManualAllow.Value) ? AuxHelper.GetResource(translations, "Settings_Yes") : AuxHelper.GetResource(translations, "Settings_No");
            ws.Cells[++position, 2].Value = (auction.PauseAllow.HasValue && auction.PauseAllow.Value) ? AuxHelper.GetResource(translations, "Settings_Yes") : AuxHelper.GetResource(translations, "Settings_No");
            ws.Cells[++position, 2].Value = (auction.HideBidderCurrentBid.HasValue && auction.HideBidderCurrentBid.Value) ? AuxHelper.GetResource(translations, "Settings_Yes") : AuxHelper.GetResource(translations, "Settings_No");

            // position is now 21, the last row written, so these ranges span exactly the filled
            // rows. The label column is made bold on a dark gray fill.
            using (ExcelRange col = ws.Cells["A1:A" + position])
            {
                col.Style.Font.Bold = true;
                col.Style.Fill.PatternType = ExcelFillStyle.Solid;
                col.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.DarkGray);
                col.Style.Font.Color.SetColor(System.Drawing.Color.Black);
            }

            using (ExcelRange col = ws.Cells["B1:B" + position])
            {
                col.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
            }

            // Thin borders on every cell of the two-column block, plus an outline around it.
            using (ExcelRange col = ws.Cells["A1:B" + position])
            {
                col.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                col.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                col.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                col.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                col.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            }
        }

        /// <summary>
        /// Shades and bolds only the column-B cell of the given row, matching the label column's
        /// look, so the heading row reads as a band across both columns.
        /// </summary>
        static void StyleSeparatorCell(ExcelWorksheet ws, int excelLine)
        {
            using (ExcelRange r = ws.Cells["B" + excelLine])
            {
                r.Style.Font.Bold = true;
                r.Style.Fill.PatternType = ExcelFillStyle.Solid;
                r.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.DarkGray);
                r.Style.Font.Color.SetColor(System.Drawing.Color.Black);
            }
        }

        /// <summary>
        /// Lists each non-owner bidder, in collection order, starting at row 2 under a six-column
        /// header. Each row holds the bidder's name, contact, email, bid count, tax id and link.
        /// </summary>
        private static void SetBiddersTab(Auction auction, List<BiddingBid> biddingBids, ExcelWorksheet ws1, Dictionary<string, string> translations)
        {
            ws1.Cells[1, 1].Value = AuxHelper.GetResource(translations, "Settings_Name");
            ws1.Cells[1, 2].Value = AuxHelper.GetResource(translations, "Settings_Contact");
            ws1.Cells[1, 3].Value = AuxHelper.GetResource(translations, "Settings_Email");
            ws1.Cells[1, 4].Value = AuxHelper.GetResource(translations, "Excel_Number_Bids");
            ws1.Cells[1, 5].Value = AuxHelper.GetResource(translations, "Settings_NIF");
            ws1.Cells[1, 6].Value = AuxHelper.GetResource(translations, "Excel_Next_Link");

            ws1.Column(1).Width = 35;
            ws1.Column(2).Width = 35;
            ws1.Column(3).Width = 35;
            ws1.Column(4).Width = 35;
            ws1.Column(5).Width = 35;
            ws1.Column(6).Width = 35;

            var line = 1;
            foreach (var bidder in auction.Bidders.Where(b => !b.IsOwner).ToList())
            {
                line++;
                ws1.Cells[line, 1].Value = bidder.CompanyName;
                ws1.Cells[line, 2].Value = bidder.CompanyContact;
                ws1.Cells[line, 3].Value = bidder.CompanyEmail;
                // Counts the distinct BidId values among the bidder's records, because one bid can
                // span several records. For example, records with BidId 7, 7, 7 and 9 count as 2.
                // A bidder with no records shows 0.
                ws1.Cells[line, 4].Value = biddingBids.Where(c => c.CompanyCode == bidder.CompanyCode).GroupBy(c => c.BidId).Count();
                ws1.Cells[line, 5].Value = bidder.CompanyNIF;
                ws1.Cells[line, 6].Value = bidder.LinkNext;
            }

            // Header row: bold on a dark gray fill, with thin borders on each cell.
            using (ExcelRange rg = ws1.Cells["A1:F1"])
            {
                rg.Style.Font.Bold = true;
                rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.DarkGray);
                rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            }

            // Body borders run from row 2 down to the last bidder row written.
            using (ExcelRange rg = ws1.Cells["A2:F" + line])
            {
                rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            }
        }

        /// <summary>
        /// Writes the lot final-bid sheet. For each lot there is a summary row with the best lot
        /// total, its bidder and the savings against the initial price. It is followed by one row
        /// per price-list item of that best bid, showing each non-owner bidder's latest amount for
        /// the item. Columns 5 to 4+n hold one bidder each, in the order of the bidders list, so
        /// the four trailing columns shift with the bidder count.
        /// </summary>
        private static void SetFinalBidTab(Auction auction, List<BiddingBid> biddingBids, ExcelWorksheet ws2, Dictionary<string, string> translations)
        {
            List<BidderList> bidders = auction.Bidders.Where(b => !b.IsOwner).ToList();
            int senderNumber = bidders.Count();
            // Example with 3 bidders: the bidder columns are 5 to 7, best bid is 8, bidder name is
            // 9, savings is 10, savings percent is 11, and lastcol is 11.
            int lastcol = 8 + senderNumber;

            ws2.Column(1).Width = 25;
            ws2.Column(2).Width = 10;
            ws2.Column(3).Width = 10;
            ws2.Column(4).Width = 10;
            // One width per bidder column, so it has to use the same n as the header and data
            // loops below.
            for (int i = 0; i < senderNumber; i++)
            {
                ws2.Column(5 + i).Width = 25;
            }
            ws2.Column(5 + senderNumber).Width = 10;
            ws2.Column(6 + senderNumber).Width = 25;
            ws2.Column(7 + senderNumber).Width = 15;
            ws2.Column(8 + senderNumber).Width = 15;

            ws2.Cells[1, 1].Value = AuxHelper.GetResource(translations, "Excel_Lot_Line");
            ws2.Cells[1, 2].Value = AuxHelper.GetResource(translations, "Excel_Unit");
            ws2.Cells[1, 3].Value = AuxHelper.GetResource(translations, "Settings_Quantity");
            ws2.Cells[1, 4].Value = AuxHelper.GetResource(translations, "Excel_Initial_Price");
            for (int i = 0; i < senderNumber; i++)
            {
                // Header names follow the bidders list order, and every per-bidder cell below uses
                // the same index i, so header and values stay in the same column.
                ws2.Cells[1, 5 + i].Value = bidders[i].CompanyName;
            }
            ws2.Cells[1, 5 + senderNumber].Value = AuxHelper.GetResource(translations, "Excel_Best_Bid");
            ws2.Cells[1, 6 + senderNumber].Value = AuxHelper.GetResource(translations, "Excel_Bidder");
            ws2.Cells[1, 7 + senderNumber].Value = AuxHelper.GetResource(translations, "Excel_Savings_Initial_Price");
            ws2.Cells[1, 8 + senderNumber].Value = AuxHelper.GetResource(translations, "Excel_Savings_Perc_Initial_Price");

            var line = 1;
            // Lots are the bidding lists that have a LotName, taken in DisplayOrder.
            foreach (var lot in GetLotsOnAuction(auction))
            {
                line++;
                // The lot-level records of this lot, ordered so that the best one for the auction
                // type comes first; see GetBestBidsOnLot.
                var bestBid = GetBestBidsOnLot(auction, biddingBids, lot);
                var firstBid = bestBid.FirstOrDefault();
                var lastBid =bestBid.LastOrDefault();

                decimal bestBid_lotSumUnitPrice = 0;
                decimal lotInitialPrice = 0;

                // Starts as the lot-level record. It is replaced by each item record of that bid
                // in creation order, so it ends as the last item record, or stays the lot record
                // if the bid has no item records. Its CompanyCode names the bidder on the summary
                // row.
                BiddingBid bestBidBidding = firstBid;
                if (firstBid != null)
                {
                    // Totals the best bid from its item records. A price-list item adds Total
                    // times Quantity to the bid total and its InitialPrice, as stored, to the
                    // initial total. A quantitative item adds Total and its QuestionValue.
                    // Example: items with Total 5 and Quantity 10, and Total 3 and Quantity 4,
                    // with initial prices 60 and 15, give a bid total of 62 and an initial total
                    // of 75.
                    foreach (var bid in GetLotBids(auction, biddingBids, lot, firstBid.BidId))
                    {
                        if (bid.BiddingPriceListItemId != null)
                        {
                            var biddingListItem = auction.BiddingsList.Where(c => c.Id == bid.BiddingListId).FirstOrDefault();
                            // The record must reference a list and an item present in
                            // auction.BiddingsList. Otherwise a lookup returns null and the line
                            // that follows throws.
                            var listItem = biddingListItem.BiddingPriceListItems.Where(c => c.Id == bid.BiddingPriceListItemId).FirstOrDefault();
                            bestBid_lotSumUnitPrice += bid.Total * listItem.Quantity;
                            lotInitialPrice += listItem.InitialPrice;
                        }
                        if (bid.BiddingQuantitativeItemId != null)
                        {
                            var biddingListItem = auction.BiddingsList.Where(c => c.Id == bid.BiddingListId).FirstOrDefault();
                            var quantitativeItems = biddingListItem.BiddingQuantitativeItems.Where(c => c.Id == bid.BiddingQuantitativeItemId).FirstOrDefault();
                            bestBid_lotSumUnitPrice += bid.Total;
                            lotInitialPrice += quantitativeItems.QuestionValue;
                        }

                        bestBidBidding = bid;
                    }
                }

                decimal lotSumUnitPrice = 0;

                if (lastBid != null)
                {
                    foreach (var bid in GetLotBids(auction, biddingBids, lot, lastBid.BidId))
                    {
                        if (bid.BiddingPriceListItemId != null)
                        {
                            var biddingListItem = auction.BiddingsList.Where(c => c.Id == bid.BiddingListId).FirstOrDefault();
                            var listItem = biddingListItem.BiddingPriceListItems.Where(c => c.Id == bid.BiddingPriceListItemId).FirstOrDefault();
                            lotSumUnitPrice += bid.Total * listItem.Quantity;
                        }
                        if (bid.BiddingQuantitativeItemId != null)
                        {
                            lotSumUnitPrice += bid.Total;
                        }
                    }

                }

                if (firstBid != null)
                {
                    // Savings are the initial total minus the bid total. With the example above
                    // this is 75 − 62 = 13, and the percentage is |13/75|, shown as 17.33 %.
                    decimal lotSavings = lotInitialPrice - bestBid_lotSumUnitPrice;

                    ws2.Cells[line, 1].Value = lot.LotName;
                    ws2.Cells[line, 2].Value = "";
                    ws2.Cells[line, 3].Value = "";
                    ws2.Cells[line, 4].Value = AuxHelper.FormatCurrency(lotInitialPrice, auction.CurrencyCode);
                    for (int i = 0; i < senderNumber; i++)
                    {
                        ws2.Cells[line, 5 + i].Value = "";
                    }
                    ws2.Cells[line, 5 + senderNumber].Value = AuxHelper.FormatCurrency(bestBid_lotSumUnitPrice, auction.CurrencyCode);
                    // The bidder is looked up only among non-owner bidders. A best bid from a
                    // company outside that list makes FirstOrDefault return null, and reading
                    // CompanyName throws.
                    ws2.Cells[line, 6 + senderNumber].Value = bidders.Where(c => c.CompanyCode == bestBidBidding.CompanyCode).FirstOrDefault().CompanyName;
                    ws2.Cells[line, 7 + senderNumber].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                    // A zero initial total prints 0.00 % instead of dividing by zero. The percent
                    // sign in the custom format multiplies the ratio by 100.
                    ws2.Cells[line, 8 + senderNumber].Value = lotInitialPrice == 0 ? lotInitialPrice.ToString("0.00 %") : (Math.Abs(lotSavings / lotInitialPrice)).ToString("0.00 %");
                }
                else
                {
                    // A lot with no lot-level records keeps its name but leaves every other column
                    // empty, and it gets no detail rows below.
                    ws2.Cells[line, 1].Value = lot.LotName;
                    ws2.Cells[line, 2].Value = "";
                    ws2.Cells[line, 3].Value = "";
                    ws2.Cells[line, 4].Value = "";
                    for (int i = 0; i < senderNumber; i++)
                    {
                        ws2.Cells[line, 5 + i].Value = "";
                    }
                    ws2.Cells[line, 5 + senderNumber].Value = "";
                    ws2.Cells[line, 6 + senderNumber].Value = "";
                    ws2.Cells[line, 7 + senderNumber].Value = "";
                    ws2.Cells[line, 8 + senderNumber].Value = "";
                }

                // The lot row, with or without bids, gets a light gray band up to lastcol, so lot
                // rows stand out from the item rows that follow.
                using (ExcelRange rg = ws2.Cells[line, 1, line, lastcol])
                {
                    rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                    rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                    rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                    rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                }

                // Detail rows come after the summary row. They overwrite bestBid_lotSumUnitPrice
                // and lotInitialPrice for each item, so the summary row must already be written
                // before this loop runs.
                if (firstBid != null)
                {
                    foreach (var bid in GetLotBids(auction, biddingBids, lot, firstBid.BidId))
                    {
                        // Only price-list items get a detail row. The bid's quantitative records
                        // count toward the summary total but are not listed here.
                        if (bid.BiddingPriceListItemId != null)
                        {
                            var biddingListItem = auction.BiddingsList.Where(c => c.Id == bid.BiddingListId).FirstOrDefault();
                            var priceListItem = biddingListItem.BiddingPriceListItems.Where(c => c.Id == bid.BiddingPriceListItemId).FirstOrDefault();

                            line++;

                            bestBid_lotSumUnitPrice = bid.Total * priceListItem.Quantity;
                            lotInitialPrice = priceListItem.InitialPrice;

                            ws2.Cells[line, 1].Value = priceListItem.Description;
                            ws2.Cells[line, 2].Value = priceListItem.Unit;
                            ws2.Cells[line, 3].Value = priceListItem.Quantity;
                            ws2.Cells[line, 4].Value = AuxHelper.FormatCurrency(lotInitialPrice, auction.CurrencyCode);
                            for (int i = 0; i < senderNumber; i++)
                            {
                                // Each bidder's cell holds that bidder's record with the highest
                                // BidId for this item, times the item quantity, or stays empty
                                // when the bidder never bid on it. Matching uses the item id
                                // alone, not the lot or the bid.
                                var tmpBid = biddingBids.Where(c => c.BiddingPriceListItemId == priceListItem.Id && c.CompanyCode == bidders[i].CompanyCode);
                                if (tmpBid.Count() == 0)
                                    ws2.Cells[line, 5 + i].Value = "";
                                else
                                    ws2.Cells[line, 5 + i].Value = AuxHelper.FormatCurrency(tmpBid.OrderByDescending(c => c.BidId).First().Total * priceListItem.Quantity, auction.CurrencyCode);
                            }

                            var bestPriceBid = biddingBids?.Where(c => c.BiddingPriceListItemId == priceListItem.Id).OrderByDescending(c => c.BidId).First();

                            var lotSavings = lotInitialPrice - bestBid_lotSumUnitPrice; //savings

                            // The best-bid, bidder and savings columns stay empty on detail rows;
                            // they are filled only on the lot row.
                            ws2.Cells[line, 5 + senderNumber].Value = "";
                            ws2.Cells[line, 6 + senderNumber].Value = "";
                            ws2.Cells[line, 7 + senderNumber].Value = "";
                            ws2.Cells[line, 8 + senderNumber].Value = "";
                            using (ExcelRange rg = ws2.Cells[line, 1, line, lastcol])
                            {
                                rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                                rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                                rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                                rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                                rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                            }

                        }
                    }
                }
            }

            // The header is styled last and wraps its text, because bidder names become column
            // titles of width 25.
            using (ExcelRange rg = ws2.Cells[1, 1, 1, lastcol])
            {
                rg.Style.Font.Bold = true;
                rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.DarkGray);
                rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                rg.Style.WrapText = true;
                rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            }
        }

        /// <summary>
        /// Item-version counterpart of the final-bid sheet. It has no lot rows, writes rows only
        /// for the latest bid of each item, and has bidder columns for every entry in
        /// auction.Bidders, owner included. Lists are walked in DisplayOrder, with price-list items
        /// first and quantitative items after them within each list.
        /// </summary>
        private static void SetFinalBidItemsTab(Auction auction, List<BiddingBid> biddingBids, ExcelWorksheet ws2, Dictionary<string, string> translations)
        {
            List<BidderList> bidders = auction.Bidders.ToList();
            // Counts the same collection that the bidders list was built from, so n matches the
            // number of bidder columns named below.
            int senderNumber = auction.Bidders.Count();
            int lastcol = 8 + senderNumber;

            ws2.Column(1).Width = 25;
            ws2.Column(2).Width = 10;
            ws2.Column(3).Width = 10;
            ws2.Column(4).Width = 10;
            for (int i = 0; i < senderNumber; i++)
            {
                ws2.Column(5 + i).Width = 25;
            }
            ws2.Column(5 + senderNumber).Width = 10;
            ws2.Column(6 + senderNumber).Width = 25;
            ws2.Column(7 + senderNumber).Width = 15;
            ws2.Column(8 + senderNumber).Width = 15;

            ws2.Cells[1, 1].Value = AuxHelper.GetResource(translations, "Excel_Lot_Line");
            ws2.Cells[1, 2].Value = AuxHelper.GetResource(translations, "Excel_Unit");
            ws2.Cells[1, 3].Value = AuxHelper.GetResource(translations, "Settings_Quantity");
            ws2.Cells[1, 4].Value = AuxHelper.GetResource(translations, "Excel_Initial_Price");
            for (int i = 0; i < senderNumber; i++)
            {
                ws2.Cells[1, 5 + i].Value = bidders[i].CompanyName;
            }
            ws2.Cells[1, 5 + senderNumber].Value = AuxHelper.GetResource(translations, "Excel_Best_Bid");
            ws2.Cells[1, 6 + senderNumber].Value = AuxHelper.GetResource(translations, "Excel_Bidder");
            ws2.Cells[1, 7 + senderNumber].Value = AuxHelper.GetResource(translations, "Excel_Savings_Initial_Price");
            ws2.Cells[1, 8 + senderNumber].Value = AuxHelper.GetResource(translations, "Excel_Savings_Perc_Initial_Price");

            var line = 1;
            foreach (var item in GetBiddingList(auction))
            {
                foreach (var priceListItem in item.BiddingPriceListItems)
                {

                    // Groups this list's records for the item by BidId, highest first. Only the
                    // first group, the latest bid, produces rows, one for each record it holds. An
                    // item with no bids writes no row at all.
                    var bestBid = biddingBids.Where(c => c.BiddingListId == item.Id && c.BiddingPriceListItemId == priceListItem.Id).OrderByDescending(c => c.BidId).GroupBy(c => c.BidId);
                    decimal bestBid_lotSumUnitPrice = 0;
                    decimal lotInitialPrice = 0;
                    if (bestBid.FirstOrDefault() != null)
                    {
                        foreach (var bid in bestBid.FirstOrDefault())
                        {
                            if (bid.BiddingPriceListItemId != null)
                            {
                                // line moves only when a row is actually written, so items without
                                // bids leave no gap in the sheet.
                                line++;
                                bestBid_lotSumUnitPrice = bid.Total * priceListItem.Quantity;
                                lotInitialPrice = priceListItem.InitialPrice;
                                ws2.Cells[line, 1].Value = priceListItem.Description;
                                ws2.Cells[line, 2].Value = priceListItem.Unit;
                                ws2.Cells[line, 3].Value = priceListItem.Quantity;
                                ws2.Cells[line, 4].Value = AuxHelper.FormatCurrency(lotInitialPrice, auction.CurrencyCode);
                                for (int i = 0; i < senderNumber; i++)
                                {
                                    // Same per-bidder rule as on the lot sheet: the bidder's
                                    // record with the highest BidId for this item, times Quantity,
                                    // or empty when the bidder has no record for it.
                                    var tmpBid = biddingBids.Where(c => c.BiddingPriceListItemId == priceListItem.Id && c.CompanyCode == bidders[i].CompanyCode);
                                    if (tmpBid.Count() == 0)
                                        ws2.Cells[line, 5 + i].Value = "";
                                    else
                                        ws2.Cells[line, 5 + i].Value = AuxHelper.FormatCurrency(tmpBid.OrderByDescending(c => c.BidId).First().Total * priceListItem.Quantity, auction.CurrencyCode);
                                }
                                // The best-bid column shows the item's record with the highest
                                // BidId across all lists, meaning the latest bid, not the lowest
                                // amount. First cannot throw here, because the group above already
                                // contains a record for this item.
                                var bestPriceBid = biddingBids.Where(c => c.BiddingPriceListItemId == priceListItem.Id).OrderByDescending(c => c.BidId).First();

                                // Savings here are the bid total minus the initial price, the
                                // opposite sign to the lot sheet. Example: InitialPrice 100,
                                // Quantity 10 and latest Total 9 give 90 − 100 = −10. The
                                // percentage is 10/100, shown with the culture's P format, for
                                // example 10.00 %.
                                var lotSavings = bestBid_lotSumUnitPrice - lotInitialPrice;

                                ws2.Cells[line, 5 + senderNumber].Value = AuxHelper.FormatCurrency(bestPriceBid.Total * priceListItem.Quantity, auction.CurrencyCode);
                                // Uses First, so a company code that is not in auction.Bidders
                                // throws.
                                ws2.Cells[line, 6 + senderNumber].Value = bidders.First(c => c.CompanyCode == bestPriceBid.CompanyCode).CompanyName;
                                ws2.Cells[line, 7 + senderNumber].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                                // A zero initial price prints zero in P format instead of
                                // dividing; otherwise the absolute savings are divided by the
                                // initial price.
                                ws2.Cells[line, 8 + senderNumber].Value = lotInitialPrice == 0 ? lotInitialPrice.ToString("P") : (Math.Abs(lotSavings) / lotInitialPrice).ToString("P");

                                using (var rg = ws2.Cells[line, 1, line, lastcol])
                                {
                                    rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                                    rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                                    rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                                    rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                                    rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                                }


                            }
                        }
                    }
                }

                foreach (var quantitativeItems in item.BiddingQuantitativeItems)
                {
                    // Quantitative items use the same latest-bid grouping, keyed on the
                    // quantitative item id within this list.
                    var bestBid = biddingBids.Where(c => c.BiddingListId == item.Id && c.BiddingQuantitativeItemId == quantitativeItems.Id).OrderByDescending(c => c.BidId).GroupBy(c => c.BidId);
                    decimal bestBid_lotSumUnitPrice = 0;
                    decimal lotInitialPrice = 0;
                    if (bestBid.FirstOrDefault() != null)
                    {
                        foreach (var bid in bestBid.FirstOrDefault())
                        {
                            if (bid.BiddingQuantitativeItemId != null)
                            {
                                line++;
                                // Quantitative amounts are not multiplied by a quantity. Column 2
                                // shows the QuestionValue, and numbers are written as 0.00 strings
                                // without currency formatting.
                                bestBid_lotSumUnitPrice = bid.Total;
                                lotInitialPrice = quantitativeItems.QuestionValue;
                                ws2.Cells[line, 1].Value = quantitativeItems.QuestionContent;
                                ws2.Cells[line, 2].Value = quantitativeItems.QuestionValue;
                                ws2.Cells[line, 3].Value = "";
                                ws2.Cells[line, 4].Value = lotInitialPrice.ToString("0.00");
                                for (int i = 0; i < senderNumber; i++)
                                {
                                    var tmpBid = biddingBids.Where(c => c.BiddingQuantitativeItemId == quantitativeItems.Id && c.CompanyCode == bidders[i].CompanyCode);
                                    if (tmpBid.Count() == 0)
                                        ws2.Cells[line, 5 + i].Value = "";
                                    else
                                        ws2.Cells[line, 5 + i].Value = tmpBid.OrderByDescending(c => c.BidId).First().Total.ToString("0.00");
                                }
                                // The latest record for this quantitative item across all lists.
                                // It fills the best-bid and bidder columns, as on the price-list
                                // rows.
                                var bestQuantitativeBid = biddingBids.Where(c => c.BiddingQuantitativeItemId == quantitativeItems.Id).OrderByDescending(c => c.BidId).First();

                                // The sign convention matches the price-list rows: bid minus
                                // initial value.
                                var lotSavings = bestBid_lotSumUnitPrice - lotInitialPrice;

                                ws2.Cells[line, 5 + senderNumber].Value = bestQuantitativeBid.Total.ToString("0.00");
                                ws2.Cells[line, 6 + senderNumber].Value = bidders.First(c => c.CompanyCode == bestQuantitativeBid.CompanyCode).CompanyName;
                                ws2.Cells[line, 7 + senderNumber].Value = lotSavings.ToString("0.00");
                                ws2.Cells[line, 8 + senderNumber].Value = lotInitialPrice == 0 ? lotInitialPrice.ToString("P") : (Math.Abs(lotSavings) / lotInitialPrice).ToString("P");

                                using (var rg = ws2.Cells[line, 1, line, lastcol])
                                {
                                    rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                                    rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                                    rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                                    rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                                    rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                                }
                            }
                        }
                    }
                }
            }

            // Header styling is applied after all rows, so it does not depend on how many rows
            // were written.
            using (ExcelRange rg = ws2.Cells[1, 1, 1, lastcol])
            {
                rg.Style.Font.Bold = true;
                rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.DarkGray);
                rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);

                rg.Style.WrapText = true;
                rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            }
        }

        /// <summary>
        /// Writes the lot bid history. For each lot there is a summary row for the latest bid.
        /// Then, for every bid from latest to earliest, there is a gray row with that bid's lot
        /// totals, followed by one row per price-list item record in it. Deltas compare against the
        /// lot's earliest bid on summary and bid rows, and against the same company's earliest bid
        /// on the item on item rows.
        /// </summary>
        private static void SetBidDataTab(Auction auction, List<BiddingBid> biddingBids, List<User> users, ExcelWorksheet ws3, Dictionary<string, string> translations)
        {
            // Includes the owner, so bids entered by the owner still resolve to a company name.
            var bidders = auction.Bidders;

            ws3.Column(1).Width = 10;
            ws3.Column(2).Width = 25;
            ws3.Column(3).Width = 25;
            ws3.Column(4).Width = 10;
            ws3.Column(5).Width = 10;
            ws3.Column(6).Width = 10;
            ws3.Column(7).Width = 25;
            ws3.Column(8).Width = 25;
            ws3.Column(9).Width = 20;
            ws3.Column(10).Width = 10;
            ws3.Column(11).Width = 10;
            ws3.Column(12).Width = 10;
            ws3.Column(13).Width = 10;
            ws3.Column(14).Width = 10;
            ws3.Column(15).Width = 10;
            ws3.Column(16).Width = 10;
            ws3.Column(17).Width = 10;

            ws3.Cells[1, 1].Value = AuxHelper.GetResource(translations, "Grid_Lot");
            ws3.Cells[1, 2].Value = AuxHelper.GetResource(translations, "Grid_Reference");
            ws3.Cells[1, 3].Value = AuxHelper.GetResource(translations, "Grid_Lot_Description");
            ws3.Cells[1, 4].Value = AuxHelper.GetResource(translations, "Excel_Unit");
            ws3.Cells[1, 5].Value = AuxHelper.GetResource(translations, "Settings_Quantity");
            ws3.Cells[1, 6].Value = AuxHelper.GetResource(translations, "Excel_Initial_Price");
            ws3.Cells[1, 7].Value = AuxHelper.GetResource(translations, "Excel_Bidder_Company");
            ws3.Cells[1, 8].Value = AuxHelper.GetResource(translations, "Excel_Bidder_Responsible");
            ws3.Cells[1, 9].Value = AuxHelper.GetResource(translations, "Excel_Date_Time");
            ws3.Cells[1, 10].Value = AuxHelper.GetResource(translations, "Logs_Search_Bid");
            ws3.Cells[1, 11].Value = AuxHelper.GetResource(translations, "Excel_Savings_Unit");
            ws3.Cells[1, 12].Value = AuxHelper.GetResource(translations, "Excel_Savings_Total");
            ws3.Cells[1, 13].Value = AuxHelper.GetResource(translations, "Excel_Savings_Perc");
            ws3.Cells[1, 14].Value = AuxHelper.GetResource(translations, "Excel_First_Bid");
            ws3.Cells[1, 15].Value = AuxHelper.GetResource(translations, "Excel_Delta_First_Bid");
            ws3.Cells[1, 16].Value = AuxHelper.GetResource(translations, "Excel_Delta_First_Bid_Total");
            ws3.Cells[1, 17].Value = AuxHelper.GetResource(translations, "Excel_Delta_First_Bid_Perc");

            var line = 1;
            // Every list is visited in DisplayOrder, but only lists with a LotName produce rows.
            foreach (var item in GetBiddingList(auction).ToList())
            {
                if (!string.IsNullOrEmpty(item.LotName))
                {
                    line++;
                    // Groups the lot's records by BidId, highest BidId first, so firstBid is the
                    // latest bid and lastBid the earliest. GroupBy keeps the order in which keys
                    // first appear, so the descending sort carries over to the groups.
                    var bestBid = biddingBids.Where(c => c.LotInternalId == item.Id).OrderByDescending(c => c.BidId).GroupBy(c => c.BidId);
                    var firstBid = bestBid.FirstOrDefault();
                    var lastBid = bestBid.LastOrDefault();

                    decimal bestBid_lotSumUnitPrice = 0;
                    decimal lotInitialPrice = 0;

                    // Ends as the last record of the latest bid. It supplies the company, the user
                    // and the date shown on the summary row.
                    BiddingBid bestBidBidding = null;
                    if (firstBid != null)
                    {
                        // Sums only price-list records: Total times Quantity for the bid total,
                        // and InitialPrice as stored for the initial total.
                        foreach (var bid in firstBid)
                        {
                            if (bid.BiddingPriceListItemId != null)
                            {
                                var biddingListItem = auction.BiddingsList.Where(c => c.Id == bid.BiddingListId).FirstOrDefault();
                                var priceListItem = biddingListItem.BiddingPriceListItems.Where(c => c.Id == bid.BiddingPriceListItemId).FirstOrDefault();
                                bestBid_lotSumUnitPrice += bid.Total * priceListItem.Quantity;
                                lotInitialPrice += priceListItem.InitialPrice;
                            }

                            bestBidBidding = bid;
                        }
                    }

                    // Total of the earliest bid, computed the same way. It is the first-bid column
                    // and the base of the lot deltas on both the summary and the bid rows.
                    decimal lotSumUnitPrice = 0;

                    if (lastBid != null)
                    {
                        foreach (var bid in lastBid)
                        {
                            if (bid.BiddingPriceListItemId != null)
                            {
                                var biddingListItem = auction.BiddingsList.Where(c => c.Id == bid.BiddingListId).FirstOrDefault();
                                var priceListItem = biddingListItem.BiddingPriceListItems.Where(c => c.Id == bid.BiddingPriceListItemId).FirstOrDefault();
                                lotSumUnitPrice += bid.Total * priceListItem.Quantity;
                            }
                        }

                    }

                    if (firstBid != null)
                    {
                        //Calc Deltas
                        decimal lotSavings = 0;
                        decimal lotDelta = 0;
                        // For Ascending auctions the delta is first minus latest; otherwise it is
                        // latest minus first. Savings are the absolute gap to the initial total in
                        // both cases. Non-ascending example: initial 1100, earliest 1200 and
                        // latest 1000 give savings of 100, a delta of −200, savings of 9.09 %, and
                        // a delta percent of |−200/1000| = 20.00 %.
                        if (auction.AuctionTypeCode.Equals(AuctionTypeEnum.Ascending.ToString()))
                        {
                            lotSavings = Math.Abs(lotInitialPrice - bestBid_lotSumUnitPrice);
                            lotDelta = lotSumUnitPrice - bestBid_lotSumUnitPrice;
                        }
                        else
                        {
                            lotSavings = Math.Abs(bestBid_lotSumUnitPrice - lotInitialPrice);
                            lotDelta = bestBid_lotSumUnitPrice - lotSumUnitPrice;
                        }

                        ws3.Cells[line, 1].Value = item.LotName;
                        ws3.Cells[line, 2].Value = "";
                        ws3.Cells[line, 3].Value = item.LotDescription;
                        ws3.Cells[line, 4].Value = "";
                        ws3.Cells[line, 5].Value = "";
                        ws3.Cells[line, 6].Value = AuxHelper.FormatCurrency(lotInitialPrice, auction.CurrencyCode);
                        ws3.Cells[line, 7].Value = bidders.Where(b => b.CompanyCode == bestBidBidding.CompanyCode).First().CompanyName;
                        // Shows the Username when the record's UserCode matches a user. Otherwise
                        // the cell holds the Excel_InitialBid text.
                        ws3.Cells[line, 8].Value = users.Where(c => c.UserCode == bestBidBidding.UserCode).FirstOrDefault() == null ? AuxHelper.GetResource(translations, "Excel_InitialBid") : users.Where(c => c.UserCode == bestBidBidding.UserCode).FirstOrDefault().Username;
                        ws3.Cells[line, 9].Value = bestBidBidding.Date.AddHours(_timeZoneDiff).ToString("dd/MM/yyyy HH:mm:ss");
                        ws3.Cells[line, 10].Value = AuxHelper.FormatCurrency(bestBid_lotSumUnitPrice, auction.CurrencyCode);
                        ws3.Cells[line, 11].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                        // Columns 11 and 12 get the same savings value, and columns 15 and 16 the
                        // same delta.
                        ws3.Cells[line, 12].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                        ws3.Cells[line, 13].Value = lotInitialPrice == 0 ? lotInitialPrice.ToString("0.00 %") : (Math.Abs(lotSavings / lotInitialPrice)).ToString("0.00 %");
                        ws3.Cells[line, 14].Value = AuxHelper.FormatCurrency(lotSumUnitPrice, auction.CurrencyCode);
                        ws3.Cells[line, 15].Value = AuxHelper.FormatCurrency(lotDelta, auction.CurrencyCode);
                        ws3.Cells[line, 16].Value = AuxHelper.FormatCurrency(lotDelta, auction.CurrencyCode);
                        // The delta percent divides by the latest total; a zero total prints 0.00
                        // %.
                        ws3.Cells[line, 17].Value = bestBid_lotSumUnitPrice == 0 ? bestBid_lotSumUnitPrice.ToString("0.00 %") : (Math.Abs(lotDelta / bestBid_lotSumUnitPrice)).ToString("0.00 %");
                    }
                    else
                    {
                        // A lot without bids still shows its initial price, which is 0 here
                        // because no records were summed. All bid columns stay empty.
                        ws3.Cells[line, 1].Value = item.LotName;
                        ws3.Cells[line, 2].Value = "";
                        ws3.Cells[line, 3].Value = item.LotDescription;
                        ws3.Cells[line, 4].Value = "";
                        ws3.Cells[line, 5].Value = "";
                        ws3.Cells[line, 6].Value = AuxHelper.FormatCurrency(lotInitialPrice, auction.CurrencyCode);
                        ws3.Cells[line, 7].Value = "";
                        ws3.Cells[line, 8].Value = "";
                        ws3.Cells[line, 9].Value = "";
                        ws3.Cells[line, 10].Value = "";
                        ws3.Cells[line, 11].Value = "";
                        ws3.Cells[line, 12].Value = "";
                        ws3.Cells[line, 13].Value = "";
                        ws3.Cells[line, 14].Value = "";
                        ws3.Cells[line, 15].Value = "";
                        ws3.Cells[line, 16].Value = "";
                        ws3.Cells[line, 17].Value = "";
                    }

                    // The lot summary row gets a fixed RGB fill across columns A to Q.
                    using (ExcelRange rg = ws3.Cells["A" + line + ":" + "Q" + line])
                    {
                        rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                        rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(146, 208, 80));
                        rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                    }

                    // One block per bid, latest first. This includes the latest bid already
                    // summarised above.
                    foreach (var bid in bestBid)
                    {
                        line++;
                        // Totals restart for each bid group. lotSumUnitPrice is not reset, so it
                        // still holds the earliest bid's total.
                        bestBid_lotSumUnitPrice = 0;
                        lotInitialPrice = 0;

                        BiddingBid bidLot = null;
                        foreach (var tmpbid in bid)
                        {
                            if (tmpbid.BiddingPriceListItemId != null)
                            {
                                var biddingListItem = auction.BiddingsList.Where(c => c.Id == tmpbid.BiddingListId).FirstOrDefault();
                                var priceListItem = biddingListItem.BiddingPriceListItems.Where(c => c.Id == tmpbid.BiddingPriceListItemId).FirstOrDefault();
                                bestBid_lotSumUnitPrice += tmpbid.Total * priceListItem.Quantity;
                                lotInitialPrice += priceListItem.InitialPrice;
                            }

                            bidLot = tmpbid;
                        }

                        //Calc Deltas
                        decimal lotSavings = 0;
                        decimal lotDelta = 0;
                        if (auction.AuctionTypeCode.Equals(AuctionTypeEnum.Ascending.ToString()))
                        {
                            lotSavings = Math.Abs(lotInitialPrice - bestBid_lotSumUnitPrice);
                            // Because the base stays the earliest bid, the earliest bid's own row
                            // always shows a delta of 0.
                            lotDelta = lotSumUnitPrice - bestBid_lotSumUnitPrice;
                        }
                        else
                        {
                            lotSavings = Math.Abs(bestBid_lotSumUnitPrice - lotInitialPrice);
                            lotDelta = bestBid_lotSumUnitPrice - lotSumUnitPrice;
                        }

                        ws3.Cells[line, 1].Value = item.LotName;
                        ws3.Cells[line, 2].Value = "";
                        ws3.Cells[line, 3].Value = item.LotDescription;
                        ws3.Cells[line, 4].Value = "";
                        ws3.Cells[line, 5].Value = "";
                        ws3.Cells[line, 6].Value = AuxHelper.FormatCurrency(lotInitialPrice, auction.CurrencyCode);
                        ws3.Cells[line, 7].Value = bidders.Where(b => b.CompanyCode == bidLot.CompanyCode).First().CompanyName;
                        ws3.Cells[line, 8].Value = users.Where(c => c.UserCode == bidLot.UserCode).FirstOrDefault() == null ? AuxHelper.GetResource(translations, "Excel_InitialBid") : users.Where(c => c.UserCode == bidLot.UserCode).FirstOrDefault().Username;
                        ws3.Cells[line, 9].Value = bidLot.Date.AddHours(_timeZoneDiff).ToString("dd/MM/yyyy HH:mm:ss");
                        ws3.Cells[line, 10].Value = AuxHelper.FormatCurrency(bestBid_lotSumUnitPrice, auction.CurrencyCode);
                        ws3.Cells[line, 11].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                        ws3.Cells[line, 12].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                        ws3.Cells[line, 13].Value = lotInitialPrice == 0 ? lotInitialPrice.ToString("0.00 %") : (Math.Abs(lotSavings / lotInitialPrice)).ToString("0.00 %");
                        ws3.Cells[line, 14].Value = AuxHelper.FormatCurrency(lotSumUnitPrice, auction.CurrencyCode);
                        ws3.Cells[line, 15].Value = AuxHelper.FormatCurrency(lotDelta, auction.CurrencyCode);
                        ws3.Cells[line, 16].Value = AuxHelper.FormatCurrency(lotDelta, auction.CurrencyCode);
                        ws3.Cells[line, 17].Value = bestBid_lotSumUnitPrice == 0 ? bestBid_lotSumUnitPrice.ToString("0.00 %") : (Math.Abs(lotDelta / bestBid_lotSumUnitPrice)).ToString("0.00 %");

                        // Bid rows get a light gray fill, which separates them from the green lot
                        // row and the unfilled item rows.
                        using (ExcelRange rg = ws3.Cells["A" + line + ":" + "Q" + line])
                        {
                            rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                            rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                            rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                        }

                        var linePrice = line + 1;


                        foreach (var itemBid in bid)
                        {
                            // Each price-list record of the bid gets its own row, with the
                            // reference and unit data of its item.
                            if (itemBid.BiddingPriceListItemId != null)
                            {
                                line++;
                                var biddingListItem = auction.BiddingsList.Where(c => c.Id == itemBid.BiddingListId).FirstOrDefault();
                                var priceListItem = biddingListItem.BiddingPriceListItems.Where(c => c.Id == itemBid.BiddingPriceListItemId).FirstOrDefault();
                                bestBid_lotSumUnitPrice = itemBid.Total * priceListItem.Quantity;
                                lotInitialPrice = priceListItem.InitialPrice;
                                // First bid for this item: the same company's record on the item
                                // with the lowest BidId, times Quantity. Non-ascending example:
                                // first 12×10 = 120 and current 10×10 = 100 give a delta of −20
                                // and a delta percent of 20.00 %.
                                var firstBidlot = biddingBids.Where(c => c.BiddingPriceListItemId == priceListItem.Id && c.CompanyCode == itemBid.CompanyCode).OrderBy(c => c.BidId).First().Total * priceListItem.Quantity;

                                if (auction.AuctionTypeCode.Equals(AuctionTypeEnum.Ascending.ToString()))
                                {
                                    lotSavings = Math.Abs(lotInitialPrice - bestBid_lotSumUnitPrice);
                                    lotDelta = firstBidlot - bestBid_lotSumUnitPrice;
                                }
                                else
                                {
                                    lotSavings = Math.Abs(bestBid_lotSumUnitPrice - lotInitialPrice);
                                    lotDelta = bestBid_lotSumUnitPrice - firstBidlot;
                                }

                                ws3.Cells[line, 1].Value = "";
                                ws3.Cells[line, 2].Value = priceListItem.InternalReference;
                                ws3.Cells[line, 3].Value = priceListItem.Description;
                                ws3.Cells[line, 4].Value = priceListItem.Unit;
                                ws3.Cells[line, 5].Value = priceListItem.Quantity;
                                ws3.Cells[line, 6].Value = AuxHelper.FormatCurrency(lotInitialPrice, auction.CurrencyCode);
                                ws3.Cells[line, 7].Value = bidders.Where(b => b.CompanyCode == itemBid.CompanyCode).First().CompanyName;
                                ws3.Cells[line, 8].Value = users.Where(c => c.UserCode == itemBid.UserCode).FirstOrDefault() == null ? AuxHelper.GetResource(translations, "Excel_InitialBid") : users.Where(c => c.UserCode == itemBid.UserCode).FirstOrDefault().Username;
                                ws3.Cells[line, 9].Value = itemBid.Date.AddHours(_timeZoneDiff).ToString("dd/MM/yyyy HH:mm:ss");
                                ws3.Cells[line, 10].Value = AuxHelper.FormatCurrency(bestBid_lotSumUnitPrice, auction.CurrencyCode);
                                ws3.Cells[line, 11].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                                ws3.Cells[line, 12].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                                ws3.Cells[line, 13].Value = lotInitialPrice == 0 ? lotInitialPrice.ToString("0.00 %") : (Math.Abs(lotSavings / lotInitialPrice)).ToString("0.00 %");
                                ws3.Cells[line, 14].Value = AuxHelper.FormatCurrency(firstBidlot, auction.CurrencyCode);
                                ws3.Cells[line, 15].Value = AuxHelper.FormatCurrency(lotDelta, auction.CurrencyCode);
                                ws3.Cells[line, 16].Value = AuxHelper.FormatCurrency(lotDelta, auction.CurrencyCode);
                                ws3.Cells[line, 17].Value = bestBid_lotSumUnitPrice == 0 ? bestBid_lotSumUnitPrice.ToString("0.00 %") : (Math.Abs(lotDelta / bestBid_lotSumUnitPrice)).ToString("0.00 %");

                            }
                        }
                    }
                    // Applied after each lot, each time from A2 to the current last row, so later
                    // lots re-border the rows of earlier lots.
                    using (var rg = ws3.Cells["A2:" + "Q" + line])
                    {
                        rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                        rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                        rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                        rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                        rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                    }
                }
            }
            // Header styling and the section borders are applied after all rows, so they can
            // extend down to the final value of line.
            using (ExcelRange rg = ws3.Cells["A1:" + "Q" + "1"])
            {
                rg.Style.Font.Bold = true;
                rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.DarkGray);
                rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                rg.Style.WrapText = true;
                rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;

                // Medium right borders after columns F, J, M and P mark section boundaries,
                // running from the header down to the last written row.
                using (ExcelRange rgManual = ws3.Cells["F1:F" + line])
                {
                    rgManual.Style.Border.Right.Style = ExcelBorderStyle.Medium;
                }
                using (ExcelRange rgManual = ws3.Cells["J1:J" + line])
                {
                    rgManual.Style.Border.Right.Style = ExcelBorderStyle.Medium;
                }
                using (ExcelRange rgManual = ws3.Cells["M1:M" + line])
                {
                    rgManual.Style.Border.Right.Style = ExcelBorderStyle.Medium;
                }
                using (ExcelRange rgManual = ws3.Cells["P1:P" + line])
                {
                    rgManual.Style.Border.Right.Style = ExcelBorderStyle.Medium;
                }
            }
        }

        /// <summary>
        /// Item-version bid history with columns A to P. For each price-list item, and then each
        /// quantitative item, of every list, it writes one row per bid on that item, latest first.
        /// When nobody bid on an item, it writes one row with blank bid columns. The first row of
        /// each item gets a fixed RGB fill. Lists are taken in collection order, not DisplayOrder.
        /// </summary>
        private static void SetBidDataItemsTab(Auction auction, List<BiddingBid> biddingBids, List<User> users, ExcelWorksheet ws4, Dictionary<string, string> translations)
        {
            var bidders = auction.Bidders;

            ws4.Column(1).Width = 10;
            ws4.Column(2).Width = 25;
            ws4.Column(3).Width = 10;
            ws4.Column(4).Width = 10;
            ws4.Column(5).Width = 10;
            ws4.Column(6).Width = 25;
            ws4.Column(7).Width = 25;
            ws4.Column(8).Width = 20;
            ws4.Column(9).Width = 10;
            ws4.Column(10).Width = 10;
            ws4.Column(11).Width = 10;
            ws4.Column(12).Width = 10;
            ws4.Column(13).Width = 10;
            ws4.Column(14).Width = 10;
            ws4.Column(15).Width = 10;
            ws4.Column(16).Width = 10;

            ws4.Cells[1, 1].Value = AuxHelper.GetResource(translations, "Grid_Reference");
            ws4.Cells[1, 2].Value = AuxHelper.GetResource(translations, "Excel_Description");
            ws4.Cells[1, 3].Value = AuxHelper.GetResource(translations, "Excel_Unit");
            ws4.Cells[1, 4].Value = AuxHelper.GetResource(translations, "Settings_Quantity");
            ws4.Cells[1, 5].Value = AuxHelper.GetResource(translations, "Excel_Initial_Price");
            ws4.Cells[1, 6].Value = AuxHelper.GetResource(translations, "Excel_Bidder_Company");
            ws4.Cells[1, 7].Value = AuxHelper.GetResource(translations, "Excel_Bidder_Responsible");
            ws4.Cells[1, 8].Value = AuxHelper.GetResource(translations, "Excel_Date_Time");
            ws4.Cells[1, 9].Value = AuxHelper.GetResource(translations, "Logs_Search_Bid");
            ws4.Cells[1, 10].Value = AuxHelper.GetResource(translations, "Excel_Savings_Unit");
            ws4.Cells[1, 11].Value = AuxHelper.GetResource(translations, "Excel_Savings_Total");
            ws4.Cells[1, 12].Value = AuxHelper.GetResource(translations, "Excel_Savings_Perc");
            ws4.Cells[1, 13].Value = AuxHelper.GetResource(translations, "Excel_First_Bid");
            ws4.Cells[1, 14].Value = AuxHelper.GetResource(translations, "Excel_Delta_First_Bid");
            ws4.Cells[1, 15].Value = AuxHelper.GetResource(translations, "Excel_Delta_First_Bid_Total");
            ws4.Cells[1, 16].Value = AuxHelper.GetResource(translations, "Excel_Delta_First_Bid_Perc");

            var line = 1;
            foreach (var item in auction.BiddingsList)
            {
                foreach (var priceListItem in item.BiddingPriceListItems)
                {
                    // Groups all records for the item by BidId, highest first, matching on the
                    // item id alone across lists.
                    var bestBid = biddingBids.Where(c => c.BiddingPriceListItemId == priceListItem.Id).OrderByDescending(c => c.BidId).GroupBy(c => c.BidId);
                    // The row where this item's block will start; it is coloured after the rows
                    // are written.
                    int linePrice = line + 1;

                    // No bids: one row with the item data. Here the initial price is written as a
                    // raw number, not a currency string.
                    if (bestBid.Count() == 0)
                    {
                        line++;
                        ws4.Cells[line, 1].Value = priceListItem.InternalReference;
                        ws4.Cells[line, 2].Value = priceListItem.Description;
                        ws4.Cells[line, 3].Value = priceListItem.Unit;
                        ws4.Cells[line, 4].Value = priceListItem.Quantity;
                        ws4.Cells[line, 5].Value = priceListItem.InitialPrice;
                        ws4.Cells[line, 6].Value = "";
                        ws4.Cells[line, 7].Value = "";
                        ws4.Cells[line, 8].Value = "";
                        ws4.Cells[line, 9].Value = "";
                        ws4.Cells[line, 10].Value = "";
                        ws4.Cells[line, 11].Value = "";
                        ws4.Cells[line, 12].Value = "";
                        ws4.Cells[line, 13].Value = "";
                        ws4.Cells[line, 14].Value = "";
                        ws4.Cells[line, 15].Value = "";
                        ws4.Cells[line, 16].Value = "";
                    }
                    foreach (var bid in bestBid)
                    {
                        // Uses the first record of each bid group. Any further records with the
                        // same BidId for this item are not shown.
                        var bidLot = bid.First();
                        line++;
                        // The same company's earliest record on the item, with the lowest BidId,
                        // times Quantity. First cannot throw, because bidLot itself is such a
                        // record.
                        var fistBid = biddingBids.Where(c => c.BiddingPriceListItemId == priceListItem.Id && c.CompanyCode == bidLot.CompanyCode).OrderBy(c => c.BidId).First().Total * priceListItem.Quantity;
                        //Calc Deltas

                        var lotUnitPrice = bidLot.Total * priceListItem.Quantity;
                        var lotInitialUnitPrice = priceListItem.InitialPrice;

                        decimal lotSavings = 0;
                        decimal lotDelta = 0;
                        // Ascending example: InitialPrice 100, Quantity 2 and latest Total 60 give
                        // a bid of 120 and savings of |100 − 120| = 20. A first Total of 55 gives
                        // a first bid of 110, so the delta is 110 − 120 = −10. Savings percent is
                        // 20/100 = 20.00 %, and delta percent is 10/120 = 8.33 %.
                        if (auction.AuctionTypeCode.Equals(AuctionTypeEnum.Ascending.ToString()))
                        {
                            lotSavings = Math.Abs(lotInitialUnitPrice - lotUnitPrice);
                            lotDelta = fistBid - lotUnitPrice;
                        }
                        else
                        {
                            lotSavings = Math.Abs(lotUnitPrice - lotInitialUnitPrice);
                            lotDelta = lotUnitPrice - fistBid;
                        }

                        var TimeOffset = TimeSpan.FromHours(_timeZoneDiff);

                        ws4.Cells[line, 1].Value = priceListItem.InternalReference;
                        ws4.Cells[line, 2].Value = priceListItem.Description;
                        ws4.Cells[line, 3].Value = priceListItem.Unit;
                        ws4.Cells[line, 4].Value = priceListItem.Quantity;
                        ws4.Cells[line, 5].Value = AuxHelper.FormatCurrency(lotInitialUnitPrice, auction.CurrencyCode);
                        // Requires the company to be in auction.Bidders; otherwise FirstOrDefault
                        // returns null and reading CompanyName throws.
                        ws4.Cells[line, 6].Value = bidders.Where(b => b.CompanyCode == bidLot.CompanyCode).FirstOrDefault().CompanyName;
                        ws4.Cells[line, 7].Value = users.Where(c => c.UserCode == bidLot.UserCode).FirstOrDefault() == null ? AuxHelper.GetResource(translations, "Excel_InitialBid") : users.Where(c => c.UserCode == bidLot.UserCode).FirstOrDefault().Username;
                        ws4.Cells[line, 8].Value = bidLot.Date.AddHours(_timeZoneDiff).ToString("dd/MM/yyyy HH:mm:ss");
                        ws4.Cells[line, 9].Value = AuxHelper.FormatCurrency(lotUnitPrice, auction.CurrencyCode);
                        ws4.Cells[line, 10].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                        ws4.Cells[line, 11].Value = AuxHelper.FormatCurrency(lotSavings, auction.CurrencyCode);
                        ws4.Cells[line, 12].Value = lotInitialUnitPrice == 0 ? lotInitialUnitPrice.ToString("0.00 %") : (Math.Abs(lotSavings / lotInitialUnitPrice)).ToString("0.00 %");
                        ws4.Cells[line, 13].Value = AuxHelper.FormatCurrency(fistBid, auction.CurrencyCode);
                        ws4.Cells[line, 14].Value = AuxHelper.FormatCurrency(lotDelta, auction.CurrencyCode);
                        ws4.Cells[line, 15].Value = AuxHelper.FormatCurrency(lotDelta, auction.CurrencyCode);
                        ws4.Cells[line, 16].Value = lotUnitPrice == 0 ? lotUnitPrice.ToString("0.00 %") : (Math.Abs(lotDelta / lotUnitPrice)).ToString("0.00 %");
                    }

                    // Colours the item's first row: the latest bid's row, or the blank row when
                    // there are no bids.
                    using (ExcelRange rg = ws4.Cells["A" + linePrice + ":" + "P" + linePrice])
                    {
                        rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                        rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(146, 208, 80));
                        rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                    }
                }

                // Quantitative items follow the same pattern. Total is taken as is, with no
                // quantity, and QuestionValue serves as the initial value.
                var quantitativeList = item.BiddingQuantitativeItems.ToList();
                foreach (var quantitative in quantitativeList)
                {
                    var bestBid = biddingBids.Where(c => c.BiddingQuantitativeItemId == quantitative.Id).OrderByDescending(c => c.BidId).GroupBy(c => c.BidId);
                    int linePrice = line + 1;

                    // No bids: one row where column 3 and column 5 both show the QuestionValue and
                    // every bid column is empty.
                    if (bestBid.Count() == 0)
                    {
                        line++;
                        ws4.Cells[line, 1].Value = quantitative.InternalReference;
                        ws4.Cells[line, 2].Value = quantitative.QuestionContent;
                        ws4.Cells[line, 3].Value = quantitative.QuestionValue;
                        ws4.Cells[line, 4].Value = "";
                        ws4.Cells[line, 5].Value = quantitative.QuestionValue;
                        ws4.Cells[line, 6].Value = "";
                        ws4.Cells[line, 7].Value = "";
                        ws4.Cells[line, 8].Value = "";
                        ws4.Cells[line, 9].Value = "";
                        ws4.Cells[line, 10].Value = "";
                        ws4.Cells[line, 11].Value = "";
                        ws4.Cells[line, 12].Value = "";
                        ws4.Cells[line, 13].Value = "";
                        ws4.Cells[line, 14].Value = "";
                        ws4.Cells[line, 15].Value = "";
                        ws4.Cells[line, 16].Value = "";
                    }
                    foreach (var bid in bestBid)
                    {
                        var bidLot = bid.First();
                        line++;
                        // The earliest Total this company entered for the quantitative item, not
                        // multiplied by anything.
                        var fistBid = biddingBids.Where(c => c.BiddingQuantitativeItemId == quantitative.Id && c.CompanyCode == bidLot.CompanyCode).OrderBy(c => c.BidId).First().Total;
                        //Calc Deltas
                        var lotUnitPrice = bidLot.Total;
                        var lotInitialUnitPrice = quantitative.QuestionValue;

                        decimal lotSavings = 0;
                        decimal lotDelta = 0;
                        if (auction.AuctionTypeCode.Equals(AuctionTypeEnum.Ascending.ToString()))
                        {
                            lotSavings = Math.Abs(lotInitialUnitPrice - lotUnitPrice);
                            lotDelta = fistBid - lotUnitPrice;
                        }
                        else
                        {
                            lotSavings = Math.Abs(lotUnitPrice - lotInitialUnitPrice);
                            lotDelta = lotUnitPrice - fistBid;
                        }

                        TimeSpan offset = TimeSpan.FromHours(_timeZoneDiff);

                        ws4.Cells[line, 1].Value = quantitative.InternalReference;
                        ws4.Cells[line, 2].Value = quantitative.QuestionContent;
                        ws4.Cells[line, 3].Value = quantitative.QuestionValue;

                        ws4.Cells[line, 4].Value = "";
                        // Quantitative amounts are written as 0.00 strings, not through the
                        // currency formatter used for price-list items.
                        ws4.Cells[line, 5].Value = lotInitialUnitPrice.ToString("0.00");
                        ws4.Cells[line, 6].Value = bidders.Where(b => b.CompanyCode == bidLot.CompanyCode).FirstOrDefault().CompanyName;
                        ws4.Cells[line, 7].Value = users.Where(c => c.UserCode == bidLot.UserCode).FirstOrDefault() == null ? AuxHelper.GetResource(translations, "Excel_InitialBid") : users.Where(c => c.UserCode == bidLot.UserCode).FirstOrDefault().Username;
                        ws4.Cells[line, 8].Value = bidLot.Date.AddHours(_timeZoneDiff).ToString("dd/MM/yyyy HH:mm:ss");
                        ws4.Cells[line, 9].Value = lotUnitPrice.ToString("0.00");
                        ws4.Cells[line, 10].Value = lotSavings.ToString("0.00");
                        ws4.Cells[line, 11].Value = lotSavings.ToString("0.00");
                        ws4.Cells[line, 12].Value = lotInitialUnitPrice == 0 ? lotInitialUnitPrice.ToString("0.00 %") : (Math.Abs(lotSavings / lotInitialUnitPrice)).ToString("0.00 %");
                        ws4.Cells[line, 13].Value = fistBid.ToString("0.00");
                        ws4.Cells[line, 14].Value = lotDelta.ToString("0.00");
                        ws4.Cells[line, 15].Value = lotDelta.ToString("0.00");
                        ws4.Cells[line, 16].Value = lotUnitPrice == 0 ? lotUnitPrice.ToString("0.00 %") : (Math.Abs(lotDelta / lotUnitPrice)).ToString("0.00 %");
                    }

                    // Same first-row fill rule as for price-list items.
                    using (ExcelRange rg = ws4.Cells["A" + linePrice + ":" + "P" + linePrice])
                    {
                        rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                        rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(146, 208, 80));
                        rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                    }
                }

                // Applied after each list, always starting at A2, so each pass also covers the
                // rows of earlier lists.
                using (var rg = ws4.Cells["A2:" + "P" + line])
                {
                    rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                    rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                }
            }
            // Header styling runs after all rows, so the section borders can reach the final row.
            using (ExcelRange rg = ws4.Cells["A1:" + "P" + "1"])
            {
                rg.Style.Font.Bold = true;
                rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.DarkGray);
                rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                rg.Style.WrapText = true;
                rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;

                // Medium right borders after columns E, I, L and O mark section boundaries, one
                // column to the left of the lot sheet's because there is no lot column.
                using (ExcelRange rgManual = ws4.Cells["E1:E" + line])
                {
                    rgManual.Style.Border.Right.Style = ExcelBorderStyle.Medium;
                }
                using (ExcelRange rgManual = ws4.Cells["I1:I" + line])
                {
                    rgManual.Style.Border.Right.Style = ExcelBorderStyle.Medium;
                }
                using (ExcelRange rgManual = ws4.Cells["L1:L" + line])
                {
                    rgManual.Style.Border.Right.Style = ExcelBorderStyle.Medium;
                }
                using (ExcelRange rgManual = ws4.Cells["O1:O" + line])
                {
                    rgManual.Style.Border.Right.Style = ExcelBorderStyle.Medium;
                }

            }
        }

        /// <summary>
        /// A lot's records grouped by BidId with the highest BidId first. This is the same grouping
        /// SetBidDataTab builds inline.
        /// </summary>
        private static IEnumerable<IGrouping<int, BiddingBid>> GetBiddingsOnLotFromLastToFirst(List<BiddingBid> biddingBids, BiddingList lot)
        {
            return biddingBids.Where(c => c.LotInternalId == lot.Id).OrderByDescending(c => c.BidId).GroupBy(c => c.BidId);
        }

        /// <summary>
        /// Orders the lot-level records (IsLot) so that a caller taking the first record gets the
        /// best one. Ascending sorts Total from low to high, Descending from high to low, and any
        /// other type code sorts SumUnitPrice from high to low. Ascending example: totals 900, 850
        /// and 870 come out as 850, 870, 900. AuctionTypeCode must not be null, because Equals is
        /// called on it.
        /// </summary>
        private static IEnumerable<BiddingBid> GetBestBidsOnLot(Auction auction, List<BiddingBid> biddingBids, BiddingList lot)
        {
            if (auction.AuctionTypeCode.Equals(AuctionTypeEnum.Ascending.ToString()))
                return biddingBids.Where(c => c.LotInternalId == lot.Id && c.IsLot).OrderBy(c => c.Total);
            else if (auction.AuctionTypeCode.Equals(AuctionTypeEnum.Descending.ToString()))
                return biddingBids.Where(c => c.LotInternalId == lot.Id && c.IsLot).OrderByDescending(c => c.Total);
            else //submitted
                return biddingBids.Where(c => c.LotInternalId == lot.Id && c.IsLot).OrderByDescending(c => c.SumUnitPrice);
        }

        /// <summary>
        /// The item-level records of one bid on a lot (not IsLot, same lot and BidId), in creation
        /// order. Callers rely on that order when keeping the last record they see.
        /// </summary>
        private static IEnumerable<BiddingBid> GetLotBids(Auction auction, List<BiddingBid> biddingBids, BiddingList lot, int bidId)
        {
            return biddingBids.Where(c => c.LotInternalId == lot.Id && c.BidId == bidId && !c.IsLot).OrderBy(c => c.CreatedOnUtc);
        }

        /// <summary>
        /// Bidding lists that carry a LotName, in DisplayOrder. Only these count as lots on the
        /// final-bid sheet.
        /// </summary>
        private static IOrderedEnumerable<BiddingList> GetLotsOnAuction(Auction auction)
        {
            return auction.BiddingsList.Where(c => !string.IsNullOrEmpty(c.LotName)).OrderBy(c => c.DisplayOrder);
        }

        /// <summary>
        /// Every bidding list in DisplayOrder, with or without a LotName.
        /// </summary>
        private static IOrderedEnumerable<BiddingList> GetBiddingList(Auction auction)
        {
            return auction.BiddingsList.OrderBy(c => c.DisplayOrder);
        }

        /// <summary>
        /// Lists chat messages with one row per recipient, so a message sent to three companies
        /// fills three rows with the same date, sender and text. The sender is written as the
        /// company name followed by CreatedBy in parentheses. Messages appear in the collection's
        /// order.
        /// </summary>
        private static void SetMessagesTab(Auction auction, List<BiddingBid> biddingBids, ExcelWorksheet ws5, Dictionary<string, string> translations)
        {
            ws5.Column(1).Width = 15;
            ws5.Column(2).Width = 35;
            ws5.Column(3).Width = 35;
            ws5.Column(4).Width = 70;

            ws5.Cells[1, 1].Value = AuxHelper.GetResource(translations, "Logs_Date");
            ws5.Cells[1, 2].Value = AuxHelper.GetResource(translations, "Excel_Sender");
            ws5.Cells[1, 3].Value = AuxHelper.GetResource(translations, "Excel_Receiver");
            ws5.Cells[1, 4].Value = AuxHelper.GetResource(translations, "Logs_Search_Message");

            var line = 1;
            foreach (var chat in auction.ChatHistories)
            {
                foreach (var chatRecipient in chat.ChatHistoryRecipients)
                {
                    line++;
                    // The send date is shifted by the thread's offset and printed with the same
                    // fixed pattern used on the other sheets.
                    ws5.Cells[line, 1].Value = chat.SendDate.AddHours(_timeZoneDiff).ToString("dd/MM/yyyy HH:mm:ss");
                    ws5.Cells[line, 2].Value = chat.CompanyName + "(" + chat.CreatedBy + ")";
                    ws5.Cells[line, 3].Value = chatRecipient.CompanyName;
                    ws5.Cells[line, 4].Value = chat.Content;
                }

                // Borders only the row last written, which is the last recipient row of this chat.
                // A chat with no recipients writes nothing, so this re-borders the previous row,
                // or the header row when it is the first chat.
                using (ExcelRange rg = ws5.Cells["A" + line + ":D" + line])
                {
                    rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                    rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                }
            }

            // Header row: bold on a dark gray fill with thin borders, covering the four columns
            // written above.
            using (ExcelRange rg = ws5.Cells["A1:D1"])
            {
                rg.Style.Font.Bold = true;
                rg.Style.Fill.PatternType = ExcelFillStyle.Solid;
                rg.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.DarkGray);
                rg.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                rg.Style.Border.BorderAround(ExcelBorderStyle.Thin, System.Drawing.Color.Black);
                rg.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                rg.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            }
        }
        #endregion
    }
}
