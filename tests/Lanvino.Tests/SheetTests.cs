/*
 * Checks the sheet and view commands on the shared host. These cover adding, hiding and stepping
 * between sheets, gridlines, iteration, frozen panes, outline groups, unhiding, trimming past the
 * content, scrubbing notes and exporting pages. Each test builds a book with X.Book, or opens a
 * ClosedXML file when it needs notes. It then runs the command by name and reads the result
 * straight off the Excel objects. Many end with undo_paint and check the change is gone.
 */
using Microsoft.Web.WebView2.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino.Tests
{
    public class SheetTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>
        /// Looks the sheet up by name on every call, so assertions read the current state.
        /// </summary>
        static Excel.Worksheet Sheet(Excel.Workbook wb, string name) => (Excel.Worksheet)wb.Worksheets[name];

        [Fact]
        public void NewSheetGoesAfterTheActiveOneAndUndoRemovesIt()
        {
            var wb = X.Book(("A!A1", 1.0), ("B!A1", 2.0));
            X.Select("A!A1");
            X.Run("new_sheet");
            Assert.Equal(3, wb.Worksheets.Count);
            // The new sheet lands at index 2, right after A, and is the active one.
            Assert.Equal(2, ((Excel.Worksheet)X.App.ActiveSheet).Index);
            X.Run("undo_paint");
            // Undo removes it and leaves the original two in order.
            Assert.Equal(new[] { "A", "B" }, wb.Worksheets.Cast<Excel.Worksheet>().Select(s => s.Name));
        }

        [Fact]
        public void HideSheetHidesAndUndoShowsButNeverTheLastVisible()
        {
            var wb = X.Book(("A!A1", 1.0), ("B!A1", 2.0));
            X.Select("B!A1");
            X.Run("hide_sheet");
            Assert.Equal(Excel.XlSheetVisibility.xlSheetHidden, Sheet(wb, "B").Visible);
            X.Select("A!A1");
            // A is now the only visible sheet, so the hide is refused and A stays visible.
            X.Run("hide_sheet");
            Assert.Equal(Excel.XlSheetVisibility.xlSheetVisible, Sheet(wb, "A").Visible);
            Assert.Contains("last visible", X.Status);
            // The refused hide left no undo step, so this single undo shows B again.
            X.Run("undo_paint");
            Assert.Equal(Excel.XlSheetVisibility.xlSheetVisible, Sheet(wb, "B").Visible);
        }

        [Fact]
        public void NextAndPrevSheetSkipHiddenSheetsAndStopAtTheEnds()
        {
            var wb = X.Book(("A!A1", 1.0), ("B!A1", 2.0), ("C!A1", 3.0));
            // B is hidden so that moving on from A has to jump over it.
            Sheet(wb, "B").Visible = Excel.XlSheetVisibility.xlSheetHidden;
            X.Select("A!A1");
            X.Run("next_sheet");
            Assert.Equal("C", ((Excel.Worksheet)X.App.ActiveSheet).Name);
            // On the last visible sheet next_sheet stays on C instead of wrapping round.
            X.Run("next_sheet");
            Assert.Equal("C", ((Excel.Worksheet)X.App.ActiveSheet).Name);
            // Going back skips the hidden B and lands on A.
            X.Run("prev_sheet");
            Assert.Equal("A", ((Excel.Worksheet)X.App.ActiveSheet).Name);
        }

        [Fact]
        public void GridlinesToggleAndWorkbookPassUndo()
        {
            var wb = X.Book(("A!A1", 1.0), ("B!A1", 2.0));
            X.Select("A!A1");
            X.Run("toggle_gridlines");
            Assert.False(X.App.ActiveWindow.DisplayGridlines);
            X.Run("undo_paint");
            Assert.True(X.App.ActiveWindow.DisplayGridlines);
            // The workbook pass turns gridlines off on both sheets, counted as 2 sheet views.
            X.Run("gridlines_hide_workbook");
            Assert.Contains("hidden on 2 sheet view(s)", X.Status);
            X.Select("B!A1");
            // Moving to B shows the pass also covered the sheet that was not active.
            Assert.False(X.App.ActiveWindow.DisplayGridlines);
            // One undo restores the whole pass, as seen on B.
            X.Run("undo_paint");
            Assert.True(X.App.ActiveWindow.DisplayGridlines);
        }

        [Fact]
        public void ToggleIterationFlipsTheSettingAndUndoes()
        {
            X.Book(("A!A1", 1.0));
            // Reads the current setting first, because it belongs to the application and may
            // already be on or off.
            bool was = X.App.Iteration;
            X.Run("toggle_iteration");
            Assert.Equal(!was, X.App.Iteration);
            X.Run("undo_paint");
            Assert.Equal(was, X.App.Iteration);
        }

        [Fact]
        public void AutoFreezeFreezesBelowTheHeadingsAndUnfreezeUndoes()
        {
            var cells = new List<(string, object)> { ("A!A1", "Model"), ("A!D3", "2024"), ("A!E3", "2025") };
            // Headings sit in row 3 (the years in D3 and E3), with 27 rows of figures below from
            // row 4 to 30.
            for (int r = 4; r <= 30; r++) { cells.Add(($"A!A{r}", $"Line {r}")); cells.Add(($"A!D{r}", r * 1.0)); cells.Add(($"A!E{r}", r * 2.0)); }
            X.Book(cells.ToArray());
            X.Select("A!A1");
            X.Run("auto_freeze");
            Assert.True(X.App.ActiveWindow.FreezePanes, X.Status);
            // The split after row 3 keeps the heading row in view.
            Assert.Equal(3, X.App.ActiveWindow.SplitRow);
            X.Run("unfreeze_panes");
            Assert.False(X.App.ActiveWindow.FreezePanes);
            // Undoing the unfreeze freezes the panes again.
            X.Run("undo_paint");
            Assert.True(X.App.ActiveWindow.FreezePanes);
        }

        [Fact]
        public void HidePrintLinesTurnsPageBreaksOff()
        {
            var wb = X.Book(("A!A1", 1.0));
            Sheet(wb, "A").DisplayPageBreaks = true;
            X.Run("hide_print_lines");
            Assert.False(Sheet(wb, "A").DisplayPageBreaks);
        }

        [Fact]
        public void PrettySaveCollapsesZoomsHidesGridlinesAndGoesHome()
        {
            var wb = X.Book(("A!A1", 1.0), ("B!A1", 2.0), ("B!A2", 3.0), ("B!A3", 4.0));
            // Rows 2 and 3 of B are grouped at outline level 2, giving the command a group to
            // collapse.
            Sheet(wb, "B").Range["A2:A3"].EntireRow.OutlineLevel = 2;
            X.Select("B!C9");
            // The selection C9 and zoom 80 are set away from where the command should leave them.
            X.App.ActiveWindow.Zoom = 80;
            X.Run("client_ready_view");
            Assert.True(Sheet(wb, "B").Range["A2"].EntireRow.Hidden is true, X.Status);
            ((Excel._Worksheet)Sheet(wb, "B")).Activate();
            // The command has moved B's active cell to A1, set the zoom to 100 and turned
            // gridlines off. Zoom comes back as an object, hence the conversion.
            Assert.Equal("$A$1", X.App.ActiveCell.Address);
            Assert.Equal(100.0, System.Convert.ToDouble(X.App.ActiveWindow.Zoom));
            Assert.False(X.App.ActiveWindow.DisplayGridlines);
        }

        [Fact]
        public void PrettySaveClosesTheWorkbooksExtraWindow()
        {
            var wb = X.Book(("A!A1", 1.0));
            // Opens a second window on the book for the command to close.
            wb.NewWindow();
            X.Run("client_ready_view");
            Assert.Equal(1, wb.Windows.Count);
        }

        [Fact]
        public void UnhideAllShowsRowsAndColumnsAndUndoHidesThemAgain()
        {
            var wb = X.Book(("A!A1", 1.0), ("A!C5", 2.0));
            var ws = Sheet(wb, "A");
            // Hides row 3 and column B so the unhide has something to show.
            ws.Range["A3"].EntireRow.Hidden = true;
            ws.Range["B1"].EntireColumn.Hidden = true;
            X.Select("A!A1");
            X.Run("unhide_all");
            Assert.False(ws.Range["A3"].EntireRow.Hidden is true);
            Assert.False(ws.Range["B1"].EntireColumn.Hidden is true);
            X.Run("undo_paint");
            Assert.True(ws.Range["A3"].EntireRow.Hidden is true);
            Assert.True(ws.Range["B1"].EntireColumn.Hidden is true);
        }

        [Fact]
        public void GroupsToggleCollapsesThenExpands()
        {
            var wb = X.Book(("A!A1", 1.0), ("A!A2", 2.0), ("A!A3", 3.0), ("A!A4", 4.0));
            var ws = Sheet(wb, "A");
            ws.Range["A2:A3"].EntireRow.OutlineLevel = 2;
            X.Select("A!A1");
            // The first press collapses the level-2 group, and the second expands it again.
            X.Run("groups_toggle");
            Assert.True(ws.Range["A2"].EntireRow.Hidden is true, X.Status);
            X.Run("groups_toggle");
            Assert.False(ws.Range["A2"].EntireRow.Hidden is true, X.Status);
            // The workbook-wide commands do the same in one step, checked on row 3.
            X.Run("groups_collapse_workbook");
            Assert.True(ws.Range["A3"].EntireRow.Hidden is true, X.Status);
            X.Run("groups_expand_workbook");
            Assert.False(ws.Range["A3"].EntireRow.Hidden is true, X.Status);
        }

        [Fact]
        public void TrimDownAndRightDeleteAndHideFromTheCursorAndUndo()
        {
            var wb = X.Book(("A!A1", 1.0), ("A!C5", 2.0));
            var ws = Sheet(wb, "A");
            // Row 1048570 is six rows above the sheet's last row, 1048576.
            X.Select("A!A1048570");
            X.Run("trim_down");
            // The status gives the first deleted row with thousands separators and says how to
            // undo.
            Assert.Contains("deleted rows 1,048,570", X.Status);
            Assert.Contains("Ctrl+Z", X.Status);
            // Rows from the cursor down are hidden, and the row above stays visible.
            Assert.False(ws.Range["A1048569"].EntireRow.Hidden is true);
            Assert.True(ws.Range["A1048570"].EntireRow.Hidden is true);
            X.Run("undo_paint");
            Assert.False(ws.Range["A1048570"].EntireRow.Hidden is true, X.Status);
            // XFA is four columns before the last column, XFD, and trim_right hides from the
            // cursor's column onwards.
            X.Select("A!XFA1");
            X.Run("trim_right");
            Assert.True(ws.Range["XFA1"].EntireColumn.Hidden is true, X.Status);
            Assert.False(ws.Range["XEZ1"].EntireColumn.Hidden is true);
        }

        [Fact]
        public void TrimHidesPastTheContentKeepingThreeSpareAndUndoes()
        {
            var wb = X.Book(("A!A1", 1.0), ("A!C5", 2.0));
            var ws = Sheet(wb, "A");
            X.Select("A!A1");
            X.Run("trim");
            // Worked: content ends at C5, and keeping three spare rows and columns leaves rows 6
            // to 8 and columns D to F visible, so hiding starts at row 9 and column G.
            Assert.Contains("rows from 9 and columns from G", X.Status);
            Assert.False(ws.Range["A8"].EntireRow.Hidden is true, X.Status);
            Assert.True(ws.Range["A9"].EntireRow.Hidden is true);
            // Hiding runs to the sheet's last row and last column.
            Assert.True(ws.Range["A1048576"].EntireRow.Hidden is true);
            Assert.True(ws.Range["XFD1"].EntireColumn.Hidden is true);
            Assert.False(ws.Range["F1"].EntireColumn.Hidden is true);
            X.Run("undo_paint");
            Assert.False(ws.Range["A9"].EntireRow.Hidden is true, X.Status);
            Assert.False(ws.Range["A1048576"].EntireRow.Hidden is true);
            Assert.False(ws.Range["G1"].EntireColumn.Hidden is true);
        }

        [Fact]
        public void TrimIsRefusedWhenAFormulaReadsPastTheLine()
        {
            // A1 reads A40, past row 8 where hiding would start, so the trim is refused.
            var wb = X.Book(("A!A1", "=A40*2"), ("A!C5", 2.0));
            X.Select("A!A1");
            X.Run("trim");
            Assert.Contains("refusing", X.Status);
            // The status names the reference that blocked it.
            Assert.Contains("A40", X.Status);
            Assert.False(Sheet(wb, "A").Range["A40"].EntireRow.Hidden is true);
        }

        [Fact]
        public void ScrubNotesAfterAConfirmAndUndoPutsThemBack()
        {
            string path = Path.Combine(SetupTests.NewHome(), "notes.xlsx");
            // The notes are added with ClosedXML, so the file holds them before Excel opens it.
            using (var x = new ClosedXML.Excel.XLWorkbook())
            {
                var s = x.AddWorksheet("A");
                s.Cell("B2").Value = 5;
                s.Cell("B2").CreateComment().AddText("check this");
                s.Cell("D4").CreateComment().AddText("source: board pack");
                x.SaveAs(path);
            }
            var wb = X.App.Workbooks.Open(path);
            X.Select("A!A1");
            // A yes is queued for the confirm.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":true}");
            X.Run("scrub_comments");
            Assert.True(0 == Sheet(wb, "A").Comments.Count, X.Status);
            // Removing the notes leaves the cell's value in place.
            Assert.Equal(5.0, Sheet(wb, "A").Range["B2"].Value2);
            X.Run("undo_paint");
            Assert.NotNull(Sheet(wb, "A").Range["D4"].Comment);
            // Undo restores both notes, including the one on the empty cell D4.
            Assert.Equal(2, Sheet(wb, "A").Comments.Count);
        }

        [Fact]
        public void ExportCopiesOnlyThePickedPagesToANewBookAndLeavesTheModel()
        {
            // Report reads Inputs directly and through the defined name Rate, and Notes is a page
            // that must not go out.
            var wb = X.Book(("Inputs!B1", 10.0), ("Report!B1", "=Inputs!B1*3"), ("Report!B2", "=Rate*2"), ("Notes!A1", "internal"));
            wb.Names.Add("Rate", "=Inputs!$B$1");
            X.Select("Report!B1");
            // Only Report is picked.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":[\"Report\"]}");
            X.Run("export_client_view");
            // The export leaves the new book active.
            var copy = X.App.ActiveWorkbook;
            Assert.NotEqual(wb.Name, copy.Name);
            Assert.Equal(new[] { "Report" }, copy.Worksheets.Cast<Excel.Worksheet>().Select(s => s.Name));
            // The two pages not picked, Inputs and Notes, are counted as left behind.
            Assert.Contains("exported 1 page(s) to a new workbook (2 left behind)", X.Status);
            Assert.Contains("1 external link(s) broken", X.Status);
            var cell = Sheet(copy, "Report").Range["B1"];
            // B1 becomes its value, 10 * 3 = 30, so the copy no longer reads Inputs.
            Assert.Equal(30.0, cell.Value2);
            Assert.False((bool)cell.HasFormula, (string)cell.Formula);
            // B2, which read through the name Rate, becomes 10 * 2 = 20.
            Assert.Equal(20.0, Sheet(copy, "Report").Range["B2"].Value2);
            // No links to other Excel books remain in the copy.
            Assert.Null(copy.LinkSources(Excel.XlLink.xlExcelLinks));
            // The model keeps all three sheets and its formulas.
            Assert.Equal(3, wb.Worksheets.Count);
            Assert.Equal("=Inputs!B1*3", Sheet(wb, "Report").Range["B1"].Formula);
        }
    }
}
