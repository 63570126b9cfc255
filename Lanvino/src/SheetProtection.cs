using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// The protection state of one worksheet, captured whole and put back whole: the sheet's own state is the
/// restore point, so undo does not unlock a sheet the user has since changed by hand.
internal sealed class SheetProtection : ICaptured
{
    private readonly Excel.Worksheet _ws;
    private readonly string _wsName;
    private readonly string _wbName;
    private readonly State _before;
    private State? _after;

    internal SheetProtection(Excel.Worksheet ws)
    {
        _ws = ws;
        _wsName = ActionScope.NameOf(ws, "sheet");
        // The workbook name is read once here, so OnSheet and What keep working after the sheet is
        // deleted.
        _wbName = ActionScope.NameOf(() => ((Excel.Workbook)ws.Parent).Name, "workbook");
        _before = new State(ws);
    }

    public string What => "protection of '" + _wsName + "'";
    public long ApproxBytes => 64;

    /// The sheet is alive while its name can still be read.
    public bool Alive(out string why)
    {
        try { _ = _ws.Name; why = ""; return true; }
        catch { why = "the sheet '" + _wsName + "' is no longer there"; return false; }
    }

    public void Seal() => _after = new State(_ws);

    /// Does the sheet still hold this side's state? A side never sealed, or a failed read, answers false.
    public bool Holds(Side side)
    {
        try { return (side == Side.Before ? _before : _after).Same(new State(_ws)); }
        catch { return false; }
    }

    public Restored Restore(Side side, out string note, Action? attempting = null)
    {
        note = "";
        // _after stays null until Seal runs; that case is checked inside the try below.
        State want = side == Side.Before ? _before : _after!;
        try
        {
            if (want is null) { note = What + " was not sealed"; return Restored.Failed; }
            var now = new State(_ws);
            // When the sheet already holds the wanted state nothing is written, so a second undo
            // does nothing.
            if (want.Same(now)) return Restored.Already;
            // The sheet's state is neither what was captured nor what the action made: it is put back, and
            // the note says it had changed.
            State other = side == Side.Before ? _after! : _before;
            // The note is set only when the current state matches neither side, meaning the user
            // changed protection by hand after the command.
            if (other is null || !other.Same(now))
                note = What + " changed since the command; put back what cymelor recorded";
            attempting?.Invoke();
            want.Apply(_ws);
            // Apply is checked by reading the state back, since Excel can ignore some options
            // without throwing.
            if (!want.Same(new State(_ws)))
            {
                note = What + " did not retain all its captured options";
                return Restored.Failed;
            }
            return Restored.Done;
        }
        catch (Exception ex)
        {
            // Unprotect("") throws once the user has set a password, which is why the note names
            // that as a likely cause.
            note = What + " could not be restored (it may have a password now): " + NameDelete.FirstLine(ex.Message);
            return Restored.Failed;
        }
    }

    /// Worksheet Name is unique per book (and case-insensitive), so the pair is the same identity
    /// ActionScope uses.
    public bool OnSheet(string wbName, string wsName)
        => string.Equals(wbName, _wbName, StringComparison.OrdinalIgnoreCase)
           && string.Equals(wsName, _wsName, StringComparison.OrdinalIgnoreCase);

    /// The full field set: a sheet whose selection or allow options differ is a different sheet.
    private sealed class State
    {
        internal readonly bool Contents;
        internal readonly bool Drawing;
        internal readonly bool Scenarios;
        internal readonly bool InterfaceOnly;
        internal readonly bool[] Allow;
        internal readonly Excel.XlEnableSelection Selection;

        internal State(Excel.Worksheet ws)
        {
            Contents = ws.ProtectContents;
            Drawing = ws.ProtectDrawingObjects;
            Scenarios = ws.ProtectScenarios;
            // ProtectionMode is the UserInterfaceOnly flag; it is not saved with the file, so
            // after a reopen it may read differently.
            InterfaceOnly = ws.ProtectionMode;
            Selection = ws.EnableSelection;
            Excel.Protection pr = ws.Protection;
            Allow = new[]
            {
                pr.AllowFormattingCells, pr.AllowFormattingColumns, pr.AllowFormattingRows,
                pr.AllowInsertingColumns, pr.AllowInsertingRows, pr.AllowInsertingHyperlinks,
                pr.AllowDeletingColumns, pr.AllowDeletingRows,
                pr.AllowSorting, pr.AllowFiltering, pr.AllowUsingPivotTables
            };
        }

        // Any of the three bits is a protected sheet.
        internal bool Protected => Contents || Drawing || Scenarios;

        internal bool Same(State o)
            => Contents == o.Contents && Drawing == o.Drawing && Scenarios == o.Scenarios
               && InterfaceOnly == o.InterfaceOnly && Selection == o.Selection
               && Allow.SequenceEqual(o.Allow);

        internal void Apply(Excel.Worksheet ws)
        {
            // Protect cannot change the options of a sheet that is already protected, so the sheet
            // is unprotected first and then protected again.
            ws.Unprotect("");
            ws.Protect("", Drawing, Contents, Scenarios, InterfaceOnly,
                Allow[0], Allow[1], Allow[2], Allow[3], Allow[4], Allow[5],
                Allow[6], Allow[7], Allow[8], Allow[9], Allow[10]);
            // A state that was not protected ends unprotected.
            if (!Protected) ws.Unprotect("");
            // EnableSelection is set last because Protect can reset it.
            ws.EnableSelection = Selection;
        }
    }
}
