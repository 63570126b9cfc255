using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

// Lanvino - the Fix findings checks, defined once.
//
// Every check is a CheckDef in All, below - id, group, scope, what it
// needs, and (where it has one) its verb and host stage.

namespace Lanvino
{
    internal static class FindingsRegistry
    {
        // The ribbon's menu groups (Ask a check). Each check names its
        // own group on its CheckDef; the menu walks these in order and
        // no other code repeats the classification.
        private const string Inspect = "Inspect";
        private const string Numbers = "Numbers and scale";
        private const string Lookups = "Ranges, lookups and links";
        private const string Inputs = "Inputs";

        /// <summary>
        /// The order here is the menu order inside each group, and ById returns the first match, so
        /// a repeated id would hide every later definition with that id.
        /// </summary>
        internal static readonly IReadOnlyList<CheckDef> All = new[]
        {
            // ---------------------------------------------- inspect
            new CheckDef("error_origin", "Error origin", Inspect),
            new CheckDef("circles", "Circular loops", Inspect),
            new CheckDef("unclaimed", "Unclaimed rows", Inspect),
            new CheckDef("feeds_nothing", "Feeds nothing", Inspect,
                needsFormats: true),
            new CheckDef("hidden_totals", "Hidden in totals", Inspect,
                needsHiddenState: true),

            // ------------------------------- numbers and scale
            new CheckDef("text_numbers", "Text-numbers in totals",
                Numbers),
            new CheckDef("cast", "Cast & cross-cast", Numbers,
                needsFormats: true),
            new CheckDef("scale_sign", "Scale and sign", Numbers,
                // Its findings colour their own classes on the cell
                // highlight; ClassColor is that palette.
                classColor: ScaleSignPainter.ColorFor),

            // -------------------- ranges, lookups and links
            new CheckDef("lookup_doctor", "Lookup doctor", Lookups),
            new CheckDef("range_short", "Lookup range stops short", Lookups),
            // The range checks' verb takes their findings: start a
            // high-confidence misaligned range flush at its block, or
            // guard the blanks a range points at (IFERROR/IF). ApplyFixes
            // dispatches on the finding kind.
            new CheckDef("misaligned", "Misaligned ranges", Lookups,
                fix: FormulaRewrite.ApplyFixes),
            new CheckDef("blanks", "Points at blanks", Lookups,
                fix: FormulaRewrite.ApplyFixes),
            // The trim toggle's readings come from the core only while
            // TrimReferenceSupport.Use holds; absent the field stays
            // unset and the check works all-addresses as before.
            new CheckDef("whole_column", "Whole-column ranges", Lookups,
                fix: FormulaRewrite.ApplyFixes,
                requestExtras: app =>
                {
                    // When the support test fails, null leaves trim_reference out of the request
                    // altogether rather than sending false.
                    if (!TrimReferenceSupport.Use(app,
                        Settings.Current.TrimReferenceFix))
                        return null;
                    return new Dictionary<string, object>
                    {
                        ["trim_reference"] = true,
                    };
                }),
            // IFERROR/IFNA that replaces an error with a hardcoded
            // constant: a host block, not findings to mark.
            new CheckDef("iferror", "IFERROR catching errors",
                Lookups,
                stage: IferrorLive.Stage, worldDependent: true),

            // Link check: links that break for others, run through its
            // host stage; its fix verb injects a copy of the source as a
            // new sheet.
            new CheckDef("link_check", "Links that break for others",
                Lookups,
                fix: InjectSheet.Apply,
                stage: LinkCheck.Stage,
                worldDependent: true,
                fixHint:
                    "Inject sheet adds a copy of the source as a new "
                    + "sheet. Ctrl+Z undoes the formula changes; the new "
                    + "sheet stays - delete it by hand."),

            // ----------------------------------------- inputs
            new CheckDef("plugs", "Plugs (numbers in formulas)",
                Inputs, fix: MakeInput.Apply, stage: MakeInput.Stage),
            new CheckDef("inputs_behind", "Everything behind this cell",
                Inputs, rooted: true, needsFormats: true),
        };

        // Ask a registered check on the spot: query the engine with its
        // request and pass the answer through the check's host stage,
        // if it has one.
        internal static string Ask(Excel.Application app, Excel.Workbook wb,
            string checkId, string sheet = null)
        {
            // An unknown id throws rather than returning null, so a mistyped id fails loudly at
            // the call site.
            var def = ById(checkId) ?? throw new InvalidOperationException(
                "'" + checkId + "' is not a registered check");
            // The request is serialized with System.Text.Json, so anonymous-type scope and root
            // objects go out as plain JSON objects such as {"sheet":"Data"}.
            var booked = NativeCore.QueryBook(
                SnapshotBuilder.BookId(wb, true),
                JsonSerializer.Serialize(def.AskRequest(app, sheet)));
            // Checks with no stage return the engine's text unchanged; those with one return
            // whatever the stage makes of it.
            return def.Stage != null
                ? def.Stage(app, wb, booked)
                : booked;
        }

        // The request an Ask of this check would send, without
        // evaluating it.
        internal static object AskRequest(Excel.Application app,
            string checkId, string sheet)
        {
            var def = ById(checkId)
                ?? throw new InvalidOperationException(
                    "'" + checkId + "' is not a registered check");
            return def.AskRequest(app, sheet);
        }

        /// <summary>
        /// The match is ordinal and case-sensitive, so "Circles" does not find "circles".
        /// </summary>
        internal static CheckDef ById(string id)
            => All.FirstOrDefault(c =>
                string.Equals(c.Id, id, StringComparison.Ordinal));
    }
}
