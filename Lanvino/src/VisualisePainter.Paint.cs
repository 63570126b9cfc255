/*
 * Paints a sheet's formula visualisation from the ticked rules. Each source the ticked rules call
 * for (the hard-coded map, marks and the two checks) fills shared per-rule rectangles, counts and
 * a list of sources that could not be read. Rules without counts are then counted by cell area,
 * stacked into layers and summed up in one status text. With race set, the sheet is repainted even
 * when nothing is ticked or nothing matched; otherwise only the status bar reports.
 */
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

static partial class VisualisePainter
{
    /// <summary>
    /// Asks the engine for each ticked rule's cells and paints them in the rules' order;
    /// <paramref name="race"/> repaints over the legend the sheet already wears.
    /// </summary>
    static void Paint(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, bool race)
    {
        var ticked = VisualiseRules.Rules.Where(r => VisualiseRules.IsOn(r.Key)).ToList();
        bool On(string key) => ticked.Any(r => r.Key == key);
        // With race, an empty tick list still goes on so the paint already on the sheet is
        // replaced, not left standing.
        if (ticked.Count == 0 && !race)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: Visualise Formulas - no rule is ticked; tick one under the Visualise buttons");
            return;
        }

        var rects = new Dictionary<string, List<(int r1, int c1, int r2, int c2)>>();
        var counts = new Dictionary<string, int>();
        var unread = new List<string>();
        if (On("hardcoded")) AskMap(wb, ws, rects, counts, unread);
        var marks = MarksRules.Where(On).ToList();
        // Rules that carry their own Text go to the marks request together with the built-in mark
        // rules.
        var added = ticked.Where(r => r.Text != null).ToList();
        if (marks.Count > 0 || added.Count > 0) AskMarks(wb, ws, marks, added, rects, counts, unread);
        if (On("plugged")) AskCheck(app, wb, ws, "plugs", _ => ["plugged"], rects, unread);
        if (On("thousands") || On("sign"))
            AskCheck(app, wb, ws, "scale_sign", cls => cls switch
            {
                "scale" => ["thousands"],
                "sign" => ["sign"],
                "both" => ["thousands", "sign"],
                _ => null,
            }, rects, unread);

        // A rule no reply gave runs for is left out; a check's rule counts the cells of its runs.
        var order = ticked.Select(r => r.Key).Where(rects.ContainsKey).ToList();
        // A run r1=2, c1=3, r2=4, c2=3 adds (4-2+1)*(3-3+1) = 3 cells.
        foreach (var key in order)
            if (!counts.ContainsKey(key)) counts[key] = rects[key].Sum(x => (x.r2 - x.r1 + 1) * (x.c2 - x.c1 + 1));
        var layers = LayersOf(order, rects);

        // Rules with a zero count leave the summary but stay in the order and in the paint
        // record's counts.
        var parts = order.Where(k => counts[k] > 0).Select(k => $"{counts[k]} {VisualiseRules.Find(k)!.Label}").ToList();
        var text = "cymelor visualise [" + ws.Name + "]: "
            + (parts.Count == 0 ? "no cell matches the ticked rules" : string.Join(" · ", parts))
            + (unread.Count > 0 ? " · not read: " + string.Join(", ", unread) : "");
        // Without race, nothing to paint means the summary goes only to the status bar.
        if (layers.Count == 0 && !race)
        {
            StatusBarSafe.SetAndLog(app, text);
            return;
        }
        Painting.PaintSheet(app, wb, ws, Feature, layers, text + "  (press again to restore)", race, true, null,
            Painting.PaintRecord.Of(order.ToDictionary(k => k, k => counts[k]), VisualiseRules.ColorFor, null));
    }
}
