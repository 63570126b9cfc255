using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>One cell along a route.</summary>
    internal sealed class RouteHop
    {
        internal RouteHop(string sheet, string cell, string at, int row, int col, string via)
        {
            Sheet = sheet;
            Cell = cell;
            At = at;
            Row = row;
            Col = col;
            Via = via;
        }

        internal string Sheet { get; }
        internal string Cell { get; }
        internal string At { get; }
        internal int Row { get; }
        internal int Col { get; }
        internal string Via { get; }
    }

    /// <summary>An opaque cell the route search could not see through, and why.</summary>
    internal sealed class RouteBlind
    {
        internal RouteBlind(string sheet, string cell, string at, string why)
        {
            Sheet = sheet;
            Cell = cell;
            At = at;
            Why = why;
        }

        internal string Sheet { get; }
        internal string Cell { get; }
        internal string At { get; }
        internal string Why { get; }
    }

    /// <summary>
    /// The answer to a Route ask between two selected cells: whether a route was found, in
    /// which direction the relation runs, its hops, the opaque cells where a link could hide,
    /// and how many other routes the search stopped at (a floor, not a count).
    /// 
    /// It is drawn for this one ask and cleared by Esc.
    /// </summary>
    internal sealed class RouteAnswer
    {
        /// <summary>
        /// Empty strings, not null, so text built from an answer never meets a null field.
        /// </summary>
        internal string Book = "", FromSheet = "", FromCell = "", ToSheet = "", ToCell = "";
        internal string FromAt = "", ToAt = "";
        internal int FromRow = 1, FromCol = 1;
        internal bool Found;
        internal string Flow;              // "to_feeds_from" | "from_feeds_to" | null
        internal int Hops;
        internal string Tag = "parsed";
        internal List<RouteHop> Route = new List<RouteHop>();
        internal List<RouteBlind> Opaque = new List<RouteBlind>();   // the opaque cells, named
        internal int OpaqueTotal;          // the engine's count of opaque cells
        /// <summary>
        /// The engine stops counting at a cap, so 5 with OthersCapped means at least 5 others.
        /// </summary>
        internal long Others;              // routes the search stopped at: a FLOOR not a count
        internal bool OthersCapped;
        internal bool BudgetHit;

        // "to_feeds_from": the end cell feeds the start cell; "from_feeds_to": the start cell
        // feeds the end cell.
        internal bool Reversed => Flow == "to_feeds_from";

        /// <summary>The status pill: found or not, the hops and tag, other routes, and whether
        /// the search budget was hit.</summary>
        internal string Pill()
        {
            // Not found is never phrased as a finding when the budget ran out or opaque formulas
            // could hide a link.
            if (!Found)
                return BudgetHit ? "no route found within the search budget"
                    : Tag == "opaque" ? "no route found · can't be sure (opaque formulas)"
                    : "no route · parsed";
            var sb = new StringBuilder();
            // Hops of 0 reads as "same cell"; 1 gives "1 hop", 2 gives "2 hops".
            sb.Append(Hops == 0 ? "same cell" : $"{Hops} hop{(Hops == 1 ? "" : "s")}").Append(" · ").Append(Tag);
            // A capped count prints with a trailing plus and always plural: "+1+ other routes".
            if (Others > 0) sb.Append($" · +{Others}{(OthersCapped ? "+" : "")} other route{(Others == 1 && !OthersCapped ? "" : "s")}");
            if (BudgetHit) sb.Append(" · budget hit");
            return sb.ToString();
        }

        /// <summary>The status-bar line: found or not, refused or not - one sentence, short,
        /// that cannot be misread. Says which direction the relation came out in when it is
        /// found, says a failure to find is not a finding, and names what an opaque cell may
        /// have hidden.</summary>
        internal string Sentence()
        {
            var aD = FromAt;
            var bD = ToAt;
            var sb = new StringBuilder("cymelor: route " + Pill());
            if (Found && Hops > 0)
                sb.Append(Reversed ? $" - {bD} feeds {aD}" : $" - {aD} feeds {bD}");
            // A definite "none" is said only when the search neither hit its budget nor met opaque
            // cells.
            if (!Found && !BudgetHit && Tag != "opaque")
                sb.Append($" - nothing between {aD} and {bD} reads the other, either way");
            if (BudgetHit && !Found)
                sb.Append(" - 'not found' here is not 'none'");
            if (Opaque.Count > 0)
            {
                // At most three opaque cells are named; with OpaqueTotal 7 the rest shows as "+4
                // more".
                var where = string.Join("; ", Opaque.Take(3).Select(o => $"{o.At} ({o.Why})"));
                sb.Append($" - opaque, so a link could hide there: {where}");
                if (OpaqueTotal > 3) sb.Append($"; +{OpaqueTotal - 3} more");
            }
            sb.Append(". Esc clears it.");
            return sb.ToString();
        }

    }

    /// <summary>
    /// The route ask, and the bad selections.
    /// </summary>
    internal static class RouteCommand
    {
        private const string Label = "Route";

        internal static void Run()
        {
            var app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            // The previous answer is cleared first, so a refused or failed ask leaves nothing
            // stale on screen.
            RouteView.Clear();

            if (!Ends(app, out var ws, out var r1, out var c1, out var r2, out var c2, out var why))
            {
                TraceFollow.Say($"cymelor: Route - {why}", false, TraceFollow.Part.Reason);
                return;
            }

            var book = (Workbook)ws.Parent;
            var sheet = ws.Name;

            var fromA = CellGeometry.A1(r1, c1);
            var toA = CellGeometry.A1(r2, c2);
            // The same cell: there is no route on it. Asked anyway would report "same cell"
            // as a finding, which is exactly the confident-wrong an audit must not.
            if (r1 == r2 && c1 == c2)
            {
                TraceFollow.Say("cymelor: Route - the start and the end are the same cell; "
                    + "Ctrl+click a different one for the end.", false, TraceFollow.Part.Reason);
                return;
            }

            RouteAnswer ans;
            try
            {
                // The snapshot and freshness steps run before the ask so the engine answers
                // against the workbook as it is now.
                SnapshotBuilder.Instance.Sync(book);
                Freshness.Refresh(book, sheet, r1, c1, null);
                var body = new { from = new { sheet, cell = fromA }, to = new { sheet, cell = toA } };
                using (var reply = EngineAsk.Ask(book, "route", body, false))
                {
                    ans = Parse(reply.Text, book.Name, sheet, fromA,
                        sheet, toA, out var refused);
                    if (ans == null)
                    {
                        TraceFollow.Say($"cymelor: Route - the engine could not answer: {refused}",
                            false, TraceFollow.Part.Problem);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Route could not be asked", ex);
                TraceFollow.Say("cymelor: Route - the workbook could not be refreshed or asked "
                    + "(" + ex.GetType().Name + ": " + NameDelete.FirstLine(ex.Message) + "); nothing drawn.",
                    false, TraceFollow.Part.Problem);
                return;
            }

            // The start cell comes from the selection, not the reply, so drawing anchors where the
            // user clicked.
            ans.FromRow = r1;
            ans.FromCol = c1;
            RouteView.Show(ans);
        }

        /// <summary>True and the two cells (row, col) when the selection is exactly two single
        /// cells in one sheet, in selection order (the anchor first); otherwise why not, said
        /// in plain words.</summary>
        private static bool Ends(Application app, out Worksheet ws, out int r1, out int c1,
            out int r2, out int c2, out string why)
        {
            ws = null; r1 = c1 = r2 = c2 = 0; why = null;
            Range sel = null;
            try { sel = app.Selection as Range; } catch { }
            if (sel == null)
            {
                why = "select the start cell, Ctrl+click the end cell, then press Route.";
                return false;
            }
            var areas = sel.Areas;
            // Exactly two areas are required; a two-cell block without Ctrl+click is one area and
            // is refused.
            if (areas.Count != 2)
            {
                why = areas.Count == 1
                    ? "select the start cell, then Ctrl+click the end cell, then press Route "
                      + "(one area is selected)."
                    : $"select just two cells: the start, then Ctrl+click the end "
                      + $"({areas.Count} areas are selected).";
                return false;
            }
            // Areas are 1-based and keep selection order, so areas[1] is the start cell.
            Range a = areas[1], b = areas[2];
            if (Single(a) == false || Single(b) == false)
            {
                why = "each of the two selections must be one cell "
                      + "(a merged cell counts as one).";
                return false;
            }
            ws = a.Worksheet;
            // The top-left cell stands for the area, which for a merged cell is its anchor.
            r1 = ((Range)a.Cells[1, 1]).Row; c1 = ((Range)a.Cells[1, 1]).Column;
            r2 = ((Range)b.Cells[1, 1]).Row; c2 = ((Range)b.Cells[1, 1]).Column;
            return true;
        }

        /// <summary>The engine's route answer in the UI's terms, or null and why it is not one
        /// the panel may show. ok-false is the model saying no, and says why; a route claimed
        /// but not listed is refused on its own name.</summary>
        internal static RouteAnswer Parse(string reply, string book, string fromSheet, string fromCell,
            string toSheet, string toCell, out string refused)
        {
            refused = null;
            using (var doc = JsonDocument.Parse(reply))
            {
                var root = doc.RootElement;
                // A missing or false ok is a refusal: error is preferred, then reason, then a
                // fixed text.
                if (!JsonRead.Flag(root, "ok"))
                {
                    refused = JsonRead.Str(root, "error")
                              ?? JsonRead.Str(root, "reason") ?? "no reason given";
                    return null;
                }

                var ans = new RouteAnswer
                {
                    Book = book, FromSheet = fromSheet, FromCell = fromCell,
                    ToSheet = toSheet, ToCell = toCell,
                    Found = JsonRead.Flag(root, "found"),
                    Flow = JsonRead.Str(root, "flow"),
                };
                { var v = JsonRead.Long(root, "hops"); ans.Hops = (int)(v ?? 0); }
                { var v = JsonRead.Long(root, "others"); ans.Others = v ?? 0; }
                ans.OthersCapped = JsonRead.Flag(root, "others_capped");
                ans.Tag = JsonRead.Str(root, "tag") ?? "parsed";
                { var v = JsonRead.Long(root, "opaque_total"); ans.OpaqueTotal = (int)(v ?? 0); }
                ans.BudgetHit = JsonRead.Flag(root, "budget_hit");
                // The address the engine gives for each end, else the selection's own.
                ans.FromAt = JsonRead.Str(root, "from_at") ?? fromCell;
                ans.ToAt = JsonRead.Str(root, "to_at") ?? toCell;

                if (root.TryGetProperty("route", out var route) && route.ValueKind == JsonValueKind.Array)
                    foreach (var hop in route.EnumerateArray())
                    {
                        // A hop without a two-element rc array is skipped silently and does not
                        // make the route shorter in the count Hops.
                        if (!hop.TryGetProperty("rc", out var rc) || rc.ValueKind != JsonValueKind.Array
                            || rc.GetArrayLength() != 2) continue;
                        var rcVals = rc.EnumerateArray().ToArray();
                        var cell = JsonRead.Str(hop, "cell") ?? "";
                        ans.Route.Add(new RouteHop(
                            JsonRead.Str(hop, "sheet") ?? "", cell, JsonRead.Str(hop, "at") ?? cell,
                            rcVals[0].GetInt32(), rcVals[1].GetInt32(),
                            JsonRead.Str(hop, "via") ?? "cell"));
                    }
                if (root.TryGetProperty("opaque", out var op) && op.ValueKind == JsonValueKind.Array)
                    foreach (var o in op.EnumerateArray())
                    {
                        var cell = JsonRead.Str(o, "cell") ?? "";
                        ans.Opaque.Add(new RouteBlind(JsonRead.Str(o, "sheet") ?? "",
                            cell, JsonRead.Str(o, "at") ?? cell, JsonRead.Str(o, "why") ?? "unresolvable"));
                    }
                // A found route with no usable hops is refused, so the panel never draws a route
                // it cannot show.
                if (ans.Found && ans.Route.Count == 0)
                {
                    refused = "the engine said a route exists but listed none";
                    return null;
                }
                return ans;
            }
        }

        /// <summary>Single-cell, treating a merged range as single.</summary>
        private static bool Single(Range x)
        {
            if (x.Rows.Count == 1 && x.Columns.Count == 1) return true;
            var m = x.MergeCells;
            // MergeCells is a boolean only when the range is wholly merged or wholly not; a mixed
            // range gives another value and counts as not single.
            return m is bool b && b;
        }
    }
}
