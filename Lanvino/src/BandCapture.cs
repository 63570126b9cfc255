/*
 * Records one sheet's header or footer as three strings (left, center, right) read from its page
 * setup. It keeps a copy from creation time as the before state, and a second reading taken by
 * Seal as the after state. Restore picks one of those states, and Put writes it only when the
 * sheet still answers and its current strings differ. Put then reads the strings back to decide
 * whether to report Done, Already, Gone or Failed. Write and Gated each switch the application's
 * print communication setting for the length of one piece of work and then put the old value back.
 */
using System;
using System.Linq;
using ExcelInterop = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// A journal entry for a sheet's header or footer.
/// </summary>
/// <remarks>
/// The entry holds the left, center and right page-setup strings from before an
/// action and from after it, so that either state can be put back.
/// </remarks>
internal sealed class BandCapture : ICaptured
{
    private readonly ExcelInterop.Worksheet _sheet;
    private readonly bool _header;
    private readonly string _wbName;
    private string[]? _after;

    private BandCapture(ExcelInterop.Worksheet sheet, bool header, string[] before)
    {
        _sheet = sheet;
        _header = header;
        Before = before;
        Name = ActionScope.NameOf(sheet, "sheet");
        _wbName = ActionScope.NameOf(
            () => ((ExcelInterop.Workbook)sheet.Parent).Name, "workbook");
    }

    /// <summary>
    /// Clones the caller's array so that later changes to it cannot alter the before state.
    /// </summary>
    internal static BandCapture Of(ExcelInterop.Worksheet ws, bool header, string[] current)
        => new(ws, header, (string[])current.Clone());

    internal string Name { get; }

    internal string[] Before { get; }

    public string What => (_header ? "header" : "footer") + " on '" + Name + "'";

    /// <summary>
    /// Two bytes per character plus a fixed 96; for example, before strings of lengths 1, 2 and 0,
    /// no after state and the name "S1" give 96 + 2 × 5 = 106.
    /// </summary>
    public long ApproxBytes => 96 + 2L * (Before.Sum(s => s.Length) + (_after?.Sum(s => s.Length) ?? 0) + Name.Length);

    public bool Alive(out string why)
    {
        // Any exception from reading the name counts as the sheet being gone.
        try { _ = _sheet.Name; why = ""; return true; }
        catch { why = "the sheet '" + Name + "' is no longer reachable"; return false; }
    }

    /// <summary>
    /// Must run once the action has finished; until it does, the after state is null, so
    /// Holds(After) is false and Restore(After) reports Already with a note.
    /// </summary>
    public void Seal() => _after = Read(_sheet, _header);

    public bool Holds(Side side)
    {
        var v = side == Side.Before ? Before : _after;
        // A failed read counts as not holding that state.
        try { return v != null && Same(Read(_sheet, _header), v); }
        catch { return false; }
    }

    /// <summary>
    /// Compares against the names taken at construction, so a sheet or workbook renamed later no
    /// longer matches.
    /// </summary>
    public bool OnSheet(string wbName, string wsName)
        => string.Equals(wbName, _wbName, StringComparison.OrdinalIgnoreCase)
           && string.Equals(Name, wsName, StringComparison.OrdinalIgnoreCase);

    public Restored Restore(Side side, out string note, Action? attempting = null)
    {
        var want = side == Side.Before ? Before : _after;
        if (want == null) { note = "the " + What + " was never sealed"; return Restored.Already; }
        return Put(want, out note, attempting);
    }

    internal Restored Put(string[] want, out string note, Action? attempting = null)
    {
        note = "";
        if (!Alive(out var why)) { note = why; return Restored.Gone; }
        // If the read fails, the code goes on and tries the write anyway.
        try { if (Same(Read(_sheet, _header), want)) return Restored.Already; }
        catch { }
        // Called only when a write is actually about to happen.
        attempting?.Invoke();
        // Write errors are ignored here; the read-back below alone decides between Done and
        // Failed.
        try { Write(_sheet, _header, want); }
        catch { }
        string[]? now = null; try { now = Read(_sheet, _header); } catch { }
        if (now != null && Same(now, want)) return Restored.Done;
        note = "the " + What + " did not take the write";
        return Restored.Failed;
    }

    internal static string[] Read(ExcelInterop.Worksheet ws, bool header)
    {
        var p = ws.PageSetup;
        return header
            ? [p.LeftHeader ?? "", p.CenterHeader ?? "", p.RightHeader ?? ""]
            : [p.LeftFooter ?? "", p.CenterFooter ?? "", p.RightFooter ?? ""];
    }

    /// <summary>Writes the three header or footer strings.</summary>
    /// <remarks>
    /// When one of the strings is empty and print communication is off, it is
    /// switched on for the write and switched off again afterwards.
    /// </remarks>
    internal static void Write(ExcelInterop.Worksheet ws, bool header, string[] v)
    {
        var p = ws.PageSetup;
        bool was = false;
        ExcelInterop.Application? pc = null;
        // Print communication is switched on only when at least one of the three strings is empty.
        if (string.IsNullOrEmpty(v[0]) || string.IsNullOrEmpty(v[1]) || string.IsNullOrEmpty(v[2]))
        {
            try
            {
                pc = ws.Application;
                if (!pc.PrintCommunication) { pc.PrintCommunication = true; was = true; }
            }
            catch { }
        }
        try
        {
            if (header) { p.LeftHeader = v[0]; p.CenterHeader = v[1]; p.RightHeader = v[2]; }
            else { p.LeftFooter = v[0]; p.CenterFooter = v[1]; p.RightFooter = v[2]; }
        }
        finally
        {
            // The setting is switched back off only when this method turned it on.
            if (was)
                try { pc!.PrintCommunication = false; }
                catch (Exception e)
                {
                    var msg = new LogText(67, 1);
                    msg.AppendLiteral("Header/footer: PrintCommunication could not be switched back off (");
                    msg.AppendFormatted(e.Message); msg.AppendLiteral(")");
                    Log.Warn(msg);
                }
        }
    }

    /// <summary>Runs work with print communication off, then puts the setting back.</summary>
    internal static void Gated(ExcelInterop.Application app, Action work)
    {
        // When the setting cannot be read, it is taken as on, so the code still tries to switch it
        // off.
        bool was = true; try { was = app.PrintCommunication; } catch { }
        bool touched = false;
        try
        {
            if (was)
                try { app.PrintCommunication = false; touched = true; }
                catch { }
            work();
        }
        finally
        {
            // Puts back only a value this method changed, and only when setting it succeeded.
            if (touched)
                try { app.PrintCommunication = was; }
                catch (Exception e)
                {
                    var msg = new LogText(109, 1);
                    msg.AppendLiteral("Header/footer: PrintCommunication could not be put back on - Excel may hold page-setup changes until it is (");
                    msg.AppendFormatted(e.Message); msg.AppendLiteral(")");
                    Log.Warn(msg);
                }
        }
    }

    /// <summary>
    /// Expects each array to hold at least three strings.
    /// </summary>
    internal static bool Same(string[] a, string[] b)
        => a[0] == b[0] && a[1] == b[1] && a[2] == b[2]; // ordinal
}
