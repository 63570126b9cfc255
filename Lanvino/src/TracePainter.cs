using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// A trace answer as a colour pass on the real sheet: the traced cell the answer's root
    /// designates takes the trace's focus colour, repainted per answer (prior feature
    /// colouring discarded first).
    /// </summary>
    internal static class TracePainter
    {
        internal const string Feature = "Trace";

        // What the colouring MEANS, for the legend and the override flyout — the same words
        // each path writes as its own note, so they can never contradict a colour.
        internal const string AnchorNote = "Only the traced cell is coloured on opening — selecting Explorer rows lights what feeds it.";

        /// <summary>
        /// At most this many sheets stay tracked for the follow wipe; older marks are dropped with
        /// a log line.
        /// </summary>
        private const int MaxMarks = 16;

        /// <summary>Colours are looked up in Settings under "trace.&lt;class&gt;" over these
        /// built-ins. focus paints the TRACED CELL — the anchor the trace is for, bold white
        /// on magenta.</summary>
        internal static readonly Dictionary<string, int> ClassColors = new()
        {
            ["focus"] = Painting.Rgb(255, 0, 255),
        };

        /// <summary>Tracked trace marks, keyed by stored worksheet, so the next wipe takes the
        /// prior mark off that sheet itself regardless of which sheet the new trace lands on.
        /// Stamp aware: a mark another feature painted over since is dropped, not wiped.</summary>
        private static readonly List<(Excel.Worksheet ws, long stamp, int row, int col)> _marks = new();

        /// <summary>Once per session: whether a marked sheet is the cell the pane shows could
        /// not be answered — the wipe keeps that mark and says why, once.</summary>
        private static bool _saidUnreadMark;

        /// <summary>The book hold calling this, so a book unloaded while the trace was lit takes
        /// the stored marks with it.</summary>
        private static readonly bool HeldByBook = Books.Hold("Trace painter", ForgetMarks, () => _marks.RemoveAll(m => HeldRefs.Gone(m.ws)));

        internal static readonly Dictionary<string, string> ClassMeanings = new()
        {
            ["focus"] = "Traced cell — where the trace is anchored; bold white on magenta in every view",
        };

        /// <summary>What one pre-walk tore down — the caller logs it and, for columns, shows it.</summary>
        internal sealed class WipeResult
        {
            /// <summary>A write ran during the wipe — a restore, or an attempt that failed
            /// partway — so the caller's record must say so.</summary>
            internal bool Wrote { get; set; }
            /// <summary>A sheet mark was actually restored.</summary>
            internal bool MarkRemoved { get; set; }
            /// <summary>The Explorer's row colours were actually restored.</summary>
            internal bool FocusRemoved { get; set; }
            /// <summary>What refused and why — non-empty means the previous paint could not be taken off.</summary>
            internal List<string> Failures { get; } = new List<string>();
        }

        /// <summary>The colour a class draws with — every site's ONE lookup: the user
        /// palette (Settings.Color) over the built-in, with a fallback colour for a class
        /// that has none.</summary>
        internal static int ColorFor(string cls)
            => Settings.Color("trace." + cls, ClassColors.TryGetValue(cls, out var c) ? c : Painting.Rgb(255, 235, 156));

        /// <summary>The paint record for one answer: the focus class with its rect count,
        /// coloured through <see cref="ColorFor"/>, with the legend note.</summary>
        internal static Painting.PaintRecord Record(int anchorRects, string legendNote)
        => Painting.PaintRecord.Of(
            new Dictionary<string, int> { ["focus"] = anchorRects },
            ColorFor, legendNote, null);

        /// <summary>The one paint face: bold white on magenta. Built once per paint.</summary>
        internal static Painting.Layer OriginFace()
            => new(ColorFor("focus"))
            {
                FontColor = Painting.Rgb(255, 255, 255),
                FontBold = true,
            };

        /// <summary>Forget the tracked trace marks without restoring them.</summary>
        internal static void ForgetMarks() => _marks.Clear();

        /// <summary>
        /// Paint one answer on the just-replaced sheet: discard any prior feature colouring
        /// first, then mark the traced cell. Returns null on success, or a stated reason when
        /// colouring was attempted but could not complete.
        /// </summary>
        internal static string PaintFromTrace(Excel.Application app, Excel.Workbook wb, string traceJson,
            string direction, string rootSheet)
        {
            // With painting turned off this returns null, the same result as a successful paint.
            if (!Settings.UiBool("tracePaint", true)) return null;
            try
            {
                // A missing "ok", a false one or a missing root all return null: there is nothing
                // to colour, which is not a failure.
                using var doc = JsonDocument.Parse(traceJson, EngineAsk.TraceDocumentOptions);
                var r = doc.RootElement;
                if (!r.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return null;
                if (!r.TryGetProperty("root", out var root)) return null;
                return PaintRoot(app, wb, root, rootSheet);
            }
            catch (Exception ex)
            {
                Log.Error("Trace painting failed", ex);
                // A parse or read error becomes a stated reason for the pane instead of an
                // exception.
                return "trace colours unavailable — " + ex.Message;
            }
        }

        internal static string PaintFromTrace(Excel.Application app, Excel.Workbook wb, JsonObject trace,
            string direction, string rootSheet)
        {
            if (!Settings.UiBool("tracePaint", true)) return null;
            try
            {
                if (!EngineAsk.IsOk(trace) || trace["root"] is not JsonObject root) return null;
                // The node is serialised and parsed again so both overloads share PaintRoot's
                // JsonElement path.
                using var doc = JsonDocument.Parse(root.ToJsonString());
                return PaintRoot(app, wb, doc.RootElement, rootSheet);
            }
            catch (Exception ex)
            {
                Log.Error("Trace painting failed", ex);
                return "trace colours unavailable — " + ex.Message;
            }
        }

        private static string PaintRoot(Excel.Application app, Excel.Workbook wb, JsonElement root,
            string rootSheet)
        {
            try
            {
                // Called inside the try, so a workbook that refuses writes comes back as a
                // "refused" reason rather than an exception.
                AddIn.RequireWriteReady();
                // An explicit rootSheet wins over the node's own "sheet" property.
                string sheet = rootSheet ?? (root.TryGetProperty("sheet", out var s) ? s.GetString() : null);
                if (string.IsNullOrEmpty(sheet)) return null;
                if (Evaluator.FindSheetIn(wb, sheet) is not Excel.Worksheet ws) return null;
                // Another feature's colouring on this sheet is never painted over.
                string held = Painting.FeatureOn(wb, ws);
                if (held != null && held != Feature)
                    return $"trace colours skipped — {held} is painted here";
                // True ONLY when THIS path last put its colour here: a cleanup failure then
                // means our colours may still be on the sheet.
                bool hadPriorColor = held == Feature;
                var origin = OriginFace();
                AddRect(origin, root);
                // A root with neither an extent nor a positive row and column has nothing to mark;
                // this is not a failure.
                if (origin.Rects.Count == 0) return null;
                string note = $"cymelor trace [{sheet}]: source cell marked";
                if (Painting.PaintSheet(app, wb, ws, Feature, new List<Painting.Layer> { origin },
                        note, hadPriorColor, record: Record(origin.Rects.Count, AnchorNote)))
                {
                    // Only the first rect's top-left is stored; the wipe compares that point with
                    // the selected cell.
                    var first = origin.Rects[0];
                    // A repaint of the same sheet supersedes its older marks.
                    _marks.RemoveAll(m => XBook.SameSheet(m.ws, ws));
                    // The stamp of this paint is stored so the wipe can tell if another paint has
                    // replaced ours since.
                    _marks.Add((ws, Painting.LastPaintStamp, first.Item1, first.Item2));
                    if (_marks.Count > MaxMarks)
                    {
                        // Silent dropping would leave a still-lit workbook the next
                        // trace could not fully wipe: say how many.
                        Log.Info($"Trace marks: {_marks.Count - MaxMarks} oldest no longer tracked for Follow Explorer's wipe");
                        // The oldest entries are dropped first, as they were added in order.
                        _marks.RemoveRange(0, _marks.Count - MaxMarks);
                    }
                    return null;
                }
                // The paint failed: say so only when our own previous colours could not be cleared.
                if (hadPriorColor && Painting.FeatureOn(wb, ws) == Feature)
                {
                    var cleared = Painting.ClearSheet(app, wb, ws,
                        out string clearFail);
                    if (cleared == Painting.ClearResult.Failed)
                        return "trace colours skipped — the previous paint could not be cleared";
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("Trace colours failed", ex);
                return $"trace colours refused — {ex.Message}";
            }
        }

        /// <summary>
        /// THE SETTLE'S PRE-WALK WIPE: before a follow settle, the previous trace's marks and
        /// the Explorer's row colours are taken off through the same restore paths the unmark
        /// uses, inside a silent history scope so Undo keeps naming the thing the user did.
        /// A mark on the cell the pane now shows stays. Reports honestly; never throws.
        /// </summary>
        internal static WipeResult WipeForFollow(Excel.Application app, Excel.Workbook book,
            string sheet, int row, int col)
        {
            var result = new WipeResult();
            try
            {
                // Every restore here may write: the scope opens quietly and is finalised from
                // the write serials — nothing written, or written with the native undo stack kept.
                long writesBefore = Painting.HideWriteSerial;
                long nativeBefore = Painting.HideNativeUndoSerial;
                // Opened before any restore so every write lands in one silent undo entry named
                // after the user's action.
                using var tx = ActionHistory.BeginSilent(app, "Follow Explorer");
                tx.Attempting();
                try
                {
                    // Iterates a snapshot because the loop removes marks from the list it walks.
                    foreach (var m in _marks.ToArray())
                    {
                        string which = "?";
                        try
                        {
                            which = m.ws.Name;
                            // A mark on another cell is never the one the pane shows; on the same
                            // cell, the sheet itself must match.
                            var same = m.row == row && m.col == col
                                ? SameCell(m.ws, book, sheet)
                                : Answer<bool>.Of(false);
                            // An unanswerable comparison keeps the mark rather than risk wiping
                            // the cell now shown; it is logged once a session.
                            if (!same.Is(out bool sameCell))
                            {
                                if (!_saidUnreadMark)
                                {
                                    Log.Info($"Follow Explorer: could not tell whether the mark on '{which}' " + $"is the cell the pane now shows ({same.Why}) - kept (said once a session)");
                                    _saidUnreadMark = true;
                                }
                                continue;
                            }
                            if (sameCell) continue;
                            var b = (Excel.Workbook)((Excel._Worksheet)m.ws).Parent;
                            // If another feature or a later paint now owns the sheet, the mark is
                            // forgotten without restoring anything, so newer colouring is never
                            // undone.
                            if (Painting.FeatureOn(b, m.ws) != Feature
                                || Painting.PaintStampOn(b, m.ws) != m.stamp)
                            { _marks.Remove(m); continue; }
                            var cleared = Painting.ClearSheet(app, b, m.ws,
                                out string clearFail,
                                out string unmarkFail);
                            // A failed clear keeps the mark tracked, so the next wipe tries it
                            // again.
                            if (cleared == Painting.ClearResult.Failed)
                            { result.Failures.Add($"the previous trace's mark on '{which}' could not be taken off - {unmarkFail ?? "Excel refused to hide it"}"); continue; }
                            _marks.Remove(m);
                            // Only a real restore counts: a clear that found nothing to restore
                            // drops the mark without reporting a removal.
                            if (cleared == Painting.ClearResult.Restored) result.MarkRemoved = true;
                        }
                        catch (Exception ex)
                        { // the sheet no longer exists: nothing to wipe there; drop the record
                            _marks.Remove(m);
                            Log.Info($"Follow Explorer: the trace mark on '{which}' could not be reached ({ex.GetType().Name})");
                        }
                    }
                    var cleanResult = FocusHighlight.ClearStaleFocus(app, null, out string clean);
                    if (cleanResult == Painting.ClearResult.Failed)
                        result.Failures.Add($"the Explorer's row colours could not be taken off - {clean ?? "Excel refused to hide them"}");
                    else if (cleanResult == Painting.ClearResult.Restored)
                        result.FocusRemoved = true;
                }
                finally
                {
                    // Runs even on an exception, so the history scope is always finalised from
                    // whether anything was actually written.
                    result.Wrote = Painting.HideWriteSerial != writesBefore;
                    if (!result.Wrote) tx.WroteNothing();
                    else if (Painting.HideNativeUndoSerial == nativeBefore)
                        tx.NativeUndoPreserved();
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the caller still gets the partial result, so this
                // never throws.
                Log.Error("Follow Explorer: taking the previous trace's mark off failed", ex);
            }
            return result;
        }

        /// <summary>Whether a marked sheet is the sheet the pane now shows — an ANSWER,
        /// never a guess baked into the caller. Workbooks compare through
        /// XBook.SameBookAnswer; the sheet name compares ignoring case, as Excel sheet
        /// names do.</summary>
        private static Answer<bool> SameCell(Excel.Worksheet marked, Excel.Workbook book, string sheet)
        {
            // With no book to compare against, the mark is taken as a different cell and becomes
            // eligible for wiping.
            if (book == null) return Answer<bool>.Of(false);
            try
            {
                var same = XBook.SameBookAnswer((Excel.Workbook)((Excel._Worksheet)marked).Parent, book);
                // A false or unanswerable book comparison is passed on as it stands.
                if (!same.Is(out bool ok) || !ok) return same;
                return Answer<bool>.Of(string.Equals(((Excel._Worksheet)marked).Name, sheet, StringComparison.OrdinalIgnoreCase));
            }
            catch { return Answer<bool>.Of(false); }
        }

        /// <summary>Adds a node's cells to the single origin face's mask — its "extent" when
        /// present, else its "row"/"col" source point. Returns whether any shape was added.</summary>
        private static bool AddRect(Painting.Layer layer, JsonElement node)
        {
            // The extent is read as four integers passed to layer.Add in array order; a
            // non-integer element throws, and the caller turns that into a refusal.
            if (node.TryGetProperty("extent", out var ext) && ext.ValueKind == JsonValueKind.Array && ext.GetArrayLength() == 4)
            {
                layer.Add(ext[0].GetInt32(), ext[1].GetInt32(), ext[2].GetInt32(), ext[3].GetInt32());
                return true;
            }
            // A node with a SOURCE CELL but no owned range carries that point as
            // "row"/"col", or nothing when it has no cell position.
            if (node.TryGetProperty("row", out var rv) && node.TryGetProperty("col", out var cv))
            {
                int row = rv.GetInt32(), col = cv.GetInt32();
                // Zero or negative coordinates mean the node has no cell position.
                if (row <= 0 || col <= 0) return false; // no cell position — nothing to mark
                layer.Add(row, col, row, col);
                return true;
            }
            return false;
        }
    }
}
