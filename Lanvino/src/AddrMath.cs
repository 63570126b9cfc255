using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lanvino;

/// <summary>
/// Pure functions for the A1-text shifting and drag-hit decisions, kept free of Excel and WinForms so they can be
/// unit-tested without an instance. Safe from any thread; nothing here holds state.
/// </summary>
internal static class AddrMath
{
    // Within this fraction of a line's pixel extent from its leading edge is the leading part, from the trailing edge the
    // trailing part; the rest is the middle of the line and no drop at all.
    internal const double DropZone = 0.3;

    // Below this many screen pixels a line is no target: a drop indicator would land on the very edge it marks.
    internal const int MinDropLinePx = 6;

    /// <summary>Whether <paramref name="a1"/> (any text) names something a band edit starting at <paramref name="index"/>
    /// would move: only the reference's end corner is tested, along rows when <paramref name="wholeRows"/>, along columns
    /// otherwise. A reference without that part, and unparseable text, count as reached.</summary>
    internal static bool Reaches(string a1, bool wholeRows, int index)
    {
        // Any failure, from a null string to a digit part too large for a long, lands in the catch
        // and counts as reached, so a doubtful reference is always treated as affected.
        try
        {
            // Only the text after the first colon is tested: for "B2:D9" that is "D9", and a range
            // whose end lies before the edit cannot be reached by it.
            var (l1, d1) = Split(a1.Contains(':') ? a1.Substring(a1.IndexOf(':') + 1) : a1);
            return wholeRows
                ? d1.Length == 0 || long.Parse(d1, CultureInfo.InvariantCulture) >= index
                : l1.Length == 0 || ColNum(l1) >= index;
        }
        catch { return true; }
    }

    /// <summary>A1 text shifted for a band edit of <paramref name="count"/> lines at <paramref name="index"/> (isInsert
    /// false for a deletion): references wholly before <paramref name="index"/> stay, those at or past it move by count.
    /// Text is returned unchanged for a non-positive count. Null when a reference straddles the edit, lies inside a deleted
    /// span, lacks the edited axis, or doesn't parse as A1. Never throws.</summary>
    internal static string? Shift(string a1, bool wholeRows, int index, int count, bool isInsert)
    {
        // A zero or negative count is no edit, so the text comes back as it was rather than null.
        if (count <= 0) return a1;
        try
        {
            // A single cell is split as a range from itself to itself, so "C5" is shifted through
            // the same band logic as "C5:C5" and joined back without a colon.
            var (px, body) = a1.Contains(':') ? (a1.Substring(0, a1.IndexOf(':')), a1.Substring(a1.IndexOf(':') + 1)) : (a1, a1);
            var (l1, d1) = Split(px); var (l2, d2) = Split(body);
            if (wholeRows)
            {
                // A whole-column reference such as "C:E" has no row digits and cannot be expressed
                // after a row edit.
                if (d1.Length == 0 || d2.Length == 0) return null;
                var rows = ShiftBand(long.Parse(d1, CultureInfo.InvariantCulture), long.Parse(d2, CultureInfo.InvariantCulture), index, count, isInsert);
                if (rows is null) return null;
                // Column letters are kept as Split returned them, upper-cased and without "$", so
                // absolute markers never survive a shift.
                return Join(l1, rows.Value.lo.ToString(CultureInfo.InvariantCulture), l2, rows.Value.hi.ToString(CultureInfo.InvariantCulture), a1.Contains(':'));
            }
            // A whole-row reference such as "3:7" has no column letters and cannot be expressed
            // after a column edit.
            if (l1.Length == 0 || l2.Length == 0) return null;
            var cols = ShiftBand(ColNum(l1), ColNum(l2), index, count, isInsert);
            if (cols is null) return null;
            // The int casts assume the shifted column number stays within int range.
            return Join(CellGeometry.ColLetters((int)cols.Value.lo), d1, CellGeometry.ColLetters((int)cols.Value.hi), d2, a1.Contains(':'));
        }
        catch { return null; }
    }

    /// <summary>
    /// For example, a deletion of 2 lines at 5 turns 8..9 into 6..7, leaves 1..4 alone, and yields
    /// null for 4..6 or for 5..6.
    /// </summary>
    private static (long lo, long hi)? ShiftBand(long lo, long hi, int index, int count, bool isInsert)
    {
        if (hi < index) return (lo, hi); // entirely before the edit
        if (isInsert) return lo >= index ? (lo + count, hi + count) as (long, long)? : null; // a straddling span has no shifted form
        if (lo >= index + count) return (lo - count, hi - count); // entirely past the deleted span
        return null; // inside it, or straddling part of it
    }

    /// <summary>
    /// Letters are counted only from the start, so "1A" gives no letters and the digits "1A", which
    /// later fails to parse.
    /// </summary>
    private static (string letters, string digits) Split(string corner)
    {
        var s = corner.Replace("$", "");
        var i = 0;
        while (i < s.Length && char.IsLetter(s[i])) i++;
        return (s.Substring(0, i).ToUpperInvariant(), s.Substring(i));
    }

    private static long ColNum(string letters)
    {
        long n = 0;
        // Bijective base 26: "A" is 1, "Z" is 26, "AA" is 27 and "AB" is 28. Lower case cannot
        // reach this because Split upper-cases first.
        foreach (var c in letters) n = n * 26 + (c - 'A' + 1);
        return n;
    }

    private static string Join(string l1, string d1, string l2, string d2, bool wasRange)
    {
        var a = l1 + d1;
        var b = l2 + d2;
        return wasRange ? a + ":" + b : a;
    }

    /// <summary>The band an Excel insert/delete command acts on, read from the selection <i>before</i> the command runs:
    /// its first line and its line count. Null for any other command or an empty selection.</summary>
    internal static (bool wholeRows, int index, int count, bool isInsert)? CommandBand(string idMso, int selTop, int selCount)
    {
        // For a column command, selTop and selCount are the selection's first column and column
        // count.
        if (selTop <= 0 || selCount <= 0) return null;
        switch (idMso)
        {
            case "SheetRowsInsert": return (true, selTop, selCount, true);
            case "SheetRowsDelete": return (true, selTop, selCount, false);
            case "SheetColumnsInsert": return (false, selTop, selCount, true);
            case "SheetColumnsDelete": return (false, selTop, selCount, false);
            default: return null;
        }
    }

    /// <summary>The bands of a drag <i>move</i>: the source block deleted, then inserted again at the boundary it was
    /// dropped before - moved back by the block's size when that boundary lies past the source. Null when the move changes
    /// nothing (a drop on the block's own top edge, inside it or at its bottom edge) or for non-positive input.</summary>
    internal static ((bool wholeRows, int index, int count, bool isInsert) shrink, (bool wholeRows, int index, int count, bool isInsert) grow)? MoveBands(bool wholeRows, int srcTop, int srcCount, int destBefore)
    {
        if (srcTop <= 0 || srcCount <= 0 || destBefore <= 0) return null;
        // For a block at 5 with 3 lines, drops before lines 5, 6, 7 or 8 all leave it where it
        // was.
        if (destBefore >= srcTop && destBefore <= srcTop + srcCount) return null; // dropped on the block's own edges or inside it: nothing moves
        // A drop before line 12 of a block at 5 with 3 lines lands at 9, because deleting the
        // block first moves everything past it up by 3.
        var final = destBefore > srcTop ? destBefore - srcCount : destBefore;
        return ((wholeRows, srcTop, srcCount, false), (wholeRows, final, srcCount, true));
    }

    /// <summary>The bands of a paste- or cut-insert. Cut: the block moves to the boundary above the destination - exactly a
    /// drag move. Copy: a band grows at the destination. Null for non-positive input, a cut that moves nothing, or a copy
    /// inserted inside its own source block on the same sheet.</summary>
    internal static List<(bool wholeRows, int index, int count, bool isInsert)>? PasteInsertBands(bool isCut, bool wholeRows, int srcTop, int srcCount, int destTop, int destCount, bool sameSheet = true)
    {
        if (srcTop <= 0 || srcCount <= 0 || destTop <= 0 || destCount <= 0) return null;
        if (isCut)
        {
            var m = MoveBands(wholeRows, srcTop, srcCount, destTop);
            // The pair keeps MoveBands' order: the delete must be applied before the insert, since
            // the insert's index already counts the removal.
            return m is null ? null : [m.Value.shrink, m.Value.grow];
        }
        // An overlapping copy is refused only within one sheet: between sheets the source block is never painted over.
        if (sameSheet && destTop > srcTop && destTop < srcTop + srcCount) return null;
        // Whole multiples of the source block only: any other destination count falls back to the source height.
        var grow = destCount >= srcCount && destCount % srcCount == 0 ? destCount : srcCount;
        // For a source of 3 lines, a destination of 6 grows by 6, but a destination of 4 grows by
        // 3.
        return [(wholeRows, destTop, grow, true)];
    }

    /// <summary>A delete of <paramref name="count"/> lines at <paramref name="top"/>, expressed as the cut and the same-size
    /// shove back. Null when there is no line to delete.</summary>
    internal static List<(bool wholeRows, int index, int count, bool isInsert)>? ClearBands(bool wholeRows, int top, int count)
    {
        if (top <= 0 || count <= 0) return null;
        // Deleting and reinserting the same size leaves the lines below in place, so only
        // references inside the span are dropped.
        return [(wholeRows, top, count, false), (wholeRows, top, count, true)];
    }

    /// <summary>The bands of a cut-and-insert landing on <paramref name="destTop"/>: the band inserted at the destination,
    /// the source block's delete (as <see cref="ClearBands"/>), and the landing at the destination. Null for non-positive
    /// input.</summary>
    internal static (List<(bool wholeRows, int index, int count, bool isInsert)> shelf, List<(bool wholeRows, int index, int count, bool isInsert)>? shrink, List<(bool wholeRows, int index, int count, bool isInsert)> land)? CrossCutBands(bool wholeRows, int srcTop, int srcCount, int destTop)
    {
        if (srcTop <= 0 || srcCount <= 0 || destTop <= 0) return null;
        // The landing entry has a count of zero, so Shift returns text unchanged for it.
        return (new() { (wholeRows, destTop, srcCount, true) }, ClearBands(wholeRows, srcTop, srcCount), new() { (wholeRows, destTop, 0, true) });
    }

    /// <summary>The line boundary under a pointer while whole lines are dragged, as an absolute line number: boundary
    /// firstLine+i lies before line firstLine+i. <paramref name="edges"/> holds each visible line's leading edge followed by
    /// the last line's trailing edge. Null when the pointer is outside the clip less <paramref name="margin"/>, on a line
    /// narrower than <see cref="MinDropLinePx"/>, in the middle of a line, or within <see cref="DropZone"/> of the first
    /// line's leading or the last line's trailing edge.</summary>
    internal static int? DropBoundary(int firstLine, IReadOnlyList<int> edges, int pointer, int clipLo, int clipHi, int margin)
    {
        // Four edges describe three lines; fewer than two edges means no line and a null result.
        var lines = edges.Count - 1; // edges strictly increasing, one line between each neighbouring pair
        if (firstLine <= 0 || lines <= 0) return null;
        // The upper end is exclusive, so a pointer on the clip's last pixel less the margin is
        // already outside.
        if (pointer < clipLo + margin || pointer >= clipHi - margin) return null;
        for (var i = 0; i < lines; i++)
        {
            // A degenerate line whose edges don't increase is skipped instead of being divided by.
            var top = edges[i]; var bot = edges[i + 1]; if (bot <= top || pointer < top || pointer >= bot) continue;
            if (bot - top < MinDropLinePx) return null; // too small to mean a drop: the indicator would sit on the edge itself
            // For a line from 100 to 120, a pointer at 105 gives 0.25 and hits the leading part; a
            // pointer at 115 gives 0.75 and hits the trailing part.
            var frac = (double)(pointer - top) / (bot - top);
            if (frac < DropZone)
            {
                if (i <= 0 || edges[i] <= edges[i - 1]) return null; // first line's leading edge: no boundary
                return firstLine + i;
            }
            // The trailing edge of the last visible line gives no boundary, because no later line
            // is on screen to confirm it.
            if (frac >= 1 - DropZone) return i + 1 < lines && edges[i + 2] > edges[i + 1] ? firstLine + i + 1 : null;
            return null;
        }
        return null;
    }

    /// <summary>Whether a pointer sits inside any of the dragged range's own spans, with the given
    /// <paramref name="margin"/> trimmed off each end.</summary>
    internal static bool InsideDragArea(IReadOnlyList<(int lo, int hi)> spans, int margin, int pointer)
        => spans.Any(s => pointer >= s.lo + margin && pointer < s.hi - margin);

    /// <summary>The band an insert/delete dialog acts on, or null: the target band when its index and count match the
    /// selection's first row and row count (whole rows) or first column and column count (whole columns).</summary>
    internal static (bool wholeRows, int index, int count, bool isInsert)? DialogBand(bool isInsert, int selRow, int selCol, int selRows, int selCols, bool targetWholeRows, int targetIndex, int targetCount)
    {
        if (selRow <= 0 || selCol <= 0 || selRows <= 0 || selCols <= 0 || targetIndex <= 0 || targetCount <= 0) return null;
        var index = targetWholeRows ? selRow : selCol;
        var count = targetWholeRows ? selRows : selCols;
        // A dialog target that differs from the selection, such as one row inside a three-row
        // selection, gives null rather than a guessed band.
        return targetIndex != index || targetCount != count ? null : (targetWholeRows, targetIndex, targetCount, isInsert);
    }

    /// <summary>The operation a key press means: "insert", "delete", "cut" or "copy", or null for any other key and
    /// whenever Alt is held.</summary>
    internal static string? KeyGesture(int vk, bool ctrl, bool shift, bool alt)
    {
        if (alt) return null;
        // The virtual-key codes map as follows: 187 is the = key, 107 is numpad plus, 189 is the -
        // key, 109 is numpad minus, 88 is X, 46 is Delete, 67 is C and 45 is Insert.
        if (ctrl && ((vk == 187 && shift) || vk == 107)) return "insert"; // Ctrl+Shift+= / Ctrl+NumpadPlus.
        if (ctrl && ((vk == 189 && !shift) || vk == 109)) return "delete"; // Ctrl+- / Ctrl+NumpadMinus.
        // By operator precedence this reads as (Ctrl+X without Shift) or (Shift+Delete without
        // Ctrl).
        if (ctrl && !shift && vk == 88 || (shift && !ctrl && vk == 46)) return "cut"; // Ctrl+X / Shift+Del.
        if (ctrl && !shift && (vk == 67 || vk == 45)) return "copy"; // Ctrl+C / Ctrl+Ins.
        return null;
    }
}
