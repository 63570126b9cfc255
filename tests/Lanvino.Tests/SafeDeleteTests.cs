/*
 * Checks safe_delete, which removes picked sheets after a prompt and turns every formula, defined
 * name and dropdown list that reads them into fixed values. The removed sheets wait in a very
 * hidden LanvinoUndo sheet so undo_paint can bring everything back. Books come from X.Book, or
 * from Open when a saved file with something like a dropdown is needed. SheetNames reads each
 * sheet's name and visibility together, so one array assertion covers both. The last two tests
 * show that closing or saving the book drops that hidden sheet.
 */
using ClosedXML.Excel;
using Microsoft.Web.WebView2.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino.Tests
{
    public class SafeDeleteTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>
        /// Pairs each name with the integer of its XlSheetVisibility, where -1 is visible and 2 is
        /// very hidden, so "LanvinoUndo_1:2" is a very hidden sheet.
        /// </summary>
        static string[] SheetNames(Excel.Workbook wb) => wb.Worksheets.Cast<Excel.Worksheet>().Select(s => s.Name + ":" + (int)s.Visible).ToArray();

        /// <summary>A saved workbook built with ClosedXML (for what the Excel surface here cannot add, such as a dropdown), opened as the user opens it.</summary>
        static Excel.Workbook Open(Action<XLWorkbook> build)
        {
            // A fresh home on every call keeps the fixed name Model.xlsx from clashing between
            // tests.
            var path = Path.Combine(SetupTests.NewHome(), "Model.xlsx");
            using (var x = new XLWorkbook()) { build(x); x.SaveAs(path); }
            // Opening the saved file through Excel makes it an ordinary open book that the
            // commands see.
            return X.App.Workbooks.Open(path);
        }

        [Fact]
        public void SafeDeleteFreezesWhatReadsThePickedSheetAndUndoBringsItBack()
        {
            var wb = Open(x =>
            {
                var data = x.AddWorksheet("Data");
                data.Cell("A1").Value = 7; data.Cell("A2").Value = 8;
                var model = x.AddWorksheet("Model");
                model.Cell("A1").FormulaA1 = "Data!A1*2"; model.Cell("A2").FormulaA1 = "SUM(Model!A1,1)";
                // The dropdown lists Data!A1:A2 and the name Rate points into Data, so both must
                // be rewritten when Data goes.
                model.Cell("B1").CreateDataValidation().List("Data!$A$1:$A$2");
                x.DefinedNames.Add("Rate", "Data!$A$1");
            });
            X.Select("Model!A1");
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":[\"Data\"]}");
            X.Run("safe_delete");
            // Model!A1 is frozen at 7 * 2 = 14.
            Assert.Equal(14.0, X.Cell("Model!A1").Value2);
            Assert.False((bool)X.Cell("Model!A1").HasFormula, X.Status);
            // A2 reads only Model, so it keeps its formula.
            Assert.Equal("=SUM(Model!A1,1)", X.Cell("Model!A2").Formula);
            Assert.Equal("=7", (string)wb.Names.Item("Rate").RefersTo);
            // The dropdown's list becomes the literal values 7 and 8.
            Assert.Equal("7,8", X.Cell("Model!B1").Validation.Formula1);
            Assert.Equal(new[] { "Model:-1", "LanvinoUndo_1:2" }, SheetNames(wb));
            X.Run("undo_paint");
            // The names are sorted because this does not check where the restored sheet lands.
            Assert.Equal(new[] { "Data:-1", "Model:-1" }, SheetNames(wb).OrderBy(s => s));
            Assert.Equal("=Data!A1*2", X.Cell("Model!A1").Formula);
            Assert.Equal("=Data!$A$1", (string)wb.Names.Item("Rate").RefersTo);
        }

        [Fact]
        public void DeletingDataKeepsADropdownThatReadsOldDataLive()
        {
            Open(x =>
            {
                x.AddWorksheet("Data").Cell("A1").Value = 7;
                var old = x.AddWorksheet("OldData");
                old.Cell("A1").Value = 1; old.Cell("A2").Value = 2; old.Cell("A3").Value = 3;
                x.AddWorksheet("Model").Cell("B1").CreateDataValidation().List("OldData!$A$1:$A$3");
            });
            X.Select("Model!A1");
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":[\"Data\"]}");
            X.Run("safe_delete");
            // Only Data was picked, so the dropdown reading OldData keeps its live reference.
            Assert.Equal("=OldData!$A$1:$A$3", X.Cell("Model!B1").Validation.Formula1);
        }

        [Fact]
        public void SafeDeleteChangesNothingWhenCancelledRefusedOrAnsweredWithAnUnofferedSheet()
        {
            var wb = X.Book(("Data!A1", 7), ("Model!A1", "=Data!A1*2"));
            X.Select("Model!A1");
            // Each answer runs in turn on the same book: a cancel, a pick of every visible sheet,
            // and a sheet that was never offered.
            foreach (var (answer, status) in new[] { ("{\"type\":\"cancel\"}", "cancelled"),
                ("{\"type\":\"ok\",\"value\":[\"Data\",\"Model\"]}", "a workbook needs one visible sheet left"),
                ("{\"type\":\"ok\",\"value\":[\"Other\"]}", "its answer could not be read") })
            {
                Browser.QueueReply("prompt.html", answer);
                X.Run("safe_delete");
                Assert.Contains(status, X.Status);
                Assert.Contains("Nothing was changed", X.Status);
            }
            // After all three, both sheets are still visible and the formula still reads Data.
            Assert.Equal(new[] { "Data:-1", "Model:-1" }, SheetNames(wb));
            Assert.Equal("=Data!A1*2", X.Cell("Model!A1").Formula);
        }

        [Fact]
        public void ClosingTheBookDropsTheStashAndDoesNotSayTheCloseWasCancelled()
        {
            var wb = X.Book(("Data!A1", 7), ("Model!A1", "=Data!A1*2"));
            X.Select("Model!A1");
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":[\"Data\"]}");
            X.Run("safe_delete");
            // The message is counted before the close, so the check below sees only what the close
            // itself logs.
            int said = System.Text.RegularExpressions.Regex.Matches(X.Log, "the close was cancelled").Count;
            wb.Close();
            AddInHost.Settle();
            // The book really closed, so the stash did not hold the close up.
            Assert.DoesNotContain(wb, X.App.Workbooks.Cast<Excel.Workbook>());
            Assert.Equal(said, System.Text.RegularExpressions.Regex.Matches(X.Log, "the close was cancelled").Count);
        }

        [Fact]
        public void SavingDropsTheStashAndTheDeleteBecomesPermanent()
        {
            // Ctrl+Z after the save must find nothing older to undo (the other tests' books stay open with their edits).
            ActionHistory.ReleaseAll();
            // A saved file, so wb.Save writes to a known path that ClosedXML reads back below.
            var wb = Open(x => { x.AddWorksheet("Data").Cell("A1").Value = 7; x.AddWorksheet("Model").Cell("A1").FormulaA1 = "Data!A1*2"; });
            X.Select("Model!A1");
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":[\"Data\"]}");
            X.Run("safe_delete");
            Assert.Contains("LanvinoUndo_1:2", SheetNames(wb));
            wb.Save();
            AddInHost.Settle();
            // After the save the very hidden stash sheet is gone from the open book.
            Assert.Equal(new[] { "Model:-1" }, SheetNames(wb));
            // The file on disk holds only Model too.
            using (var x = new XLWorkbook(wb.FullName)) Assert.Equal(new[] { "Model" }, x.Worksheets.Select(w => w.Name));
            // With the history released and the stash gone, undo finds nothing, so Data stays
            // deleted and A1 keeps 14.
            X.Run("undo_paint");
            Assert.Equal(new[] { "Model:-1" }, SheetNames(wb));
            Assert.Equal(14.0, X.Cell("Model!A1").Value2);
        }
    }
}
