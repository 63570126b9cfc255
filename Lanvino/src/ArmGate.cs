using System;

namespace Lanvino;

/// <summary>
/// Whether the add-in's redo record is armed after an edit, as a decision.
/// </summary>
internal static class ArmGate
{
    /// <summary>The rule an arming edit applies: without an entry, clear only when the native log is known dead; with an
    /// entry, arm when the native log is known dead, leave a user's own edit on top alone unless taken over, and otherwise
    /// arm only when Excel reports no undo of its own.</summary>
    internal static ArmVerdict Decide(
        bool hasEntry, bool topIsUserEdit, bool nativeKnownDead, bool takeover,
        Func<bool?> excelHasUndo)
    {
        // When hasEntry is false, excelHasUndo is never called, so the possibly costly query runs
        // only when there is an entry.
        if (!hasEntry)
            // No entry: clear only a record a native discard just made unreachable, otherwise leave it.
            return nativeKnownDead ? ArmVerdict.Clear : ArmVerdict.Nothing;
        if (nativeKnownDead) return ArmVerdict.Arm; // the native log is gone, whatever frame is on top
        if (topIsUserEdit && !takeover) return ArmVerdict.LeaveForUserEdit; // user's own edit on top: their Undo/redo must keep working
        // Only an explicit false arms the record; null, meaning Excel's state could not be read,
        // leaves the decision to Excel.
        return excelHasUndo() == false ? ArmVerdict.Arm : ArmVerdict.LeaveForExcel; // Excel has no undo of its own: arm; true or unread leaves it to Excel
    }
}
