using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// The edit itself: one block per area of the captured range, holding the area's contents
/// (<see cref="EditKind.Formulas"/>) or the style it wore and its direct formats
/// (<see cref="EditKind.Styles"/>). Undo writes the before blocks back, redo the sealed after
/// blocks, each only where the sheet still shows the other side (<see cref="BlockReplay{T}"/>).
/// </summary>
internal sealed partial class CellEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach
{
    // The Excel constants the faces are stored with: xlNone, and the two gradient patterns.
    internal const double None = -4142, GradLinear = 4000, GradRect = 4001;
    // One pixel at 96 dpi, the tolerance a copied height or width is held to.
    private const double PixelPoints = 0.75;
    private const long DefaultNarrowMinCells = 20_000;
    private const string SsNs = "urn:schemas-microsoft-com:office:spreadsheet";

    private readonly Excel.Workbook _wb;
    private readonly Excel.Worksheet _ws;
    private readonly EditKind _kind;
    private readonly Cats _mask;
    // The edit applies a named style, so the style each cell wore is captured too.
    private readonly bool _styles;
    private readonly List<Block> _before;
    private List<Block> _after;
    private bool _sealAttempted;
    private BlockReplay<Block> _replay = new();

    public string Label { get; }
    public string Where { get; }
    public IReadOnlyList<Excel.Worksheet> ReachedSheets => new[] { _ws };
    public long ApproxBytes => 1024 + _before.Sum(BlockBytes) + (_after?.Sum(BlockBytes) ?? 0) + _replay.RetryBytes(BlockBytes);

    private CellEdit(Excel.Workbook wb, Excel.Worksheet ws, EditKind kind, Cats mask, bool styles, List<Block> before, string label, string where)
    {
        _wb = wb; _ws = ws; _kind = kind; _mask = mask; _styles = styles; _before = before; Label = label; Where = where;
    }

    /// <summary>
    /// Captures <paramref name="target"/> before an edit. Journalled (the default) hands back the
    /// edit; past the journal's cap or time budget the write runs unjournalled; a range that
    /// cannot be read is refused. <paramref name="directFormats"/> narrows a styles capture to
    /// those formats; <paramref name="applyingStyle"/> says the edit applies that named style.
    /// </summary>
    internal static CaptureOutcome TryCapture(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range target, EditKind kind, string label,
        out CellEdit edit, out string why, string applyingStyle = null, DirectFormats directFormats = DirectFormats.None)
    {
        edit = null; why = null;
        if (target == null) { why = "nothing to capture"; return CaptureOutcome.Refused; }
        Cats mask = directFormats != DirectFormats.None ? (Cats)directFormats : kind == EditKind.Styles ? Cats.All : Cats.NoneAtAll;
        bool styles = kind == EditKind.Styles && applyingStyle != null;
        var cap = kind == EditKind.Formulas ? JournalCaps.Formulas : JournalCaps.Styles;
        var areas = new List<Excel.Range>();
        long cells = 0;
        try
        {
            foreach (Excel.Range a in target.Areas) { areas.Add(a); cells += Convert.ToInt64(a.CountLarge, CultureInfo.InvariantCulture); }
        }
        catch (Exception ex) { why = "the range could not be measured (" + ex.Message + ")"; return CaptureOutcome.Refused; }
        if (cap.Decide(cells, areas.Count, out why) != CaptureOutcome.Journalled) return JournalCap.PastCap;
        var clock = new CaptureClock();
        var blocks = new List<Block>();
        try
        {
            foreach (var a in areas)
            {
                blocks.Add(Capture(a, kind, mask, styles, clock));
                if (JournalCap.DecideTime(clock, out why) != CaptureOutcome.Journalled) return JournalCap.PastCap;
            }
        }
        catch (DescentCapExceeded late) { why = late.Message; return JournalCap.PastCap; }
        catch (Exception ex)
        {
            Log.Error(label + ": the cells could not be captured", ex);
            why = "the cells could not be read (" + ex.Message + ")";
            return CaptureOutcome.Refused;
        }
        edit = new CellEdit(wb, ws, kind, mask, styles, blocks, label, ActionScope.Describe(wb, ws, label));
        return CaptureOutcome.Journalled;
    }

    private static Block Capture(Excel.Range area, EditKind kind, Cats mask, bool styles, CaptureClock clock) =>
        new Block(area.get_Address(false, false, Excel.XlReferenceStyle.xlA1), ReadPayload(area, kind, styles),
            mask != Cats.NoneAtAll ? ReadFormats(area, mask, clock) : null,
            mask != Cats.NoneAtAll ? FaceSeal.Read(area, mask) : null);

    /// <summary>The contents of the area, or the style its cells wear (one name, or a grid of names when mixed).</summary>
    private static object ReadPayload(Excel.Range area, EditKind kind, bool styles)
    {
        if (kind == EditKind.Formulas) return TypedCells.Read(area);
        if (!styles) return null;
        if (StyleNameOf(area) is string uniform) return uniform;
        var grid = new string[area.Rows.Count, area.Columns.Count];
        UniformScan.Fill(grid, (r1, c1, r2, c2) => StyleNameOf(SubBlock(area, r1, c1, r2, c2)));
        return grid;
    }

    private static string StyleNameOf(Excel.Range r)
    {
        try { return (r.Style as Excel.Style)?.Name; }
        catch { return null; }
    }

    internal static void SetStyleName(Excel.Range r, string name) => r.Style = name;

    /// <summary>Whether two captured payloads hold the same: cell records, values, names, or grids of them.</summary>
    internal static bool PayloadEquals(object a, object b)
    {
        if (a is TypedCells x && b is TypedCells y) return TypedCells.Same(x, y);
        if (a is Array p && b is Array q)
        {
            if (p.Rank != q.Rank || p.Length != q.Length) return false;
            for (int d = 0; d < p.Rank; d++) if (p.GetLength(d) != q.GetLength(d)) return false;
            var e = q.GetEnumerator();
            foreach (object v in p) { e.MoveNext(); if (!PayloadEquals(v, e.Current)) return false; }
            return true;
        }
        if (a is double m && b is double n) return Eq(m, n);
        return Equals(a, b);
    }

    private static bool Same(Block a, Block b) =>
        PayloadEquals(a.Payload, b.Payload) && (a.Seal == null || b.Seal == null || a.Seal.Same(b.Seal));

    private static long BlockBytes(Block b) =>
        64 + b.Addr.Length * 2 + (b.Formats?.Bytes ?? 0) + b.Payload switch
        {
            TypedCells t => t.Bytes,
            string s => 26 + s.Length * 2,
            string[,] g => g.LongLength * 8 + g.Cast<string>().Sum(s => s == null ? 0 : 26 + s.Length * 2),
            _ => 0,
        };

    // --- sealing ---

    public void SealAfter()
    {
        if (_sealAttempted) return;
        _sealAttempted = true;
        _after = Snapshot();
    }

    /// <summary>Reads the after-state again, after a redo that wrote it anew; a failed read keeps the old seal.</summary>
    internal void ResealAfter()
    {
        _sealAttempted = true;
        _after = Snapshot() ?? _after;
    }

    /// <summary>Whether the cells no longer hold what was captured; true when they cannot be read.</summary>
    internal bool ChangedSinceCapture()
    {
        var now = _after ?? Snapshot();
        return now == null || now.Count != _before.Count || _before.Where((b, i) => !Same(b, now[i])).Any();
    }

    private List<Block> Snapshot()
    {
        try
        {
            var clock = new CaptureClock();
            return _before.Select(b => Capture(_ws.Range[b.Addr], _kind, _mask, _styles, clock)).ToList();
        }
        catch (Exception ex)
        {
            Log.Error($"{Label}: the after-state could not be sealed — undo retained, redo refused", ex);
            return null;
        }
    }

    // --- IAction ---

    public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);
    public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);
    public ActionResult Undo(Excel.Application app, out string note) => Replay(true, out note);
    public ActionResult Redo(Excel.Application app, out string note) => Replay(false, out note);

    private ActionResult Replay(bool undoing, out string note)
    {
        // An undo before the seal reads the after-state first, so a redo has something to carry back.
        if (undoing) SealAfter();
        if (_after == null && !undoing) { note = "the after-state was not sealed, so there is nothing to redo"; return ActionResult.Skip; }
        using var quiet = new ExcelQuiet(_ws.Application, true, false, false, false, Label, false);
        int applied = _replay.Run(_before, _after ?? _before, undoing, b => b.Addr,
            b => new Block(b.Addr, ReadPayload(_ws.Range[b.Addr], _kind, _styles), null,
                _mask != Cats.NoneAtAll ? FaceSeal.Read(_ws.Range[b.Addr], _mask) : null),
            Same, (b, _) => Write(b), out note);
        if (note.Length > 0) Log.Info($"{Label}: {note}");
        return applied > 0 ? ActionResult.Done : applied == 0 ? ActionResult.Skip : ActionResult.Failed;
    }

    /// <summary>Puts one block back: its contents, or its style and then its direct formats.</summary>
    private void Write(Block b)
    {
        var area = _ws.Range[b.Addr];
        switch (b.Payload)
        {
            case TypedCells t: t.Write(area); break;
            case string name: SetStyleName(area, name); break;
            case string[,] grid:
                foreach (var (name, runs) in FormatRestorePlan.Group(grid, area.Row, area.Column))
                    SetStyleName(Painting.UnionOf(_ws.Application, _ws, runs), name);
                break;
        }
        if (b.Formats != null) PatchFormats(area, b.Formats);
    }

    public bool HasPendingRestore => _replay.HasPendingRestore;

    public IAction TakeUndoRecovery()
    {
        if (_after == null) return null;
        var replay = _replay.TakeUndoRecovery(_before, _after, out var before, out var after);
        return replay == null ? null : Copy(before, after, replay, " (redo recovery)");
    }

    public IAction SplitOffFailedRemainder()
    {
        bool hadAfter = _after != null;
        var rest = _replay.Split(_before, _after ?? new List<Block>(_before), out var before, out var after);
        return rest == null ? null : Copy(before, hadAfter ? after : null, rest, " (remainder)");
    }

    private CellEdit Copy(List<Block> before, List<Block> after, BlockReplay<Block> replay, string suffix) =>
        new CellEdit(_wb, _ws, _kind, _mask, _styles, before, Label + suffix, Where) { _after = after, _sealAttempted = true, _replay = replay };

    /// <summary>Whether an insert or delete at the line reaches the captured blocks.</summary>
    internal bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index) =>
        OnSheet(wbName, wsName) && _before.Any(b => ActionHistory.AddrReaches(b.Addr, wholeRows, index));

    internal Excel.Range TargetRange() => ActionHistory.UnionOf(_ws, _before.Select(b => b.Addr).ToList());

    // --- reads ---

    /// <summary>A read as a number; an empty, mixed or unreadable value gives <paramref name="fallback"/>.</summary>
    internal static double SafeD(object v, double fallback)
    {
        if (v == null || v is DBNull) return fallback;
        try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    /// <summary>A whole range's value as a number; null when it is mixed across the range or the read fails.</summary>
    internal static double? BulkD(Func<object> read)
    {
        try
        {
            object v = read();
            return v == null || v is DBNull ? null : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    /// <summary>A whole range's text value; null when it is mixed or the read fails.</summary>
    internal static string BulkS(Func<object> read)
    {
        try { return read() as string; }
        catch { return null; }
    }

    /// <summary>Equal values; two NaNs (not captured) are equal too.</summary>
    internal static bool Eq(double a, double b) => a == b || (double.IsNaN(a) && double.IsNaN(b));

    internal static Excel.Range bvi(Excel.Range block, int r1, int c1, int r2, int c2) => SubBlock(block, r1, c1, r2, c2);

    internal static bool bve<T>(T? a, T? b, Func<T, T, bool> same) where T : struct => BothSame(a, b, same);

    /// <summary>Whether the range shows no border on any edge, inside lines included.</summary>
    internal static bool NoEdgeBorders(Excel.Range r)
    {
        try
        {
            for (int g = 0; g < GroupEdgeIds.Length; g++)
            {
                if (g == 6 && r.Columns.Count < 2) continue;
                if (g == 7 && r.Rows.Count < 2) continue;
                if (SafeD(r.Borders[GroupEdgeIds[g]].LineStyle, double.NaN) != None) return false;
            }
            return true;
        }
        catch { return false; }
    }

    private static BorderFace[] CreateNoBorderFaces() => Enumerable.Repeat(new BorderFace(None, 0, 0, 0), 6).ToArray();

    private sealed partial class SnapshotScope
    {
        /// <summary>A block is one reading order when every cell of it was given the same.</summary>
        internal UniformScan.Answer AskOrder(int r1, int c1, int r2, int c2, out SnapshotOrder order)
        {
            order = new SnapshotOrder { Value = orderGrid[r1 - 1, c1 - 1] };
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                    if (orderGrid[r - 1, c - 1] != order.Value) return UniformScan.Answer.Mixed;
            return UniformScan.Answer.Uniform;
        }

        /// <summary>Only the gradient cells carry an order of their own; the rest keep the context order.</summary>
        internal void FoundOrder(int r1, int c1, int r2, int c2, SnapshotOrder order)
        {
            if (order.Value == 0) return;
            attempting();
            bvi(target, r1, c1, r2, c2).ReadingOrder = order.Value;
        }

        /// <summary>Characters first..last of the source text as one face; a single unreadable character stops the copy.</summary>
        internal UniformScan.Answer AskCharacter(int first, int last, out SnapshotCharacter ch)
        {
            ch = ReadSnapshotCharacter(source.Characters[first, last - first + 1].Font);
            if (ch != null) return UniformScan.Answer.Uniform;
            if (first == last) throw new InvalidOperationException($"{TypedCells.SafeAddr(source)}: the source's character formats could not be read");
            return UniformScan.Answer.Mixed;
        }

        internal void FoundCharacter(int first, int last, SnapshotCharacter ch)
        {
            attempting();
            var font = target.Characters[first, last - first + 1].Font;
            ApplyFont(font, ch.Font);
            SetScript(font, ch.Sub, ch.Super);
        }
    }
}
