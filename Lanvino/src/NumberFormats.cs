/*
 * Cycles the selection's number, percent and date formats and its font colour, and steps decimal
 * places up or down. Every command starts with Target, which resolves the visible cells of a range
 * selection and records in _filterHidCells how many a filter hid. It then captures the prior state
 * with FormatEdit.TryCapture, opens a history entry so Ctrl+Z can revert it, writes area by area
 * inside an ExcelQuiet scope, and reports full or partial success on the status bar. A cycle picks
 * the entry after the active cell's current value, wrapping round. Decimal steps try Excel's own
 * command first and otherwise ask the engine for a replacement for each distinct format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class NumberFormats
    {
        /// <summary>
        /// Excel's automatic colour index, written to Font.ColorIndex when the cycle entry is
        /// "auto".
        /// </summary>
        private const int XlColorIndexAutomatic = -4105;

        // Cells hidden by a filter in the last resolved selection; the native decimal route is not taken then.
        private static long _filterHidCells;

        /// <summary>
        /// A settings list with at least one entry wins; a null or empty one falls back to the
        /// built-in defaults, so a cycle always has at least one entry.
        /// </summary>
        internal static string[] EffectiveNumberCycle
        {
            get
            {
                var c = Settings.Current.NumberFormatCycle;
                return c != null && c.Count > 0 ? c.ToArray() : DefaultNumberCycle;
            }
        }

        internal static string[] EffectivePercentCycle
        {
            get
            {
                var c = Settings.Current.PercentFormatCycle;
                return c != null && c.Count > 0 ? c.ToArray() : DefaultPercentCycle;
            }
        }

        internal static string[] EffectiveFontCycle
        {
            get
            {
                var c = Settings.Current.FontColorCycle;
                return c != null && c.Count > 0 ? c.ToArray() : DefaultFontCycle;
            }
        }

        internal static string[] EffectiveDateCycle
        {
            get
            {
                var c = Settings.Current.DateFormatCycle;
                return c != null && c.Count > 0 ? c.ToArray() : DefaultDateCycle;
            }
        }

        /// <summary>
        /// Each format has positive;negative;zero sections: negatives show in brackets and zero
        /// shows as a dash. Each trailing comma divides by a thousand, so 1,234,567 shows as
        /// "1,235k" under the second entry and "1m" under the third.
        /// </summary>
        internal static readonly string[] DefaultNumberCycle =
        {
            "#,##0;(#,##0);-",
            "#,##0,\"k\";(#,##0,\"k\");-",
            "#,##0,,\"m\";(#,##0,,\"m\");-",
            "#,##0,,,\"bn\";(#,##0,,,\"bn\");-",
        };

        internal static readonly string[] DefaultPercentCycle =
        {
            "0.0%;(0.0%);-",
            "0%;(0%);-",
        };

        internal static readonly string[] DefaultDateCycle =
        {
            "dd/mm/yyyy",
            "d/m/yyyy",
            "dd-mmm-yy",
            "mmm-yy",
        };

        // Input, formula, cross-sheet and external-link colours (see ColourNames).
        internal static readonly string[] DefaultFontCycle =
        {
            "#0000FF",
            "auto",
            "#008000",
            "#FF0000",
        };

        /// <summary>
        /// Keys must match the applied format exactly; any other format, such as a user's own cycle
        /// entry, is named by its raw text in NameOf.
        /// </summary>
        private static readonly Dictionary<string, string> FormatNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [DefaultNumberCycle[0]] = "units",
            [DefaultNumberCycle[1]] = "thousands (k)",
            [DefaultNumberCycle[2]] = "millions (m)",
            [DefaultNumberCycle[3]] = "billions (bn)",
            [DefaultPercentCycle[0]] = "percent, one decimal",
            [DefaultPercentCycle[1]] = "percent, no decimals",
        };

        /// <summary>
        /// Ignores case, so a settings entry written as "#0000ff" still gets its friendly name.
        /// </summary>
        private static readonly Dictionary<string, string> ColourNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["#0000FF"] = "blue (input)",
            ["auto"] = "black (formula)",
            ["#008000"] = "green (cross-sheet)",
            ["#FF0000"] = "red (external)",
        };

        /// <summary>
        /// Each command hands CycleFormat the effective cycle and a family word used only in
        /// messages and log lines.
        /// </summary>
        internal static void CycleNumber() { CycleFormat(EffectiveNumberCycle, "number"); }
        internal static void CyclePercent() { CycleFormat(EffectivePercentCycle, "percent"); }
        internal static void CycleDate() { CycleFormat(EffectiveDateCycle, "date"); }

        // "auto" or #RRGGBB; anything else is not a colour.
        internal static bool TryParseColour(string token, out bool auto, out int ole)
        {
            auto = false;
            ole = 0;
            // Null becomes empty and spaces are trimmed, so " auto " and "#FF0000 " from
            // hand-edited settings still parse.
            token = (token ?? "").Trim();
            if (string.Equals(token, "auto", StringComparison.OrdinalIgnoreCase))
            {
                auto = true;
                return true;
            }
            // The length and '#' checks reject forms like "FF0000" or "#FFF" before the hex parse
            // fills ole.
            return token.Length == 7 && token[0] == '#' && ExcelColor.TryParseHex(token, out ole);
        }

        private static void CycleFormat(string[] cycle, string family)
        {
            Excel.Application app;
            Excel.Workbook wb;
            Excel.Worksheet ws;
            Excel.Range target;
            // Target has already put the reason on the status bar when it fails.
            if (!Target(out app, out wb, out ws, out target)) return;

            var current = "";
            // The active cell alone decides the position in the cycle; an unreadable format leaves
            // "", which matches no entry.
            try { var cell = app.ActiveCell; current = cell != null ? Convert.ToString(cell.NumberFormat) ?? "" : ""; }
            catch { }

            // FindIndex gives -1 for an unknown format, so (i + 1) % Length starts at entry 0.
            // With four entries and the current one at index 3, 4 % 4 = 0 wraps back to units.
            int i = Array.FindIndex(cycle, f => string.Equals(f, current, StringComparison.Ordinal));
            var fmt = cycle[(i + 1) % cycle.Length];

            FormatEdit edit;
            string blocked;
            // The capture keeps the prior formats for undo. Only Refused stops the write; other
            // outcomes go on, and a null edit means nothing is journalled.
            var refusal = FormatEdit.TryCapture(wb, ws, target, FormatEdit.Kind.NumberFormat, out edit, out blocked, out _, false);
            if (refusal == CaptureOutcome.Refused)
            {
                Say(app, "cymelor: format not applied — " + blocked);
                return;
            }

            int done = 0, total = 0;
            Exception error = null;
            Excel.Range failed = null;
            // total is used only in the partial-success message and stays 0 if Areas cannot be
            // read.
            try { total = target.Areas.Count; } catch { }
            using (var wtx = Begin(app, edit, "Number Format"))
            {
                try
                {
                    using (new ExcelQuiet(app, true, false, false, false, "Number Format", false))
                    {
                        // One assignment per area of a multi-area selection. failed tracks the
                        // area being written, so Protection.Classify examines the one that threw.
                        // The first exception ends the loop and leaves the later areas unwritten.
                        foreach (Excel.Range area in target.Areas)
                        {
                            failed = area;
                            wtx.Attempting();
                            area.NumberFormat = fmt;
                            done++;
                        }
                    }
                }
                catch (Exception e) { error = e; }
                // With nothing written, the history entry is told so and the classified reason is
                // shown instead of a success message.
                if (done == 0)
                {
                    wtx.WroteNothing();
                    if (error != null) Log.Error($"{family} format apply failed", error);
                    Say(app, "cymelor: format not applied — " + Protection.Classify(ws, SheetPermission.FormatCells, error, failed).Text);
                    return;
                }
                var undo = Undoes(edit);
                // Partial success, for example 2 of 3 areas: the undo hint notes that only what
                // changed is reverted.
                if (error != null)
                {
                    Log.Error($"{family} format applied to {done} of {total} area(s); the rest threw", error);
                    Say(app, $"cymelor: {family} format — {NameOf(fmt)} on {done} of {total} selected area(s); " +
                        "the rest were not applied - " + Protection.Classify(ws, SheetPermission.FormatCells, error, failed).Text + (undo.Length > 0 ? " · Ctrl+Z undoes what changed" : ""));
                    return;
                }
                Say(app, $"cymelor: {family} format — {NameOf(fmt)} · press again to cycle" + undo);
            }
        }

        // Excel's own Increase/Decrease Decimal command. False sends the caller to Lanvino's own step:
        // the setting is off, filtered cells are hidden, Excel refused the command or it changed nothing.
        private static bool TryNative(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws,
                                      Excel.Range target, int delta)
        {
            // A filter-hidden count above zero comes from the Target call made just before, in
            // StepDecimals.
            if (!Settings.Current.NativeDecimals) return false;
            // Set by the last Target call. With cells hidden by a filter, the native route is
            // skipped and Lanvino's own step is used.
            if (_filterHidCells > 0) return false;
            // The Excel command names passed to ComMso.Execute for increasing and decreasing
            // decimals.
            string cmd = delta > 0 ? "DecimalsIncrease" : "DecimalsDecrease";
            FormatEdit edit;
            string blocked;
            // The same capture rule as the own route applies, but a refusal here only sends the
            // caller to its fallback.
            if (FormatEdit.TryCapture(wb, ws, target, FormatEdit.Kind.NumberFormat, out edit, out blocked, out _, false) == CaptureOutcome.Refused)
            {
                Log.Info($"decimals: native route not taken - {blocked}");
                return false;
            }
            object before = null;
            // The active cell's format before and after the command is the quick change test.
            try { before = app.ActiveCell?.NumberFormat; }
            catch { }
            using (var wtx = Begin(app, edit, delta > 0 ? "More Decimals (Excel's own)" : "Fewer Decimals (Excel's own)"))
            {
                try
                {
                    wtx.Attempting();
                    ComMso.Execute(app, cmd);
                }
                catch (Exception e)
                {
                    // A throwing command is treated as having written nothing, and the caller
                    // falls back.
                    wtx.WroteNothing();
                    Log.Info($"decimals: {cmd} refused in-process ({e.GetType().Name}) - using Lanvino's own step");
                    return false;
                }
                object after = null;
                try { after = app.ActiveCell?.NumberFormat; }
                catch { }
                // Object.Equals compares the boxed format values, so identical strings count as
                // unchanged.
                bool changed = !Equals(before, after);
                bool unknown = false;
                // The active cell's format may not move while others in the selection did: ask the capture.
                if (!changed && edit != null)
                {
                    // Null means the selection could not be re-read. It is treated as changed, so
                    // the caller does not apply its own step on top of a native step that may
                    // already have happened.
                    bool? moved = edit.ChangedSinceCapture();
                    if (!moved.HasValue)
                    {
                        changed = true;
                        unknown = true;
                        Log.Info($"decimals: {cmd} - the selection could not be re-read; Lanvino's own step is not run on top of a possible native one");
                    }
                    else changed = moved.Value;
                }
                if (!changed)
                {
                    wtx.WroteNothing();
                    Log.Info($"decimals: {cmd} ran but changed nothing - using Lanvino's own step");
                    return false;
                }
                var undo = Undoes(edit);
                if (unknown)
                {
                    // The unknown case relabels the history entry without the "(Excel's own)"
                    // suffix.
                    if (edit != null) edit.Label = delta > 0 ? "More Decimals" : "Fewer Decimals";
                    StatusBarSafe.SetAndLog(app, "cymelor: " + (delta > 0 ? "More" : "Fewer")
                        + " Decimals ran once, but the selection could not be re-read, so whether it changed is unknown - not stepped again" + undo);
                    return true;
                }
                StatusBarSafe.SetAndLog(app, delta > 0 ? "cymelor: one more decimal (Excel's own)" + undo
                    : "cymelor: one fewer decimal (Excel's own)" + undo);
                return true;
            }
        }

        // Excel's own step first; where it is not taken, the engine steps each distinct format in the selection.
        internal static void StepDecimals(int delta)
        {
            Dictionary<string, string> stepped;
            Excel.Application app;
            Excel.Workbook wb;
            Excel.Worksheet ws;
            Excel.Range target;
            if (!Target(out app, out wb, out ws, out target)) return;
            // True means the native route finished, including the unknown-outcome case, so nothing
            // more runs.
            if (TryNative(app, wb, ws, target, delta)) return;
            FormatEdit edit;
            string blocked;
            FormatEdit formats;
            // The last argument asks for formats as well: the captured current formats, later read
            // with DistinctValues and rewritten with Transform.
            if (FormatEdit.TryCapture(wb, ws, target, FormatEdit.Kind.NumberFormat, out edit, out blocked, out formats, true) == CaptureOutcome.Refused)
            {
                Say(app, "cymelor: decimals not changed — " + blocked);
                return;
            }
            if (formats == null)
            {
                Say(app, "cymelor: decimals not changed — the current formats could not be read");
                return;
            }
            double? generalValue = null;
            // Only a numeric active-cell value is sent to the engine as general_value; text,
            // blanks or a read failure leave it null, and the key is omitted.
            try { var value = app.ActiveCell?.Value2; if (value is double number) generalValue = number; }
            catch { }
            List<string> leftAlone;
            // Any engine or protocol problem arrives as an exception whose message is shown as the
            // reason.
            try { stepped = NumberFormats.StepFormats(formats.DistinctValues(), delta, generalValue, out leftAlone); }
            catch (Exception e) { Log.Error("decimal step: the engine did not answer", e); Say(app, "cymelor: decimals not changed — " + e.Message); return; }
            // No format changed, so nothing is written and the engine's reasons are summarised.
            if (stepped.Count == 0)
            {
                Say(app, "cymelor: decimals not changed — " + Reasons(leftAlone));
                return;
            }
            using (var wtx = Begin(app, edit, delta > 0 ? "More Decimals" : "Fewer Decimals"))
            {
                wtx.Attempting();
                using (new ExcelQuiet(app, true, false, false, false, "Decimals", false))
                {
                    // Every captured format passes through the stepped map; formats missing from
                    // the map map to themselves. done counts blocks written, done2 counts
                    // attempted blocks and latest holds an exception if one was raised.
                    int done = formats.Transform(f => stepped.TryGetValue(f, out string r) ? r : f, out int done2, out var latest);
                    // Zero written with no exception is reported as the selection no longer
                    // matching its capture.
                    if (done == 0)
                    {
                        wtx.WroteNothing();
                        if (latest != null) Log.Error("decimal step: no block was written", latest);
                        Say(app, latest == null
                            ? "cymelor: decimals not changed — the selection no longer matches its capture"
                            : "cymelor: decimals not changed — " + Protection.Classify(ws, SheetPermission.FormatCells, latest, target).Text);
                        return;
                    }
                    var undo = Undoes(edit);
                    var stepWord = delta > 0 ? "one more decimal" : "one fewer decimal";
                    // Formats the engine declined are appended as grouped reasons, even on
                    // success.
                    var reasonsWord = leftAlone.Count > 0 ? $" · {leftAlone.Count} format(s) left alone: {Reasons(leftAlone)}" : "";
                    if (latest != null)
                    {
                        Log.Error($"decimal step: {done} of {done2} attempted block(s) written; the rest threw", latest);
                        Say(app, $"cymelor: {stepWord} on {done} of {done2} block(s); the rest "
                            + Protection.Classify(ws, SheetPermission.FormatCells, latest, target).Text + (undo.Length > 0 ? " · Ctrl+Z undoes what changed" : "") + reasonsWord);
                        return;
                    }
                    Say(app, $"cymelor: {stepWord} · Ctrl+Alt+↑/↓ steps again" + undo + reasonsWord);
                }
            }
        }

        // One ask returns every distinct format's decision. Changed entries step; anything else is
        // accounted for with the engine's reason.
        private static Dictionary<string, string> StepFormats(List<string> formats, int delta, double? generalValue, out List<string> leftAlone)
        {
            var stepped = new Dictionary<string, string>(StringComparer.Ordinal);
            leftAlone = new List<string>();
            // An empty list returns an empty map without asking the engine.
            if (formats.Count == 0) return stepped;
            var request = new Dictionary<string, object?>
            {
                ["formats"] = formats,
                ["delta"] = delta,
            };
            if (generalValue.HasValue) request["general_value"] = generalValue.Value;
            // The reply is disposed when the block ends, so all values are read out as strings
            // inside it.
            using (var reply = EngineAsk.Ask(null, "number_format_step", request, true))
            {
                var root = reply.Root;
                if (!reply.Ok)
                    throw new InvalidOperationException((root.TryGetProperty("error", out var e) ? e.GetString() : null) ?? "the engine refused the request");

                var results = root.GetProperty("results");
                // A count mismatch is rejected before any result is used.
                if (results.GetArrayLength() != formats.Count)
                    throw new InvalidOperationException($"the engine answered for {results.GetArrayLength()} of {formats.Count} format(s)");
                // index walks formats in step with results, so every answer is checked against the
                // format it claims.
                int index = 0;
                foreach (var r in results.EnumerateArray())
                {
                    var input = r.GetProperty("input").GetString() ?? "";
                    // Positional trust would let a lost or reordered answer give one format another's result.
                    if (!string.Equals(input, formats[index], StringComparison.Ordinal))
                        throw new InvalidOperationException($"the engine's answer {index + 1} is for a different format");
                    var status = r.GetProperty("status").GetString() ?? "";
                    // A missing output string falls back to input, which counts as no change.
                    var output = r.GetProperty("output").GetString() ?? input;
                    if (status == "changed")
                    {
                        // A "changed" status with identical text would write nothing yet count as
                        // stepped, so the whole answer is rejected.
                        if (string.Equals(output, input, StringComparison.Ordinal))
                            throw new InvalidOperationException("the engine reported a change with an identical string");
                        stepped[input] = output;
                    }
                    else
                        leftAlone.Add(r.TryGetProperty("reason", out var w) && w.ValueKind == JsonValueKind.String
                            ? w.GetString()!
                            : status);
                    index++;
                }
                return stepped;
            }
        }

        /// <summary>
        /// Groups repeated reasons in first-seen order, so ["locked", "text", "locked"] becomes
        /// "locked (2 formats); text". An empty list reads "nothing to step".
        /// </summary>
        private static string Reasons(List<string> reasons)
        {
            if (reasons.Count == 0) return "nothing to step";
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var r in reasons)
            {
                if (!counts.ContainsKey(r)) { counts[r] = 0; order.Add(r); }
                counts[r]++;
            }
            return string.Join("; ", order.Select(r => counts[r] > 1 ? $"{r} ({counts[r]} formats)" : r));
        }

        internal static void CycleFontColor()
        {
            Excel.Application app;
            Excel.Workbook wb;
            Excel.Worksheet ws;
            Excel.Range target;
            if (!Target(out app, out wb, out ws, out target)) return;
            var cycle = EffectiveFontCycle;

            var current = "";
            try
            {
                var cell = app.ActiveCell;
                // The active cell's colour token is compared with cycle entries, ignoring case and
                // surrounding spaces, so "#0000ff" matches "#0000FF".
                if (cell != null) current = FormatEdit.ReadFontColour(cell) ?? "";
            }
            catch { }

            int i = Array.FindIndex(cycle, c => string.Equals(c.Trim(), current, StringComparison.OrdinalIgnoreCase));
            // As with formats, an unknown current colour gives -1 and starts the cycle at its
            // first entry.
            var choice = cycle[(i + 1) % cycle.Length];
            // Unparseable (a hand-edited settings entry): say so rather than write something surprising.
            if (!TryParseColour(choice, out var auto, out var ole))
            {
                Say(app, $"cymelor: '{choice}' is not a colour — use #RRGGBB or auto (Settings, Formats tab)");
                return;
            }
            WriteFontColor(app, wb, ws, target, auto, ole, NameOfColour(choice), " · press again to cycle");
        }

        // Capture, refuse only what cannot be undone, write whole areas per assignment.
        private static void WriteFontColor(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws,
                                           Excel.Range target, bool auto, int ole, string name, string tail)
        {
            FormatEdit edit;
            string blocked;
            var refusal = FormatEdit.TryCapture(wb, ws, target, FormatEdit.Kind.FontColor, out edit, out blocked, out _, false);
            if (refusal == CaptureOutcome.Refused)
            {
                Say(app, "cymelor: font colour not applied — " + blocked);
                return;
            }
            int done = 0, total = 0;
            Exception error = null;
            Excel.Range failed = null;
            try { total = target.Areas.Count; } catch { }
            // Opens the history entry directly and journals the edit only when the capture
            // produced one, like Begin.
            using (var wtx = ActionHistory.Begin(app, "Font Colour"))
            {
                if (edit != null) wtx.Journal(edit);
                try
                {
                    using (new ExcelQuiet(app, true, false, false, false, "Font Colour", false))
                    {
                        foreach (Excel.Range area in target.Areas)
                        {
                            failed = area;
                            wtx.Attempting();
                            // "auto" resets the colour index; any other colour writes the parsed
                            // value to Font.Color for the whole area.
                            if (auto) area.Font.ColorIndex = XlColorIndexAutomatic;
                            else area.Font.Color = ole;
                            done++;
                        }
                    }
                }
                catch (Exception e) { error = e; }
                if (done == 0)
                {
                    wtx.WroteNothing();
                    if (error != null) Log.Error("font colour apply failed", error);
                    Say(app, "cymelor: font colour not applied — " + Protection.Classify(ws, SheetPermission.FormatCells, error, failed).Text);
                    return;
                }
                var undo = Undoes(edit);
                if (error != null)
                {
                    Log.Error($"font colour applied to {done} of {total} area(s); the rest threw", error);
                    Say(app, $"cymelor: font colour — {name} on {done} of {total} selected area(s); the rest were not applied - "
                        + Protection.Classify(ws, SheetPermission.FormatCells, error, failed).Text + (undo.Length > 0 ? " · Ctrl+Z undoes what changed" : ""));
                    return;
                }
                Say(app, $"cymelor: font colour — {name}" + tail + undo);
            }
        }

        private static bool Target(out Excel.Application app, out Excel.Workbook wb, out Excel.Worksheet ws, out Excel.Range target)
        {
            // All outputs are set before any return, so callers may read them even when false is
            // returned.
            app = (Excel.Application)ExcelDnaUtil.Application;
            wb = null;
            ws = null;
            target = null;
            try { wb = app.ActiveWorkbook; }
            catch { }
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return false; }
            // A chart or shape selection is not a Range.
            var sel = app.Selection as Excel.Range;
            if (sel == null) { StatusBarSafe.SetAndLog(app, "cymelor: select cells first"); return false; }
            try { ws = sel.Worksheet; }
            catch { StatusBarSafe.SetAndLog(app, "cymelor: select cells first"); return false; }
            // Only the visible cells are targeted; when every selected cell is hidden the step stops.
            long filterHidCells;
            bool haveCap;
            // FilterView.Visible returns only the visible part of the selection, or null when
            // every cell is hidden. haveCap only shapes the log clause.
            target = FilterView.Visible(app, ws, sel, out filterHidCells, out haveCap);
            // Stored in static state for TryNative, which reads it after this call in
            // StepDecimals.
            _filterHidCells = filterHidCells;
            if (filterHidCells > 0)
                Log.Info($"Number formats: {FilterView.Clause(filterHidCells, haveCap)}");
            if (target == null) { StatusBarSafe.SetAndLog(app, "cymelor: nothing changed - every selected cell is hidden by a filter"); return false; }
            return true;
        }

        private static void Say(Excel.Application app, string text) { StatusBarSafe.SetAndLog(app, text); }

        // Opens the history entry and journals the edit, when there is one, so Ctrl+Z can revert it.
        // A null edit means this action records nothing.
        private static WriteTx Begin(Excel.Application app, FormatEdit edit, string label)
        {
            var tx = ActionHistory.Begin(app, label);
            if (edit != null) tx.Journal(edit);
            return tx;
        }

        /// <summary>
        /// The undo hint appears only when an edit was journalled.
        /// </summary>
        private static string Undoes(FormatEdit edit) => edit != null ? " · Ctrl+Z undoes" : "";

        /// <summary>
        /// Unnamed formats longer than 40 characters are cut to 40 plus "…", so a 55-character
        /// format shows its first 40.
        /// </summary>
        private static string NameOf(string fmt) => FormatNames.TryGetValue(fmt, out var n) ? n
            : (fmt.Length <= 40 ? fmt : fmt.Substring(0, 40) + "…");

        private static string NameOfColour(string token) => ColourNames.TryGetValue(token.Trim(), out var n) ? n : token.Trim();
    }
}
