using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Follow-the-selection: a focused Explorer row selects, in Excel, the cells that row's number is
/// built from, and paints them. With the formula's argument anatomy each argument gets its own
/// fill; for a branch function the cells of the branch Excel took are painted in Excel's <b>Good</b>
/// style and the cells of the branches it did not take in its <b>Bad</b> style; anything else is a
/// neutral grey box. The traced cell keeps its own mark.
/// </summary>
public static class FocusHighlight
{
    private static readonly int NeutralDark = Painting.Rgb(0x59, 0x59, 0x59);
    private static readonly int GoodFill = Painting.Rgb(0xC6, 0xEF, 0xCE);
    private static readonly int GoodFont = Painting.Rgb(0x00, 0x61, 0x00);
    private static readonly int BadFill = Painting.Rgb(0xFF, 0xC7, 0xCE);
    private static readonly int BadFont = Painting.Rgb(0x9C, 0x00, 0x06);
    private static readonly int NeutralTint = Painting.Rgb(0xEE, 0xEE, 0xEE);
    internal const string Feature = "Trace";

    /// <summary>The narrowing hook: the cells a traced function's number is built from.</summary>
    internal static Func<Request, Narrowing>? Contributing;

    /// <summary>
    /// What narrowing says the traced function's number was built from.
    /// <c>Refs == null</c> means narrowing could not or would not apply — the payload is painted
    /// unchanged.
    /// </summary>
    internal sealed class Narrowing
    {
        internal Narrowing(IReadOnlyList<Ref> refs, string note, long? totalCells, bool inferred = false, bool branch = false, IReadOnlyList<Ref>? notTaken = null)
        {
            Refs = refs;
            Note = note;
            TotalCells = totalCells;
            Inferred = inferred;
            Branch = branch;
            NotTaken = notTaken ?? Array.Empty<Ref>();
        }

        internal IReadOnlyList<Ref>? Refs { get; }

        /// <summary>
        /// A branch function whose number Excel read off one branch: <see cref="Refs" /> are the cells
        /// of the branch it took, <see cref="NotTaken" /> the cells of every branch it did not take.
        /// </summary>
        internal bool Branch { get; }

        internal IReadOnlyList<Ref> NotTaken { get; }

        internal bool Inferred { get; }

        /// <summary>The note for the status line.</summary>
        internal string? Note { get; }

        internal long? TotalCells { get; }

        internal static readonly Narrowing Silent = new(null, null, null);
    }

    /// <summary>
    /// One focus request: what is to be highlighted, its references and the argument anatomy of
    /// the formula that produced it.
    /// </summary>
    internal sealed class Request
    {
        internal Ref Root =>
            RootRect is var r && r is not null ? new Ref(RootSheet, RootA1, r.Value) : new Ref(RootSheet, RootA1);
        public string RootSheet = "";
        public string RootA1 = "";
        public (int R1, int C1, int R2, int C2)? RootRect;

        public string Direction = "precedents";
        public string Fn = "";
        public string Token = "";
        public bool NoToken;
        public bool WholeRoot;

        /// <summary>Where the traced function stands — the row the pane followed.</summary>
        public string AtSheet = "";
        public string AtA1 = "";
        public int AtRow;
        public int AtCol;

        public List<Ref> Refs = new();
        /// <summary>The pane's own name for the thing it traced.</summary>
        public string Label = "";
        public List<Face> Anatomy = new();
    }

    internal sealed class Face
    {
        public Face(Ref at, int fill, int? border, int? dark)
        {
            At = at;
            Fill = fill;
            Border = border;
            Dark = dark;
        }

        public Ref At { get; }
        public int Fill { get; }
        public int? Border { get; }
        public int? Dark { get; }
    }

    /// <summary>One thing to paint: the reference exactly as the pane holds it, and its cells when they could be read.</summary>
    internal readonly struct Ref
    {
        internal Ref(string sheet, string a1) { Sheet = sheet; A1 = a1; Rect = null; }
        internal Ref(string sheet, string a1, (int R1, int C1, int R2, int C2) rect) { Sheet = sheet; A1 = a1; Rect = rect; }

        /// <summary>A rectangle, counted as one piece of ground.</summary>
        internal static Ref At(string sheet, int r1, int c1, int r2, int c2) =>
            new(sheet, CellGeometry.A1(r1, c1, r2, c2), (r1, c1, r2, c2));

        /// <summary>A run, whose cells are counted one by one.</summary>
        internal static Ref Run(string sheet, int r1, int c1, int r2, int c2) =>
            new(sheet, CellGeometry.A1(r1, c1, r2, c2), (r1, c1, r2, c2), run: true);

        private Ref(string sheet, string a1, (int, int, int, int) rect, bool run) { Sheet = sheet; A1 = a1; Rect = rect; FromRun = run; }

        private bool FromRun { get; }

        internal bool IsRun => FromRun;
        /// <summary>
        /// Only a run is weighed by its area. A rectangle from At or from a ref constructor weighs
        /// 1, so B2:D4 built with At counts 1 while Run(…,2,2,4,4) counts 9.
        /// </summary>
        internal long Cells => IsRun && Rect is { } r ? (long)(r.R2 - r.R1 + 1) * (r.C2 - r.C1 + 1) : 1;
        internal string Sheet { get; }
        internal string A1 { get; }
        internal (int R1, int C1, int R2, int C2)? Rect { get; }
    }

    /// <summary>
    /// A rectangle from the seam's numbers, an inverted pair folded; null when it lies outside the grid.
    /// </summary>
    internal static (int R1, int C1, int R2, int C2)? GridRect(long r1, long c1, long r2, long c2)
    {
        // Inverted corners are folded first, so (5,3,2,1) becomes rows 2–5 and columns 1–3. The
        // bounds are Excel's grid, 1,048,576 rows by 16,384 columns; anything beyond gives null
        // rather than throwing.
        var (a, b) = (Math.Min(r1, r2), Math.Max(r1, r2));
        var (c, d) = (Math.Min(c1, c2), Math.Max(c1, c2));
        return a < 1 || c < 1 || b > SheetSizes.LastRow || d > SheetSizes.LastCol
            ? null
            : ((int)a, (int)c, (int)b, (int)d);
    }

    private static (Worksheet Sheet, long Stamp)? _paintedAt;
    private const string OriginOnlyNote =
        "The last paint here was a focused Explorer row that resolves to no cells of its own — a hardcoded value, or a row the engine could not place — so only the traced cell is marked. The swatch above is that cell.";

    private static string LegendNoteFor(bool anatomyFaces, int n, string unit, bool branch) =>
        branch
            ? "The last paint here was a focused Explorer row whose number is the branch Excel took " +
              "(IF, IFS, CHOOSE, SWITCH, IFERROR, IFNA): " + $"{n} {unit}. Green, Excel's Good style, is the " +
              "cells that make the number; red, its Bad style, is the cells of a branch Excel did not take. Other tints are the argument families; the traced cell keeps the swatch above."
            : anatomyFaces
            ? "The last paint here was a focused Explorer row: " + $"{n} {unit} coloured per ARGUMENT " +
              "FAMILY — same hue means the same test, and the dark fill with white text is what the engine resolved. Those colours are the Explorer's own palette, not this one; the traced cell keeps the swatch above, as it does in every view."
            : $"The last paint here was a focused Explorer row: {n} {unit} in the neutral grey box, " +
              "because that row belongs to no argument family. The traced cell keeps the swatch above, as it does in every view.";

    internal static void ForgetPaint() => _paintedAt = null;

    /// <summary>
    /// Clear the previous answer's paint — unless it is on the sheet about to be painted.
    /// </summary>
    internal static void ClearStaleFocus(Excel.Application app, Excel.Worksheet? keepSheet) =>
        ClearStaleFocus(app, keepSheet, out _);

    /// <summary>The same, and says why a clear did not happen.</summary>
    internal static Painting.ClearResult ClearStaleFocus(Excel.Application app, Excel.Worksheet? keepSheet, out string? why)
    {
        why = null;
        if (_paintedAt is not { } prev)
        {
            return Painting.ClearResult.Clean;
        }

        try
        {
            // Paint on the sheet that is about to be painted is left alone. The coming paint
            // replaces it, and clearing it first would make the sheet flash.
            if (keepSheet is not null && XBook.SameSheet(prev.Sheet, keepSheet))
            {
                return Painting.ClearResult.Clean;
            }

            Workbook prevBook;
            try
            {
                // The sheet's COM object can be gone, for example when its book was closed. The
                // record is then dropped, since there is nothing left to clear.
                prevBook = (Workbook)prev.Sheet.Parent;
            }
            catch
            {
                _paintedAt = null;
                return Painting.ClearResult.Clean;
            }

            var cleared = ClearOurPaint(app, prevBook, prev.Sheet, out why);

            // Only a book that answered invalidates the record: a refused clear leaves the paint standing,
            // so the record survives and the next ClearStaleFocus retries it in place.
            if (cleared != Painting.ClearResult.Failed)
            {
                _paintedAt = null;
            }

            return cleared;
        }
        catch (Exception ex)
        {
            Log.Error("Clearing the stale focus paint failed", ex);
            return Painting.ClearResult.Clean;
        }
    }

    /// <summary>
    /// Clears this feature's paint from a sheet, only when the record names that sheet, the sheet's
    /// paint is this feature's and its paint stamp still matches the record.
    /// </summary>
    private static Painting.ClearResult ClearOurPaint(Excel.Application app, Workbook wb, Worksheet? ws, out string? why)
    {
        why = null;
        try
        {
            // This guard also covers a call made right after a clear already nulled the record: a
            // second call then does nothing.
            if (_paintedAt is not { } mine || !XBook.SameSheet(mine.Sheet, ws))
            {
                return Painting.ClearResult.Clean;
            }

            if (Painting.FeatureOn(wb, ws) != Feature)
            {
                return Painting.ClearResult.Clean;
            }
            // A stamp that does not match means this feature painted the sheet again since the
            // record was taken, or something else changed it. Clearing here would remove paint
            // this record does not describe.
            if (Painting.PaintStampOn(wb, ws) != mine.Stamp)
            {
                return Painting.ClearResult.Clean;
            }

            var cleared = Painting.ClearSheet(app, wb, ws, out _, out why);

            if (cleared != Painting.ClearResult.Failed)
            {
                _paintedAt = null;
            }

            return cleared;
        }
        catch (Exception ex)
        {
            Log.Error("Clearing the previous focus paint failed", ex);
            return Painting.ClearResult.Clean;
        }
    }

    /// <summary>
    /// Paints the traced cell alone. Gives up when the workbook changed, the sheet is missing or
    /// another feature owns the sheet's paint; with painting off it clears this feature's paint instead.
    /// </summary>
    private static void PaintOriginOnly(Excel.Application app, Workbook wb, Request req, ExplorerSession.Stamp stamp)
    {
        try
        {
            RequireCurrent(stamp);

            // With painting off, any paint of ours is removed, both the stale record's and the
            // root sheet's, so no old colours stay behind while painting is disabled.
            if (!Settings.UiBool("tracePaint", true))
            {
                ClearStaleFocus(app, keepSheet: null);
                ClearOurPaint(app, wb, req.RootSheet);
                return;
            }

            var ws = Evaluator.FindSheet(app, req.RootSheet);
            if (ws is null)
            {
                return;
            }

            RequireCurrent(stamp);
            ClearStaleFocus(app, keepSheet: ws);

            var existing = Painting.FeatureOn(wb, ws);
            // Paint owned by another feature is never overwritten; the traced cell then goes
            // unmarked.
            if (existing is not null && existing != Feature)
            {
                return;
            }

            var origin = TracePainter.OriginFace();
            AddRef(ws, origin, req.Root);
            if (origin.Rects.Count == 0)
            {
                return;
            }

            RequireCurrent(stamp);
            var layers = new List<Painting.Layer> { origin };
            // The stamp is checked again right before the write, because building the layers
            // touched Excel and the workbook can change in between.
            RequireCurrent(stamp);
            if (!Painting.PaintSheet(app, wb, ws, Feature, layers, "the traced cell", true, false, null,
                TracePainter.Record(origin.Rects.Count, OriginOnlyNote)))
            {
                return;
            }

            // The record stores the stamp of this paint. ClearOurPaint later clears only while the
            // sheet still carries that stamp.
            _paintedAt = (ws, Painting.LastPaintStamp);
        }
        catch (Exception ex)
        {
            Log.Error("Repainting the traced cell failed", ex);
            StatusBarSafe.Set(app, "cymelor: " + ex.Message);
        }
    }

    private static void ClearOurPaint(Excel.Application app, Workbook wb, string? sheetName)
    {
        if (string.IsNullOrEmpty(sheetName))
        {
            return;
        }

        var ws = Evaluator.FindSheet(app, sheetName!);
        if (ws is null)
        {
            return;
        }

        ClearOurPaint(app, wb, ws, out _);
    }

    private static List<Painting.Layer> AnatomyLayers(
        Excel.Worksheet ws,
        Request req,
        string sheetName,
        IReadOnlyList<Ref>? resolved,
        bool branch,
        IReadOnlyList<Ref>? notTaken,
        out bool resolvedDark,
        out int sharedCells,
        out int unplacedFaces,
        out int redCells)
    {
        resolvedDark = false;
        sharedCells = 0;
        unplacedFaces = 0;
        redCells = 0;
        var placeViaExcel = 0;

        // One layer per fill and border pair; faces with a dark family also remember their rectangles.
        var faceLayers = new Dictionary<(int Fill, int Border), Painting.Layer>();
        var layers = new List<Painting.Layer>();

        var layerRangeFaces = new List<((int, int, int, int) Rect, int Family)>();
        foreach (var f in req.Anatomy)
        {
            var at = f.At;
            if (!string.Equals(at.Sheet, sheetName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // int.MinValue stands for "no border" in the key. A borderless face and a bordered one
            // with the same fill therefore land on separate layers.
            var key = (f.Fill, f.Border ?? int.MinValue);
            if (!faceLayers.TryGetValue(key, out var layer))
            {
                layer = new Painting.Layer(f.Fill) { BorderColor = f.Border };
                faceLayers[key] = layer;
                layers.Add(layer);
            }

            at = f.At;
            if (at.Rect is { } rect)
            {
                var (r1, c1, r2, c2) = rect;
                layer.Add(r1, c1, r2, c2);
                if (f.Dark is { } darkFam)
                {
                    layerRangeFaces.Add(((r1, c1, r2, c2), darkFam));
                }
                continue;
            }

            // Remembers where this face's rectangles start in a layer that other faces share, so
            // only the rectangles Excel adds for this face take its dark family.
            var mark = layer.Rects.Count;
            if (!AddExcelRange(ws, layer, at.A1))
            {
                unplacedFaces++;
                continue;
            }

            if (f.Dark is { } dark2)
            {
                for (var i = mark; i < layer.Rects.Count; i++)
                {
                    layerRangeFaces.Add((layer.Rects[i], dark2));
                }
            }
        }

        // Borderless faces first, then the bordered ones.
        var partitioned = new List<Painting.Layer>();
        partitioned.AddRange(layers.Where(l => l.BorderColor is null));
        partitioned.AddRange(layers.Where(l => l.BorderColor is not null));

        if (resolved is not null && branch)
        {
            var red = new Painting.Layer(BadFill) { FontColor = BadFont };
            // notTaken is never null here: the Narrowing constructor turns null into an empty
            // array. Refs that have only A1 text and no rectangle are skipped, so they get no red.
            foreach (var nt in notTaken!)
            {
                if (!string.Equals(nt.Sheet, sheetName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (nt.Rect is { } r)
                {
                    red.Add(r.R1, r.C1, r.R2, r.C2);
                }
            }

            if (red.Rects.Count > 0)
            {
                // Counted before coalescing, so a cell listed under two not-taken branches counts
                // twice. The count goes to the summary, not to the paint.
                redCells = red.Rects.Sum(rc => (rc.Item3 - rc.Item1 + 1) * (rc.Item4 - rc.Item2 + 1));
                var joined = Coalesce(red.Rects.ToList());
                red.Rects.Clear();
                red.Rects.AddRange(joined);
                partitioned.Add(red);
            }
        }

        // Dark layers are built per cell, then coalesced. A 1000-row run makes 1000 one-cell
        // rectangles before Coalesce joins them back into one.
        if (resolved is not null && (layerRangeFaces.Count > 0 || branch))
        {
            var darks = new Dictionary<int, Painting.Layer>();
            var shared = 0;
            foreach (var nt in resolved)
            {
                if (!string.Equals(nt.Sheet, sheetName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (nt.Rect is not { } rect)
                {
                    placeViaExcel++;
                    continue;
                }

                var (nr1, nc1, nr2, nc2) = rect;
                for (var r = nr1; r <= nr2; r++)
                {
                    for (var c = nc1; c <= nc2; c++)
                    {
                        // A resolved cell takes the dark family of the face that covers it, the neutral
                        // dark when none does, and Excel's Good style for a branch.
                        var fill = branch ? GoodFill : NeutralDark;
                        // Counts the dark faces that cover this cell. When two or more do, the
                        // last one in the list wins the fill and the cell is counted as shared
                        // between arguments.
                        var dark = 0;
                        if (!branch)
                        {
                            foreach (var ((fr1, fc1, fr2, fc2), famFill) in layerRangeFaces)
                            {
                                if (r >= fr1 && r <= fr2 && c >= fc1 && c <= fc2)
                                {
                                    fill = famFill;
                                    dark++;
                                }
                            }
                        }
                        if (dark > 1)
                        {
                            shared++;
                        }

                        if (!darks.TryGetValue(fill, out var layer))
                        {
                            layer = new Painting.Layer(fill)
                                { FontColor = branch ? GoodFont : Painting.Rgb(0xFF, 0xFF, 0xFF) };
                            darks[fill] = layer;
                            partitioned.Add(layer);
                        }

                        layer.Add(r, c, r, c);
                    }
                }
            }

            sharedCells = shared;
            foreach (var layer in darks.Values)
            {
                var joined = Coalesce(layer.Rects.ToList());
                layer.Rects.Clear();
                layer.Rects.AddRange(joined);
                if (layer.Rects.Count > 0)
                {
                    resolvedDark = true;
                }
            }

            // A resolved ref with no rectangle cannot be painted dark here, so the dark layers do
            // not cover all the resolved ground. Clearing ResolvedDark then keeps Deliver from
            // selecting the whole target as if it were all shown.
            if (placeViaExcel > 0)
            {
                resolvedDark = false;
            }
        }

        return partitioned;
    }

    /// <summary>
    /// The sheet that holds the most of the refs' weight, or the root sheet when no ref names one.
    /// </summary>
    internal static string BusiestSheet(IReadOnlyList<Ref> refs, string? rootSheet)
    {
        var weight = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var best = "";
        long bestWeight = 0;
        foreach (var r in refs)
        {
            if (string.IsNullOrEmpty(r.Sheet))
            {
                continue;
            }

            weight.TryGetValue(r.Sheet, out var w);
            w += r.Cells;
            weight[r.Sheet] = w;
            // Strict greater-than: on equal weight the sheet that reached it first stays. Refs
            // with an empty sheet add nothing.
            if (w > bestWeight)
            {
                bestWeight = w;
                best = r.Sheet;
            }
        }

        return best.Length > 0 ? best : rootSheet ?? "";
    }

    /// <summary>
    /// Rectangles that meet edge to edge become one: first the same-columns vertical runs, then the
    /// same-rows horizontal merge over what that left.
    /// </summary>
    internal static List<(int R1, int C1, int R2, int C2)> Coalesce(List<(int, int, int, int)> rects)
    {
        // Vertical runs are joined first, then horizontal strips. Cells A1, A2, B1 and B2 become
        // A1:A2 and B1:B2, then A1:B2. A shape that needs the other order to collapse fully can be
        // left as more than one rectangle.
        var vert = CoalesceVertical(rects);
        if (vert.Count < 2)
        {
            return vert;
        }

        vert.Sort((a, b) => a.R1 != b.R1 ? a.R1.CompareTo(b.R1) : a.R2 != b.R2 ? a.R2.CompareTo(b.R2) : a.C1.CompareTo(b.C1));
        var merged = new List<(int R1, int C1, int R2, int C2)> { vert[0] };
        for (var i = 1; i < vert.Count; i++)
        {
            var last = merged[merged.Count - 1];
            var cur = vert[i];
            // The merge only looks at the last merged rectangle, so it relies on the sort by R1,
            // R2, C1. Overlapping columns (C1 ≤ last C2) are absorbed too, not only adjacent ones.
            if (cur.R1 == last.R1 && cur.R2 == last.R2 && cur.C1 <= last.C2 + 1)
            {
                merged[merged.Count - 1] = (last.R1, last.C1, last.R2, Math.Max(last.C2, cur.C2));
            }
            else
            {
                merged.Add(cur);
            }
        }

        return merged;
    }

    /// <summary>
    /// Same-columns vertical joining: runs over an identical column span that touch or overlap
    /// merge into one range.
    /// </summary>
    private static List<(int R1, int C1, int R2, int C2)> CoalesceVertical(List<(int R1, int C1, int R2, int C2)> input)
    {
        var runs = new List<(int R1, int C1, int R2, int C2)>(input);
        if (runs.Count < 2)
        {
            return runs;
        }

        runs.Sort((a, b) => a.C1 != b.C1 ? a.C1.CompareTo(b.C1) : a.C2 != b.C2 ? a.C2.CompareTo(b.C2) : a.R1.CompareTo(b.R1));
        var merged = new List<(int R1, int C1, int R2, int C2)> { runs[0] };
        for (var i = 1; i < runs.Count; i++)
        {
            var last = merged[merged.Count - 1];
            var cur = runs[i];
            // Same rule as the horizontal pass: the sort by C1, C2, R1 puts every candidate for a
            // merge right after the rectangle it extends.
            if (cur.C1 == last.C1 && cur.C2 == last.C2 && cur.R1 <= last.R2 + 1)
            {
                merged[merged.Count - 1] = (last.R1, last.C1, Math.Max(last.R2, cur.R2), last.C2);
            }
            else
            {
                merged.Add(cur);
            }
        }

        return merged;
    }

    private static bool AddRef(Excel.Worksheet ws, Painting.Layer layer, Ref r)
    {
        if (r.Rect is { } rect)
        {
            var (r1, c1, r2, c2) = rect;
            layer.Add(r1, c1, r2, c2);
            return true;
        }

        return AddExcelRange(ws, layer, r.A1);
    }

    private static bool AddExcelRange(Excel.Worksheet ws, Painting.Layer layer, string? a1)
    {
        if (string.IsNullOrWhiteSpace(a1))
        {
            return false;
        }

        try
        {
            var range = ws.Range[a1!];
            var any = false;
            foreach (Excel.Range area in range.Areas)
            {
                var row = area.Row;
                var col = area.Column;
                layer.Add(row, col, row + area.Rows.Count - 1, col + area.Columns.Count - 1);
                any = true;
            }

            return any;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The traced workbook while it is still open, else the active workbook.</summary>
    internal static Workbook? TracedWorkbook(Excel.Application app)
    {
        var book = Commands.TracedBook;
        if (book is not null)
        {
            // A traced book that is no longer open gives null, not the active book. Falling back
            // would paint a workbook the trace never read.
            return Commands.LiveName(book) is not null ? book : null;
        }

        try
        {
            return app.ActiveWorkbook;
        }
        catch
        {
            return null;
        }
    }

    private static Request RequestOf(FocusMessage focus)
    {
        var req = new Request
        {
            RootSheet = focus.RootSheet,
            RootA1 = focus.RootA1,
            RootRect = RectOf(focus.RootRc),
            Direction = focus.Direction,
            Fn = focus.Fn,
            Token = focus.Token,
            NoToken = focus.NoToken,
            WholeRoot = focus.WholeRoot,
            AtSheet = focus.AtSheet,
            AtA1 = focus.AtA1,
            AtRow = focus.AtRow,
            AtCol = focus.AtCol,
            Label = focus.Label,
        };

        foreach (var r in focus.Refs)
        {
            if (r is not null && r.A1.Length > 0)
            {
                req.Refs.Add(RefOf(req.RootSheet, r.Sheet, r.A1, r.Rc));
            }
        }

        foreach (var f in focus.Anatomy)
        {
            if (f is not null && f.A1.Length > 0)
            {
                req.Anatomy.Add(new Face(
                    RefOf(req.RootSheet, f.Sheet, f.A1, f.Rc),
                    Bgr(f.Fill),
                    f.Border is { } border ? Bgr(border) : null,
                    f.Dark is { } dark ? Bgr(dark) : null));
            }
        }

        if (focus.Unread.Count > 0)
        {
            // Refs or faces that could not be read are dropped, not fatal. Only the count and the
            // first one are logged.
            Log.Info($"Focus: {focus.Unread.Count:N0} ref(s) or face(s) of the pane's message could not be read and are not painted - the first: {focus.Unread[0]}");
        }

        return req;
    }

    private static Ref RefOf(string rootSheet, string sheet, string a1, int[]? rc)
    {
        // A ref with no sheet of its own belongs to the root sheet.
        var on = sheet.Length > 0 ? sheet : rootSheet;
        return RectOf(rc) is { } rect ? new Ref(on, a1, rect) : new Ref(on, a1);
    }

    private static (int R1, int C1, int R2, int C2)? RectOf(int[]? rc) =>
        rc is not null ? GridRect(rc[0], rc[1], rc[2], rc[3]) : null;

    /// <summary>
    /// The pane sends 0xRRGGBB. Its bytes are split out and passed to Painting.Rgb, the same helper
    /// the fixed colours use.
    /// </summary>
    private static int Bgr(int rgb) => Painting.Rgb(rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF);

    // --- Answer assembly ------------------------------------------------------------------------

    /// <summary>One focus request on its way through the steps.</summary>
    private sealed class Answer
    {
        // --- the input ----------------------------------------------------------------------------
        internal required ExplorerSession.Stamp Stamp;
        internal required Request Req;

        // --- progress -----------------------------------------------------------------------------
        internal Excel.Workbook Wb = null!;
        internal Excel.Worksheet Ws = null!;
        internal string SheetName = "";
        internal IReadOnlyList<Ref> Refs = Array.Empty<Ref>();
        internal IReadOnlyList<Ref> NotTaken = Array.Empty<Ref>();
        internal string? Note;
        internal bool Narrowed;
        internal bool Asked;
        internal bool Branch;

        /// <summary>Whether every piece of ground is a single cell or a run.</summary>
        internal bool AllCells = true;

        // --- geometry and what to show ------------------------------------------------------------

        internal readonly List<(int R1, int C1, int R2, int C2)> Rects = new();
        internal List<(int R1, int C1, int R2, int C2)> Boxes = new();
        internal readonly List<string> Opaque = new();
        internal int RedCells;
        internal int OnSheet;
        internal int OffSheet;
        internal int Unresolved;
        internal int BuildFailed;
        internal int FacesUnplaced;
        internal Excel.Range? Target;
        internal Excel.Range? FocusCell;

        // --- the painting decisions ---------------------------------------------------------------

        internal int N;
        internal string Unit = "";
        internal bool PaintEnabled;
        internal bool ForeignPaint;
        internal string? Already;
        internal bool ResolvedDark;
        internal bool AnatomyFaces;
        internal Painting.Layer? Origin;
        internal string Summary = "";
        internal List<Painting.Layer> Layers = new();
    }

    /// <summary>Follows one focused Explorer row: resolve, pick the sheet, partition, compose, plan and deliver.</summary>
    internal static string? Apply(FocusMessage focus, ExplorerSession.Stamp? posted)
    {
        // The workbook must not change between the click and the paint: the stamp is taken at entry
        // and checked between the steps.
        var stamp = ExplorerSession.Observe();

        try
        {
            // A stamp from the pane that is already stale means the trace was built on a workbook
            // that has since changed, so nothing is selected or painted.
            if (posted is not null && !posted.IsCurrent)
            {
                throw new InvalidOperationException("Workbook changed — refresh the trace before highlighting.");
            }

            AddIn.RequireWriteReady();
            var a = new Answer { Stamp = stamp, Req = RequestOf(focus) };
            var app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            var wb = TracedWorkbook(app);
            if (wb is null)
            {
                // The file was closed after the click: there is nothing left to follow.
                StatusBarSafe.Set(app, "cymelor: the traced workbook is closed — trace again");
                return "cymelor: the traced workbook is closed — trace again";
            }

            a.Wb = wb;
            RequireCurrent(a.Stamp);

            ResolveRefs(a);
            RequireCurrent(a.Stamp);
            // Narrowing answered with an empty list: no cell feeds the number. The full payload is
            // not painted in its place.
            if (a.Narrowed && a.Refs.Count == 0)
            {
                return RefuseHonestZero(app, a);
            }

            var refusal = PickSheet(app, a);
            if (refusal is not null)
            {
                return refusal;
            }

            RequireCurrent(a.Stamp);
            // The old paint is cleared only once the target sheet is known, so paint already on
            // that same sheet is kept for the repaint.
            ClearStaleFocus(app, a.Ws);
            RequireCurrent(a.Stamp);

            // False when no ref on the chosen sheet yields a range, so only the traced cell is
            // marked.
            if (!Partition(app, a))
            {
                PaintOriginOnly(app, a.Wb, a.Req, a.Stamp);
                return "nothing to highlight";
            }

            RequireCurrent(a.Stamp);
            Compose(a);
            PlanPaint(a);
            RequireCurrent(a.Stamp);
            return Deliver(app, a);
        }
        catch (Exception ex)
        {
            Log.Error("Focus selection failed", ex);
            try
            {
                StatusBarSafe.Set(
                    (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application, "cymelor: " + ex.Message);
            }
            catch { /* no application to write to */ }

            return "error: " + ex.Message;
        }
    }

    private static void RequireCurrent(ExplorerSession.Stamp stamp)
    {
        if (!stamp.IsCurrent)
        {
            throw new InvalidOperationException("Workbook changed — refresh the trace before highlighting.");
        }
    }

    // --- the Job --------------------------------------------------------------------------------

    /// <summary>Asks the narrowing hook for the cells the traced function's number is built from;
    /// without an answer the payload's own refs stand.</summary>
    private static void ResolveRefs(Answer a)
    {
        var req = a.Req;
        // Narrowing is asked only for a row with a token or for the whole root. Otherwise Silent
        // keeps the payload's refs.
        var asked = req.Token.Length > 0 || req.WholeRoot;
        var n = asked
            ? Contributing?.Invoke(req) ?? Narrowing.Silent
            : Narrowing.Silent;
        RequireCurrent(a.Stamp);
        var resolved = n.Refs;
        a.Narrowed = resolved is not null;
        a.Note = n.Note;
        a.Asked = asked;
        a.Refs = resolved ?? req.Refs;
        a.Branch = resolved is not null && n.Branch;
        // Branch and not-taken cells count only when narrowing answered. A Branch flag on a Silent
        // answer is ignored.
        a.NotTaken = a.Branch ? n.NotTaken : Array.Empty<Ref>();
    }

    /// <summary>
    /// Narrowing answered with no cells: mark the traced cell alone and say so, instead of painting
    /// the full references as though they were the answer.
    /// </summary>
    private static string? RefuseHonestZero(Excel.Application app, Answer a)
    {
        PaintOriginOnly(app, a.Wb, a.Req, a.Stamp);
        Reveal.To(app, a.Req.RootSheet, a.Req.RootA1);
        var status = a.Note is { Length: > 0 } n
            ? "cymelor: " + n
            : "cymelor: no cell contributes";
        StatusBarSafe.Set(app, status);
        return status;
    }

    // --- the sheet ------------------------------------------------------------------------------

    private static string? PickSheet(Excel.Application app, Answer a)
    {
        a.SheetName = BusiestSheet(a.Refs, a.Req.RootSheet);
        if (a.SheetName.Length == 0)
        {
            PaintOriginOnly(app, a.Wb, a.Req, a.Stamp);
            return "nothing to highlight";
        }
        var ws = Evaluator.FindSheet(app, a.SheetName);
        if (ws is null)
        {
            PaintOriginOnly(app, a.Wb, a.Req, a.Stamp);
            return "sheet '" + a.SheetName + "' not found";
        }

        a.Ws = ws;
        return null;
    }

    // --- the Partition --------------------------------------------------------------------------

    /// <summary>
    /// Collects this sheet's ground into rectangles and opaque ranges, counts what lies on other
    /// sheets or could not be resolved, and takes the first piece as the range to select.
    /// </summary>
    private static bool Partition(Excel.Application app, Answer a)
    {
        Excel.Range? union = null;
        foreach (var r in a.Refs)
        {
            if (!string.Equals(r.Sheet, a.SheetName, StringComparison.OrdinalIgnoreCase))
            {
                // Off this sheet there is no rectangle: painting its coordinates here would put
                // an unrelated range on the traced sheet.
                a.OffSheet += (int)Math.Min(int.MaxValue, r.Cells);
                continue;
            }

            if (r.Rect is { } rect)
            {
                var (r1, c1, r2, c2) = rect;
                a.OnSheet += (int)Math.Min(int.MaxValue, r.Cells);
                a.Rects.Add((r1, c1, r2, c2));
                if (!r.IsRun && (r1 != r2 || c1 != c2))
                {
                    a.AllCells = false;
                }

                // The first piece on the sheet becomes the target. The variable is named union but
                // is never widened beyond that first piece.
                union ??= a.Ws.Range[CellGeometry.A1(r1, c1, r2, c2)];
            }
            else if (!string.IsNullOrWhiteSpace(r.A1))
            {
                // An A1-only ref counts as one piece whatever its size, which is why the unit
                // becomes ranges.
                a.OnSheet++;
                a.AllCells = false;
                try
                {
                    var range = a.Ws.Range[r.A1];
                    a.Opaque.Add(r.A1);
                    union ??= range;
                }
                catch
                {
                    // A string Excel rejects is counted both here and later under Unresolved.
                    // Compose subtracts it from N again, because OnSheet already counted it.
                    a.BuildFailed++;
                }
            }
            else
            {
                a.Unresolved++;
            }
        }

        a.Boxes = Coalesce(new List<(int, int, int, int)>(a.Rects));
        a.Unresolved += a.BuildFailed;
        a.Target = union;
        return a.Target is not null;
    }

    // --- the Compose ----------------------------------------------------------------------------

    private static void Compose(Answer a)
    {
        var req = a.Req;
        var what = req.Label.Length > 0 ? req.Label : "selection";
        // Clamped at zero. For example, OnSheet 3 with BuildFailed 4 shows 0, not −3.
        a.N = Math.Max(0, a.OnSheet - a.BuildFailed);
        // Cells when every piece of ground is a single cell or a run, ranges otherwise.
        var single = a.Rects.Count > 0 && a.Opaque.Count == 0 && a.AllCells;
        a.Unit = single
            ? (a.N == 1 ? "cell" : "cells")
            : (a.N == 1 ? "range" : "ranges");

        a.Summary =
            $"cymelor [{a.SheetName}]: {what} — {a.N} {a.Unit} highlighted" +
            (a.Narrowed ? " (the cells that actually feed it)" : "") +
            (a.Note is { Length: > 0 } n ? " · " + n : "") +
            (req.NoToken && !a.Asked && !single
                ? " · the whole reference (this row cannot be narrowed)"
                : "") +
            (a.OffSheet > 0 ? $" · {a.OffSheet} on other sheets not shown" : "") +
            (a.Unresolved > 0 ? $" · {a.Unresolved} could not be resolved" : "") +
            Commands.PendingCalculationNote(a.Wb.Application);
    }

    // --- the PlanPaint --------------------------------------------------------------------------

    private static void PlanPaint(Answer a)
    {
        var req = a.Req;
        a.PaintEnabled = Settings.UiBool("tracePaint", defaultValue: true);

        a.Already = Painting.FeatureOn(a.Wb, a.Ws);
        a.ForeignPaint = a.Already is not null && a.Already != Feature;
        a.ResolvedDark = false;
        a.AnatomyFaces = false;
        a.Layers = new List<Painting.Layer>();

        // Anatomy mode: one face per argument of the focused call.
        if (a.PaintEnabled && !a.ForeignPaint && req.Anatomy.Count > 0)
        {
            // Only a narrowed answer is passed as the resolved cells; an unnarrowed payload's refs
            // get no dark layer, so with anatomy and no narrowing every face keeps its own fill
            // and nothing is dark.
            a.Layers = AnatomyLayers(a.Ws, req, a.SheetName, a.Narrowed ? a.Refs : null, a.Branch, a.NotTaken,
                out a.ResolvedDark, out var shared, out a.FacesUnplaced, out a.RedCells);
            a.AnatomyFaces = a.Layers.Exists(l => l.Rects.Count > 0);
            if (shared > 0)
            {
                a.Summary += $" · {shared} in 2+ args";
            }
            if (a.FacesUnplaced > 0)
            {
                a.Summary += $" · {a.FacesUnplaced} face(s) Excel could not place";
            }
            if (a.RedCells > 0)
            {
                a.Summary +=
                    $" · {a.RedCells} red: a branch not taken";
            }
        }

        // The grey box is the fallback whenever anatomy drew nothing on this sheet, and it
        // replaces any empty anatomy layers.
        if (a.PaintEnabled && !a.ForeignPaint && !a.AnatomyFaces)
        {
            var tint = new Painting.Layer(NeutralTint) { BorderColor = NeutralDark };
            foreach (var (r1, c1, r2, c2) in a.Boxes)
            {
                tint.Add(r1, c1, r2, c2);
            }

            foreach (var z in a.Opaque)
            {
                AddExcelRange(a.Ws, tint, z);
            }

            a.Layers = new List<Painting.Layer> { tint };
            a.ResolvedDark = false;
        }

        // The traced cell keeps its mark whatever else is painted here — last, so it wins a shared
        // cell.
        a.Origin = TracePainter.OriginFace();
        // The origin mark is added only when the traced cell is on the painted sheet; its
        // coordinates would point at the wrong cells anywhere else.
        if (a.PaintEnabled && !a.ForeignPaint && string.Equals(req.RootSheet, a.SheetName, StringComparison.OrdinalIgnoreCase))
        {
            AddRef(a.Ws, a.Origin, req.Root);
            if (a.Origin.Rects.Count > 0)
            {
                a.Layers.Add(a.Origin);
            }
        }
    }

    // --- the Deliver ----------------------------------------------------------------------------

    /// <summary>
    /// Selects the focused cells — the whole target when the resolved cells are painted dark,
    /// otherwise its first cell — then paints the planned layers, unless painting is off or another
    /// feature owns the sheet's paint.
    /// </summary>
    private static string? Deliver(Excel.Application app, Answer a)
    {
        var target = a.Target!;

        try
        {
            a.FocusCell = (Excel.Range)target.Cells[1, 1];
        }
        catch
        {
            a.FocusCell = target;
        }

        // The whole target is selected only when every resolved cell is shown dark. Otherwise only
        // its first cell is selected, so the selection never claims more than the paint shows.
        var selected = a.ResolvedDark
            ? Reveal.ShowWhy(app, target)
            : Reveal.ToWhy(app, a.FocusCell);
        if (selected is not null)
        {
            StatusBarSafe.Set(app, "cymelor: cannot show the focused cells — " + selected);
            return "could not select the focused cells: " + selected;
        }

        RequireCurrent(a.Stamp);

        // Painting is off: the cells are still selected, and any paint of ours on this sheet is
        // removed.
        if (!a.PaintEnabled)
        {
            ClearOurPaint(app, a.Wb, a.SheetName);
            StatusBarSafe.Set(app, a.Summary);
            return a.Summary;
        }
        if (a.ForeignPaint)
        {
            StatusBarSafe.Set(app, a.Summary + " · not coloured: " + a.Already + " is painted here");
            return a.Summary;
        }

        if (a.Layers.All(l => l.Rects.Count == 0))
        {
            StatusBarSafe.Set(app, a.Summary);
            return a.Summary;
        }

        RequireCurrent(a.Stamp);

        if (!Painting.PaintSheet(app, a.Wb, a.Ws, Feature, a.Layers, a.Summary, true, false, null,
                TracePainter.Record(a.Origin!.Rects.Count, LegendNoteFor(a.AnatomyFaces, a.N, a.Unit, a.Branch && a.ResolvedDark))))
        {
            // Without the paint, the whole target selected would claim more than is shown: go back
            // to its first cell.
            if (a.ResolvedDark)
            {
                Reveal.To(app, a.FocusCell!);
            }
            return a.Summary;
        }

        RequireCurrent(a.Stamp);
        // This record is what ClearStaleFocus uses to remove this paint on the next focus.
        _paintedAt = (a.Ws, Painting.LastPaintStamp);
        return a.Summary;
    }

    /// <summary>
    /// The Explorer's focus payload as JSON: missing fields get their defaults, the message is read
    /// into a <see cref="FocusMessage" /> and handed to <see cref="Apply" />.
    /// </summary>
    [ExcelFunction(Name = "LanvinoFocus", IsHidden = true, Description = "Follow-the-selection: takes the Explorer's focus payload")]
    public static string Run(string json)
    {
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(json ?? "") is not System.Text.Json.Nodes.JsonObject o)
            {
                throw new InvalidOperationException("the focus payload is not a JSON object");
            }

            // Missing fields are added before FocusMessage.Read, so a pane that leaves fields out
            // still yields a complete message.
            foreach (var (k, v) in SeamDefaults())
            {
                if (!o.ContainsKey(k))
                {
                    o[k] = v;
                }
            }

            // A ref without "rc" gets an explicit null, so it reads as a ref with no rectangle.
            if (o["refs"] is System.Text.Json.Nodes.JsonArray rs)
            {
                foreach (var r in rs)
                {
                    if (r is System.Text.Json.Nodes.JsonObject ro && !ro.ContainsKey("rc"))
                    {
                        // Adds an explicit null for a missing rc. A missing key and a null key are
                        // different in JSON, and the reader is handed the null form.
                        ro["rc"] = null;
                    }
                }
            }

            // The edited node tree is written back to text and parsed again, because
            // FocusMessage.Read takes a JsonElement, not a JsonNode.
            using var doc = System.Text.Json.JsonDocument.Parse(o.ToJsonString());
            var parsed = FocusMessage.Read(doc.RootElement);
            if (!parsed.Is(out var focus))
            {
                throw new InvalidOperationException(parsed.Why);
            }

            var st = WebMessage.OptStamp(doc.RootElement);
            if (!st.Is(out var ts))
            {
                throw new InvalidOperationException(st.Why);
            }

            return Apply(focus, ts is { } stamp ? ExplorerSession.Of(stamp) : null);
        }
        catch (Exception ex)
        {
            Log.Error("Focus seam: the payload could not be read", ex);
            return "error: " + ex.Message;
        }
    }

    /// <summary>
    /// Reading this field runs Books.Hold once when the class initialises. It hands over the hooks
    /// that drop the paint record when books go away or its sheet is gone.
    /// </summary>
    private static readonly bool HeldByBook =
        Books.Hold(
            "Focus highlight",
            ForgetPaint,
            () =>
            {
                // Forget the record once its sheet is gone.
                if (_paintedAt is { } p && HeldRefs.Gone(p.Sheet))
                {
                    _paintedAt = null;
                }
            });

    /// <summary>The defaults for fields the payload leaves out.</summary>
    private static (string Field, System.Text.Json.Nodes.JsonNode? Value)[] SeamDefaults() =>
    [
        ("navigate", null),
        ("rootRc", null),
        ("direction", "precedents"), ("token", ""),
        ("noToken", false), ("wholeRoot", false), ("fn", ""),
        ("atSheet", ""), ("atA1", ""), ("atRow", 0), ("atCol", 0),
        ("label", ""),
        ("refs", new System.Text.Json.Nodes.JsonArray()),
        ("anatomy", new System.Text.Json.Nodes.JsonArray()),
    ];
}
