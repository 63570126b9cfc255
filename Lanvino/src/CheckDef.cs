using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

// Lanvino - the checks one Fix findings run carries.
//
// A check DEFINITION is data: what the engine is asked for (core op
// "checks", named by id), what scope it runs at, what it needs from the
// snapshot, its fixer, its host stage and its per-op extras.
// FindingsRegistry.All carries one per check.

namespace Lanvino
{
    // One check's definition: id, label, menu group, scope and needs,
    // and the verb and host stage its findings go through.
    internal sealed class CheckDef
    {
        /// <summary>
        /// Every argument but id and label is optional, so a plain check is written as id, label
        /// and group, and runs at workbook scope with no verb, stage or extras.
        /// </summary>
        public CheckDef(string id, string label, string group = "",
            CheckScope scope = CheckScope.Workbook, bool rooted = false,
            bool needsHiddenState = false, bool needsFormats = false,
            FindingsFixHandler fix = null, FindingsHostStage stage = null,
            bool worldDependent = false,
            System.Func<Excel.Application, IReadOnlyDictionary<string, object>> requestExtras = null,
            System.Func<string, int> classColor = null,
            string fixHint = null)
        {
            Id = id;
            Label = label;
            Group = group;
            Scope = scope;
            Rooted = rooted;
            NeedsHiddenState = needsHiddenState;
            NeedsFormats = needsFormats;
            Fix = fix;
            Stage = stage;
            WorldDependent = worldDependent;
            RequestExtras = requestExtras;
            ClassColor = classColor;
            FixHint = fixHint;
        }

        public string Group { get; }

        // Runs deeper than the graph: post-passes over the finished
        // result.
        public bool WorldDependent { get; }

        // Per-request extras for the check (trim_reference...), merged
        // into every request built for it; null when the check takes none.
        public System.Func<Excel.Application, IReadOnlyDictionary<string, object>>
            RequestExtras { get; }

        // The check's own finding colours on the cell highlight, by
        // class. Null keeps the colours as formats say.
        public System.Func<string, int> ClassColor { get; }

        // Why to the ribbon's Fix button, when the check's answer is
        // confirmation rather than repair. Null on repair verbs, whose
        // describe callback says it in full.
        public string FixHint { get; }
        public string Id { get; }
        public string Label { get; }

        // The crawl scope (see CheckScope).
        public CheckScope Scope { get; }

        // Rooted checks run from the active cell over the working
        // sheet (see FindingsRun.RootFor).
        public bool Rooted { get; }

        // Checks that also need per-cell hidden state/reason (Visible /
        // HideReason); the engine fills the extra facets only then.
        public bool NeedsHiddenState { get; }

        // Checks that need per-formula base format + conditional-format
        // ids; the engine fills the extra facets only then.
        public bool NeedsFormats { get; }

        // The verb taking the findings: a click applies it (null when
        // the check has none).
        public FindingsFixHandler Fix { get; }

        // Host block: its findings are not engine findings to mark.
        public FindingsHostStage Stage { get; }

        // One request for this check, sheet-scoped from the active sheet
        // where the scope asks for it. Rooted: the block's kept root when
        // it applies (quiet), else the active cell's; null with `why`
        // when there is no sheet or cell to start from.
        internal object Request(Excel.Application app, out string why,
            bool quiet = false)
        {
            why = null;
            // Only a quiet request reuses a kept root; an explicit run always starts again from
            // the active cell.
            if (Rooted && quiet)
            {
                // A surviving block keeps its root and scope even off its
                // sheet, so the request does not fall back to the active
                // sheet.
                var kept = FindingsRun.KeptRoot(Id);
                if (kept != null)
                    return new Dictionary<string, object>
                    {
                        ["op"] = "checks",
                        ["check"] = Id,
                        ["scope"] = new { sheet = kept.Value.sheet },
                        ["root"] = new { sheet = kept.Value.sheet, cell = kept.Value.cell },
                    };
            }
            // Stays null at workbook scope when not rooted; it is only read on the sheet and
            // rooted paths.
            Excel.Worksheet ws = null;
            if (Scope == CheckScope.ActiveSheet || Rooted)
            {
                ws = app.ActiveSheet as Excel.Worksheet;
                if (ws == null)
                {
                    why = "no active worksheet";
                    return null;
                }
            }
            // Workbook scope sends the bare string "workbook"; any other scope sends an object
            // naming the active sheet, which is non-null here because only workbook scope skips
            // the lookup above.
            var scope = Scope == CheckScope.Workbook ? (object)"workbook" : new { sheet = ws.Name };
            var req = new Dictionary<string, object>
            {
                ["op"] = "checks",
                ["check"] = Id,
                ["scope"] = scope,
            };
            // Rooted requests return below without merging RequestExtras, so a rooted check's
            // extras never reach the engine.
            if (!Rooted)
            {
                // Extras are copied in after the core keys, so an extra with a key such as "scope"
                // replaces the value set above.
                var extras = RequestExtras?.Invoke(app);
                if (extras != null)
                    foreach (var kv in extras)
                        req[kv.Key] = kv.Value;
                return req;
            }
            var cell = app.ActiveCell;
            if (cell == null)
            {
                why = "no active cell";
                return null;
            }
            // Passes the active cell's A1 address without dollar signs, for example "C7", with the
            // sheet name; RootFor may return a different root than the one passed in.
            var root = FindingsRun.RootFor(Id, ws.Name,
                cell.Address[false, false]);
            req["root"] = new { sheet = root.sheet, cell = root.cell };
            return req;
        }

        // Raise this check in the core's vocabulary, optionally scoped to
        // one sheet.
        internal object AskRequest(Excel.Application app, string sheet)
        {
            // Unlike Request, this never reads the active sheet or cell and never adds a root, so
            // it cannot fail for lack of a worksheet; a null sheet means workbook scope.
            var req = new Dictionary<string, object>
            {
                ["op"] = "checks",
                ["check"] = Id,
                ["scope"] = sheet != null ? (object)new { sheet = sheet } : "workbook",
            };
            var extras = RequestExtras?.Invoke(app);
            if (extras != null)
                foreach (var kv in extras)
                    req[kv.Key] = kv.Value;
            return req;
        }
    }
}
