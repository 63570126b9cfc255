using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

// The reach map: every cell a driver reaches downstream, or (mirrored) every
// cell it is built from upstream, walked across sheets by the engine (core op
// "reach") and painted on each sheet it reaches.

namespace Lanvino
{
    internal static class ReachPainter
    {
        internal const string Feature = "Reach Map";

        internal static readonly Dictionary<string, string> ClassMeanings = new Dictionary<string, string>
        {
            ["driver"] = "The selected cell the walk starts from",
            ["reached"] = "Reached from the driver (downstream), or part of what it is built from (upstream)",
            ["opaque"] = "INDIRECT or OFFSET (upstream: or another workbook) - the chain cannot be told past it",
        };

        private static readonly Dictionary<string, int> ClassColors = new Dictionary<string, int>
        {
            ["driver"] = Painting.Rgb(255, 192, 0),
            ["reached"] = Painting.Rgb(189, 215, 238),
            ["opaque"] = Painting.Rgb(255, 220, 140),
        };

        // The driver and direction of the map on show; the repaint walks from it again.
        private static (string Sheet, int Row, int Col, string Direction)? _root;

        internal static int ColorFor(string cls) =>
            Settings.Color("reach." + cls, ClassColors.TryGetValue(cls, out int c) ? c : ClassColors["reached"]);

        // "up" when Shift is held on the button, else "down".
        internal static string Requested(string command) => DismissHooks.ShiftDown() ? "up" : "down";

        internal static readonly Painting.Repainter Again = (app, wb, ws, last) =>
            _root == null ? (false, "no driver is kept") : Paint(app, wb, ws, false);

        // The same direction again takes the map off every sheet; the other direction flips it
        // from the same driver; otherwise the active cell is the driver.
        internal static void Toggle(string direction)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            if (!(app.ActiveSheet is Excel.Worksheet ws && ws.Parent is Excel.Workbook wb) || app.ActiveCell is not Excel.Range cell)
            {
                StatusBarSafe.Set(app, Painting.NoWorksheet);
                return;
            }
            if (Painting.FeatureOn(wb, ws) == Feature && _root is { } shown)
            {
                if (shown.Direction == direction)
                {
                    foreach (Excel.Worksheet other in wb.Worksheets)
                        if (Painting.FeatureOn(wb, other) == Feature) Painting.ClearSheet(app, wb, other, out _);
                    return;
                }
                _root = (shown.Sheet, shown.Row, shown.Col, direction);
            }
            else _root = (ws.Name, cell.Row, cell.Column, direction);
            var (_, note) = Paint(app, wb, ws, true);
            StatusBarSafe.SetAndLog(app, note);
        }

        // The map on the sheet shown; across, on every other sheet the walk reaches too (the map comes
        // off the sheets it no longer reaches) and the note counts them all.
        private static (bool painted, string note) Paint(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, bool across)
        {
            var (sheet, row, col, direction) = _root!.Value;
            using var doc = Painting.RunOp(wb, Feature, new
            {
                op = "reach",
                sheet = ws.Name,
                root = new { sheet, row, col },
                direction = direction == "up" ? "precedents" : "dependents",
            }, app, false);
            if (doc == null) return (false, "cymelor: Reach Map not painted - the engine did not answer");
            var resp = doc.RootElement;
            if (!Painting.ResponseReady(app, resp, Feature, out var refusal, ("classes", PaintResponse.Shape.CountedClasses)))
                return (false, "cymelor: Reach Map not painted - " + refusal);
            var onto = new List<(Excel.Worksheet ws, JsonElement at)> { (ws, resp) };
            if (across && resp.TryGetProperty("sheets", out var reached) && reached.ValueKind == JsonValueKind.Array)
                foreach (Excel.Worksheet other in wb.Worksheets)
                {
                    if (string.Equals(other.Name, ws.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    var at = reached.EnumerateArray().FirstOrDefault(s => s.ValueKind == JsonValueKind.Object && s.TryGetProperty("sheet", out var n)
                        && string.Equals(n.GetString(), other.Name, StringComparison.OrdinalIgnoreCase));
                    if (at.ValueKind == JsonValueKind.Object && PaintResponse.Missing(at, ("classes", PaintResponse.Shape.CountedClasses)) == null) onto.Add((other, at));
                    else if (Painting.FeatureOn(wb, other) == Feature) Painting.ClearSheet(app, wb, other, out _);
                }
            var total = new Dictionary<string, int>();
            foreach (var (_, at) in onto)
                foreach (var kv in Painting.CountClasses(at, out _))
                    total[kv.Key] = (total.TryGetValue(kv.Key, out int n) ? n : 0) + kv.Value;
            var from = "'" + sheet + "'!" + CellGeometry.A1(row, col);
            var note = "cymelor reach [" + ws.Name + "]: " + (direction == "up" ? "built into " : "reached from ") + from
                + string.Concat(total.Select(kv => " · " + kv.Value + " " + kv.Key)) + (onto.Count > 1 ? " · on " + onto.Count + " sheets" : "");
            string? why = null;
            var painted = true;
            foreach (var (on, at) in onto)
            {
                var counts = Painting.CountClasses(at, out _);
                var layers = Painting.LayersFromClasses(at, ClassColors.ContainsKey, ColorFor);
                painted &= Painting.PaintSheet(app, wb, on, Feature, layers, note, out var w, true, true, null,
                    Painting.PaintRecord.Of(counts, ColorFor, (direction == "up" ? "Upstream of " : "Downstream of ") + from + "."));
                why ??= w;
            }
            return (painted, painted ? note : "cymelor: Reach Map not painted - " + (why ?? "see the log"));
        }
    }
}
