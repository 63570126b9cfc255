using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// The add-in's own searches of a sheet (special cells, the current region, array blocks), each an
/// <see cref="Answer{T}"/>, and the array blocks found so far, kept per book and sheet until a change
/// reaches them. While one of these reads runs, <see cref="InOwnRead"/> is true, so the events it
/// raises are not taken for the user's.
/// </summary>
internal static class SheetRead
{
    // Excel's answer when a search finds no cell.
    private const int NoCells = unchecked((int)0x800A03EC);
    private const string Protected = "the sheet is protected, so its cells cannot be searched";

    private static readonly Dictionary<(string Book, string Sheet), List<(int R1, int C1, int R2, int C2)>> Kept = new();
    private static int _depth;

    internal static bool InOwnRead => _depth > 0;

    /// <summary>The special cells of a sheet's used range.</summary>
    internal static Answer<Range> Special(Worksheet ws, XlCellType type, XlSpecialCellsValue? values = null)
    {
        Range used;
        try { used = ws.UsedRange; }
        catch (Exception ex) when (Com.Expected(ex)) { return Answer<Range>.Unread("the used range could not be read (" + Protection.ShortReason(ex) + ")"); }
        return Special(used, type, values, ws);
    }

    /// <summary>
    /// The cells of <paramref name="range"/> of one kind: null when there are none, Unread when the
    /// search failed or the sheet's protection refuses it (<see cref="RefusedAsProtected"/>).
    /// </summary>
    internal static Answer<Range> Special(Range range, XlCellType type, XlSpecialCellsValue? values, Worksheet ws,
        [CallerMemberName] string where = "")
    {
        if (Protection.BlocksSpecialCells(ws)) return Answer<Range>.Unread(Protected);
        _depth++;
        try { return Answer<Range>.Of(values is { } v ? range.SpecialCells(type, v) : range.SpecialCells(type)); }
        catch (COMException ex) when (ex.HResult == NoCells) { return Answer<Range>.Of(null); }
        catch (Exception ex) when (Com.Expected(ex, where)) { return Answer<Range>.Unread("the search for " + type + " failed (" + Protection.ShortReason(ex) + ")"); }
        finally { _depth--; }
    }

    internal static bool RefusedAsProtected(Answer<Range> read) => read.State == ReadState.Unread && read.Why == Protected;

    /// <summary>The current region around a range.</summary>
    internal static Answer<Range> Region(Range at)
    {
        _depth++;
        try { return Answer<Range>.Of(at.CurrentRegion); }
        catch (Exception ex) when (Com.Expected(ex)) { return Answer<Range>.Unread("the current region could not be read (" + Protection.ShortReason(ex) + ")"); }
        finally { _depth--; }
    }

    /// <summary>The array block a cell is in: a kept one, or read from Excel and kept.</summary>
    internal static readonly Func<Range, Range> ArrayBlock = cell =>
    {
        Worksheet ws = cell.Worksheet;
        var key = (((Workbook)ws.Parent).Name, ws.Name);
        int r = cell.Row, c = cell.Column;
        if (Kept.TryGetValue(key, out var blocks))
            foreach (var b in blocks)
                if (r >= b.R1 && r <= b.R2 && c >= b.C1 && c <= b.C2)
                    return ws.Range[ws.Cells[b.R1, b.C1], ws.Cells[b.R2, b.C2]];
        Range block;
        _depth++;
        try { block = cell.CurrentArray; }
        finally { _depth--; }
        if (block == null) return null;
        int r1 = block.Row, c1 = block.Column;
        if (blocks == null) Kept[key] = blocks = new List<(int, int, int, int)>();
        blocks.Add((r1, c1, r1 + block.Rows.Count - 1, c1 + block.Columns.Count - 1));
        return block;
    };

    /// <summary>
    /// A change on a sheet: whole rows or columns (or an unknown extent) shift every kept block of
    /// the sheet, so all are forgotten; otherwise only the blocks the change meets are read again.
    /// </summary>
    internal static void Changed(Worksheet ws, string bookName, string sheetName, List<(int R1, int C1, int R2, int C2)> areas, bool whole)
    {
        var key = (bookName, sheetName);
        if (!Kept.TryGetValue(key, out var blocks)) return;
        if (whole || areas == null) { Kept.Remove(key); return; }
        blocks.RemoveAll(b => areas.Exists(a => a.R1 <= b.R2 && b.R1 <= a.R2 && a.C1 <= b.C2 && b.C1 <= a.C2));
    }

    /// <summary>Forgets every kept block of a book.</summary>
    internal static void ForgetBook(Workbook book, string bookName)
    {
        foreach (var key in new List<(string Book, string Sheet)>(Kept.Keys))
            if (key.Book == bookName) Kept.Remove(key);
    }
}
