/*
 * Deletes and hides the unused rows or columns past a worksheet's content, either from the active
 * cell to the sheet's end (Down and Right) or past the content edge plus a spare margin (Auto).
 * Each entry point opens an ActionHistory transaction, calls Cut once per axis, and then has
 * Finish journal the captured TrimEdit objects as one undoable action. Cut runs a chain of checks,
 * each of which can refuse before anything changes: bounds, content, tables, emptiness,
 * protection, snapshot sync, an engine reference check and undo capture. Only after all of them
 * pass does it delete the zone, turn gridlines off and hide the band. Results and refusals come
 * back as CutResult values, which the callers turn into status bar text and log lines.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
    internal static class Trim
    {
        /// <summary>Spare rows/columns kept past the content by the automatic trim.</summary>
        internal const int Buffer = 3;

        /// <summary>
        /// Trims rows from the active cell's row down to the last row of the sheet.
        /// </summary>
        internal static void Down()
        {
            AtCursor(true);
        }

        /// <summary>
        /// Trims columns from the active cell's column across to the last column of the sheet.
        /// </summary>
        internal static void Right()
        {
            AtCursor(false);
        }

        /// <summary>
        /// Rows are handled first, then columns, and each axis is handled on its own. A read
        /// failure, a refusal or an exception on one axis is recorded in refused, and the loop goes
        /// on so that the other axis can still be trimmed.
        /// </summary>
        internal static void Auto()
        {
            var watch = Stopwatch.StartNew();
            var app = (Application)ExcelDnaUtil.Application;
            var ws = app.ActiveSheet as Worksheet;
            var wb = ws?.Parent as Workbook;
            if (ws == null || wb == null)
            {
                StatusBarSafe.Set(app, "Trim: no worksheet is active.");
                return;
            }

            var cuts = new List<CutResult>();
            var refused = new List<string>();
            // Both axes share one transaction, so Finish can journal their edits together as a
            // single undo step.
            using (WriteTx tx = ActionHistory.Begin(app, "Trim"))
            {
                bool tablesKept = false;
                foreach (bool wholeRows in new[] { true, false })
                {
                    string noun = wholeRows ? "rows" : "columns";
                    int end = wholeRows ? ws.Rows.Count : ws.Columns.Count;
                    // KeepEdge gives the last row or column to keep. Null means something named in
                    // unread could not be read. A non-empty table names an Excel table that
                    // reaches past the content.
                    int? edge = TrimEdit.KeepEdge(ws, wholeRows, out string unread, out string table);
                    if (!edge.HasValue)
                    {
                        refused.Add("Trim: the " + noun + " were left as they are - " + unread + " could not be read.");
                        continue;
                    }
                    int keep = edge.Value;
                    // Worked example: if the content ends at row 120, then keep is 120 and from is
                    // 124, so rows 121 to 123 stay as spare. When from is past the sheet's last
                    // index, this axis has nothing to cut.
                    int from = keep + Buffer + 1;
                    if (from > end)
                        continue;

                    // The table only pushed the keep edge outward here; it is logged and mentioned
                    // in the final status text.
                    if (table.Length > 0)
                    {
                        tablesKept = true;
                        Log.Info($"Trim: Excel table '{table}' on '{ws.Name}' runs past the content to {(wholeRows ? "row" : "column")} {keep:N0}; Trim leaves tables untouched, so the {noun} are cut from {from:N0}");
                    }

                    // Cut calls tx.Attempting just before it deletes. If the counter grew by the
                    // time an exception arrives, the sheet may already be partly changed, so that
                    // change is recorded as not covered by undo.
                    int attemptsBefore = tx.Attempts;
                    CutResult cut;
                    try
                    {
                        cut = Cut(tx, app, wb, ws, wholeRows, from, "Trim");
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Trim: the {noun} trim on '{ws.Name}' failed part-way", ex);
                        // If the failure is traced to sheet protection, its reason is shown.
                        // Otherwise the first line of the exception message is shown.
                        WriteFailure failure = Protection.Classify(ws, SheetPermission.Contents, ex, null);
                        refused.Add("Trim: the " + noun + " could not be trimmed (" + (failure.Protected ? failure.Reason : NameDelete.FirstLine(ex.Message)) + ") - see the log.");
                        if (tx.Attempts > attemptsBefore)
                            tx.NotCovered("the " + noun + " trim that failed part-way");
                        continue;
                    }

                    if (cut.Done)
                        cuts.Add(cut);
                    else
                        refused.Add(cut.Message);
                }

                // With no successful cut, only the first refusal reaches the status bar. Returning
                // inside the using block still disposes the transaction.
                if (cuts.Count == 0)
                {
                    StatusBarSafe.Set(app, refused.Count > 0 ? refused[0] : "Trim: nothing to trim.");
                    return;
                }

                // Finish journals only when every cut captured an edit, and its result decides
                // whether the Ctrl+Z hint is shown.
                bool journaled = Finish(tx, wb, ws, cuts);
                CutResult rowCut = cuts.FirstOrDefault(c => c.WholeRows);
                CutResult colCut = cuts.FirstOrDefault(c => !c.WholeRows);
                var parts = new List<string>();
                if (rowCut != null)
                    parts.Add($"rows from {rowCut.Line:N0}");
                if (colCut != null)
                    parts.Add("columns from " + CellGeometry.ColLetters(colCut.Line));

                // The status bar carries only the first refusal and the first cut's caveat. The
                // log line below lists every cut and every refusal.
                StatusBarSafe.Set(app, "Trim: '" + ws.Name + "' trimmed and hidden - " + string.Join(" and ", parts) + ", "
                    + $"{Buffer} spare kept"
                    + (journaled ? " - Ctrl+Z puts it back" : "") + "."
                    + (tablesKept ? " Excel tables were left untouched." : "")
                    + (refused.Count > 0 ? " Not done: " + refused[0] : "")
                    + cuts[0].Caveat);
                Log.Info($"Trim: auto on '{ws.Name}' in {watch.ElapsedMilliseconds} ms total - "
                    + string.Join("; ", cuts.Select(c => $"{(c.WholeRows ? "rows" : "columns")} {c.Line}-{c.End} "
                        + (c.Edit != null ? "journaled " + c.Edit.Summary : "NOT journaled - " + c.Lost)))
                    + (refused.Count > 0 ? " · refused: " + string.Join(" | ", refused) : ""));
            }
        }

        /// <summary>
        /// The active cell's row or column is the first one deleted, unless Cut moves the start
        /// past an Excel table.
        /// </summary>
        private static void AtCursor(bool wholeRows)
        {
            var watch = Stopwatch.StartNew();
            var app = (Application)ExcelDnaUtil.Application;
            var ws = app.ActiveSheet as Worksheet;
            // The active cell is read only when a worksheet is active, and the workbook only when
            // there is a cell, so each later step has what it needs.
            Range cell = ws != null ? app.ActiveCell : null;
            var wb = cell != null ? ws.Parent as Workbook : null;
            if (ws == null || cell == null || wb == null)
            {
                StatusBarSafe.Set(app, "Trim: no worksheet cell is active.");
                return;
            }

            string verb = wholeRows ? "Trim Down" : "Trim Right";
            int line = wholeRows ? cell.Row : cell.Column;
            using (WriteTx tx = ActionHistory.Begin(app, verb))
            {
                CutResult cut = Cut(tx, app, wb, ws, wholeRows, line, verb);
                if (!cut.Done)
                {
                    StatusBarSafe.Set(app, cut.Message);
                    return;
                }

                bool journaled = Finish(tx, wb, ws, new List<CutResult> { cut });
                string noun = wholeRows ? "rows" : "columns";
                // PositionsBefore is the used range's rows times columns, taken before the delete.
                // When it reads as zero it could not be measured, and the note is dropped.
                string claimed = cut.PositionsBefore > 0L
                    ? " The sheet claimed " + cut.PositionsBefore.ToString("N0", CultureInfo.InvariantCulture) + " positions; save to see the size drop."
                    : "";
                string undo = journaled ? " — Ctrl+Z puts the formatting, sizes and hidden state back" : "";
                StatusBarSafe.Set(app, $"{verb}: deleted {noun} {cut.Line:N0}–{cut.End:N0} on '{ws.Name}'"
                    + (cut.Hidden ? " and hid them" : "") + undo + "." + cut.TableNote + claimed + cut.Caveat);
                Log.Info($"{verb}: deleted {noun} {cut.Line}-{cut.End} on '{ws.Name}' in "
                    + $"{watch.ElapsedMilliseconds} ms total; claimed positions before: "
                    + $"{cut.PositionsBefore}{cut.Caveat}; "
                    + (cut.Edit != null ? "journaled " + cut.Edit.Summary : "NOT journaled — " + cut.Lost));
            }
        }

        /// <summary>
        /// Returns false without journaling when any cut lacks an edit, so a partly captured trim
        /// gets no undo entry at all. With two cuts, each edit is flagged TwoAxis and both are
        /// wrapped in one CompositeAction, so a single Ctrl+Z restores rows and columns together.
        /// </summary>
        private static bool Finish(WriteTx tx, Workbook wb, Worksheet ws, List<CutResult> cuts)
        {
            if (!cuts.All(c => c.Edit != null))
                return false;

            if (cuts.Count > 1)
            {
                foreach (CutResult cut in cuts)
                    cut.Edit.TwoAxis = true;
            }

            IAction action = cuts.Count != 1
                ? new CompositeAction("Trim", ActionScope.Describe(wb, ws, "the sheet"), cuts.Select(c => (IAction)c.Edit).ToList(), true, true)
                : (IAction)cuts[0].Edit;
            tx.Journal(action);
            return true;
        }

        /// <summary>
        /// Deletes from line through the sheet's last row or column. Every early return goes
        /// through CutResult.Refuse before the sheet is touched, and only the part after
        /// tx.Attempting changes the sheet.
        /// </summary>
        private static CutResult Cut(WriteTx tx, Application app, Workbook wb, Worksheet ws, bool wholeRows, int line, string verb)
        {
            int end = wholeRows ? ws.Rows.Count : ws.Columns.Count;
            if (line <= 1)
                return CutResult.Refuse(verb + ": refusing — that would delete the whole sheet. Put the cursor on the first row/column you want gone.");
            if (line >= end)
                return CutResult.Refuse($"{verb}: nothing past {line:N0} to trim.");

            // LastContent returns int.MaxValue when the sheet cannot be read, so that case is
            // always refused here.
            int last = LastContent(ws, wholeRows);
            if (last >= line)
            {
                string unit = wholeRows ? "row" : "column";
                return CutResult.Refuse(verb + ": refusing — content exists at " + unit + " " + $"{last:N0}, at or past {unit} {line:N0}. " + "Clear it first if you mean that.");
            }

            string tableNote = "";
            // A null result means the tables could not be read. Otherwise tableEnd is the furthest
            // row or column any table reaches. If it reaches the start, the cut moves past it:
            // with the cursor on row 50 and a table running to row 80, the cut starts at row 81
            // and the note reads "Rows 50–80 kept".
            int? tableEdge = TrimEdit.TableEdge(ws, wholeRows, out string table);
            if (!tableEdge.HasValue)
                return CutResult.Refuse(verb + ": refusing — the Excel tables on '" + ws.Name + "' could not be read, and Trim leaves tables untouched. Nothing was deleted.");
            int tableEnd = tableEdge.Value;
            if (tableEnd >= line)
            {
                string unit = wholeRows ? "row" : "column";
                // Refused when the first index past the table would be at or beyond the sheet's
                // last index.
                if (tableEnd + 1 >= end)
                    return CutResult.Refuse(verb + ": nothing to trim — Excel table '" + table + "' runs to the sheet's end, and Trim leaves tables untouched.");
                Log.Info($"{verb}: Excel table '{table}' on '{ws.Name}' runs to {unit} {tableEnd:N0}, at or past {unit} {line:N0}; Trim leaves tables untouched, so it cuts from {tableEnd + 1:N0}");
                tableNote = $" {char.ToUpperInvariant(unit[0])}{unit.Substring(1)}s {line:N0}–{tableEnd:N0} kept: Excel tables are left untouched.";
                line = tableEnd + 1;
            }

            Range zone = null;
            double filled;
            try
            {
                // The zone runs from line to the sheet's last row or column. CountA counts its
                // non-empty cells. Any failure leaves filled as NaN, and since NaN never equals
                // zero, an unreadable zone is refused.
                zone = wholeRows
                    ? ws.Range[ws.Rows[line], ws.Rows[end]]
                    : ws.Range[ws.Columns[line], ws.Columns[end]];
                filled = app.WorksheetFunction.CountA(zone);
            }
            catch
            {
                filled = double.NaN;
            }
            if (zone == null || filled != 0d)
                return CutResult.Refuse(verb + ": refusing — the zone does not count as empty " + $"(CountA={filled}). Nothing was deleted.");

            // The delete permission and the zone's cells are checked only when protection denies
            // content edits. If the permission cannot be read, mayDelete stays null, which does
            // not refuse, and Excel decides when the delete runs.
            if (Protection.Allows(ws, SheetPermission.Contents) == ProtectionAnswer.Denied)
            {
                bool? mayDelete = null;
                try
                {
                    mayDelete = wholeRows ? ws.Protection.AllowDeletingRows : ws.Protection.AllowDeletingColumns;
                }
                catch (Exception ex)
                {
                    Log.Info($"{verb}: the sheet's delete permission could not be read ({ex.Message}) - Excel decides");
                }
                if (mayDelete == false || Protection.ContentsAt(ws, zone) == ProtectionAnswer.Denied)
                    return CutResult.Refuse(verb + ": refusing — " + Protection.Why(ws, ProtectionAnswer.Denied) + ". Nothing was deleted.");
            }

            try
            {
                // The snapshot is synced before the engine is asked about references, and a failed
                // sync refuses the trim rather than trimming without the check.
                SnapshotBuilder.Instance.Sync(wb);
            }
            catch (Exception ex)
            {
                Log.Error($"{verb}: snapshot sync failed — refusing to trim unverified", ex);
                return CutResult.Refuse(verb + ": refusing — could not sync the workbook to verify references. Nothing was deleted.");
            }

            string caveatNote = "";
            string otherBooks = "";
            var namesInside = new List<string>();
            try
            {
                // The request names the sheet plus either row or column, depending on the axis.
                // The reply is disposed by the using block.
                object args = wholeRows
                    ? (object)new { sheet = ws.Name, row = line }
                    : new { sheet = ws.Name, column = line };
                using (EngineAsk.Reply reply = EngineAsk.Ask(wb, "trim_check", args, false))
                {
                    JsonElement root = reply.Root;
                    if (!root.GetProperty("supported").GetBoolean())
                    {
                        string reason = root.TryGetProperty("reason", out JsonElement why) ? why.GetString() : "unknown";
                        return CutResult.Refuse(verb + ": refusing — " + reason + ". Nothing was deleted.");
                    }

                    JsonElement refs = root.GetProperty("refs");
                    int refCount = refs.GetArrayLength();
                    // Any formula reference lying wholly inside the zone refuses the trim. The
                    // count gets a trailing "+" when the reply is flagged as truncated.
                    if (refCount > 0)
                    {
                        JsonElement first = refs[0];
                        bool truncated = root.GetProperty("truncated").GetBoolean();
                        Log.Info($"{verb} refused: {refCount}{(truncated ? "+" : "")} references wholly inside the zone; first {first.GetProperty("cell").GetString()} -> {first.GetProperty("target").GetString()}");
                        return CutResult.Refuse($"{verb}: refusing — {refCount}{(truncated ? "+" : "")} "
                            + "formula(s) reference the zone and would break. First: "
                            + first.GetProperty("cell").GetString()
                            + " -> "
                            + first.GetProperty("target").GetString()
                            + ".");
                    }

                    // Cells the check cannot see through are only logged; they do not refuse the
                    // trim.
                    int opaque = root.GetProperty("opaque_cells").GetInt32();
                    if (opaque > 0)
                        Log.Info($"{verb}: {opaque:N0} cell(s) hold OFFSET/INDIRECT/external references the check cannot see");

                    caveatNote = "";
                    otherBooks = EngineAsk.OtherBooksNote(wb);
                    // Names lying wholly inside the zone are collected for TryCapture so undo can
                    // restore them, with a null name kept as an empty string. The intersecting and
                    // unresolved counts are only logged.
                    foreach (JsonElement name in root.GetProperty("names_inside").EnumerateArray())
                        namesInside.Add(name.GetProperty("name").GetString() ?? "");

                    int intersecting = root.GetProperty("names_intersecting").GetInt32();
                    int unresolved = root.GetProperty("names_unresolved").GetInt32();
                    if (namesInside.Count + intersecting + unresolved > 0)
                    {
                        Log.Info($"{verb}: defined names — {namesInside.Count} wholly inside the zone "
                            + $"(captured for undo: {string.Join(", ", namesInside)}), {intersecting} "
                            + $"intersecting (Excel shrinks them, they survive), {unresolved} the engine "
                            + "cannot place (constants, formulas, external, unheld sheets)");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"{verb}: trim_check failed — refusing to trim unverified", ex);
                return CutResult.Refuse(verb + ": refusing — the reference check failed. Nothing was deleted.");
            }

            // The gridline state is captured only when the active window shows this sheet with
            // gridlines on. Otherwise view stays null, and a read failure is just logged.
            ViewCapture view = null;
            try
            {
                Window window = app.ActiveWindow;
                if (window != null && ReferenceEquals(window.ActiveSheet, ws) && window.DisplayGridlines)
                    view = ViewCapture.Gridlines(wb, ws, window, "Trim", "Trim gridlines");
            }
            catch (Exception ex)
            {
                Log.Error($"{verb}: the gridline view could not be read", ex);
            }

            // On Refused, nothing has changed and the trim stops. On Unjournalled, the trim goes
            // ahead with edit left null and lost explaining why. Otherwise edit holds the state
            // undo needs.
            CaptureOutcome outcome = TrimEdit.TryCapture(app, wb, ws, zone, wholeRows, line, end, namesInside, view,
                out TrimEdit edit, out string refusal, out string lost, out string tableLost, out List<string> uncovered);
            if (outcome == CaptureOutcome.Refused)
            {
                Log.Info($"{verb} refused: {refusal}");
                return CutResult.Refuse(verb + ": refusing — " + refusal + ".");
            }
            if (outcome == CaptureOutcome.Unjournalled)
                Log.Info($"{verb}: trimming '{ws.Name}' UNJOURNALLED — no Ctrl+Z for this one; the journal could not hold: {lost}");

            long positions;
            try
            {
                Range used = ws.UsedRange;
                // Casting to long before multiplying avoids int overflow: a full sheet of
                // 1,048,576 rows by 16,384 columns gives 17,179,869,184 positions.
                positions = (long)used.Rows.Count * used.Columns.Count;
            }
            catch
            {
                positions = 0L;
            }

            // Everything the edit could not restore is registered with the transaction before the
            // delete. When edit is null, the name and not-read loops run over empty sequences.
            if (tableLost.Length > 0 && edit != null)
                tx.NotCovered(tableLost + ", if it sat past the line");
            if (edit != null)
            {
                foreach (string item in uncovered)
                    tx.NotCovered(item);
            }
            foreach (string name in edit?.NamesNotReadInFull ?? Enumerable.Empty<string>())
                tx.NotCovered("the defined name '" + name + "' (its definition was not read in full)");
            foreach (string item in edit?.NotRead ?? Enumerable.Empty<string>())
                tx.NotCovered(item);

            // Marks the point after which a failure may leave the sheet changed; Auto compares
            // Attempts against it.
            tx.Attempting();
            zone.Delete();

            string gridNote = "";
            // Gridlines go off through the edit when it is journaled, otherwise straight through
            // the view. A missing view counts as success. A failure is only logged and added to
            // the caveat.
            bool gridOff = edit != null ? edit.SetGridlines(false, out gridNote) : view == null || view.Set(false, out gridNote);
            if (!gridOff)
                Log.Error($"{verb}: rows/columns trimmed but {gridNote}", null);

            string hideNote;
            // Hides the band from line to the sheet's end, through the edit when there is one so
            // that undo can unhide it.
            bool hidden = edit != null ? edit.HideBand(out hideNote) : TrimEdit.HideBand(ws, wholeRows, line, end, out hideNote);
            // The structural change is recorded, and the edit is sealed only after every change it
            // covers has been made.
            ActionHistory.NoteStructuralChange(wb.Name, ws.Name, wholeRows, line);
            edit?.Seal();

            return new CutResult
            {
                Done = true,
                Edit = edit,
                WholeRows = wholeRows,
                Line = line,
                End = end,
                Lost = lost ?? "",
                Hidden = hidden,
                PositionsBefore = positions,
                TableNote = tableNote,
                Caveat = caveatNote + (hidden ? "" : " · " + hideNote) + (gridOff ? "" : " · " + gridNote) + otherBooks,
            };
        }

        /// <summary>
        /// Any failure to find the last content becomes int.MaxValue, which makes Cut refuse rather
        /// than guess.
        /// </summary>
        private static int LastContent(Worksheet ws, bool wholeRows)
        {
            try
            {
                return SheetExtent.LastContent(ws, wholeRows);
            }
            catch
            {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// A refusal has Done false and only Message set. A done result carries the deleted range
        /// from Line to End, plus an Edit that is null when the trim went unjournaled, in which
        /// case Lost gives the reason.
        /// </summary>
        private sealed class CutResult
        {
            public bool Done;
            public TrimEdit Edit;
            public bool WholeRows;
            public int Line;
            public int End;
            public bool Hidden;
            public long PositionsBefore;
            public string Message = "";
            public string Lost = "";
            public string Caveat = "";
            public string TableNote = "";

            public static CutResult Refuse(string message)
            {
                return new CutResult { Message = message };
            }
        }
    }
}
