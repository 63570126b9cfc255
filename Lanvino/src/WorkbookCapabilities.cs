using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Which workbook events the add-in managed to subscribe to, and what that allows: results are
/// only fresh when the change, calculate, activate and close events are all hooked, and the
/// workbook is only changed when every event that records a move is hooked and Excel events are on.
/// </summary>
internal sealed class WorkbookCapabilities
{
    private readonly HashSet<string> _ready = new(StringComparer.Ordinal);

    /// <summary>True when the events that keep results fresh are all hooked.</summary>
    internal bool FreshnessReady =>
        _ready.Contains("SheetChange") &&
        _ready.Contains("SheetCalculate") &&
        _ready.Contains("WorkbookActivate") &&
        _ready.Contains("WorkbookBeforeClose");

    /// <summary>Start over: the instance is gone and the next workbook is a fresh walk.</summary>
    internal void Reset() => _ready.Clear();

    /// <summary>
    /// Subscribe to one event and remember whether it took. A failure is reported and the
    /// others still go on.
    /// </summary>
    internal void Attach(string name, Action subscribe, Action<string, Exception> failure)
    {
        // Removed first so the set reflects only the latest attempt for each name.
        _ready.Remove(name);   // a repeat that fails must not leave the last success standing
        try { subscribe(); _ready.Add(name); }
        catch (Exception ex) { failure(name, ex); }
    }

    /// <summary>Everything that actually RECORDS a move. A workbook missing any of these is not changed.</summary>
    private static readonly string[] Recorder =
    {
        "SheetChange", "SheetSelectionChange", "SheetActivate",
        "WorkbookActivate", "WorkbookBeforeClose"
    };

    /// <summary>The sentence that says why this workbook may not be changed, or null when it may.
    /// Every write path says no with this.</summary>
    internal string? WriteRefusal(bool eventsEnabled)
    {
        // Checked before EnableEvents, so missing hooks are reported even with events off;
        // SheetCalculate is not needed to write.
        var missing = Recorder.Where(n => !_ready.Contains(n)).ToArray();
        if (missing.Length != 0) return $"{Brand.Lower} cannot safely change the workbook: missing " + string.Join(", ", missing) + ". Reload the add-in.";
        if (!eventsEnabled) return $"{Brand.Lower} cannot safely change the workbook while Excel events are disabled (usually a macro that stopped early). Turn them back on: Alt+F11, Ctrl+G, type Application.EnableEvents = True and press Enter - or restart Excel.";
        return null;
    }
}
