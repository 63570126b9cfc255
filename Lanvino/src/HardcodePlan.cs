using System.Collections.Generic;
using System.Linq;

namespace Lanvino;

/// <summary>What Hardcode does with one sheet: write it, skip it for having no formulas, or skip it
/// because protection keeps Excel from listing its formula cells.</summary>
internal enum SheetVerdict { Write, SkipEmpty, SkipProtected }

/// <summary>The sheets a Hardcode Model run writes, in book order, and the protected ones it skips.</summary>
internal sealed class HardcodePlan {
    private readonly List<string> _protected = new();

    internal List<string> Sheets { get; } = new();

    /// <summary>Formulas found are written; none found on a protected sheet means they could not be listed.</summary>
    internal static SheetVerdict ForSheet(bool found, bool locked)
        => found ? SheetVerdict.Write : locked ? SheetVerdict.SkipProtected : SheetVerdict.SkipEmpty;

    internal static HardcodePlan For(List<(string Name, bool Found, bool Locked)> sheets) {
        var plan = new HardcodePlan();
        foreach (var (name, found, locked) in sheets) {
            switch (ForSheet(found, locked)) {
                case SheetVerdict.Write: plan.Sheets.Add(name); break;
                case SheetVerdict.SkipProtected: plan._protected.Add(name); break;
            }
        }
        return plan;
    }

    /// <summary>" · skipped protected: A, B", or empty when no sheet was skipped for protection.</summary>
    internal string SkippedNote()
        => _protected.Count == 0 ? "" : " · skipped protected: " + string.Join(", ", _protected.Select(n => "'" + n + "'"));
}
