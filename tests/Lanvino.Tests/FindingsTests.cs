/*
 * Tests the Explorer's findings checks through the shared AddInHost. The page's side is played by
 * replies queued for index.html: ready first, then findingsSelect, findingsStep or findingsFix
 * messages, all queued before the command runs or before Settle. Results are read from what C#
 * posted to the page or from FindingsRun.Select directly. Page replies go to whichever Explorer
 * window opens next, so tests close every open ExplorerWindow before and after they use one.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino.Tests
{
    public class FindingsTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>
        /// Queues a message as if the Explorer page had sent it.
        /// </summary>
        static void Page(string json) => Browser.QueueReply("index.html", json);

        /// <summary>Closes the Explorer's windows as the user would, then lets their pages go, so the next page reply
        /// reaches the window opened next.</summary>
        static void CloseExplorerWindows()
        {
            // ToList is needed because closing a form changes OpenForms during the loop; Dispose
            // releases the page and Settle runs what closing queued.
            foreach (var w in System.Windows.Forms.Application.OpenForms.OfType<ExplorerWindow>().ToList()) { w.Close(); w.Dispose(); }
            AddInHost.Settle();
        }

        [Fact]
        public void FindingsRunsACheckStepsPaintsAndFixes()
        {
            CloseExplorerWindows();
            // B1 reads A2, which is blank, so the blanks check finds B1.
            X.Book(("S!A1", 5), ("S!B1", "=A1+A2*A2"), ("S!D4", 1));
            X.Select("S!D4");
            AddInHost.PageReady("index.html");
            Page("{\"type\":\"findingsSelect\",\"check\":\"blanks\",\"run\":1,\"n\":1}");
            // The step message moves to finding 1 at S!B1, which makes B1 the active cell.
            Page("{\"type\":\"findingsStep\",\"check\":\"blanks\",\"run\":1,\"sheet\":\"S\",\"cell\":\"B1\",\"n\":1}");
            X.Run("findings");
            var found = Assert.Single(X.Posted, p => p.Contains("\"type\":\"findings\""));
            Assert.Contains("\"cell\":\"B1\"", found);
            Assert.Equal("$B$1", X.App.ActiveCell.Address);
            var ws = (Excel.Worksheet)X.App.ActiveSheet;
            Assert.Equal(FindingsPainter.Feature, Painting.FeatureOn(X.App.ActiveWorkbook, ws));

            Page("{\"type\":\"findingsFix\",\"check\":\"blanks\",\"run\":1,\"items\":[{\"index\":0,\"fix\":0}]}");
            AddInHost.Settle();
            // Fix 0 wraps the formula so it gives "" while A2 is empty.
            Assert.Equal("=IF(COUNTA(A2)=0,\"\",A1+A2*A2)", X.Cell("S!B1").Formula);
            Assert.Contains(Browser.Log, p => p.Contains("findingsFixed"));
            // After the fix, running the check again finds nothing.
            Assert.Empty(Found("blanks"));
            CloseExplorerWindows();
            // Closing the Explorer window also takes off the findings painting.
            Assert.Null(Painting.FeatureOn(X.App.ActiveWorkbook, ws));
        }

        static string[] Found(string check)
        {
            // Select returns JSON holding ok, an optional why shown in the failure message, and
            // the findings, of which only each cell is kept.
            using var doc = JsonDocument.Parse(FindingsRun.Select(check, 1, false));
            var r = doc.RootElement;
            Assert.True(r.GetProperty("ok").GetBoolean(), check + ": " + (r.TryGetProperty("why", out var w) ? w.GetString() : ""));
            return r.GetProperty("findings").EnumerateArray().Select(f => f.GetProperty("cell").GetString()).ToArray();
        }

        [Fact]
        public void EachOfTheSeventeenChecksFindsWhatItLooksFor()
        {
            // The source book is opened so H10 can read it through an external reference.
            var src = X.Source();
            X.Book(("S!A1", "Sales"), ("S!B1", 10), ("S!C1", 20), ("S!D1", "=SUM(B1:C1)"),
                ("S!A2", "Costs"), ("S!B2", 5), ("S!C2", 6), ("S!D2", "=SUM(B2:C2)"),
                ("S!B3", "=SUM(B1:B2)"), ("S!C3", "=SUM(C1:C2)"), ("S!D3", "=SUM(B3:C3)"), ("S!D5", 7),
                ("S!A6", "Spare"), ("S!B6", 99), ("W!A1", "=SUM(G:G)"),
                ("S!F1", 3), ("S!F2", 1), ("S!F3", 2), ("S!G1", 30), ("S!G2", 10), ("S!G3", 20), ("S!G4", 40),
                ("S!H1", "=VLOOKUP(2,F1:G3,2)"), ("S!H2", "=VLOOKUP(2,F1:G2,2,FALSE)"),
                ("S!H3", "=SUMIFS(G1:G3,F2:F4,1)"), ("S!H4", "=B1+E9"), 
                ("S!H6", "=IFERROR(K1*2,0)"), ("S!H7", "=B1*1.5"), ("S!H8", "=B1/1000"), ("S!H9", "=-B1"), ("S!H10", "=IFERROR([" + src.Name + "]Data!B1/0,0)"),
                ("S!J1", "'12"), ("S!J2", 3), ("S!J3", "=SUM(J1:J2)"), ("S!K1", "=1/0"), ("S!K2", "=K1+1"),
                ("S!L1", "=L2+1"), ("S!L2", "=L1+1"), ("S!M1", 4), ("S!M2", 5), ("S!M3", "=SUM(M1:M2)"));
            // Hiding row 2 of M puts a hidden row inside M3's SUM, which hidden_totals reports.
            X.Cell("S!M2").EntireRow.Hidden = true;
            X.Select("S!D1");
            var origins = Found("error_origin");
            Assert.Contains("K1", origins);
            // K1 divides by zero and K2 only passes that error on, so only K1 is an origin.
            Assert.DoesNotContain("K2", origins);
            Assert.Equal(new[] { "L1", "L2" }, Found("circles").OrderBy(c => c));
            Assert.Contains("B6", Found("unclaimed"));
            Assert.Contains("D5", Found("feeds_nothing"));
            Assert.Contains("M3", Found("hidden_totals"));
            // The text '12 in J1 sits in J3's summed range and is reported as the range J1:J2.
            Assert.Equal(new[] { "J1:J2" }, Found("text_numbers"));
            Assert.Equal(new[] { "D3" }, Found("cast"));
            // H8 divides by 1000 and H9 negates; H7's *1.5 is reported as a plug instead.
            Assert.Equal(new[] { "H8", "H9" }, Found("scale_sign"));
            Assert.Contains("H1", Found("lookup_doctor"));
            // H2's exact-match lookup reads F1:G2, one row short of the F1:G3 table.
            Assert.Equal(new[] { "H2" }, Found("range_short"));
            // SUMIFS sums G1:G3 against criteria F2:F4, one row out of line.
            Assert.Equal(new[] { "H3" }, Found("misaligned"));
            // H4 reads E9, which is empty.
            Assert.Equal(new[] { "H4" }, Found("blanks"));
            Assert.Equal(new[] { "A1" }, Found("whole_column"));
            Assert.Equal(new[] { "H6", "H10" }, Found("iferror"));
            // The guard reading another open book is valued from it, as Excel does.
            Assert.Contains("IFERROR is catching #DIV/0!: [" + src.Name + "]Data!B1/0", FindingsRun.Select("iferror", 1, false));
            // The source file still exists, so link_check finds nothing.
            Assert.Empty(Found("link_check"));
            Assert.Contains("H7", Found("plugs"));
            Assert.Equal(new[] { "B1", "C1" }, Found("inputs_behind").OrderBy(c => c));
        }

        [Fact]
        public void LinkCheckFindsAFormulaReadingABookWhoseFileIsGone()
        {
            var src = X.Source();
            X.Book(("S!A1", "=[" + src.Name + "]Data!B2"), ("S!A2", "=A1*2"));
            // The file is deleted while the book stays open, so A1 now links to a missing file.
            File.Delete(src.FullName);
            X.Select("S!A1");
            Assert.Equal(new[] { "A1" }, Found("link_check"));
        }

        [Fact]
        public void ShareChecklistCountsWhatOthersShouldNotReceive()
        {
            X.Book(("S!A1", 5), ("S!B1", "=A1*1.2"), ("Old!A1", 1));
            ((Excel.Worksheet)X.App.ActiveWorkbook.Worksheets["Old"]).Visible = Excel.XlSheetVisibility.xlSheetHidden;
            X.Select("S!A1");
            // The Formula Map paint leaves coloured cells, which the colours row must count.
            X.Run("formula_map");
            CloseExplorerWindows();
            AddInHost.PageReady("index.html");
            X.Run("send_ready");
            try
            {
                var view = Assert.Single(X.Posted, p => p.Contains("\"view\":\"sendReady\""));
                // The posted message carries a prefix before its JSON, so parsing starts at the
                // first '{'.
                using var doc = JsonDocument.Parse(view.Substring(view.IndexOf('{')));
                var rows = doc.RootElement.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("row").GetString(), r => r);
                Assert.Equal(1, rows["plugs"].GetProperty("count").GetInt32());
                Assert.Equal(1, rows["hiddenSheets"].GetProperty("count").GetInt32());
                Assert.Equal("Old", rows["hiddenSheets"].GetProperty("note").GetString());
                Assert.Equal(0, rows["links"].GetProperty("count").GetInt32());
                Assert.True(rows["colours"].GetProperty("count").GetInt32() > 0);
                Assert.Equal("remove_colors", rows["colours"].GetProperty("command").GetString());
                // A user without the owner tab: Plugs has no command they may run (no button), Links opens Workbook Links.
                Assert.Equal(JsonValueKind.Null, rows["plugs"].GetProperty("command").ValueKind);
                Assert.Equal("manage_links", rows["links"].GetProperty("command").GetString());
                // The page asks to run the links row's command, manage_links.
                Page("{\"type\":\"sendReadyRun\",\"row\":\"links\"}");
                AddInHost.Settle();
                // Past the owner gate it meets the licence check, as every licensed command does here.
                Assert.DoesNotContain("is not available", X.Status);
                Assert.Contains("not licensed", X.Status);
            }
            // The checklist's window would take the next test's page replies: closed whatever the outcome.
            finally { CloseExplorerWindows(); }
        }

        [Fact]
        public void APlugFixMovesTheNumberToAnInputsSheetAndLinksIt()
        {
            CloseExplorerWindows();
            X.Book(("S!A1", 5), ("S!B1", "=A1*1.2"));
            X.Select("S!A1");
            AddInHost.PageReady("index.html");
            Page("{\"type\":\"findingsSelect\",\"check\":\"plugs\",\"run\":1,\"n\":1}");
            X.Run("findings");
            // The page builds the draft from the group the findings message gives the fix.
            var found = Assert.Single(X.Posted, p => p.Contains("\"type\":\"findings\""));
            // The draft must name the group taken from the first finding's first group.
            var group = JsonDocument.Parse(found.Substring(found.IndexOf('{'))).RootElement.GetProperty("findings")[0].GetProperty("groups")[0].GetString();
            Page("{\"type\":\"findingsFix\",\"check\":\"plugs\",\"run\":1,\"items\":[{\"index\":0,\"fix\":0}],"
                + "\"draft\":{\"group\":\"" + group + "\",\"label\":\"Growth\",\"destination\":\"auto\"}}");
            AddInHost.Settle();
            // The regex accepts the Inputs sheet name with or without quotes.
            Assert.Matches(@"^=A1\*'?Inputs'?!\$B\$1$", (string)X.Cell("S!B1").Formula);
            Assert.Equal(1.2, X.Cell("Inputs!B1").Value2);
            Assert.Equal("Growth", X.Cell("Inputs!A1").Value2);
            // A1 is 5 and the linked Inputs!B1 is 1.2, so B1 still gives 5 × 1.2 = 6.
            Assert.Equal(6.0, X.Cell("S!B1").Value2);
            CloseExplorerWindows();
        }
    }
}
