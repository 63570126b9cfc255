/*
 * Exercises the add-in's trace features end to end through one shared host. Each test builds a
 * workbook with X.Book, selects a cell and runs a command by its id. It then checks the messages
 * posted to the page (X.Posted, Browser.Log), the status text, the active cell or a cell's format
 * conditions. Page-side actions are replayed by Click, which stamps each message with the identity
 * of the last trace sent, so a trace must have been posted before any Click. Most tests call
 * AddInHost.PageReady after building the book and before running a command whose result goes to
 * the page.
 */
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino.Tests
{
    public class TraceTests
    {
        /// <summary>
        /// One host serves every test in the class, so anything a test switches on has to be
        /// switched off again (see With).
        /// </summary>
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>
        /// Builds a two-sheet model: Model!B1 = 12.5*40 = 500 and Model!C1 = B1*2 = 1000.
        /// </summary>
        static void Model()
        {
            X.Book(("Inputs!B1", 12.5), ("Inputs!B2", 40), ("Model!B1", "=Inputs!B1*Inputs!B2"), ("Model!C1", "=B1*2"));
            // Marks the page ready only after the book exists, so later trace runs have somewhere
            // to post.
            AddInHost.PageReady("index.html");
        }

        // A saved second book, open: Data!B1 = 7, Data!B2 = B1*3.
        static Excel.Workbook Src()
        {
            var src = X.Source();
            var data = (Excel.Worksheet)src.Worksheets["Data"];
            // With B1 = 7, Data!B2 evaluates to 21, the value the cross-book tests expect.
            data.Range["B1"].Value2 = 7;
            data.Range["B2"].Formula = "=B1*3";
            return src;
        }

        // The last trace the Explorer was sent, and a user's click in the page stamped with that trace (as the page's post() does).
        static string LastTrace => Browser.Log.Last(p => p.Contains("\"type\":\"trace\""));

        /// <summary>
        /// Copies the workbook, traceId and dataRevision fields of the last trace, in that order,
        /// to the front of the given message. The message's own opening brace is dropped, so json
        /// must begin with '{'. It returns only the posts that came after the reply.
        /// </summary>
        static List<string> Click(string json)
        {
            var s = Regex.Match(LastTrace, "\"workbook\":\"[^\"]*\",\"traceId\":\\d+,\"dataRevision\":\\d+").Value;
            // The log length is taken before queueing so that Skip(from) leaves just the host's
            // answers to this click.
            int from = Browser.Log.Count;
            Browser.QueueReply("index.html", "{" + s + "," + json.Substring(1));
            // Three settle passes give the host time to read the queued reply and post its answers
            // before the log is sliced.
            for (int i = 0; i < 3; i++) AddInHost.Settle();
            return Browser.Log.Skip(from).ToList();
        }

        // Lets the trace views' settle timers run until the condition holds (about 4 s at most).
        static bool Until(Func<bool> done)
        {
            // The condition is checked before each pass, so it returns at once when it already
            // holds. The final call makes a condition met on the 40th pass still count as true.
            for (int i = 0; i < 40 && !done(); i++) AddInHost.Settle();
            return done();
        }

        // A trace view switched on for the body and off again after it.
        static void With(string id, Action body)
        {
            // Running a view's id toggles it, so the second run in finally turns it off even when
            // an assertion in the body throws. That keeps the shared host clean for the next test.
            X.Run(id);
            try { body(); } finally { X.Run(id); }
        }

        /// <summary>
        /// Takes the address inside the "root" object. Because [^}]* cannot cross a closing brace,
        /// the address must come before any nested object in root ends. For example,
        /// "root":{"kind":"formula","address":"B1" gives B1; with no match it gives an empty
        /// string.
        /// </summary>
        static string Root(string trace) => Regex.Match(trace, "\"root\":\\{[^}]*\"address\":\"(\\w+)\"").Groups[1].Value;

        [Fact]
        public void TracePrecedentsShowsTheCellsAFormulaReads()
        {
            X.Book(("Inputs!B1", 12.5), ("Inputs!B2", 40), ("Model!B1", "=Inputs!B1*Inputs!B2"));
            X.Select("Model!B1");
            AddInHost.PageReady("index.html");
            X.Run("trace_precedents");
            // Single requires exactly one post mentioning a trace, so a second trace message from
            // the same run would fail the test.
            var trace = Assert.Single(X.Posted, p => p.Contains("\"trace\""));
            Assert.Contains("Inputs", trace);
            Assert.Contains("B2", trace);
        }

        [Fact]
        public void TraceFollowsALinkIntoAnotherBookAndTheExplorerOpensItOnceClosed()
        {
            var src = X.Source();
            string name = src.Name;
            // The link reads Src's Data!B2 (7*3 = 21), so the root's value is 21*2 = 42.
            X.Book(("Model!B1", "=[" + name + "]Data!B2*2"));
            X.Select("Model!B1");
            AddInHost.PageReady("index.html");
            X.Run("trace_precedents");
            Assert.Contains("\"value\":\"42\",\"formula\":\"=[" + name + "]Data!B2*2\"", LastTrace);
            // Row 2, column 2 is B2. "open" is true here because Src is still open.
            Assert.Contains("\"xref\":{\"name\":\"" + name + "\",\"path\":null,\"sheet\":\"Data\",\"r1\":2,\"c1\":2,\"r2\":2,\"c2\":2,\"open\":true}", LastTrace);
            ((Excel._Workbook)src).Close(false);
            // One settle after the close lets the host notice that the book has gone before the
            // next trace.
            AddInHost.Settle();
            X.Run("trace_precedents");
            Assert.Contains("\"open\":false", LastTrace);
            // The page asks to open the now-closed book at Data!B2. The host is expected to reopen
            // it and activate that cell.
            var got = Click("{\"type\":\"openBook\",\"sheet\":\"Data\",\"a1\":\"B2\",\"rc\":[2,2,2,2],\"book\":\"" + name + "\",\"path\":null}");
            Assert.Contains(got, p => p.Contains("\"type\":\"openBookResult\",\"ok\":true"));
            Assert.Equal(name, X.App.ActiveWorkbook.Name);
            Assert.Equal("$B$2", X.App.ActiveCell.Address);
        }

        [Fact]
        public void ARowInAnotherBookExpandsGoesAndShowsInThatBook()
        {
            // The traced book has a Data sheet of its own (Data!B2 = 999, B1 empty).
            var src = Src();
            // The traced book's own Data!B2 holds 999, so any value read from the wrong book would
            // show 999 rather than Src's 21.
            var main = X.Book(("Calc!B2", "=[" + src.Name + "]Data!B2+B1"), ("Data!B2", 999));
            AddInHost.PageReady("index.html");
            X.Select("Calc!B2");
            X.Run("trace_precedents");
            // The book id the trace gave Src, which the page then sends back in its expand,
            // evalBatch and focus messages.
            string id = Regex.Match(LastTrace, "\"book\":\"(b\\d+)\"").Groups[1].Value;
            // The page expands the [Src]Data!B2 row in Src: its nodes name Src (id and workbook) and show Src's values.
            var kids = Assert.Single(Click("{\"type\":\"expand\",\"id\":7,\"query\":\"{\\\"op\\\":\\\"trace\\\",\\\"book\\\":\\\"" + id + "\\\",\\\"sheet\\\":\\\"Data\\\",\\\"row\\\":2,\\\"col\\\":2,\\\"direction\\\":\\\"precedents\\\"}\"}"), p => p.Contains("\"type\":\"children\""));
            // Every child node has to carry both the book id and Src's name, not the traced
            // book's.
            string other = ",\"book\":\"" + id + "\",\"workbook\":\"" + src.Name + "\"";
            Assert.Contains("\"address\":\"B2\",\"sheet\":\"Data\",\"row\":2,\"col\":2,\"label\":null,\"value\":\"21\",\"formula\":\"=B1*3\",\"expandable\":true" + other, kids);
            // B1 in Src is a constant 7, so its row cannot be expanded.
            Assert.Contains("\"address\":\"B1\",\"sheet\":\"Data\",\"row\":1,\"col\":2,\"label\":null,\"value\":\"7\",\"formula\":null,\"expandable\":false" + other, kids);
            // Its part B1*3 is evaluated in Src, the book the page's batch names.
            Assert.Contains("\"evalResult\":\"21\"", Assert.Single(Click("{\"type\":\"evalBatch\",\"book\":\"" + id + "\",\"items\":[{\"id\":8,\"sheet\":\"Data\",\"expr\":\"B1*3\",\"homeSheet\":\"Data\",\"homeA1\":\"B2\",\"homeRow\":2,\"homeCol\":2,\"token\":\"0\",\"hint\":\"\"}]}"), p => p.Contains("evalBatchResult")));
            // A click on the row goes to Src; its cell is left out of the refs, so the traced book's Data!B2 is not painted.
            Click("{\"type\":\"focus\",\"navigate\":{\"sheet\":\"Data\",\"a1\":\"B2\",\"rc\":[2,2,2,2],\"book\":\"" + id + "\",\"bookId\":\"" + id + "\"},\"rootSheet\":\"Calc\",\"rootA1\":\"B2\",\"rootRc\":[2,2,2,2],\"direction\":\"precedents\",\"token\":\"0\",\"noToken\":false,\"wholeRoot\":false,\"fn\":\"\",\"atSheet\":\"Calc\",\"atA1\":\"B2\",\"atRow\":2,\"atCol\":2,\"label\":\"[" + src.Name + "]Data!B2\",\"refs\":[],\"anatomy\":[]}");
            Assert.Equal(src.Name, X.App.ActiveWorkbook.Name);
            Assert.Equal("$B$2", X.App.ActiveCell.Address);
            // No format condition on the traced book's Data!B2 shows that the click painted
            // nothing there.
            Assert.Equal(0, ((Excel.Worksheet)main.Worksheets["Data"]).Range["B2"].FormatConditions.Count);
        }

        [Fact]
        public void APartReadingAnotherBookIsValuedFromIt()
        {
            var src = Src();
            // Calc!B1 = 5 sits in the traced book, but the SUM range names Src. It therefore reads
            // Src's B1:B2 = 7+21 = 28, and the root is 28*2 = 56.
            X.Book(("Calc!B1", 5), ("Calc!B3", "=SUM([" + src.Name + "]Data!B1:B2)*2"));
            AddInHost.PageReady("index.html");
            X.Select("Calc!B3");
            X.Run("trace_precedents");
            // The page evaluates the root's parts SUM(...)*2 and SUM(...) in the traced book; their cells are Src's.
            string Part(int id, string token, string expr) => "{\"id\":" + id + ",\"sheet\":\"Calc\",\"expr\":\"" + expr + "\",\"homeSheet\":\"Calc\",\"homeA1\":\"B3\",\"homeRow\":3,\"homeCol\":2,\"token\":\"" + token + "\",\"hint\":\"\"}";
            string sum = "SUM([" + src.Name + "]Data!B1:B2)";
            var got = Assert.Single(Click("{\"type\":\"evalBatch\",\"items\":[" + Part(1, "0", sum + "*2") + "," + Part(2, "0.0", sum) + "]}"), p => p.Contains("evalBatchResult"));
            // Both part results come back in one batch reply, in the order of their ids.
            Assert.Contains("{\"id\":1,\"evalResult\":\"56\"},{\"id\":2,\"evalResult\":\"28\"}", got);
        }

        [Fact]
        public void TraceDependentsShowsTheFormulasThatReadACellAcrossSheets()
        {
            Model();
            X.Select("Inputs!B2");
            X.Run("trace_dependents");
            var trace = Assert.Single(X.Posted, p => p.Contains("\"trace\""));
            Assert.Contains("\"direction\":\"dependents\"", trace);
            // Model!B1 reads Inputs!B2 directly.
            Assert.Matches("\"sheet\":\"Model\",\"row\":1,\"col\":2", trace);
            // Model!C1 reads Inputs!B2 only through B1, so the dependents trace of B2 lists direct
            // readers and leaves C1 (row 1, column 3) out.
            Assert.DoesNotContain("\"row\":1,\"col\":3", trace);
        }

        [Fact]
        public void TraceDependentsListsTheReadersInAnotherBookTheEngineHolds()
        {
            var src = Src();
            var main = X.Book(("Calc!B1", 5), ("Calc!B2", "=[" + src.Name + "]Data!B2+B1"), ("Calc!B3", "=SUM([" + src.Name + "]Data!B1:B2)*2"));
            AddInHost.PageReady("index.html");
            ((Excel._Workbook)src).Activate();
            X.Select("Data!B2");
            // The engine does not hold the second book yet: the trace names it as not checked.
            X.Run("trace_dependents");
            // The note must name the main book as a whole word, marking it as a book whose readers
            // were not checked.
            Assert.Matches("\"books_note\":\"[^\"]*\\b" + main.Name + "\\b", Assert.Single(X.Posted, p => p.Contains("\"type\":\"trace\"")));
            ((Excel._Workbook)main).Activate();
            X.Select("Calc!B2");
            // Tracing precedents from the main book pulls Src into the engine, which lets the next
            // dependents trace see the readers that hold it.
            X.Run("trace_precedents");   // the engine now holds the second book
            ((Excel._Workbook)src).Activate();
            X.Select("Data!B2");
            X.Run("trace_dependents");
            var trace = Assert.Single(X.Posted, p => p.Contains("\"type\":\"trace\""));
            // Calc!B2 reads Data!B2 directly, and Calc!B3 reads it through the range B1:B2. Both
            // must be listed with the main book's id and name.
            foreach (var (a, r) in new[] { ("B2", 2), ("B3", 3) })
                Assert.Matches("\"address\":\"" + a + "\",\"sheet\":\"Calc\",\"row\":" + r + ",\"col\":2,[^}]*\"book\":\"b\\d+\",\"workbook\":\"" + main.Name + "\"", trace);
        }

        [Fact]
        public void DrillInRetracesFromTheCellAndDrillOutAndCrumbGoBack()
        {
            Model();
            X.Select("Model!C1");
            X.Run("trace_precedents");
            // Drilling into B1 re-roots the trace there and leaves Model!C1 as the first crumb.
            var into = Click("{\"type\":\"drillIn\",\"sheet\":\"Model\",\"a1\":\"B1\"}").Last(p => p.Contains("\"type\":\"trace\""));
            Assert.Contains("\"crumbs\":[{\"name\":\"Model!C1\"", into);
            Assert.Contains("\"root\":{\"kind\":\"formula\",\"address\":\"B1\"", into);
            Assert.Contains("Inputs", into);
            // Drilling out returns to the earlier root, C1.
            var back = Click("{\"type\":\"drillOut\"}").Last(p => p.Contains("\"type\":\"trace\""));
            Assert.Contains("\"root\":{\"kind\":\"formula\",\"address\":\"C1\"", back);
            Click("{\"type\":\"drillIn\",\"sheet\":\"Model\",\"a1\":\"B1\"}");
            // Crumb 0 is Model!C1, so jumping to it after a fresh drill-in also returns to C1.
            var crumb = Click("{\"type\":\"crumb\",\"index\":0}").Last(p => p.Contains("\"type\":\"trace\""));
            Assert.Contains("\"address\":\"C1\"", crumb);
        }

        [Fact]
        public void ExpandAndEvaluateAnswerThePageRows()
        {
            Model();
            X.Select("Model!C1");
            X.Run("trace_precedents");
            // The expand reply has to echo the page's row id 7 so the page can attach the children
            // to that row.
            var kids = Click("{\"type\":\"expand\",\"id\":7,\"query\":\"{\\\"op\\\":\\\"trace\\\",\\\"sheet\\\":\\\"Model\\\",\\\"row\\\":1,\\\"col\\\":2,\\\"direction\\\":\\\"precedents\\\"}\"}");
            var reply = Assert.Single(kids, p => p.Contains("\"type\":\"children\""));
            Assert.Contains("\"id\":7", reply);
            Assert.Contains("\"sheet\":\"Inputs\"", reply);
            var values = Click("{\"type\":\"formulaValues\",\"id\":3,\"homeSheet\":\"Model\",\"homeA1\":\"B1\",\"token\":\"\"}");
            Assert.Contains(values, p => p.Contains("formulaValuesResult") && p.Contains("\"id\":3"));
        }

        [Fact]
        public void FocusOnTheRootMarksOnlyTheCellsThatFeedIt()
        {
            // A1 = 3 is above 0, so the IF takes B1 and leaves A2 unread.
            X.Book(("Model!A1", 3), ("Model!A2", 5), ("Model!B1", "=A1*2"), ("Model!C1", "=IF(A1>0,B1,A2)"));
            AddInHost.PageReady("index.html");
            X.Select("Model!C1");
            X.Run("trace_precedents");
            Click("{\"type\":\"focus\",\"navigate\":null,\"rootSheet\":\"Model\",\"rootA1\":\"C1\",\"rootRc\":[1,3,1,3],\"direction\":\"precedents\",\"token\":\"\",\"noToken\":true,\"wholeRoot\":true,\"fn\":\"\",\"atSheet\":\"Model\",\"atA1\":\"C1\",\"atRow\":1,\"atCol\":3,\"label\":\"Model!C1\",\"refs\":[{\"sheet\":\"Model\",\"a1\":\"C1\",\"rc\":[1,3,1,3]}],\"anatomy\":[]}");
            // The root row of an IF: only the taken branch's cell is marked.
            Assert.Contains("Model!C1 — 1 cell highlighted (the cells that actually feed it)", X.Status);
            Assert.True(X.Cell("Model!B1").FormatConditions.Count > 0);
            Assert.Equal(0, X.Cell("Model!A2").FormatConditions.Count);
        }

        [Fact]
        public void FocusOnTheRootMarksABlockWiderThanOneColumnOfTheSheet()
        {
            // D is column 4 and AB is column 28, so the taken branch covers 25 columns × 50,000
            // rows = 1,250,000 cells.
            X.Book(("Model!A1", 3), ("Model!A2", 5), ("Model!B1", 1), ("Model!C1", "=IF(A1>0,SUM(D1:AB50000),A2)"));
            AddInHost.PageReady("index.html");
            X.Select("Model!C1");
            X.Run("trace_precedents");
            Click("{\"type\":\"focus\",\"navigate\":null,\"rootSheet\":\"Model\",\"rootA1\":\"C1\",\"rootRc\":[1,3,1,3],\"direction\":\"precedents\",\"token\":\"\",\"noToken\":true,\"wholeRoot\":true,\"fn\":\"\",\"atSheet\":\"Model\",\"atA1\":\"C1\",\"atRow\":1,\"atCol\":3,\"label\":\"Model!C1\",\"refs\":[{\"sheet\":\"Model\",\"a1\":\"C1\",\"rc\":[1,3,1,3]}],\"anatomy\":[]}");
            // The taken branch reads 25 columns of 50,000 rows, more cells than one column holds.
            Assert.Contains("Model!C1 — 1250000 cells highlighted (the cells that actually feed it)", X.Status);
        }

        [Fact]
        public void FocusOnAnIfWhoseBranchTakenReadsAnotherBookSaysSo()
        {
            var src = X.Source();
            // B1 = 5 is above 0, so the IF takes the branch that reads Src's Data!B2.
            X.Book(("Calc!B1", 5), ("Calc!B4", "=IF(B1>0,[" + src.Name + "]Data!B2,B1)"));
            AddInHost.PageReady("index.html");
            X.Select("Calc!B4");
            X.Run("trace_precedents");
            // The page's click on the IF row: its token, the function's cells in this book (Src's cell is left out).
            Click("{\"type\":\"focus\",\"navigate\":null,\"rootSheet\":\"Calc\",\"rootA1\":\"B4\",\"rootRc\":[4,2,4,2],\"direction\":\"precedents\",\"token\":\"0\",\"noToken\":false,\"wholeRoot\":false,\"fn\":\"IF\",\"atSheet\":\"Calc\",\"atA1\":\"B4\",\"atRow\":4,\"atCol\":2,\"label\":\"IF(B1>0,[" + src.Name + "]Data!B2,B1)\",\"refs\":[{\"sheet\":\"Calc\",\"a1\":\"B1\",\"rc\":[1,2,1,2]},{\"sheet\":\"Calc\",\"a1\":\"B1\",\"rc\":[1,2,1,2]}],\"anatomy\":[{\"sheet\":\"Calc\",\"a1\":\"B1\",\"rc\":[1,2,1,2],\"fill\":\"#DDEBF7\"},{\"sheet\":\"Calc\",\"a1\":\"B1\",\"rc\":[1,2,1,2],\"fill\":\"#E2EFDA\"}]}");
            // The status has to name the other book's cell, because the refs the page sent cover
            // only this book's B1.
            Assert.StartsWith("cymelor: the branch taken reads a cell of another workbook ([" + src.Name + "]Data!B2)", X.Status);
        }

        [Fact]
        public void NavigateGoesToTheCellAndEditFormulaWritesItUndoably()
        {
            Model();
            X.Select("Model!C1");
            X.Run("trace_precedents");
            // Navigating switches both the active sheet and the active cell.
            Click("{\"type\":\"navigate\",\"sheet\":\"Inputs\",\"a1\":\"B2\"}");
            Assert.Equal("Inputs", ((Microsoft.Office.Interop.Excel.Worksheet)X.App.ActiveSheet).Name);
            Assert.Equal("$B$2", X.App.ActiveCell.Address);
            // The page's edit goes through the licence gate (refused here); its body writes one undoable edit.
            Click("{\"type\":\"editFormula\",\"sheet\":\"Model\",\"a1\":\"C1\",\"formula\":\"=B1*3\",\"direction\":\"precedents\"}");
            // The refused edit leaves C1 as it was.
            Assert.Equal("=B1*2", X.Cell("Model!C1").Formula);
            Assert.Contains("not licensed", X.Status);
            // SelfWrite scopes the write so the recorder treats it as the add-in's own edit.
            using (ShadowRecorder.SelfWrite()) FormulaEdit.Apply("Model", "C1", "=B1*3", "precedents");
            Assert.Equal("=B1*3", X.Cell("Model!C1").Formula);
            // The new formula gives 500*3 = 1500.
            Assert.Equal(1500.0, (double)X.Cell("Model!C1").Value2, 6);
            // Undoing restores the formula that was there before the edit.
            X.Run("undo_paint");
            Assert.Equal("=B1*2", X.Cell("Model!C1").Formula);
        }
    
        [Fact]
        public void WebViewStatusSaysTheExplorerIsAvailableAndTheFallbackPaneDrawsATrace()
        {
            Model();
            X.Select("Model!B1");
            X.Run("webview_status");
            Assert.StartsWith("cymelor: Explorer available (WebView2 ", X.Status);
            X.Run("trace_precedents");
            // Anything before the first '{' in the log entry is cut off before parsing. The
            // trace's "resp" object is then handed to the fallback pane as raw JSON.
            var resp = System.Text.Json.JsonDocument.Parse(LastTrace.Substring(LastTrace.IndexOf('{'))).RootElement.GetProperty("resp").GetRawText();
            using (var pane = new TracePaneControl())
            {
                pane.ShowTrace(resp, "traced", "precedents");
                var tree = pane.Controls.OfType<System.Windows.Forms.TreeView>().Single();
                // The pane builds one root node whose children are the precedent rows.
                var root = Assert.Single(tree.Nodes.Cast<System.Windows.Forms.TreeNode>());
                var rows = root.Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.Text).ToList();
                Assert.Contains(rows, t => t.Contains("Inputs!B1"));
                Assert.Contains(rows, t => t.Contains("Inputs!B2"));
            }
        }

        [Fact]
        public void FollowExplorerReRootsTheExplorerOnEachSettledCell()
        {
            Model();
            X.Select("Model!C1");
            X.Run("trace_precedents");
            With("follow_explorer", () =>
            {
                X.Select("Model!B1");
                // Following re-roots on each settled selection, so the root address moves to B1
                // once the host settles.
                Assert.True(Until(() => Root(LastTrace) == "B1"), "the Explorer did not follow to Model!B1");
                Assert.Contains("Inputs", LastTrace);
            });
        }

        [Fact]
        public void TracePaintColoursPrecedentsBlueDependentsRedAndTheFilterHidesThem()
        {
            // For B1, A1 is a precedent and C1, which reads B1, is a dependent.
            X.Book(("Model!A1", 3), ("Model!B1", "=A1*2"), ("Model!C1", "=B1+1"));
            X.Select("Model!A1");
            With("trace_autopaint", () =>
            {
                X.Select("Model!B1");
                Assert.True(Until(() => X.Status.Contains("Trace Paint: Model!B1 - 1 precedent(s), 1 dependent(s)")), X.Status);
                var layers = Painting.PaintOn(X.App.ActiveWorkbook, (Microsoft.Office.Interop.Excel.Worksheet)X.App.ActiveSheet).Value.Layers;
                // Takes the colour of the last layer whose row-1 rectangle spans the column, so a
                // later layer over the same cell decides.
                int ColourAt(int col) => layers.Last(l => l.Rects.Any(q => q.r1 == 1 && q.c1 <= col && col <= q.c2)).Color;
                // A1, the precedent, gets one colour.
                Assert.Equal(Painting.Rgb(189, 215, 238), ColourAt(1));
                // C1, the dependent, gets the other.
                Assert.Equal(Painting.Rgb(248, 203, 173), ColourAt(3));
                With("trace_show_dependents", () =>
                {
                    // Moving to C1 and back forces a new paint of B1 with dependents turned off.
                    X.Select("Model!C1");
                    X.Select("Model!B1");
                    Assert.True(Until(() => X.Status.Contains("Trace Paint: Model!B1 - 1 precedent(s), 0 dependent(s)")), X.Status);
                    // Inside this With the setting reads false, so the toggle is stored in
                    // Settings.
                    Assert.False(Settings.Current.TraceShowDependents);
                });
            });
            // Leaving the inner With turns the setting back on.
            Assert.True(Settings.Current.TraceShowDependents);
            // Turning autopaint off clears the marks it painted.
            Assert.Equal(0, X.Cell("Model!A1").FormatConditions.Count);
        }

        [Fact]
        public void JumpBackReturnsToWhereTheLabelJumpLeft()
        {
            Model();
            X.Select("Model!C1");
            // The label jump records Model!C1 as the place to return to.
            Assert.True(GridJump.To("Inputs", "B2"));
            Assert.Equal("$B$2", X.App.ActiveCell.Address);
            X.Run("grid_jump_back");
            Assert.Equal("Model", ((Microsoft.Office.Interop.Excel.Worksheet)X.App.ActiveSheet).Name);
            Assert.Equal("$C$1", X.App.ActiveCell.Address);
            X.Run("grid_jump_back");
            // A second jump back has no stored place left and only reports that in the status.
            Assert.Contains("nothing to jump back to", X.Status);
        }
    }
}
