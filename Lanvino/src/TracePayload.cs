using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Decorates a trace response for the explorer. The engine emits each CELL's value pre-
    /// formatted (its General-format fallback, <c>formatted: false</c>) because it only sees
    /// values. This adds the second layer once per node: the cell's own number format, resolved
    /// from the live workbook — every display string is exactly what Excel shows in the cell
    /// (<see cref="CellDisplay"/>). A value whose format could not be read keeps the engine's
    /// General-format fallback and is listed in <c>format_note</c>. Rows that are not cells
    /// stay verbatim.
    /// </summary>
    internal static class TracePayload
    {
        /// <summary>
        /// Upper bound on fresh COM reads of displayed text per enrich; once spent, further cells
        /// keep the engine's fallback and the note says the budget was used.
        /// </summary>
        const int MaxFormattedCells = 120;

        /// <summary>Enriches a trace result against the traced workbook. Idempotent — a second
        /// enrich finds the <c>formatted</c> flags already set.</summary>
        internal static string Enrich(string traceJson, string rootSheet, string direction = "precedents")
        {
            // The TRACED workbook (FocusHighlight.TracedWorkbook), so a trace of another
            // workbook mirrors its own root value and resolves ITS cross-sheet rows.
            return EnrichIn(traceJson, rootSheet, FocusHighlight.TracedWorkbook((Excel.Application)ExcelDnaUtil.Application), direction);
        }

        /// <summary>Enriches against an EXPLICIT workbook; rows of other workbooks resolve
        /// through their own book name.</summary>
        internal static string EnrichIn(string traceJson, string rootSheet,
                                        Excel.Workbook book, string direction = "precedents")
        {
            // Null or empty input is handed back unchanged rather than parsed.
            if (string.IsNullOrEmpty(traceJson)) return traceJson;
            try
            {
                if (!(JsonNode.Parse(traceJson, documentOptions: EngineAsk.TraceDocumentOptions)
                        is JsonObject doc)) return traceJson;
                // Only successful responses are decorated; an error or a missing "ok" passes
                // through as the engine wrote it.
                if (doc["ok"]?.GetValue<bool>() != true) return traceJson;
                EnrichCore(doc, rootSheet, book, direction);
                return doc.ToJsonString(EngineAsk.TraceSerializerOptions);
            }
            catch (Exception e)
            {
                // Any failure (bad JSON, COM error) falls back to the untouched engine text, so
                // the explorer always gets a payload.
                Log.Error("Trace payload enrichment failed — sending the raw engine response", e);
                return traceJson;
            }
        }

        /// <summary>Enriches an already-parsed trace response IN PLACE, so the caller can
        /// serialize the whole bundle once.</summary>
        internal static void EnrichNode(JsonObject doc, string rootSheet,
                                        Excel.Workbook book, string direction = "precedents")
        {
            try
            {
                // Failures are logged and swallowed; the document may then be partly enriched,
                // with earlier nodes already mirrored.
                if (!EngineAsk.IsOk(doc)) return;
                EnrichCore(doc, rootSheet, book, direction);
            }
            catch (Exception e)
            {
                Log.Error("Trace payload enrichment failed — keeping the engine's values", e);
            }
        }

        static void EnrichCore(JsonObject doc, string rootSheet, Excel.Workbook book, string direction)
        {
            bool mirror = Settings.UiBool("mirrorFormat", true);
            bool crossSheet = Settings.UiBool("crossSheet", true);
            // Keys of cells left as General digits; a set, so a cell cited by several rows counts
            // once in the note.
            var general = new HashSet<string>(StringComparer.Ordinal);
            // ONE cell's text = ONE COM round-trip, shared by every row that cites the same cell.
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var sheets = new Dictionary<string, Excel.Worksheet>(StringComparer.OrdinalIgnoreCase);
            // Cached display text per cell key, including null for an unreadable cell, so a failed
            // read is not retried and does not spend budget again.
            var displays = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool rawVisible = false;
            int budget = MaxFormattedCells;
            int formatted = 0;
            int hidden = 0;
            string sample = "";
            // The ROOT's own sheet — from the caller, else from the engine's root node.
            string home = rootSheet;
            // Without a home sheet, ShouldHide hides nothing, so the cross-sheet setting has no
            // effect.
            if (string.IsNullOrEmpty(home))
                home = (doc["root"] as JsonObject)?["sheet"]?.GetValue<string>();
            // The root is mirrored first, so it always gets the first share of the budget.
            if (doc["root"] is JsonObject rootSelf)
                Mirror(rootSelf, allowRead: true, mirror, book, general, displays,
                       ref budget, ref rawVisible, sheets, app, ref formatted, ref sample);
            // Workbooks resolved for cross-workbook references, by book name.
            var xbooks = new Dictionary<string, Excel.Workbook>(StringComparer.OrdinalIgnoreCase);
            // Hierarchical trace: the aggregated "structure" rows of a precedents trace get the
            // same mirroring and cross-sheet treatment as children.
            bool aggregated = direction == "precedents"
                              && (doc["structure"] as JsonArray)?.Count > 0;
            // When structure rows exist, they own the reads: the children below are mirrored with
            // allowRead false and only reuse texts cached here.
            if (aggregated && doc["structure"] is JsonArray structure)
                AggregateMirror(structure, mirror, crossSheet, book, general, displays, ref budget,
                                ref rawVisible, sheets, app, ref formatted, ref sample, home, xbooks);
            if (doc["children"] is JsonArray children)
                for (int i = 0; i < children.Count; i++)
                {
                    if (!(children[i] is JsonObject row)) continue;
                    if (ShouldHide(row, crossSheet, home))
                    {   // The setting says to hide this row: drop the subtree BEFORE any COM
                        // formatted-value work.
                        children.RemoveAt(i--);
                        hidden++;
                        continue;
                    }
                    Mirror(row, allowRead: !aggregated, mirror, book, general, displays,
                           ref budget, ref rawVisible, sheets, app, ref formatted, ref sample);
                }
            // With aggregated structure, rows are kept and only marked non-expandable, so the
            // hidden count is reported only for the flat children list.
            if (hidden > 0 && !aggregated)
                doc["hidden_by_setting"] = hidden;
            if (general.Count > 0)
            {
                doc["format_note"] = $"† {general.Count:N0} value(s) shown as General digits: their sheet's number formats were not read" +
                                     (rawVisible ? "; other † values are engine-formatted (Excel formatting unavailable or its display budget used)." : ".");
                // The count covers only cells the engine flagged unformatted; unflagged ones that
                // stayed raw show up only through rawVisible.
                Log.Info($"Explorer payload: {general.Count} value(s) left as General digits - their sheet's formats were not read (FD)");
            }
            else if (rawVisible)
            {   // Every value was mirrored (or none formattable) but SOME stayed engine-formatted:
                // the budget ran out or Excel formatting was unavailable. Say so in-panel.
                doc["format_note"] = "† Engine-formatted value; Excel formatting was unavailable or its display budget was used.";
            }
            // Logs only when something changed, so an empty trace leaves no line.
            if (formatted > 0 || hidden > 0)
                Log.Info($"Explorer payload: {formatted} value(s) mirrored to their cell format" +
                         (sample.Length > 0 ? $" (e.g. {sample})" : "") +
                         (hidden > 0 ? $", {hidden} cross-sheet row(s) hidden by the trace setting (other-workbook rows count as cross-sheet)" : ""));
        }

        /// <summary>Excel's displayed text for one cell, or null (cell unreadable). Delegates to
        /// the shared <see cref="CellDisplay"/> wrapper.</summary>
        static string FormattedText(Excel.Application app, Excel.Worksheet ws, int row, int col)
        {
            // Any COM or range error becomes null, which callers treat as an unreadable cell.
            try { return CellDisplay.Of(app, (Excel.Range)ws.Cells[row, col]); }
            catch { return null; }
        }

        static void Mirror(JsonObject node, bool allowRead, bool mirror, Excel.Workbook book,
                           HashSet<string> general, Dictionary<string, string> displays,
                           ref int budget, ref bool rawVisible,
                           Dictionary<string, Excel.Worksheet> sheets, Excel.Application app,
                           ref int formatted, ref string sample)
        {
            string kind = (string?)node["kind"] ?? "";
            // Only cell rows are decorated; every other kind stays verbatim.
            if (kind != "formula" && kind != "constant") return;
            string sheet = (string?)node["sheet"];
            if (string.IsNullOrEmpty(sheet)) return;
            if (node["value"] == null) return;                 // engine readback carried nothing
            int row = (int?)node["row"] ?? 0, col = (int?)node["col"] ?? 0;
            // Row and column are 1-based, as Excel indexes them; a missing or zero coordinate
            // means the node has no cell to read.
            if (row < 1 || col < 1) return;
            // Set before any early return, so every cell node leaves with a definite flag and
            // valueRaw; a second enrich sees them and redoes no work.
            node["formatted"] = false;                         // engine's pre-format flag → final
            node["valueRaw"] = node["value"]?.DeepClone();     // engine's unformatted twin (compact wire)
            string bookName = (string?)node["book"];           // cross-workbook rows carry their book name
            // The NUL separators keep parts from running together; a null book becomes "", so
            // "Sheet1" row 3 col 2 in the traced book keys as "\0Sheet1\03,2".
            string key = bookName + "\0" + sheet + "\0" + row + "," + col;
            bool unformatted = (bool?)node["unformatted"] ?? false;   // engine could not read this cell
            if (!mirror)
            {
                // With mirroring off, no COM read happens; only cells the engine itself could not
                // read are listed.
                if (unformatted) general.Add(key);
                return;
            }
            Excel.Workbook wb = bookName == null ? book : XBook.BookOf(bookName);
            if (!displays.TryGetValue(key, out var text))
            {
                // A row that may not read, which is a child under structure, neither marks
                // rawVisible nor adds to the note; it just keeps what it has.
                if (!allowRead || budget <= 0) { rawVisible |= allowRead; if (unformatted && allowRead) general.Add(key); return; }
                budget--;
                string wbKey = (bookName ?? "") + "\0" + sheet;
                // One worksheet lookup per book and sheet pair; a null result is cached too.
                if (!sheets.TryGetValue(wbKey, out var ws))
                    sheets[wbKey] = ws = Evaluator.FindSheetIn(wb, sheet);
                text = ws == null ? null : FormattedText(app, ws, row, col);   // null = no usable reading
                displays[key] = text;
            }
            if (text == null)
            {   // The cell's displayed text could not be read: the engine's General-format
                // fallback stays.
                rawVisible |= allowRead; if (unformatted && allowRead) general.Add(key); return;
            }
            node["value"] = text;                              // engine-emitted formatted value, mirrored
            node["formatted"] = true;
            // Dropped once real display text is in place, so the value no longer counts as
            // unreadable.
            node.Remove("unformatted");
            formatted++;
            // Only the first mirrored cell is kept as the log example.
            if (sample.Length == 0) sample = $"{node["address"]?.GetValue<string>()} = {text}";
        }

        /// <summary>The cross-sheet screen, one decision for every row path: when the setting is
        /// off, rows in another workbook or on a sheet other than the home sheet are hidden.
        /// Root rows are attached directly, never through here.</summary>
        static bool ShouldHide(JsonObject node, bool crossSheet, string home)
        {
            if (crossSheet || string.IsNullOrEmpty(home)) return false;
            // Any row carrying a book name counts as cross-sheet, even if its sheet name matches
            // home.
            if (!string.IsNullOrEmpty((string?)node["book"])) return true;     // another workbook
            string sheet = (string?)node["sheet"];
            return !string.IsNullOrEmpty(sheet) && !string.Equals(sheet, home, StringComparison.OrdinalIgnoreCase);
        }

        static void AggregateMirror(JsonArray arr, bool mirror, bool crossSheet, Excel.Workbook book,
                                    HashSet<string> general,
                                    Dictionary<string, string> displays, ref int budget,
                                    ref bool rawVisible, Dictionary<string, Excel.Worksheet> sheets,
                                    Excel.Application app, ref int formatted, ref string sample,
                                    string home, Dictionary<string, Excel.Workbook> xbooks)
        {
            foreach (var child in arr)
            {
                if (!(child is JsonObject row)) continue;
                // Cross-workbook details resolve before mirroring and draw on the same read
                // budget.
                if (row["xref"] is JsonObject xr) XBook.Enrich(app, xr, row["node"] as JsonObject, xbooks, ref budget);
                if (row["node"] is JsonObject n)
                {
                    Mirror(n, allowRead: true, mirror, book, general, displays, ref budget,
                           ref rawVisible, sheets, app, ref formatted, ref sample);
                    // Structure rows are never removed; a screened row only loses its expand
                    // control.
                    if (ShouldHide(n, crossSheet, home)) n["expandable"] = false;
                }
                if (row["refs"] is JsonArray refs)
                    foreach (var r in refs)
                        if (r is JsonObject rn)
                        {
                            Mirror(rn, allowRead: true, mirror, book, general, displays, ref budget,
                                   ref rawVisible, sheets, app, ref formatted, ref sample);
                            if (ShouldHide(rn, crossSheet, home)) rn["expandable"] = false;
                        }
                // Recursion follows nested structure to any depth; all levels share one budget and
                // cache.
                if (row["children"] is JsonArray children)
                    AggregateMirror(children, mirror, crossSheet, book, general, displays, ref budget, ref rawVisible,
                                    sheets, app, ref formatted, ref sample, home, xbooks);
            }
        }
    }
}
