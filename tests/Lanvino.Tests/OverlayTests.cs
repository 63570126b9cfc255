/*
 * Checks the trace overlay views and the explorer park command against a small model of two
 * sheets. The views tested are trace lines, the hover card, shared reference wedges, anchor marks,
 * route and predictive connections. Each view is switched on with X.Run and a cell is selected,
 * then the host is settled until the log shows the view handled that cell. The asserts read what
 * each view built: a probe scene, a view's Last string, a HoverCardModel, or the sentences the
 * trace views wrote to X.Log.
 */
using Xunit;

namespace Lanvino.Tests
{
    // The overlay views build their scene at each settle; the Windows stand-in then refuses the drawing device,
    // so each test reads the scene (or the sentence the view says about it) the view built.
    public class OverlayTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>
        /// Model!B1 is Inputs B1*B2, which is 12.5*40=500. C1, D1, C2 and E2 all read B1. E2 uses
        /// all four anchor forms: $B$1, B$1, $C1 and D1.
        /// </summary>
        static void Model() => X.Book(("Inputs!B1", 12.5), ("Inputs!B2", 40), ("Model!B1", "=Inputs!B1*Inputs!B2"),
            ("Model!C1", "=B1*2"), ("Model!D1", "=B1*3"), ("Model!C2", "=$B$1+C1"), ("Model!E2", "=$B$1+B$1+$C1+D1"));

        // The view switched on, the cell selected as the user does, the log the settle wrote (waited for until done, given that log,
        // names the cell); the view off again.
        static string Settled(string view, string cell, Func<string, string> done, Action<string> check)
        {
            X.Run(view);
            try
            {
                int from = X.Log.Length;
                X.Select(cell);
                // Settles at most 40 times and stops once done, given only the log written since
                // the select, contains the cell address without its sheet. After 40 tries the test
                // goes on anyway and lets check decide.
                for (int i = 0; i < 40 && !done(X.Log.Substring(from)).Contains(cell.Split('!')[1]); i++) AddInHost.Settle();
                string log = X.Log.Substring(from);
                check(log);
                return log;
            }
            finally { X.Run(view); }
        }

        // What the trace views said last (the status line is cut to fit; the log keeps every sentence).
        static string Said => X.Log.Substring(X.Log.LastIndexOf("Trace follow said"));

        [Fact]
        public void TraceLinesDrawDependentLinesAndBadgeThePrecedentsOnAnotherSheet()
        {
            Model();
            // Selecting A5 first means that Settled's select of B1 moves the active cell.
            X.Select("Model!A5");
            Settled("trace_lines", "Model!B1", _ => TraceLinesProbe.Run("scene", ""), log => { });
            var scene = TraceLinesProbe.Run("scene", "");
            // Of B1's four dependents, D1, C2 and E2 get confirmed lines, while C1, the cell next
            // to B1, is marked beside it. The two precedents on Inputs appear as labels, not as
            // lines.
            Assert.Contains("[Model!B1]: 0 precedent lines, 3 dependent lines", scene);
            foreach (var dep in new[] { "D1", "C2", "E2" }) Assert.Contains($"| {dep} Out Confirmed", scene);
            Assert.Contains("beside C1 Out", scene);
            Assert.Contains("label '→ Inputs!B1'", scene);
            Assert.Contains("label '→ Inputs!B2'", scene);
        }

        [Fact]
        public void TraceLinesHideTheCriteriaRangeWithTheConditions()
        {
            X.Book(("Model!A2", "North"), ("Model!B2", 10), ("Model!A3", "South"), ("Model!B3", 20), ("Model!D1", "=SUMIFS(B2:B3,A2:A3,\"N*\")"));
            X.Select("Model!A5");
            // This command toggles, so it is switched on for the trace and off again in finally.
            // With it on, the SUMIFS sum range B2:B3 is traced but the criteria range A2:A3 is
            // not.
            X.Run("trace_show_conditions");
            try { Settled("trace_lines", "Model!D1", _ => TraceLinesProbe.Run("scene", ""), log => { }); }
            finally { X.Run("trace_show_conditions"); }
            var scene = TraceLinesProbe.Run("scene", "");
            Assert.Contains("| B2:B3 Precedents", scene);
            Assert.DoesNotContain("A2:A3 Precedents", scene);
        }

        [Fact]
        public void HoverCardShowsTheFormulaAndWhatFeedsIt()
        {
            Model();
            X.Select("Model!A5");
            string said = "";
            Settled("trace_hover_card", "Model!C2", log => log, log => said = log);
            Assert.Matches("Overlay view hovercard: drew \\d+ Text", said);
            // The card is rebuilt from the engine's trace JSON for C2, which is sheet Model, row
            // 2, column 3.
            var json = EngineAsk.Trace(X.App.ActiveWorkbook, EngineAsk.TraceQuery.Cell("Model", 2, 3)).Json;
            var card = HoverCardModel.Build("Model!C2", json, null, null, 8);
            Assert.Equal("=$B$1+C1", card.FormulaText);
            Assert.Equal(new[] { "B1", "C1" }, card.Rows.Select(r => r.Address));
            // The card lists C2's formula and its two sources, B1 and C1. Two formula runs are
            // tied to a row slot, one for each source.
            Assert.Equal(2, card.Runs.Count(r => r.Slot >= 0));
        }

        [Fact]
        public void SharedReferenceWedgesTheFormulasReadingTheSameCell()
        {
            Model();
            X.Select("Model!A5");
            // done appends the status to SharedRefView.Last, so the wait ends once either one
            // names C1. C1 reads B1, and D1, C2 and E2 read B1 too, which makes 3 readers.
            Settled("trace_shared_ref", "Model!C1", _ => SharedRefView.Last + X.Status, log =>
                Assert.Contains("Shared Reference [Model!C1]: 3 other formulas on screen read the same cell", log));
            Assert.StartsWith("readers=3 ", SharedRefView.Last);
        }

        [Fact]
        public void AnchorMarksTellRowAndColumnLocksApart()
        {
            Model();
            X.Select("Model!A5");
            Settled("trace_anchor_marks", "Model!E2", log => log, log => { });
            // E2's four references are one fully locked, one row-locked, one column-locked and one
            // relative, hence each count is 1.
            Assert.Equal("marked=4 locked=1 row=1 col=1 rel=1 unread=0 away=0 more=0", AnchorMarksView.Last);
        }

        [Fact]
        public void RouteNumbersTheShortestChainAndCountsOthersOfThatLengthOnly()
        {
            // A10 feeds C10 directly, one hop. It reaches F10 only through B10 or through E10, two
            // hops each, so F10 reports one other route of the same length.
            X.Book(("Model!A10", 1), ("Model!B10", "=A10*2"), ("Model!E10", "=A10*3"), ("Model!C10", "=A10+B10+E10"), ("Model!F10", "=B10+E10"));
            foreach (var (end, pill) in new[] { ("C10", "1 hop · parsed, "), ("F10", "2 hops · parsed · +1 other route, ") })
            {
                X.Select("Model!A10");
                // The union selects the start and the end together, as a Ctrl+click would.
                X.App.Union(X.Cell("Model!A10"), X.Cell("Model!" + end)).Select();
                X.Run("route");
                Assert.Contains("cymelor: route - " + pill, Said);
            }
            X.Select("Model!A10");
            X.Run("route");
            // With only the start cell selected, route asks for an end cell.
            Assert.Contains("Route - select the start cell, then Ctrl+click the end cell", Said);
        }

        [Fact]
        public void PredictiveConnectionsShadeTheCellsAnEnteredFormulaReads()
        {
            Model();
            X.Select("Model!G5");
            // What is typed can't be watched here (no edit-mode poll or keyboard hook): the shading of a formula text is tested.
            X.Run("predict_connections");
            try
            {
                Assert.StartsWith("Predictive Connections on", X.Status);
                var refs = PredictConnections.Read("=B1+C1:D1+Inputs!B1+C", "Model");
                // Bounds are 1-based rows and columns: B1 is row 1 column 2, and C1:D1 is columns
                // 3 to 4. The unfinished C is read as the whole of column C, rows 1 to 1048576,
                // and marked Partial.
                Assert.Equal(new[] { (1, 2, 1, 2, false), (1, 3, 1, 4, false), (1, 2, 1, 2, false), (1, 3, 1048576, 3, true) },
                    refs.Select(r => (r.R1, r.C1, r.R2, r.C2, r.Partial)));
                Assert.Equal("Inputs", refs[2].Sheet);
                var scene = PredictView.Scene(OverlayHost.ReadFrameNow(out _), refs);
                // Of the four refs the scene holds three items, and OtherSheet counts one, the ref
                // on Inputs.
                Assert.Equal(3, scene.Items.Count);
                Assert.Equal(1, PredictView.OtherSheet);
            }
            finally { X.Run("predict_connections"); }
        }

        [Fact]
        public void ParkPutsTheExplorerAgainstTheGridsRightEdge()
        {
            Model();
            X.Select("Model!B1");
            X.Run("explorer_park");
            var window = PaneManager.OpenExplorer.FindForm();
            Assert.Equal(1325, window.Bounds.Right);
            Assert.Equal(0, window.Bounds.Top);
            // Only the height is a lower bound, so a taller window still passes.
            Assert.True(window.Bounds.Height >= 773);
        }
    }
}
