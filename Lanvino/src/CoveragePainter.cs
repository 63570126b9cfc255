using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // ==================================================================
    // Totals coverage: every column/row total gets its range coloured —
    // red where a real cell sits beside a counted range that did not take
    // it, purple/blue where overlap built into a formula is read straight
    // off it, amber for what was not judged.
    // ==================================================================
    internal static class CoveragePainter
    {
        internal const string Feature = "Totals Coverage";

        internal const string GapClass = "gap";
        internal const string DoubleClass = "double_count";
        internal const string OverlapClass = "overlap";
        internal const string UncertainClass = "uncertain";

        // Hidden rows are invisible to the COM enumeration, so a repaint (or
        // COVERAGE-HIDDEN-HINT) must not pretend to know them.
        internal const string HiddenAsOfCommand = "hidden rows as of the last Totals Coverage command";

        internal static readonly Dictionary<string, int> ClassColors = new Dictionary<string, int>
        {
            [GapClass]       = Painting.Rgb(255, 128, 128),
            [DoubleClass]    = Painting.Rgb(200, 150, 225),
            [OverlapClass]   = Painting.Rgb(140, 180, 255),
            [UncertainClass] = Painting.Rgb(255, 220, 140),
        };

        // What each class means — shown on the colour key and in the persistent
        // record. `parsed` means the range was read straight off the formulas;
        // `inferred` means it is a structural guess.
        internal static readonly Dictionary<string, string> ClassMeanings = new Dictionary<string, string>
        {
            [GapClass]       = "A cell right beside a range a total counts, of the same kind — a range that never grew? (inferred; the total is named below)",
            [DoubleClass]    = "Counted twice, and the total responsible (a SUM whose range holds both a subtotal and its rows)",
            [OverlapClass]   = "Counted by two separate totals — one of them reaches too far (the shared rows and both totals)",
            [UncertainClass] = "A total cymelor would not judge, or a hidden row a SUBTOTAL(109) total leaves out of its number — see the note below",
        };

        /// <summary>
        /// A class with no built-in colour falls back to the gap colour as the default, and the
        /// settings key "coverage." plus the class name can override either.
        /// </summary>
        internal static int ColorFor(string cls) =>
            Settings.Color("coverage." + cls, ClassColors.TryGetValue(cls, out int c) ? c : ClassColors[GapClass]);

        internal static void Toggle()
        {
            Painting.Toggle(Feature, Feature,
                (app, wb, ws) => Paint(app, wb, ws));
        }

        static void Paint(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws)
        { Ask(app, wb, ws, again: false); }

        // COVERAGE-AGAIN: the same paint in place. Every prerequisite is
        // re-checked before a single fill changes.
        internal static (bool ok, string message) Again(
            Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, Painting.PaintRecord last)
        { return Ask(app, wb, ws, again: true); }

        // A refused paint; `why` names the engine's reason, followed by the shortcut.
        static string StaysOff(Excel.Worksheet ws, string why)
        {
            // The sheet name is read in its own try so that a COM failure still yields a refusal
            // message, with "?" in place of the name.
            string sheet = "?"; try { sheet = ws.Name; } catch (System.Runtime.InteropServices.COMException) { }
            string bound = CommandRegistry.BoundKeys("totals_coverage");
            return $"cymelor: Totals Coverage colours off on '{sheet}': {why}; run Totals Coverage again" +
                   (bound.Length > 0 ? $" ({bound})" : "");
        }

        static (bool ok, string message) Ask(
            Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, bool again)
        {
            // The one moment Excel can enumerate hidden rows, so the engine gets
            // them for every total below (invisible to COVERAGE-HIDDEN-HINT).
            // The engine subtracts only the hidden rows a SUBTOTAL(109) over the
            // run actually omits, which takes the format channel along.
            bool inCommand = ExcelRepeat.InCommand;
            // Hidden rows are requested only while a command runs; a repaint outside one reuses
            // whatever was last read, which is why the status line then says "as of the last
            // Totals Coverage command".
            if (inCommand) SnapshotBuilder.Instance.WantHidden(wb);
            // Formats are requested on every paint, since the engine needs them to tell which
            // hidden rows a SUBTOTAL(109) actually omits.
            SnapshotBuilder.Instance.WantFormats(wb, ws.Name);

            using (JsonDocument doc = Painting.RunOp(wb, Feature,
                       new { op = "coverage", sheet = ws.Name }, again ? null : app))
            {
                if (doc == null)
                    return (false, StaysOff(ws, "the engine refused (see the log)"));
                JsonElement root = doc.RootElement;
                // Every field read below is shape-checked first, so the GetProperty and GetInt32
                // calls that follow cannot fail on a missing or mistyped field.
                if (!Painting.ResponseReady(again ? null : app, root, Feature, out string bad,
                        ("gap_cells", PaintResponse.Shape.Int),
                        ("double_count_cells", PaintResponse.Shape.Int),
                        ("overlap_cells", PaintResponse.Shape.Int),
                        ("uncertain_cells", PaintResponse.Shape.Int),
                        ("totals_checked", PaintResponse.Shape.Int),
                        ("not_judged", PaintResponse.Shape.Int),
                        ("reasons", PaintResponse.Shape.Strings),
                        (UncertainClass, PaintResponse.Shape.Rects),
                        ("gaps", PaintResponse.Shape.Rects),
                        ("overlaps", PaintResponse.Shape.Rects),
                        ("double_counts", PaintResponse.Shape.Rects)))
                    return (false, StaysOff(ws, bad ?? "the engine's answer was not usable"));

                // ---- the answer, shaped -----------------------------------
                int gap = root.GetProperty("gap_cells").GetInt32();
                int dbl = root.GetProperty("double_count_cells").GetInt32();
                int ovl = root.GetProperty("overlap_cells").GetInt32();
                int unc = root.GetProperty("uncertain_cells").GetInt32();
                int checkedN = root.GetProperty("totals_checked").GetInt32();
                int notJudged = root.GetProperty("not_judged").GetInt32();
                // Per-class cell counts, kept in the persistent record.
                var counts = new Dictionary<string, int>
                    { [GapClass] = gap, [DoubleClass] = dbl, [OverlapClass] = ovl, [UncertainClass] = unc };
                var reasons = new List<string>();
                // Null or empty reasons are dropped, so the note and the log list only real
                // reasons; the count shown beside them is the engine's not_judged, not the number
                // of reasons kept.
                foreach (JsonElement r in root.GetProperty("reasons").EnumerateArray())
                { string t = r.GetString(); if (!string.IsNullOrEmpty(t)) reasons.Add(t); }

                var notes = new List<string>();
                // The abstention note depends on reasons, not on notJudged: a non-zero not_judged
                // with no usable reason writes no note.
                if (reasons.Count > 0)
                {
                    notes.Add($"{notJudged} total(s) seen but not judged (amber, except + / - chains, which are counted only): " +
                              string.Join("; ", reasons) + ".");
                    Log.Info("Totals Coverage abstained on: " + string.Join(" | ", reasons));
                }
                var named = NamedLines(root);
                if (named.Count > 0)
                    notes.Add(string.Join("\n", named));
                // The hidden-rows caveat is added only outside a command: inside one, WantHidden
                // has just re-read hidden rows, so the engine's answer is current and needs no "as
                // of" warning.
                bool hiddenAnswered = reasons.Any(r => r.StartsWith("hidden rows are left out", System.StringComparison.Ordinal)) && !inCommand;
                if (hiddenAnswered)
                    notes.Add("Amber hidden rows: " + HiddenAsOfCommand +
                              " - hiding or showing a row fires no event, and outside a command cymelor does not read them again.");
                string note = notes.Count == 0 ? null : string.Join("\n", notes);
                var kinds = new List<string>();
                if (gap > 0) kinds.Add($"{gap} not counted");
                if (dbl > 0) kinds.Add($"{dbl} counted twice");
                if (ovl > 0) kinds.Add($"{ovl} counted by two totals");
                if (unc > 0) kinds.Add($"{unc} amber (not judged)");
                string bound = CommandRegistry.BoundKeys("totals_coverage");
                // The removal hint, like the retry hint in StaysOff, appears only when
                // totals_coverage has a key bound.
                string toClear = bound.Length > 0 ? $"  ({bound} to remove)" : "";
                string notedNote = notJudged > 0
                    ? $", {notJudged} not judged"
                    : "";
                string notedSuffix = notJudged > 0
                    ? $" · {notJudged} total(s) not judged (see the legend)"
                    : "";
                // A sheet with no total at all gets its own status line: an empty
                // count ("no gap, double count or overlap in the 0 total(s)") reads
                // as a positive verdict, which on a sheet that simply has no totals
                // is not one.
                string msg = checkedN == 0 && notJudged == 0
                    ? $"cymelor coverage [{ws.Name}]: no totals to check on this sheet"
                    : kinds.Count == 0
                        ? $"cymelor coverage [{ws.Name}]: no gap, double count or overlap in the {checkedN} total(s) checked" + notedSuffix
                        : $"cymelor coverage [{ws.Name}]: " + string.Join(" · ", kinds) +
                          $"  ({checkedN} total(s) checked{notedNote})";
                if (hiddenAnswered) msg += " · " + HiddenAsOfCommand;
                msg += toClear;

                var layers = new List<Painting.Layer>();
                // Layers are added uncertain first and double counts last; if a later layer takes
                // precedence on a shared cell, parsed findings (purple, blue) show over the
                // inferred red and the amber.
                Painting.AddLayer(layers, ColorFor(UncertainClass), root.GetProperty(UncertainClass));
                Painting.AddLayer(layers, ColorFor(GapClass), root.GetProperty("gaps"));
                Painting.AddLayer(layers, ColorFor(OverlapClass), root.GetProperty("overlaps"));
                Painting.AddLayer(layers, ColorFor(DoubleClass), root.GetProperty("double_counts"));
                // A repaint that finds no marks of a class keeps that class's
                // legend row as "added" (the "nothing looks different" rule).
                foreach (Painting.Layer l in layers) l.KeepSlot = true;

                // The persistent record: counts and colours, with the note.
                Painting.PaintRecord record = Painting.PaintRecord.Of(counts, ColorFor, note);
                // A first paint ignores PaintSheet's result and always reports success, while
                // COVERAGE-AGAIN checks it and turns a failed paint into a refusal naming the
                // paint error.
                if (!again)
                {
                    Painting.PaintSheet(app, wb, ws, Feature, layers, msg, false, true, record: record);
                    return (true, msg);
                }

                // Only the again path passes no app to RunOp and ResponseReady, asks for the font
                // change, and drops keepLegend.
                return Painting.PaintSheet(
                    app, wb, ws, Feature, layers, msg, out string paintError, false, false, record: record)
                    ? (true, msg) : (false, StaysOff(ws, paintError ?? "see the log"));
            }
        }

        const int MaxNamedLines = 12;
        // One legend line per named finding — not more. Past the cap the rest
        // go to the log beside the count, so the legend stays readable.
        static List<string> NamedLines(JsonElement resp)
        {
            var lines = new List<string>();
            // A missing or non-array "findings" yields no named lines rather than a refusal, since
            // it is not among the fields ResponseReady demands.
            if (!resp.TryGetProperty("findings", out JsonElement fs) || fs.ValueKind != JsonValueKind.Array)
                return lines;
            int blank = 0;
            foreach (JsonElement f in fs.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.Object) continue;
                string cls = f.TryGetProperty("class", out JsonElement c) ? c.GetString() : null;
                string tag = f.TryGetProperty("tag", out JsonElement t) ? t.GetString() : null;
                string detail = f.TryGetProperty("detail", out JsonElement d) ? d.GetString() : null;
                string heading = cls switch
                { GapClass => "Red", DoubleClass => "Purple", OverlapClass => "Blue", _ => null };
                // Uncertain findings, or any class outside gap, double count and overlap, get no
                // heading and are only counted here; a finding with an empty detail is counted the
                // same way.
                if (heading == null || string.IsNullOrEmpty(detail)) { blank++; continue; }
                lines.Add($"{heading} ({tag}): {detail}");
            }
            if (blank > 0) Log.Info($"Totals Coverage: {blank} finding(s) came with no class or detail to name them by");
            // With 15 named findings the legend keeps the first 12, logs the other 3 and ends with
            // "... and 3 more finding(s) - see the log."
            if (lines.Count <= MaxNamedLines) return lines;
            var kept = lines.GetRange(0, MaxNamedLines);
            Log.Info($"Totals Coverage findings past the legend's {MaxNamedLines}: " +
                     string.Join(" | ", lines.Skip(MaxNamedLines)));
            kept.Add($"... and {lines.Count - MaxNamedLines} more finding(s) - see the log.");
            return kept;
        }

        internal static string LegendNote(string recorded)
        {
            const string basis =
                "A total is a formula that adds: SUM, SUBTOTAL(9/109), AGGREGATE(9), or a + / - chain of cells and sums, " +
                "down a column or across a row. Ratios, MIN/MAX clamps and statistics are not totals and are not read. " +
                "Totals on another sheet, over a block, or by name are listed as not judged. A SUBTOTAL over SUBTOTALs is " +
                "correct by construction and never painted. Red is a guess (inferred) that a cell belongs with the block; " +
                "purple and blue are read straight off the formulas (parsed). A range that runs on into rows no other total " +
                "claims is not flagged — it cannot be told from a blank spacer row. cymelor flags, it never fixes: a " +
                "partial total can be deliberate.";
            // A null record gives the fixed explanation alone; otherwise the recorded text follows
            // it after a single space.
            return recorded == null ? basis : $"{basis} {recorded}";
        }

    }
}
