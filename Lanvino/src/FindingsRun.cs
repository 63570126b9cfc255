using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

// Lanvino - one Fix findings session: the Findings view, the checks it
// runs, the findings it paints and steps through, and the fixes it applies.
//
// The view lists FindingsRegistry.All. Selecting a check is a RUN: the
// engine is asked (CheckDef.Request), the host stage settles the answer,
// the findings are painted (FindingsPainter) and sent to the view. A fix
// names its run, so a click on an old list never acts on newer findings.

namespace Lanvino
{
    internal static class FindingsRun
    {
        private const string StatusWritten = "the step did not run - see the status line";

        // The newest run of each check, by id.
        private static readonly Dictionary<string, Run> _runs = new(StringComparer.Ordinal);
        // The run selected last: its workbook is where a step goes.
        private static Run _last;
        private static ExplorerPaneControl _pane;
        private static bool _showing;

        private sealed class Run
        {
            public long N;
            public CheckDef Def;
            public Excel.Workbook Wb;
            public CheckReply Reply;
            public (string sheet, string cell)? Root;
        }

        internal static bool Showing => _showing;

        internal static void Install()
            => Books.Hold("Findings run", () => _runs.Clear(),
                () => { foreach (var k in _runs.Where(r => HeldRefs.Gone(r.Value.Wb)).Select(r => r.Key).ToList()) _runs.Remove(k); });

        // Opens (or brings forward) the Findings view with the checks to pick from.
        internal static void Open()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            _pane = PaneManager.ShowPopup(new PopupSpec("findings", "Findings", 1, Hidden, again => again()));
            if (_pane == null)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: Findings needs the Explorer window, which is not available here");
                return;
            }
            _showing = true;
            _pane.ShowFindings(JsonSerializer.Serialize(new
            {
                type = "view",
                view = "findings",
                checks = FindingsRegistry.All.Select(c => new
                {
                    id = c.Id, label = c.Label, group = c.Group, fix = c.Fix != null, fixHint = c.FixHint, rooted = c.Rooted,
                }),
            }));
        }

        // The view closed: the findings paint comes off and what it hid goes back.
        private static void Hidden()
        {
            _showing = false;
            try { FindingsPainter.HideAll((Excel.Application)ExcelDnaUtil.Application); }
            catch (Exception ex) { Log.Error("Findings: taking the paint off on close failed", ex); }
        }

        // The feature whose paint stays when the Explorer closes: the findings, while they show.
        internal static string PaintToKeep()
            => _showing && FindingsPainter.StillShowing() ? FindingsPainter.Feature : null;

        // The root a surviving rooted run keeps, or null.
        internal static (string sheet, string cell)? KeptRoot(string id)
            => _showing && _runs.TryGetValue(id, out var run) ? run.Root : null;

        // A rooted check started from a cell one of its own findings names keeps
        // the block's root; any other cell starts a new block.
        internal static (string sheet, string cell) RootFor(string id, string sheet, string cell)
        {
            if (_runs.TryGetValue(id, out var run) && run.Root is { } root && run.Reply != null
                && run.Reply.Findings.Any(f => f != null && Covers(f, sheet, cell)))
                return root;
            return (sheet, cell);
        }

        private static bool Covers(ReplyFinding f, string sheet, string cell)
        {
            if (!string.Equals(f.Sheet, sheet, StringComparison.OrdinalIgnoreCase)) return false;
            if (CellGeometry.ParseA1(cell) is not (int row, int col)) return false;
            foreach (var part in f.Cell.Split(','))
            {
                var ends = part.Split(':');
                if (CellGeometry.ParseA1(ends[0]) is (int r1, int c1) && CellGeometry.ParseA1(ends[ends.Length - 1]) is (int r2, int c2)
                    && row >= r1 && row <= r2 && col >= c1 && col <= c2)
                    return true;
            }
            return false;
        }

        // Runs one check and returns the view's message for it.
        internal static string Select(string check, long n, bool quiet)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var def = FindingsRegistry.ById(check);
            if (def == null) return Refusal(check, n, "'" + check + "' is not a registered check");
            var wb = app.ActiveWorkbook;
            if (wb == null) return Refusal(check, n, "no workbook is open");
            try
            {
                var req = def.Request(app, out var why, quiet);
                if (req == null) return Refusal(check, n, why);
                if (def.NeedsHiddenState) SnapshotBuilder.Instance.WantHidden(wb);
                if (def.NeedsFormats) foreach (Excel.Worksheet ws in wb.Worksheets) SnapshotBuilder.Instance.WantFormats(wb, ws.Name);
                SnapshotBuilder.Instance.Sync(wb);
                var answer = NativeCore.QueryBook(SnapshotBuilder.BookId(wb, true), JsonSerializer.Serialize(req));
                if (def.Stage != null) answer = def.Stage(app, wb, answer);
                var read = CheckReply.Read(answer);
                if (!read.Is(out var reply)) return Refusal(check, n, read.Why);
                if (!reply.Ok) return Refusal(check, n, reply.Why ?? "the engine gave no reason");
                if (reply.Unread.Count > 0)
                    Log.Info($"Findings ({check}): {reply.Unread.Count:N0} finding(s) could not be read - the first: {reply.Unread[0]}");
                (string, string)? root = null;
                if (def.Rooted && req is Dictionary<string, object> d && d.TryGetValue("root", out var r))
                    using (var rd = JsonDocument.Parse(JsonSerializer.Serialize(r)))
                        root = (rd.RootElement.GetProperty("sheet").GetString(), rd.RootElement.GetProperty("cell").GetString());
                _runs[check] = _last = new Run { N = n, Def = def, Wb = wb, Reply = reply, Root = root };
                using (var doc = JsonDocument.Parse(answer))
                    FindingsPainter.Paint(app, wb, def, doc.RootElement, quiet);
                var key = FindingsPainter.EnrichClasses(JsonNode.Parse(answer) is JsonObject o ? o : new JsonObject(), def);
                return new JsonObject
                {
                    ["type"] = "findings",
                    ["check"] = check,
                    ["run"] = n,
                    ["ok"] = true,
                    ["label"] = def.Label,
                    ["classes"] = key["classes"]?.DeepClone(),
                    ["findings"] = JsonSerializer.SerializeToNode(reply.Findings.Select((f, i) => f == null ? null : new
                    {
                        index = i, sheet = f.Sheet, cell = f.Cell, @class = f.Class, detail = f.Detail,
                        fixes = f.Fixes.Select(x => x.Label),
                        // The group of a "Make it an input" fix, for the page's draft (MakeInput.SetDraft).
                        groups = f.Fixes.Select(x => x.Input?.Group),
                    })),
                    ["unread"] = reply.Unread.Count,
                }.ToJsonString();
            }
            catch (Exception ex)
            {
                Log.Error($"Findings: the {check} check failed", ex);
                return Refusal(check, n, NameDelete.FirstLine(ex.Message));
            }
        }

        private static string Refusal(string check, long n, string why)
        {
            StatusBarSafe.SetAndLog((Excel.Application)ExcelDnaUtil.Application, $"cymelor: Findings - {why}");
            return JsonSerializer.Serialize(new { type = "findings", check, run = n, ok = false, why });
        }

        // Applies the chosen fixes of one run and returns the view's messages: the
        // outcome, then the check run again so the list shows what is left.
        internal static IEnumerable<string> Fix(string check, long n, List<(int Index, int Fix)> items)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            if (!_runs.TryGetValue(check, out var run) || run.N != n || run.Def.Fix == null)
            {
                yield return Refusal(check, n, "these findings are out of date or have no fix - run the check again");
                yield break;
            }
            string note;
            try
            {
                var outcome = run.Def.Fix(app, run.Wb, Fixes(run.Reply, items).ToList());
                note = outcome.Note(run.Def.Label);
            }
            catch (Exception ex)
            {
                Log.Error($"Findings: fixing {check} failed", ex);
                note = run.Def.Label + ": the fix failed - " + NameDelete.FirstLine(ex.Message);
            }
            StatusBarSafe.SetAndLog(app, "cymelor: " + note);
            yield return JsonSerializer.Serialize(new { type = "findingsFixed", check, run = n, note });
            yield return Select(check, n + 1, true);
        }

        internal static int FixCount(ReplyFinding finding) => finding.Fixes.Count;

        // The fixes the keys name (finding index, fix index); a key that names
        // nothing is skipped.
        internal static IEnumerable<FindingFix> Fixes(CheckReply reply, List<(int A, int B)> keys)
        {
            foreach (var (i, j) in keys)
                if (i >= 0 && i < reply.Findings.Count && reply.Findings[i] is { } f && j >= 0 && j < f.Fixes.Count)
                    yield return f.Fixes[j];
        }

        // The cell(s) one address names on one sheet of the book, or null with why.
        internal static Excel.Range Resolve(Excel.Workbook wb, string sheet, string cell, out string why)
        {
            why = null;
            Excel.Worksheet ws;
            try { ws = (Excel.Worksheet)wb.Worksheets[sheet]; }
            catch { why = "'" + sheet + "' is not a sheet of " + ActionScope.NameOf(wb, "the workbook"); return null; }
            try { return ws.Range[cell]; }
            catch { why = "'" + sheet + "'!" + cell + " is not an address Excel can place"; return null; }
        }

        internal static string Step(string sheet, string cell) => Go(sheet, cell);

        internal static string ToGrid(string sheet, string cell) => Go(sheet, cell);

        // Selects a finding's cells; null when done, else why not.
        private static string Go(string sheet, string cell)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var wb = _last != null && !HeldRefs.Gone(_last.Wb) ? _last.Wb : app.ActiveWorkbook;
            if (wb == null) return "no workbook is open";
            var target = Resolve(wb, sheet, cell, out var why);
            if (target == null) return why;
            try
            {
                ((Excel.Worksheet)target.Worksheet).Activate();
                target.Select();
                StatusBarSafe.SetAndLog(app, $"cymelor: finding at '{sheet}'!{cell}");
                return null;
            }
            catch (Exception ex)
            {
                StatusBarSafe.SetAndLog(app, $"cymelor: cannot go to '{sheet}'!{cell} — {Protection.ShortReason(ex)}");
                return StatusWritten;
            }
        }

        /// <summary>The checks reply, read strictly: a finding that cannot be read is
        /// kept as a null, so the indices stay those of the reply.</summary>
        internal sealed class CheckReply
        {
            internal bool Ok;
            internal string Why;
            internal List<ReplyFinding> Findings = new();
            internal List<string> Unread = new();

            internal static Answer<CheckReply> Read(string json) => ReplyRead.Parse("checks", json, Build);

            private static CheckReply Build(JsonElement r)
            {
                var a = new CheckReply { Ok = ReplyRead.Ok(r, out var why), Why = why };
                if (a.Ok) a.Findings = ReplyRead.OptEach(r, "findings", "", ReplyFinding.Read, a.Unread);
                return a;
            }
        }

        /// <summary>One finding: where it is, its class, and the fixes it offers.</summary>
        internal sealed class ReplyFinding
        {
            internal string Sheet = "";
            internal string Cell = "";
            internal string Class = "";
            internal string Detail = "";
            internal List<FindingFix> Fixes = new();

            internal static ReplyFinding Read(JsonElement f, string at)
            {
                var x = new ReplyFinding
                {
                    Sheet = ReplyRead.OptStr(f, "sheet", at) ?? "",
                    Cell = ReplyRead.OptStr(f, "cell", at) ?? "",
                    Class = ReplyRead.OptStr(f, "class", at) ?? "",
                    Detail = ReplyRead.OptStr(f, "detail", at) ?? "",
                };
                foreach (var (fix, fat) in ReplyRead.OptArr(f, "fixes", at))
                {
                    var edits = ReplyRead.OptArr(fix, "edits", fat)
                        .Select(e => Edit(e.item, e.at))
                        .ToList();
                    var one = new FindingFix(x.Sheet, x.Cell, ReplyRead.Str(fix, "label", fat), edits);
                    if (ReplyRead.OptObj(fix, "inject", fat) is JsonElement inj)
                    {
                        var book = ReplyRead.Obj(inj, "book", fat + ".inject");
                        var sheet = ReplyRead.Str(inj, "sheet", fat + ".inject");
                        one.Inject = new InjectSheet.Source(ReplyRead.Str(book, "name", fat + ".inject.book"),
                            ReplyRead.OptStr(book, "path", fat + ".inject.book") ?? "", sheet,
                            ReplyRead.OptStr(inj, "local_sheet", fat + ".inject") ?? sheet);
                    }
                    one.Input = MakeInput.Read(fix);
                    x.Fixes.Add(one);
                }
                return x;
            }

            // One edit: [sheet, cell, formula].
            private static (string, string, string) Edit(JsonElement e, string at)
            {
                if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() != 3 || e.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String))
                    throw ReplyRead.Broken("edits", at, e, "[sheet, cell, formula]");
                return (e[0].GetString(), e[1].GetString(), e[2].GetString());
            }
        }
    }
}
