/*
 * Exercises the name commands and the Name Manager page. The commands lock formulas and protect
 * the sheet, put cell references in place of names, delete #REF! names and turn names linked to
 * other books into values. Most tests check the result once after the command and again after
 * undo_paint, to show the command is one undo step. The page tests act as namemanager.html: they
 * queue JSON messages on Browser and read the JSON the add-in posted to Browser.Log. A rows
 * message carries a book stamp and a gen number, and the test echoes both back in its later
 * requests.
 */
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino.Tests
{
    public class NameTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>
        /// Gives the RefersTo text of the first name whose Name matches exactly, with case counted,
        /// or null if none does. A sheet-scoped name is looked up with its sheet prefix, as in
        /// Calc!Rate.
        /// </summary>
        static string NameText(Excel.Workbook wb, string name) =>
            wb.Names.Cast<Excel.Name>().Where(n => n.Name == name).Select(n => (string)n.RefersTo).FirstOrDefault();

        [Fact]
        public void LockFormulasLocksFormulasUnlocksNumbersAndProtects()
        {
            X.Book(("Calc!A1", 5), ("Calc!A2", "=A1*2"), ("Calc!A3", "label"));
            X.Select("Calc!A1");
            // The locks are set opposite to the expected result, so the asserts show that the
            // command changed both cells. The label in A3 is neither locked nor counted in the
            // status.
            X.Cell("Calc!A1").Locked = true;
            X.Cell("Calc!A2").Locked = false;
            X.Run("lock_formulas");
            var ws = X.Cell("Calc!A1").Worksheet;
            Assert.True(ws.ProtectContents);
            Assert.False((bool)X.Cell("Calc!A1").Locked);
            Assert.True((bool)X.Cell("Calc!A2").Locked);
            Assert.Contains("locked 1 formula cell, unlocked 1 typed number", X.Status);
            // Undo takes off the protection and puts both Locked flags back as they were before
            // the command.
            X.Run("undo_paint");
            Assert.False(ws.ProtectContents);
            Assert.True((bool)X.Cell("Calc!A1").Locked);
            Assert.False((bool)X.Cell("Calc!A2").Locked);
        }

        [Fact]
        public void LockFormulasLeavesAnAlreadyProtectedSheet()
        {
            X.Book(("Calc!A1", 5), ("Calc!A2", "=A1*2"));
            X.Select("Calc!A1");
            // An already protected sheet is left alone: the command reports nothing to lock, and
            // A1 keeps Excel's default lock.
            X.Cell("Calc!A1").Worksheet.Protect();
            X.Run("lock_formulas");
            Assert.Contains("nothing to lock", X.Status);
            Assert.True((bool)X.Cell("Calc!A1").Locked);
        }

        [Fact]
        public void WorkbookLinksOpensExcelsPane()
        {
            X.Book(("Calc!A1", 5));
            // before holds how many commands Executed already had, so Skip(before).Single() proves
            // manage_links ran exactly one command, the workbook links pane.
            int before = X.App.CommandBars.Executed.Count;
            X.Run("manage_links");
            Assert.Equal("WorkbookLinksPane", X.App.CommandBars.Executed.Skip(before).Single());
            Assert.Contains("no workbook links", X.Status);
        }

        [Fact]
        public void BreakNamesPutsTheCellsInPlaceOfNames()
        {
            var wb = X.Book(("Calc!A1", 5), ("Calc!B1", "=Rate*2"), ("Calc!C1", 3));
            wb.Names.Add("Rate", "=Calc!$A$1");
            // Spare points at C1, but no formula reads it. Only Rate is checked here, which
            // break_names deletes once B1 holds its address.
            wb.Names.Add("Spare", "=Calc!$C$1");
            X.Select("Calc!B1");
            X.Run("break_names");
            // The name is replaced by its absolute reference, and B1 still calculates 5*2=10.
            Assert.Equal("=Calc!$A$1*2", X.Cell("Calc!B1").Formula);
            Assert.Equal(10.0, X.Cell("Calc!B1").Value2);
            Assert.Null(NameText(wb, "Rate"));
            X.Run("undo_paint");
            Assert.Equal("=Rate*2", X.Cell("Calc!B1").Formula);
            Assert.Equal("=Calc!$A$1", NameText(wb, "Rate"));
        }

        [Fact]
        public void BreakNamesOnOneSheetTakesItsOwnNameAndKeepsNamesOtherSheetsUse()
        {
            var wb = X.Book(("Calc!A1", 5), ("Calc!A2", 7), ("Calc!A3", 2), ("Calc!B1", "=Rate*2"), ("Calc!C1", "=Spot+1"), ("Other!B1", "=Spot*3"));
            wb.Names.Add("Rate", "=Calc!$A$1");
            // Calc!Rate is a sheet-level name that shadows the book-level Rate on Calc, so B1
            // takes A2 rather than A1. Spot is still read from sheet Other, so the name is kept,
            // and Other!B1 still gives 2*3=6.
            wb.Names.Add("Calc!Rate", "=Calc!$A$2");
            wb.Names.Add("Spot", "=Calc!$A$3");
            X.Select("Calc!B1");
            X.Run("break_names");
            Assert.Equal("=Calc!$A$2*2", X.Cell("Calc!B1").Formula);
            Assert.Equal("=Calc!$A$3+1", X.Cell("Calc!C1").Formula);
            Assert.Equal("=Calc!$A$3", NameText(wb, "Spot"));
            Assert.Equal(6.0, X.Cell("Other!B1").Value2);
        }

        [Fact]
        public void BreakRefsDeletesBrokenNamesAndUndoRebuildsThem()
        {
            var wb = X.Book(("Calc!A1", 5));
            // A name that refers to #REF! is broken, so name_doctor deletes Gone and keeps Kept.
            // Undo then rebuilds Gone with the same text.
            wb.Names.Add("Gone", "=#REF!$A$1");
            wb.Names.Add("Kept", "=Calc!$A$1");
            X.Select("Calc!A1");
            X.Run("name_doctor");
            Assert.Null(NameText(wb, "Gone"));
            Assert.Equal("=Calc!$A$1", NameText(wb, "Kept"));
            X.Run("undo_paint");
            Assert.Equal("=#REF!$A$1", NameText(wb, "Gone"));
        }

        [Fact]
        public void BreakLinkedTurnsAnotherBooksNameIntoItsValue()
        {
            var src = X.Book(("Src!A1", 42));
            var wb = X.Book(("Calc!A1", "=Ext*2"), ("Calc!A2", "=[" + src.Name + "]Src!A1+1"));
            // The second book reads the first through a name and through a direct link.
            // break_linked replaces the name's reference with the source value, 42.
            wb.Names.Add("Ext", "=[" + src.Name + "]Src!$A$1");
            X.Select("Calc!A1");
            X.Run("break_linked");
            Assert.Equal("=42", NameText(wb, "Ext"));
            // After undo the name points at the source again, Calc!A1 recalculates to 42*2=84, and
            // the status must not report a failure.
            X.Run("undo_paint");
            Assert.Equal("=[" + src.Name + "]Src!$A$1", NameText(wb, "Ext"));
            Assert.DoesNotContain("could NOT", X.Status);
            Assert.Equal(84.0, X.Cell("Calc!A1").Value2);
        }

        // --- the Name Manager page -----------------------------------------------

        static string Stamp()
        {
            // Takes the last rows message and pulls out its book field, allowing escaped
            // characters inside the quoted string. Save requests use it so they name the same
            // workbook the list was built for.
            var rows = Browser.Log.Last(l => l.Contains("\"type\":\"rows\""));
            return Regex.Match(rows, "\"book\":\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value;
        }

        static void Click(string json)
        {
            // Queues the JSON as if the page had sent it, then settles the host so the add-in
            // handles it before the test reads the log.
            Browser.QueueReply("namemanager.html", json);
            AddInHost.Settle();
        }

        [Fact]
        public void NameManagerListsFiltersAndRefusesWritesUnlicensed()
        {
            var wb = X.Book(("Calc!A1", 5), ("Calc!A2", 6));
            wb.Names.Add("Rate", "=Calc!$A$1");
            wb.Names.Add("Calc!Local", "=Calc!$A$2");
            wb.Names.Add("Bad", "=#REF!$A$1");
            X.Select("Calc!A1");
            X.Run("name_manager");
            AddInHost.PageReady("namemanager.html");
            AddInHost.Settle();
            var rows = Browser.Log.Last(l => l.Contains("\"type\":\"rows\""));
            // The three names come back with sheet-scoped Local under its bare name. They are
            // compared sorted, because the test asserts nothing about their order.
            var names = Regex.Matches(rows, "\"name\":\"(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "Bad", "Local", "Rate" }, names.OrderBy(n => n));
            string gen = Regex.Match(rows, "\"gen\":(\\d+)").Groups[1].Value;
            // The view request echoes gen. With filter 4 the order reply holds only Bad's index in
            // the posted list, the #REF! name.
            Click("{\"type\":\"view\",\"gen\":" + gen + ",\"filter\":4}");
            var order = Browser.Log.Last(l => l.Contains("\"type\":\"order\""));
            Assert.Contains("\"order\":[" + names.IndexOf("Bad") + "]", order);
            // A1 is refused at the name field, because Excel does not allow a name that reads as a
            // cell address.
            Click("{\"type\":\"saveName\",\"mode\":\"new\",\"book\":\"" + Stamp() + "\",\"name\":\"A1\",\"scope\":0,\"refers\":\"=Calc!$A$2\",\"comment\":\"\"}");
            Assert.Contains("\"type\":\"editorRefused\",\"field\":\"name\"", Browser.Log.Last());
            // A valid name is still not written while the add-in is unlicensed, and the status
            // says so.
            Click("{\"type\":\"saveName\",\"mode\":\"new\",\"book\":\"" + Stamp() + "\",\"name\":\"Growth\",\"scope\":0,\"refers\":\"=Calc!$A$2\",\"comment\":\"\"}");
            Assert.Null(NameText(wb, "Growth"));
            Assert.Contains("not licensed", X.Status);
            Click("{\"type\":\"close\"}");
        }

        [Fact]
        public void NameManagerRefersToButtonTakesTheRangePickedInExcelsInputBox()
        {
            X.Book(("Calc!A1", 5));
            X.Select("Calc!A1");
            X.Run("name_manager");
            AddInHost.PageReady("namemanager.html");
            AddInHost.Settle();
            X.App.InputBoxAnswers.Enqueue(X.Cell("Calc!B2:B3"));
            // The queued range is what Excel's InputBox gives back to the button. The picked reply
            // returns it as an absolute address with its sheet.
            Click("{\"type\":\"pickRange\",\"target\":\"refers\",\"text\":\"=Calc!$A$1\"}");
            Assert.Contains("\"type\":\"picked\",\"target\":\"refers\",\"refersTo\":\"=Calc!$B$2:$B$3\"", Browser.Log.Last(l => l.Contains("picked")));
            Click("{\"type\":\"close\"}");
        }

        [Fact]
        public void NameManagerWritesRenameCreateEditAndDeleteUndoably()
        {
            var wb = X.Book(("Calc!A1", 5), ("Calc!A2", 6), ("Calc!B1", "=Rate*2"), ("Q1!A1", 7));
            wb.Names.Add("Rate", "=Calc!$A$1");
            X.Select("Calc!A1");
            // NameManagerWrites is called directly, without the page. Renaming Rate to Price also
            // rewrites the formula in B1.
            Assert.True(NameManagerWrites.Rename(X.App, wb, "Rate", "Price", "=Calc!$A$1", "").Ok);
            Assert.Null(NameText(wb, "Rate"));
            Assert.Equal("=Price*2", X.Cell("Calc!B1").Formula);
            Assert.True(NameManagerWrites.Create(X.App, wb, "Growth", null, "=Calc!$A$1", "").Ok);
            // The check for an existing name ignores case, so GROWTH clashes with Growth.
            Assert.Contains("already exists", NameManagerWrites.Create(X.App, wb, "GROWTH", null, "=Calc!$A$2", "").Message);
            Assert.True(NameManagerWrites.Redefine(X.App, wb, "Growth", "=Calc!$A$2", "").Ok);
            Assert.True(NameManagerWrites.Delete(X.App, wb, new[] { "Growth" }).Ok);
            Assert.Null(NameText(wb, "Growth"));
            // Each write is its own undo step. The first undo brings Growth back at A2, the second
            // reverts the redefine to A1, and the third removes the created name.
            X.Run("undo_paint");
            Assert.Equal("=Calc!$A$2", NameText(wb, "Growth"));
            X.Run("undo_paint");
            Assert.Equal("=Calc!$A$1", NameText(wb, "Growth"));
            X.Run("undo_paint");
            Assert.Null(NameText(wb, "Growth"));
            // A Rate scoped to Q1 can sit beside the book-level Rate, but a second Rate in the
            // same Q1 scope is refused.
            Assert.True(NameManagerWrites.Create(X.App, wb, "Rate", "Q1", "=Q1!$A$1", "").Ok);
            Assert.Contains("already exists", NameManagerWrites.Create(X.App, wb, "Rate", "Q1", "=Calc!$A$2", "").Message);
        }

        [Fact]
        public void BreakLinkedLeavesANameWhoseSourceIsClosed()
        {
            var wb = X.Book(("Calc!A1", "=Ext*2"));
            wb.Names.Add("Ext", "=[Closed.xlsx]Src!$A$1");
            X.Select("Calc!A1");
            // No book named Closed.xlsx is opened in this test, so the name keeps its link and the
            // status says it could not be turned into values.
            X.Run("break_linked_workbook");
            Assert.Equal("=[Closed.xlsx]Src!$A$1", NameText(wb, "Ext"));
            Assert.Contains("could not be turned into values", X.Status);
        }

        [Fact]
        public void NameManagerEditAndDeleteRecalculateTheCellsThatReadTheName()
        {
            var wb = X.Book(("Calc!A1", 100), ("Other!A1", 3), ("Other!B2", "=Local+1"), ("Other!B3", "=Spot*2"));
            wb.Names.Add("Other!Local", "=Other!$A$1");
            wb.Names.Add("Spot", "=Other!$A$1");
            // Before any write, B2 reads Local as 3+1=4 and B3 reads Spot as 3*2=6.
            Assert.Equal(4.0, X.Cell("Other!B2").Value2);
            Assert.Equal(6.0, X.Cell("Other!B3").Value2);
            // Redefining the sheet-scoped name recalculates the cells that read it, so B2 becomes
            // 100+1=101.
            Assert.True(NameManagerWrites.Redefine(X.App, wb, "Other!Local", "=Calc!$A$1", "").Ok);
            Assert.Equal(101.0, X.Cell("Other!B2").Value2);
            Assert.True(NameManagerWrites.Delete(X.App, wb, new[] { "Spot" }).Ok);
            // With Spot deleted, B3 holds Excel's #NAME? error, which Value2 returns as this
            // integer.
            Assert.Equal(-2146826259, X.Cell("Other!B3").Value2);
            X.Select("Other!B2");
            // break_names on B2 writes the redefined local name's current target, Calc!$A$1.
            X.Run("break_names");
            Assert.Equal("=Calc!$A$1+1", X.Cell("Other!B2").Formula);
        }
    }
}
