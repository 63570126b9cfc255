/*
 * Tests the sheet painters, the colour erase and the legend. The painters are formula map, formula
 * types, totals coverage, scale and sign, Visualise Formulas, reach map and model colours. Each
 * test builds a book, runs a painter command and reads back what was painted through
 * Painting.PaintOn and Painting.FeatureOn. It compares each colour with the painter's ColorFor for
 * the class the cell should get. The Visualise tests first toggle VisualiseRules into the state
 * they need, because those rules are shared state.
 */
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino.Tests
{
    public class PainterTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>The colour the add-in painted on a cell of the active sheet (the last layer over it wins), or null.</summary>
        static int? PaintAt(string cell)
        {
            var r = X.Cell(cell);
            var ws = (Excel.Worksheet)r.Worksheet;
            var paint = Painting.PaintOn((Excel.Workbook)ws.Parent, ws);
            if (paint == null) return null;
            int? color = null;
            // Layers are walked in order, and each one with a rectangle covering the cell (row and
            // column bounds inclusive) overwrites color. Null is returned both for an unpainted
            // sheet and for an uncovered cell.
            foreach (var l in paint.Value.Layers)
                if (l.Rects.Any(q => q.r1 <= r.Row && r.Row <= q.r2 && q.c1 <= r.Column && r.Column <= q.c2)) color = l.Color;
            return color;
        }

        static string FeatureOn(string sheet)
        {
            // Looks the sheet up by name in the active workbook. The result is compared with a
            // painter's display name, or with null.
            var ws = (Excel.Worksheet)X.App.ActiveWorkbook.Worksheets[sheet];
            return Painting.FeatureOn(X.App.ActiveWorkbook, ws);
        }

        [Fact]
        public void FormulaMapColoursEachUsedCellByClass()
        {
            // X.Source() gives a second book whose name lets D4 hold an external reference.
            string src = X.Source().Name;
            X.Book(("S!A1", "Label"), ("S!B1", 5), ("S!B2", 7), ("S!C1", "=B1+B2"), ("S!C2", "=B2+B3"), ("S!D1", "=Other!A1"), ("S!D3", "=B1*12"), ("Other!A1", 3),
                ("S!D4", "=SUM([" + src + "]Data!B2:B3)"));
            X.Select("S!A1");
            X.Run("formula_map");
            Assert.Equal("Formula Map", FeatureOn("S"));
            // Each cell tests one class: a text label, a typed number, C2 copied from C1's shape,
            // D1 reading another sheet, D3 with a typed 12, and D4 reading the other book.
            Assert.Equal(MapPainter.ColorFor("const_text"), PaintAt("S!A1"));
            Assert.Equal(MapPainter.ColorFor("const_num"), PaintAt("S!B1"));
            Assert.Equal(MapPainter.ColorFor("copied"), PaintAt("S!C2"));
            Assert.Equal(MapPainter.ColorFor("unique_xsheet"), PaintAt("S!D1"));
            Assert.Equal(MapPainter.ColorFor("hardcode"), PaintAt("S!D3"));
            Assert.Equal(MapPainter.ColorFor("unique_external"), PaintAt("S!D4"));
            Assert.Contains("cymelor map [S]", X.Status);
            // A second run switches the map off.
            X.Run("formula_map");
            Assert.Null(FeatureOn("S"));
            Assert.Equal("$A$1:$D$4", ((Excel.Worksheet)X.App.ActiveWorkbook.Worksheets["S"]).UsedRange.Address);   // the rule taken off doesn't widen it
        }

        [Fact]
        public void FormulaTypesColoursFormulasByFunctionKind()
        {
            // SUM, IF, VLOOKUP and plain arithmetic each get their own class, and the typed
            // constant in A1 gets no paint. Sheet T holds only a number.
            X.Book(("S!A1", 1), ("S!A2", 2), ("S!B1", "=SUM(A1:A2)"), ("S!B2", "=IF(A1>0,1,0)"), ("S!B3", "=VLOOKUP(A1,A1:A2,1,FALSE)"), ("S!B4", "=A1*A2"), ("T!A1", 3));
            X.Select("S!A1");
            X.Run("type_map");
            Assert.Equal(TypeMapPainter.ColorFor("sum"), PaintAt("S!B1"));
            Assert.Equal(TypeMapPainter.ColorFor("logic"), PaintAt("S!B2"));
            Assert.Equal(TypeMapPainter.ColorFor("taboo"), PaintAt("S!B3"));
            Assert.Equal(TypeMapPainter.ColorFor("arith"), PaintAt("S!B4"));
            Assert.Null(PaintAt("S!A1"));
            // The status names the VLOOKUP as TABOO and leaves out classes whose count is zero.
            Assert.Contains("TABOO", X.Status);
            Assert.DoesNotContain("0 cond_agg", X.Status);
            X.Select("T!A1");
            X.Run("type_map");
            Assert.Contains("cymelor types [T]: no formulas on this sheet", X.Status);
        }

        [Fact]
        public void TotalsCoverageMarksARowTheTotalMisses()
        {
            // The SUM in B4 covers only B1:B2, so B3 is marked as a gap.
            X.Book(("S!B1", 10), ("S!B2", 20), ("S!B3", 30), ("S!B4", "=SUM(B1:B2)"));
            X.Select("S!B1");
            X.Run("totals_coverage");
            Assert.Equal(CoveragePainter.ColorFor("gap"), PaintAt("S!B3"));
            Assert.Contains("not counted", X.Status);
        }

        [Fact]
        public void TotalsCoverageReadsChainsAndLetsRowAndColumnTotalsCross()
        {
            // The D column sums rows and row 3 sums columns, with D3 totalling the totals, so no
            // cell in the crossing block is missed. F4 adds F1 and F2 and leaves out F3. The six
            // totals checked are D1, D2, B3, C3, D3 and F4.
            X.Book(("S!B1", 1), ("S!C1", 2), ("S!D1", "=SUM(B1:C1)"), ("S!B2", 3), ("S!C2", 4), ("S!D2", "=B2+C2"),
                ("S!B3", "=SUM(B1:B2)"), ("S!C3", "=C1+C2"), ("S!D3", "=SUM(D1:D2)"), ("S!F1", 10), ("S!F2", 20), ("S!F3", 30), ("S!F4", "=F1+F2"));
            X.Select("S!B1");
            X.Run("totals_coverage");
            Assert.Null(PaintAt("S!B1"));
            Assert.Null(PaintAt("S!C2"));
            Assert.Equal(CoveragePainter.ColorFor("gap"), PaintAt("S!F3"));
            Assert.Contains("cymelor coverage [S]: 1 not counted  (6 total(s) checked)", X.Status);
        }

        [Fact]
        public void ScaleAndSignMarksRescalesAndFlips()
        {
            // B1 rescales by 1000 and B2 flips the sign, so both are marked. B3 only adds 1, so it
            // is not.
            X.Book(("S!A1", 1000), ("S!B1", "=A1/1000"), ("S!B2", "=-A1"), ("S!B3", "=A1+1"));
            X.Select("S!A1");
            X.Run("scale_sign_map");
            Assert.Equal("Scale and Sign", FeatureOn("S"));
            Assert.NotNull(PaintAt("S!B1"));
            Assert.NotNull(PaintAt("S!B2"));
            Assert.Null(PaintAt("S!B3"));
        }

        [Fact]
        public void VisualiseFormulasPaintsTheTickedRulesAndTheirPickedColour()
        {
            // Every rule is turned off first, so only the two toggled below are on.
            foreach (var r in VisualiseRules.All) if (VisualiseRules.IsOn(r.Key)) VisualiseRules.Toggle(r.Key);
            X.Book(("S!A1", 5), ("S!A2", 6), ("S!A3", "=SUM(A1:A2)"), ("S!B1", "=A1*1.2"));
            X.Select("S!A1");
            X.Run("vis_hardcoded");
            X.Run("vis_plugged");
            X.Run("visualise_formulas");
            Assert.Equal("Visualise Formulas", FeatureOn("S"));
            Assert.Equal(VisualiseRules.ColorFor("hardcoded"), PaintAt("S!A1"));
            Assert.Equal(VisualiseRules.ColorFor("plugged"), PaintAt("S!B1"));
            Assert.Null(PaintAt("S!A3"));
            // The reply is queued before PickColour opens the prompt, so the hex answer becomes
            // the hardcoded colour and A1 is repainted pure green.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":\"#00FF00\"}");
            VisualiseRules.PickColour("hardcoded");
            Assert.Equal(Painting.Rgb(0, 255, 0), PaintAt("S!A1"));
            // Ticking the totals group turns on the total rule, which paints A3.
            X.Run("visg_totals");
            Assert.Equal(VisualiseRules.ColorFor("total"), PaintAt("S!A3"));
        }

        [Fact]
        public void VisualiseCountsEachSummedCellOnce()
        {
            // Only summed and total are left on. The != toggles each rule whose state differs from
            // the one wanted.
            foreach (var r in VisualiseRules.All) if (VisualiseRules.IsOn(r.Key) != (r.Key is "summed" or "total")) VisualiseRules.Toggle(r.Key);
            X.Book(("S!A1", 5), ("S!A2", 6), ("S!A3", "=SUM(A1:A2)"), ("S!B3", "=SUM(A1:A2)"), ("S!C1", 1), ("S!C2", 2), ("S!C3", "=C1+C2"));
            X.Select("S!A1");
            X.Run("visualise_formulas");
            Assert.Equal(VisualiseRules.ColorFor("summed"), PaintAt("S!A2"));
            // A + chain down its column is a total, as the rule says.
            Assert.Equal(VisualiseRules.ColorFor("total"), PaintAt("S!C3"));
            // A1 and A2 are summed by both A3 and B3, and C1 and C2 are added by C3, yet the
            // legend counts 4, each cell once.
            Assert.Contains("A cell a total or a SUBTOTAL adds (4)", LegendSeam.Run("Visualise Formulas"));
        }

        [Fact]
        public void ReachMapPaintsWhatADriverReachesAcrossSheets()
        {
            // A1 drives B1, then C1, then T!A1 on another sheet, which makes 3 reached. D1 and
            // sheet U are untouched.
            X.Book(("S!A1", 5), ("S!B1", "=A1*2"), ("S!C1", "=B1+1"), ("S!D1", 9), ("T!A1", "=S!C1"), ("U!A1", 1));
            X.Select("S!A1");
            X.Run("reach_map");
            Assert.Equal(ReachPainter.ColorFor("driver"), PaintAt("S!A1"));
            Assert.Equal(ReachPainter.ColorFor("reached"), PaintAt("S!C1"));
            Assert.Null(PaintAt("S!D1"));
            Assert.Equal(ReachPainter.ColorFor("reached"), PaintAt("T!A1"));
            Assert.Null(FeatureOn("U"));
            Assert.Contains("3 reached", X.Status);
            X.Run("reach_map");
            Assert.Null(FeatureOn("T"));
            // The map is switched back on, then the precedents variant run from A1 leaves C1 and
            // sheet T unpainted.
            X.Run("reach_map");
            X.Run("reach_map_precedents");
            Assert.Null(PaintAt("S!C1"));
            Assert.Null(FeatureOn("T"));
            Assert.Contains("built into", X.Status);
        }

        [Fact]
        public void ModelColoursPaintsFontsMakesThemRealAndRemoves()
        {
            X.Book(("S!A1", 5), ("S!B1", "=A1*2"), ("S!C1", "=T!A1"), ("T!A1", 1));
            X.Select("S!A1");
            X.Run("colour_auto");
            Assert.Equal("Model Colours", FeatureOn("S"));
            // A1 is the only typed number, so there is one input.
            Assert.Contains("1 input", X.Status);
            X.Run("colour_remove");
            Assert.Null(FeatureOn("S"));
            X.Run("colour_auto");
            // colour_make_real writes real font colours and drops the painter feature. A1 gets
            // pure blue, and C1, which reads T, gets the xsheet class colour.
            X.Run("colour_make_real");
            Assert.Null(FeatureOn("S"));
            Assert.Equal(Painting.Rgb(0, 0, 255), Convert.ToInt32(X.Cell("S!A1").Font.Color));
            Assert.Equal(ColourFormat.ColorFor("xsheet"), Convert.ToInt32(X.Cell("S!C1").Font.Color));
        }

        [Fact]
        public void ModelColoursSwatchAndMorePickSetTheClassColour()
        {
            // before keeps the input token, so the test can check that the finally, which applies
            // the default font cycle and saves, restores it.
            var before = ColourFormat.TokenFor("input");
            try
            {
                // A swatch is passed as class|hex. Passing 'more' opens the prompt, which takes
                // the queued reply.
                ColourPick.Pick("input|#FF0000");
                Assert.Equal(Painting.Rgb(255, 0, 0), ColourFormat.ColorFor("input"));
                Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":\"#123456\"}");
                ColourPick.Pick("xsheet|more");
                Assert.Equal(Painting.Rgb(0x12, 0x34, 0x56), ColourFormat.ColorFor("xsheet"));
            }
            finally { ColourFormat.Apply(NumberFormats.DefaultFontCycle); Settings.Save(); }
            Assert.Equal(before, ColourFormat.TokenFor("input"));
        }

        [Fact]
        public void EraseRemovesThePaintAndItsRulesAsOneUndoStep()
        {
            X.Book(("S!A1", 5), ("S!B1", "=A1+A1"));
            X.Select("S!A1");
            X.Run("formula_map");
            // The formula map puts conditional format rules on the sheet, so the erase must take
            // those rules off as well as the paint.
            Assert.True(X.Cell("S!A1").Worksheet.Cells.FormatConditions.Count > 0);
            X.Run("remove_colors_sheet");
            Assert.Null(FeatureOn("S"));
            Assert.Contains("colours removed from 1 sheet", X.Status);
            Assert.Null(PaintAt("S!A1"));
            // With nothing left painted, the whole-book erase reports no colours.
            X.Run("remove_colors");
            Assert.Contains("no cymelor colours", X.Status);
        }

        [Fact]
        public void LegendShowsThePainterOnTheSheetWithItsCounts()
        {
            // Only hardcoded is left on, so the two typed numbers make up the whole count.
            foreach (var r in VisualiseRules.All) if (VisualiseRules.IsOn(r.Key) != (r.Key == "hardcoded")) VisualiseRules.Toggle(r.Key);
            X.Book(("S!A1", 5), ("S!A2", 6));
            X.Select("S!A1");
            X.Run("visualise_formulas");
            Assert.Contains("A typed number (2)", LegendSeam.Run("Visualise Formulas"));
            AddInHost.PageReady("settings.html");
            Browser.QueueReply("settings.html", "{\"type\":\"cancel\"}");
            // settings.html is marked ready and its cancel reply queued before legend opens it.
            // Exactly one init message posted to that page carries the legend, with count 2 and
            // the visualise feature.
            X.Run("legend");
            var init = Assert.Single(X.Posted, p => p.Contains("settings.html") && p.Contains("\"legend\""));
            Assert.Contains("\"count\":2", init);
            Assert.Contains("\"visualise\"", init);
        }

        [Fact]
        public void TotalsCoverageTellsDoubleCountsFromOverlapsAndTrustsSubtotalsOfSubtotals()
        {
            // B4 sums B1:B3, which includes B3, the subtotal of B1:B2, so B1 and B2 count twice.
            // E1 and E2 both take C2 and C3. SUBTOTAL skips nested SUBTOTALs, so column G is
            // clean.
            X.Book(("S!B1", 10), ("S!B2", 20), ("S!B3", "=SUM(B1:B2)"), ("S!B4", "=SUM(B1:B3)"),
                ("S!C1", 1), ("S!C2", 2), ("S!C3", 3), ("S!C4", 4), ("S!E1", "=SUM(C1:C3)"), ("S!E2", "=SUM(C2:C4)"),
                ("S!G1", 1), ("S!G2", 2), ("S!G3", "=SUBTOTAL(9,G1:G2)"), ("S!G4", "=SUBTOTAL(9,G1:G3)"));
            X.Select("S!B1");
            X.Run("totals_coverage");
            Assert.Equal(CoveragePainter.ColorFor("double_count"), PaintAt("S!B2"));
            Assert.Equal(CoveragePainter.ColorFor("overlap"), PaintAt("S!C3"));
            Assert.Null(PaintAt("S!C1"));
            Assert.Null(PaintAt("S!G1"));
            Assert.Contains("2 counted twice", X.Status);
            Assert.Contains("2 counted by two totals", X.Status);
        }

        [Fact]
        public void ModelColoursOnTheWholeWorkbookAndEraseAllTakeEverySheet()
        {
            X.Book(("S!A1", 5), ("S!B1", "=A1*2"), ("T!A1", "=S!A1"), ("U!A1", "text"));
            X.Select("S!A1");
            // The workbook-wide run colours S and T, while U holds only text and counts as the one
            // sheet with nothing to colour. The erase afterwards clears both coloured sheets.
            X.Run("colour_auto_workbook");
            Assert.Equal("Model Colours", FeatureOn("T"));
            Assert.Contains("model colours on 2 sheet(s) · 1 with nothing to colour", X.Status);
            X.Run("remove_colors");
            Assert.Null(FeatureOn("S"));
            Assert.Null(FeatureOn("T"));
            Assert.Contains("colours removed from 2 sheet(s)", X.Status);
        }
    }
}
