using System;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Test probe for the undo differential: syncs the active book (or a
    /// named one) through the real SnapshotBuilder, then asks the engine for
    /// each listed cell's trace. In "held" mode no sync is made and the asks
    /// go raw to the held snapshot.
    /// </summary>
    public static class SnapshotProbe
    {
        // Test probe: runs a command macro by name from inside an in-flight
        // sync, synchronously, and reports whether the macro and the sync
        // were accepted.
        [ExcelFunction(Name = "LanvinoRefreshReentrySeam", IsHidden = true,
                       Description = "Run a command macro inside a refresh, for the reentry leg")]
        public static string RunInsideRefresh(string macro)
        {
            try
            {
                // xlfCaller yields an ExcelReference only when a cell formula made the call; a
                // command macro running inside a calculation is not what this leg measures.
                var caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                if (caller != null) return "error: called from a cell";
                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
                var wb = app.ActiveWorkbook;
                var builder = SnapshotBuilder.Instance;
                bool dispatchedInside = false;
                string insideError = null;
                // Arm the hook around the real sync; it fires once.
                SnapshotBuilder.MidSyncHook = _ =>
                {
                    if (dispatchedInside) return;
                    dispatchedInside = true;
                    SnapshotBuilder.MidSyncHook = null;
                    // Macro failures are caught here so they are reported as inside_error rather
                    // than stopping the outer sync before it can be judged.
                    try { app.Run(macro); }
                    catch (Exception e) { insideError = e.GetType().Name + ": " + e.Message; }
                };
                string syncResult;
                try
                {
                    builder.MarkAllDirty(wb);
                    builder.Sync(wb);
                    syncResult = "accepted";
                }
                catch (Exception e) { syncResult = "refused: " + e.GetType().Name + ": " + e.Message; }
                finally { SnapshotBuilder.MidSyncHook = null; }
                var o = new System.Text.Json.Nodes.JsonObject();
                o["dispatched_inside"] = dispatchedInside;
                o["inside_error"] = insideError;
                o["refresh"] = syncResult;
                return o.ToJsonString();
            }
            catch (Exception ex) { return "error: " + ex.GetType().Name + ": " + ex.Message; }
        }

        [ExcelFunction(Name = "LanvinoSnapshotProbe", IsHidden = true,
                       Description = "Snapshot and engine state, for the undo differential")]
        public static string Run(string mode, string cells, string workbook)
        {
            try
            {
                var caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                if (caller != null) return "error: called from a cell";
                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
                var wb = string.IsNullOrEmpty(workbook) ? app.ActiveWorkbook : app.Workbooks[workbook];
                var builder = SnapshotBuilder.Instance;
                // "full" forces a from-scratch build; any other mode syncs
                // over the warm state ("held" does not sync at all).
                if (mode == "full") builder.MarkAllDirty(wb);
                // Only the sync is timed; hashing and the asks below fall outside sync_ms.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                if (mode != "held") builder.Sync(wb);
                double syncMs = sw.Elapsed.TotalMilliseconds;
                var o = new System.Text.Json.Nodes.JsonObject();
                o["sync_ms"] = syncMs;
                var hashes = new System.Text.Json.Nodes.JsonObject();
                foreach (var (name, hash) in builder.SheetHashes(wb)) hashes[name] = hash;
                o["sheets"] = hashes;
                var answers = new System.Text.Json.Nodes.JsonObject();
                // Cells are "person|row|col", separated by ';'.
                foreach (var raw in (cells ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string spec = raw;
                    string person; int row, col;
                    {
                        var p = spec.Split('|');
                        person = p[0];
                        row = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
                        col = int.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // Held-lock legs ask raw on the sanctioned thread; the
                    // guarded Trace there could sync (and discard the held
                    // snapshot) from inside its own serialization.
                    if (mode == "held")
                    {
                        // Only dependents, narrowed, is asked in held mode, so held answers carry
                        // a single "|dependents" key per cell.
                        using var a = EngineAsk.AskHeld(SnapshotBuilder.BookId(wb, true),
                            "trace", new { sheet = person, row, col, direction = "dependents", narrow = true });
                        answers[spec + "|dependents"] = a.Text;
                        continue;
                    }
                    foreach (var direction in new[] { "precedents", "dependents" })
                    {
                        var query = EngineAsk.TraceQuery.Cell(person, row, col, null, null, direction);
                        // Narrowing applies only to the dependents direction; precedents are
                        // traced in full.
                        query.Narrow = direction == "dependents";
                        var ans = EngineAsk.Trace(wb, query);
                        // A null answer reads "none"; otherwise a parsed node is preferred over
                        // the raw Json, and an answer with neither becomes "".
                        answers[spec + "|" + direction] = ans == null
                            ? "none"
                            : ans.Node?.ToJsonString(EngineAsk.TraceSerializerOptions) ?? ans.Json ?? "";
                    }
                    using var reply = EngineAsk.Ask(wb, "contributes",
                        new { sheet = person, row, col, label = "" });
                    answers[spec + "|contributes"] = reply.Text;
                }
                o["answers"] = answers;
                return o.ToJsonString();
            }
            catch (Exception ex) { return "error: " + ex.GetType().Name + ": " + ex.Message; }
        }
    }
}
