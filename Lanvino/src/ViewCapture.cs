/*
 * Keeps one window's gridline flag behind a getter and setter so an undo history can check, seal
 * and restore it. Construction reads the current value into Before, and Seal later reads the
 * edited value. Restore turns a Side into the wanted flag and hands it to Write. Write acts only
 * while the window's active sheet is the captured sheet object, skips the write when the value
 * already matches, and reads the value back after setting it. Inside a transaction, a per-seam
 * counter numbers each write so a fault can be aimed before or after the setter.
 */
namespace Lanvino;

using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

/// <summary>Undoable capture of one window's gridline display. <see cref="Before"/> observes and remembers the
/// target's state at construction, <c>Seal</c> records the state after the edit, and a restore writes the wanted
/// side back only while the original window still shows the captured sheet.</summary>
internal sealed class ViewCapture : ICaptured
{
    private readonly Excel.Workbook _wb;
    private readonly Excel.Worksheet _ws;
    private readonly Excel.Window _win;
    private readonly Func<Excel.Window, bool>? _get;
    private readonly Action<Excel.Window, bool>? _set;
    private readonly string _noun, _retry;
    private readonly string _seam;               // ActionHistory fault-point seam — one per capture site
    private bool? _after;
    // Fault seams are library-wide (a test injects by name); the ordinal keeps a repeated write of the
    // same value unique, and counting happens only for writes inside a transaction.
    private static readonly Dictionary<string, int> SeamCalls = new(StringComparer.Ordinal);

    private ViewCapture(Excel.Workbook wb, Excel.Worksheet ws, Excel.Window win, string noun, string retry,
                        string seam, Func<Excel.Window, bool>? get, Action<Excel.Window, bool>? set)
    {
        _wb = wb; _ws = ws; _win = win; _noun = noun; _retry = retry; _seam = seam; _get = get; _set = set;
        // The getter runs here with no catch, so an exception while reading the window propagates
        // to the caller of Gridlines.
        Before = get!(win);
        Where = ActionScope.Describe(wb, ws, noun + " window");
    }

    /// <summary>One window's display gridlines.</summary>
    internal static ViewCapture Gridlines(Excel.Workbook wb, Excel.Worksheet ws, Excel.Window win,
        string retry = "gridlines", string seam = "Gridlines")
        => new(wb, ws, win, "gridlines", retry, seam, w => w.DisplayGridlines, (w, on) => w.DisplayGridlines = on);

    /// <summary>The state observed when the capture was created.</summary>
    internal bool Before { get; }

    internal string Where { get; }

    public string What => _noun + " on '" + ActionScope.NameOf(_ws, "sheet") + "'";

    public long ApproxBytes => 64L;

    public bool Alive(out string why)
    {
        if (!ActionScope.Resolve(_wb, _ws, out why)) return false;
        try
        {
            // These reads only probe liveness: an exception from either lands in the catch, which
            // reports the window or sheet as gone.
            _ = _win.Caption;
            _ = _ws.Index;
            why = "";
            return true;
        }
        catch
        {
            why = "the original " + _noun + " window is closed or its sheet was deleted";
            return false;
        }
    }

    public void Seal()
    {
        // A failed read leaves _after null, and Want then falls back to the opposite of Before.
        try { _after = _get!(_win); } catch { }
    }

    /// <summary>
    /// Current returns null when the getter throws, and null never equals a bool, so Holds is false
    /// then.
    /// </summary>
    public bool Holds(Side side) => Current() == Want(side);

    internal bool? Current()
    {
        try { return _get!(_win); }
        catch { return null; }
    }

    public bool OnSheet(string wbName, string wsName) => false;

    internal bool Ready(out string note)
    {
        note = "";
        try
        {
            // This checks only that the right sheet is showing; it does not compare the gridline
            // value.
            if (ReferenceEquals(_win.ActiveSheet, _ws)) return true;
            note = "return to '" + _ws.Name + "' in its original window to retry " + _retry;
        }
        catch
        {
            note = "the original " + _retry + " window is closed; " + _noun + " cannot be restored";
        }
        return false;
    }

    public Restored Restore(Side side, out string note, Action? attempting = null)
        => Write(Want(side), out note, null, attempting);

    internal bool Set(bool on, out string note)
    {
        var result = Write(on, out note);
        // Already counts as success, so Set(true) on a window that already shows gridlines returns
        // true without calling the setter.
        return result == Restored.Done || result == Restored.Already;
    }

    internal Restored Write(bool on, out string note, WriteTx? tx = null, Action? attempting = null)
    {
        // Without a transaction, call stays 0 and both fault points are skipped. With one, the
        // third transactional write for seam "Gridlines" gets call 3.
        int call = 0;
        if (tx != null)
        {
            SeamCalls.TryGetValue(_seam, out call);
            SeamCalls[_seam] = ++call;
        }
        try
        {
            if (call > 0) ActionHistory.MaybeFault(_seam + " before setter", call);
            if (!ReferenceEquals(_win.ActiveSheet, _ws))
            {
                note = "return to '" + _ws.Name + "' in its original window to retry " + _retry;
                return Restored.Failed;
            }
            if (_get!(_win) == on)
            {
                note = _noun + " already have the requested state";
                return Restored.Already;
            }
            // Both callbacks run only after the sheet check and the no-change check pass, just
            // before the value is actually written.
            tx?.Attempting();
            attempting?.Invoke();
            _set!(_win, on);
            if (call > 0) ActionHistory.MaybeFault(_seam + " after setter", call);
            // Reading back catches the case where the setter returns normally but the window keeps
            // its old value.
            if (_get(_win) != on)
            {
                note = "Excel did not retain the requested " + _noun + " state; retry retained";
                return Restored.Failed;
            }
            note = _noun + " " + (on ? "shown" : "hidden") + " on '" + _ws.Name + "'";
            return Restored.Done;
        }
        catch (Exception ex)
        {
            // Any exception from the sheet check, getter or setter becomes Failed, and the message
            // is appended to the note.
            note = _noun + " could not be read or changed; retry retained: " + ex.Message;
            Log.Error($"{_noun} on {Where} could not be changed", ex);
            return Restored.Failed;
        }
    }

    private bool Want(Side side)
    {
        if (side == Side.Before) return Before;
        // Example: Before true and a Seal whose read failed give After a wanted value of false.
        return _after ?? !Before;
    }
}
