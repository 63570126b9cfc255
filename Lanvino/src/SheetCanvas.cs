/*
 * Keeps a timeline picture on the GPU as one tiled virtual surface plus one stretched visual per
 * solid fill, and redraws only what changed. Draw stops the previous background fill by raising
 * the generation, then clamps the extent around the shown cells. It turns the largest solid pieces
 * into fill visuals, cuts the other pieces into tiles or strips, orders those nearest the view and
 * plans them within a byte budget. Each planned rectangle gets a content key, and the key is
 * compared with _drawn to find what changed. Changed rectangles in the near band are painted into
 * one bitmap and uploaded at once under DCompLayer.Gate. The rest go as a FillJob to one static
 * worker thread shared by every canvas, which paints and uploads them while the job's generation
 * still matches; failures queue for TakeFailure and Requeue.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lanvino;

/// <summary>
/// The overlay's timeline, drawn as one picture on its own visual: a virtual surface painted tile
/// by tile, plus one stretched visual per solid fill. Tiles near the view are painted and uploaded
/// during Draw; the rest are painted on a shared background worker that takes the gate only to
/// upload each rectangle. A tile whose content key has not changed is kept as it is.
///
/// The surface is clamped to MaxSide a side around the shown cells, and what one draw plans is
/// limited by its budget, nearest the view first.
/// </summary>
internal sealed class SheetCanvas : IDisposable
{
    /// <summary>The tile a canvas is painted and kept in.</summary>
    internal const int Tile = 256;

    /// <summary>The longest run a thin piece is cut into.</summary>
    internal const int StripMax = 4096;

    /// <summary>At most this thin, a piece is painted as strips instead of tiles.</summary>
    internal const int ThinMax = 32;

    /// <summary>
    /// The longest side a canvas surface gets; a longer extent is clamped around the shown cells
    /// (Clamp).
    /// </summary>
    internal const int MaxSide = 500000;

    /// <summary>The default budget, in estimated bytes, for what one draw may plan.</summary>
    internal const long Budget = 100L * 1048576;

    /// <summary>How long a fill waits for the settle's commit before it goes on without it.</summary>
    private const int OpeningWaitMs = 1000;

    /// <summary>
    /// Root visual that the fill visuals and then the surface visual are added to on each draw;
    /// Ensure creates it once.
    /// </summary>
    private IntPtr _root;
    /// <summary>
    /// Virtual surface the tiles are uploaded into, with coordinates relative to Box's corner.
    /// </summary>
    private IntPtr _vs;
    private IntPtr _vsVis;
    /// <summary>
    /// Size the surface was created or resized to; Draw compares it with the clamped extent to
    /// decide whether keys in _drawn may still be trusted.
    /// </summary>
    private int _vsW;
    private int _vsH;
    /// <summary>
    /// Scratch bitmap for the near band, reused across draws and replaced only when the rules in
    /// DrawNear call for another size.
    /// </summary>
    private Bitmap _nearBmp;

    /// <summary>
    /// Fill visuals made by the current draw; ReleaseFills releases them before the next draw
    /// rebuilds them.
    /// </summary>
    private readonly List<IntPtr> _fillVis = [];
    private readonly List<(IntPtr Content, Rectangle Rect)> _fillParts = [];
    /// <summary>
    /// One 1x1 content per premultiplied colour value, kept until Dispose, so colours that
    /// premultiply to the same pixel share a surface.
    /// </summary>
    private readonly Dictionary<int, IntPtr> _solid = [];
    /// <summary>
    /// Surface-relative rectangle to the content key last uploaded there. The fill worker writes it
    /// through UploadRaw, so every read and write happens under DCompLayer.Gate.
    /// </summary>
    private readonly Dictionary<Rectangle, long> _drawn = [];
    private bool _held;
    /// <summary>
    /// Draw generation. Stop raises it under the gate, and a fill job whose Gen no longer matches
    /// stops at its next check.
    /// </summary>
    private int _gen;

    /// <summary>The portion of the trace's extent that the canvas covers, surface pixels.</summary>
    internal Rectangle Box;

    /// <summary>True when the canvas and everything on it are in place.</summary>
    internal bool Placed;

    /// <summary>What the planned rectangles of the last draw take, estimated.</summary>
    internal long Spent;
    /// <summary>
    /// Counters for the last draw; Draw resets them all, and Describe reports them.
    /// </summary>
    internal int Planned;
    internal int Kept;
    internal int Updates;
    internal int FarN;
    internal int Skipped;
    internal int Fills;
    internal int TilesN;
    internal int StripsN;
    internal int Sprites;
    internal bool NewSurface;
    internal int SpriteHits;
    /// <summary>
    /// Count of KeyOf calls that threw; LastKeyError keeps the text of the latest one.
    /// </summary>
    internal static int KeyFailures;
    internal int PiecesCut;
    internal int PiecesN;
    internal int PiecesOverBudget;
    internal int PiecesPastSide;
    internal int FillsPainted;
    internal bool Clamped;
    internal Rectangle Wanted;
    internal static int CleanFills;

    /// <summary>
    /// At most this many solid pieces, largest area first, become fill visuals; a value of 0 or
    /// below makes every solid piece painted.
    /// </summary>
    internal static int MaxFills = 64;
    internal static string LastKeyError = "";
    /// <summary>
    /// When positive, the fill worker sleeps this long before each rectangle.
    /// </summary>
    internal static int ProbeFillDelayMs;

    /// <summary>What the last draw took, in milliseconds.</summary>
    internal double DrawMs;
    internal double UploadMs;
    internal double SpriteMs;
    internal double MainMs;
    internal bool DeviceLost;
    internal bool Fallback;
    internal FillJob LastFill;
    /// <summary>
    /// When non-zero, the next BeginDraw is skipped and this value is used as its result once, then
    /// reset to zero.
    /// </summary>
    internal static int FaultHr;

    internal string FreshWhy = "";
    internal string FreshKind = "";
    internal string FreshDetail = "";

    /// <summary>
    /// Log throttles: each message is written for its first five occurrences and then every
    /// hundredth.
    /// </summary>
    private static int _told;
    private static int _toldFill;
    private static int _toldClamp;
    private static int _toldFail;
    private static int _toldOpening;

    /// <summary>
    /// Bytes held by cached sprites, counted as width * height * 4, and capped by SpriteCacheMax
    /// when a sprite is added.
    /// </summary>
    private long _spriteBytes;
    private const long SpriteCacheMax = 32L * 1048576;

    /// <summary>
    /// One worker thread for all canvases. Start creates it lazily under FillQueueLock, and
    /// StopFill clears it so the next Start makes a new one.
    /// </summary>
    private static Thread _fillWorker;
    private static volatile bool _fillStop;

    /// <summary>
    /// Sentinel that UploadRaw returns when the job's generation is gone or fills are stopped; Fill
    /// treats it as a quiet stop rather than a failure.
    /// </summary>
    private const string Stopped = "\u0001stopped";
    /// <summary>
    /// Starting value of every content hash built by Mix.
    /// </summary>
    private const long Fnv = unchecked((long)0xcbf29ce484222325);
    /// <summary>
    /// Raised for every unkeyed contribution so the resulting hash matches no earlier key, which
    /// forces the rectangle to be drawn again.
    /// </summary>
    private static long _unknown;
    /// <summary>
    /// Cost estimates used by Cost for strips: a fixed share for each tile a strip spans, plus an
    /// extra charge for the first rectangle to touch that tile.
    /// </summary>
    private const long StripPerTile = 18600L;
    private const long StripNewTile = 45900L;

    /// <summary>The visual that holds the whole timeline, to be parented by the overlay's root.</summary>
    internal IntPtr Root
    {
        // Zero until the first draw reaches Ensure.
        get { return _root; }
    }

    /// <summary>Called with every painted rectangle and the pixels it holds.</summary>
    internal static Action<Rectangle, Bitmap> ProbeOnPaint { get; set; }

    /// <summary>
    /// One drawable item. Footprint decides which tiles or strips it is painted into, and Paint
    /// draws it in surface coordinates.
    /// </summary>
    internal sealed class Piece
    {
        /// <summary>The piece's whole visible reach.</summary>
        internal RectangleF Footprint;

        /// <summary>A thin piece is drawn as strips instead of tiles.</summary>
        internal bool Thin;

        /// <summary>An opaque colour that fills SolidRect.</summary>
        internal Color? Solid;

        /// <summary>What the solid colour fills.</summary>
        internal RectangleF SolidRect;

        /// <summary>True when this piece is painted once as a sprite that the background fill copies.</summary>
        internal bool MainOnly;

        /// <summary>
        /// Content key, normally from KeyOf; 0 means unkeyed, so every rectangle the piece meets
        /// counts as changed. Keyed pieces are also tracked by location between draws.
        /// </summary>
        internal long Key;

        /// <summary>Counted as elastic in the report of a fresh surface.</summary>
        internal bool Elastic;

        /// <summary>A piece whose key depends on the rectangle being drawn.</summary>
        internal Func<Rectangle, long> KeyIn;

        /// <summary>Drawing the piece.</summary>
        internal required Action<Graphics> Paint;

        /// <summary>Names the piece for a settle's report.</summary>
        internal string What = "";
    }

    /// <summary>
    /// Queued to Failures when a background fill fails, so the caller can take it with TakeFailure
    /// and decide whether to Requeue.
    /// </summary>
    internal sealed class FillFailure
    {
        internal required SheetCanvas Canvas;
        internal required FillJob Job;
        internal string Why = "";
    }

    /// <summary>
    /// A refcounted bitmap that several fills may share.
    /// </summary>
    internal sealed class Sprite
    {
        /// <summary>
        /// The count starts at 1 for the creator; the sprite cache and each fill job that shares
        /// the sprite take one more reference each.
        /// </summary>
        internal readonly Bitmap B;
        private int _refs = 1;
        internal Sprite(Bitmap b)
        {
            B = b;
        }
        internal void AddRef()
        {
            Interlocked.Increment(ref _refs);
        }
        internal void Release()
        {
            // The holder whose Release brings the count to zero disposes the bitmap.
            if (Interlocked.Decrement(ref _refs) == 0)
            {
                try
                {
                    B.Dispose();
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// A background fill's work and progress. Gen ties it to the draw that made it, E is the
    /// clamped extent it was planned for, and Rects lists rectangles in fill order with the keys
    /// they should end up holding. Done and State are read from other threads, and Ended is set
    /// once the job has finished, stopped or been dropped, after its sprites are released.
    /// </summary>
    internal sealed class FillJob
    {
        internal int Gen;
        internal required SheetCanvas Owner;
        internal int Epoch;
        internal Rectangle E;
        internal required List<(Piece Piece, Rectangle R)> Painted;
        internal required Dictionary<Piece, (Sprite Image, Point At)> Sprites;
        internal required List<(Rectangle Rect, long Key)> Rects;
        internal long Started;
        internal long LastUpload;
        internal volatile int Done;
        internal double Ms;
        internal double HoldMaxMs;
        internal int HoldsOver1;
        internal bool NoOpening;
        internal bool Requeued;
        internal volatile bool Lost;
        internal volatile string Failed;
        internal volatile string State = "filling";
        internal readonly ManualResetEventSlim Ended = new(false);
    }

    internal static bool TakeFailure(out FillFailure f)
    {
        // Failures is static, so one call may return a failure of any canvas; the failure's Canvas
        // says which.
        return Failures.TryDequeue(out f);
    }

    internal bool IsCurrent(FillJob j)
    {
        // The job must still match the generation and also be the latest job this canvas queued;
        // Requeue replaces LastFill with its retry.
        return Live(j) && LastFill == j;
    }

    /// <summary>
    /// True while the canvas is held (Hold) until the next Draw.
    /// </summary>
    internal bool HeldIdle
    {
        get { return _held; }
    }

    /// <summary>
    /// Lay the pieces out over the extent (clamped around the shown cells), paint and upload the
    /// changed rectangles near the view at once and queue the rest to the background fill. Returns
    /// an error text, empty on success.
    /// </summary>
    internal string Draw(IReadOnlyList<Piece> pieces, Rectangle extent, Rectangle shown,
        Rectangle near, long budget, Point ahead = default)
    {
        // Stop comes first, so a fill of the previous draw gives up at its next check before the
        // shared state below is reset.
        long t0 = Stopwatch.GetTimestamp();
        Stop();
        // Read before clearing, because a held canvas may rebuild its surface fresh in DrawNear.
        bool held = _held;
        _held = false;
        Placed = NewSurface = false;
        Fallback = DeviceLost = false;
        Spent = 0;
        Planned = Kept = Updates = FarN = Skipped = Fills = TilesN = StripsN = Sprites = SpriteHits = PiecesCut = PiecesN = PiecesOverBudget = PiecesPastSide = FillsPainted = 0;
        FreshDetail = FreshKind = "";
        Clamped = false;
        Wanted = extent;
        DrawMs = UploadMs = SpriteMs = MainMs = 0;
        LastFill = null;
        try
        {
            // DrawNear sets job only when changed rectangles are left for the background.
            string err = DrawNear(pieces, extent, shown, near, budget, ahead, held, out FillJob job);
            MainMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (job != null)
            {
                LastFill = job;
                // Start runs after MainMs is measured, so MainMs covers only the work done on this
                // thread.
                Start(job);
            }
            return err;
        }
        catch (Exception exc)
        {
            // After a failure mid-draw the surface may hold a mix of old and new tiles, so the
            // keys and the surface contents are discarded and the next draw repaints everything.
            Placed = false;
            lock (DCompLayer.Gate)
                _drawn.Clear();
            // With no locations left, the next draw sees every keyed piece as new.
            _lastLoc = new Dictionary<long, Point?>();
            if (_vs != IntPtr.Zero)
            {
                try
                {
                    lock (DCompLayer.Gate)
                        MirrorGpu.VsTrimAll(_vs);
                }
                catch { }
            }
            return "the canvas could not be drawn (" + exc.GetType().Name + ": " + exc.Message + ")";
        }
    }

    private string DrawNear(IReadOnlyList<Piece> pieces, Rectangle extent, Rectangle shown,
        Rectangle near, long budget, Point ahead, bool held, out FillJob job)
    {
        job = null;
        IntPtr dev = DCompLayer.RawDevice;
        IntPtr ctx = DCompLayer.D3DContext;
        // Without a device, context and GPU, nothing is placed and Fallback tells the caller to
        // draw another way.
        if (dev == IntPtr.Zero || ctx == IntPtr.Zero || !DCompLayer.HasGpu)
        {
            Fallback = true;
            return "no GPU device for the canvas";
        }
        // An empty extent is a success with an empty Box; Placed stays false, so Parts adds
        // nothing.
        Rectangle e = Clamp(extent, shown);
        if (e.IsEmpty)
        {
            Box = e;
            return "";
        }
        Clamped = e != extent;
        if (Clamped && (_toldClamp++ < 5 || _toldClamp % 100 == 0))
            Log.Info("Overlay canvas: the trace's extent " + extent.Width + "x" + extent.Height
                + " px was cut to " + e.Width + "x" + e.Height + " around the shown cells "
                + "(a surface is exact only within " + MaxSide.ToString("N0") + " px a side) - drawn x "
                + e.Left + ".." + e.Right + " y " + e.Top + ".." + e.Bottom);
        // A candidate for a fill needs a non-zero alpha and a SolidRect with whole-pixel edges.
        // The set is chosen before the loop below, so the largest solids win whatever their
        // position in the list.
        var solid = new HashSet<Piece>(pieces
            .Where(p => p.Solid is { A: > 0 } && Whole(p.SolidRect))
            .OrderByDescending(p => (double)p.SolidRect.Width * p.SolidRect.Height)
            .Take(Math.Max(0, MaxFills)));
        var painted = new List<(Piece Piece, Rectangle R)>();
        var fills = new List<(Color Color, Rectangle R)>();
        int pastSide = 0;
        var cut = new HashSet<Piece>();
        PiecesN = pieces.Count;
        // Pieces are kept in list order, which is their paint order. A piece whose outward
        // footprint is cut by the clamp counts as past the side; a piece with nothing left inside
        // the extent is dropped.
        foreach (var p in pieces)
        {
            Rectangle fp = Outward(p.Footprint);
            Rectangle r = Rectangle.Intersect(fp, e);
            if (Clamped && r != fp)
            {
                pastSide++;
                cut.Add(p);
            }
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0)
                continue;
            // A solid candidate that lost the MaxFills cut is painted like any other piece and
            // counted as a painted fill.
            if (p.Solid is { A: > 0 } && Whole(p.SolidRect) && !solid.Contains(p))
                FillsPainted++;
            // Fill visuals sit below the surface, so a solid becomes a fill only when no earlier
            // painted piece overlaps it; otherwise the fill would show under a piece that should
            // lie beneath it. A folded piece is not painted at all, only its SolidRect is filled.
            if (solid.Contains(p))
            {
                var sr = Rectangle.Intersect(Outward(p.SolidRect), e);
                bool foldIn = true;
                foreach (var (_, rr) in painted)
                {
                    if (rr.IntersectsWith(r))
                    {
                        foldIn = false;
                        break;
                    }
                }
                if (foldIn)
                {
                    if (!sr.IsEmpty)
                        fills.Add((p.Solid.Value, sr));
                    continue;
                }
                FillsPainted++;
            }
            painted.Add((p, r));
        }
        // When the shown cells lie outside the clamped extent, the unclipped shown rectangle is
        // used as core, and distances are then measured from it.
        Rectangle core = Rectangle.Intersect(shown, e);
        if (core.IsEmpty)
            core = shown;
        // The near band is near plus core, clipped to e and widened outward to tile edges counted
        // from e's corner. For example, with e.Left 100 and a band left of 400, the offset 300
        // floors to 256 and the band starts at 356.
        Rectangle extra = near.IsEmpty ? core : Rectangle.Union(near, core);
        Rectangle nb = Rectangle.Intersect(extra, e);
        if (!nb.IsEmpty)
            nb = Rectangle.Intersect(Rectangle.FromLTRB(
                e.Left + FloorTo(nb.Left - e.Left),
                e.Top + FloorTo(nb.Top - e.Top),
                e.Left + CeilTo(nb.Right - e.Left),
                e.Top + CeilTo(nb.Bottom - e.Top)), e);
        var rects = new List<Rectangle>();
        var strip = new List<bool>();
        var tileIdx = new Dictionary<long, int>();
        var cover = new List<int>[painted.Count];
        var escapes = new bool[painted.Count];
        var reach = new Reach(e, core, nb, budget);
        for (int p = 0; p < painted.Count; p++)
        {
            var (piece, r) = painted[p];
            var list = cover[p] = [];
            // A thin piece is cut along its long side into strips at multiples of StripMax counted
            // from e's corner. For example, with the extent starting at 0 and a piece from 3000 to
            // 10000, this gives 3000..4096, 4096..8192 and 8192..10000. Strips are not shared
            // between pieces, and StripsN counts pieces, not strips.
            if (piece.Thin && Math.Min(r.Width, r.Height) <= ThinMax)
            {
                bool hor = r.Width >= r.Height;
                int lo = hor ? r.Left : r.Top, hi = hor ? r.Right : r.Bottom;
                int o = hor ? e.Left : e.Top;
                for (int a = lo; a < hi;)
                {
                    int end = Math.Min(hi, o + ((a - o) / StripMax + 1) * StripMax);
                    list.Add(rects.Count);
                    rects.Add(hor
                        ? new Rectangle(a, r.Y, end - a, r.Height)
                        : new Rectangle(r.X, a, r.Width, end - a));
                    strip.Add(true);
                    a = end;
                }
                StripsN++;
                continue;
            }
            // Tile columns and rows the piece spans, relative to e; Right-1 and Bottom-1 keep an
            // edge that ends exactly on a tile boundary out of the next tile.
            int x0 = (r.Left - e.Left) / Tile, x1 = (r.Right - 1 - e.Left) / Tile;
            int y0 = (r.Top - e.Top) / Tile, y1 = (r.Bottom - 1 - e.Top) / Tile;
            // Reach may narrow the rows and columns to what the budget can hold; any tile it
            // leaves out marks the piece as escaping, that is, not drawn whole.
            reach.Footprint(x0, x1, y0, y1, out int ny0, out int ny1);
            if (ny0 > y0 || ny1 < y1)
                escapes[p] = true;
            for (int ty = ny0; ty <= ny1; ty++)
            {
                reach.Row(ty, out int lo, out int hi);
                if (lo > x0 || hi < x1)
                    escapes[p] = true;
                for (int tx = lo; tx <= hi; tx++)
                {
                    if (!reach.Reaches(tx, ty))
                    {
                        escapes[p] = true;
                        continue;
                    }
                    // The row goes in the high 32 bits and the column in the low 32 bits, so a
                    // tile shared by several pieces gets one rectangle.
                    long k = ((long)ty << 32) | (uint)tx;
                    if (!tileIdx.TryGetValue(k, out int ix))
                    {
                        tileIdx[k] = ix = rects.Count;
                        // Tiles are clipped to e, so those on the right or bottom edge may be
                        // smaller than Tile.
                        rects.Add(Rectangle.Intersect(new Rectangle(e.Left + tx * Tile, e.Top + ty * Tile, Tile, Tile), e));
                        strip.Add(false);
                    }
                    list.Add(ix);
                }
            }
        }
        TilesN = tileIdx.Count;
        bool[] isNear = new bool[rects.Count];
        for (int i = 0; i < rects.Count; i++)
            isNear[i] = !nb.IsEmpty && rects[i].IntersectsWith(nb);
        // Near-band rectangles come first, then the others by Reach.Key distance from the shown
        // cells; the index breaks ties so the order is stable.
        var keys = Enumerable.Range(0, rects.Count)
            .OrderBy(i => isNear[i] ? 0 : 1)
            .ThenBy(i => Reach.Key(rects[i], core, ahead)).ThenBy(i => i)
            .ToList();
        // Each fill visual is charged a flat 4096 bytes before any rectangle.
        long main = fills.Count * 4096L;
        long spent = main;
        var touched = new HashSet<long>();
        // First pass: only rectangles touching the shown cells are costed. If those alone exceed
        // the budget, the draw stops without placing anything and sets Fallback.
        foreach (int i in keys)
        {
            if (Dist(rects[i], core) > 0)
                continue;
            spent += Cost(rects[i], strip[i], e, touched);
        }
        if (spent > budget)
        {
            Fallback = true;
            return "the shown cells alone would take " + (spent / 1048576.0).ToString("F1") + " MB of the canvas's " + (budget / 1048576.0).ToString("F0") + " MB";
        }
        // Second pass: rectangles are taken in order until the first one that does not fit. The
        // pass stops there, so a smaller rectangle later in the order is skipped too. It uses its
        // own tile set, so strip charges start afresh.
        var plan = new List<int>();
        long acc = main;
        var the_core_touched = new HashSet<long>();
        foreach (int i in keys)
        {
            long k = Cost(rects[i], strip[i], e, the_core_touched);
            if (acc + k > budget)
            {
                Skipped = keys.Count - plan.Count;
                break;
            }
            acc += k;
            plan.Add(i);
        }
        Planned = plan.Count;
        var inPlan = new bool[rects.Count];
        foreach (int i in plan)
            inPlan[i] = true;
        // A piece counts as over the budget when it was not cut by the clamp but Reach dropped
        // some of its tiles or the plan left one out. PiecesCut is capped at the number of pieces.
        int escaped = 0;
        for (int p = 0; p < painted.Count; p++)
            if (!cut.Contains(painted[p].Piece)
                && (escapes[p] || cover[p].Any(i => !inPlan[i]))) escaped++;
        PiecesPastSide = pastSide;
        PiecesOverBudget = escaped;
        PiecesCut = Math.Min(PiecesN, pastSide + escaped);
        // A rectangle's key mixes its position relative to e and its size, then each overlapping
        // painted piece in paint order: its KeyIn result for this rectangle, or its Key with its
        // position relative to e. Because every coordinate is taken relative to e, keys survive
        // when the whole extent moves with the pieces. A zero from either source mixes in a fresh
        // _unknown value, so the rectangle never matches.
        var hash = new Dictionary<int, long>(plan.Count);
        foreach (int i in plan)
        {
            Rectangle r = rects[i];
            long h = Mix(Mix(Mix(Mix(Fnv, r.X - e.X), r.Y - e.Y), r.Width), r.Height);
            foreach (var (pc, pr) in painted)
            {
                if (!pr.IntersectsWith(r))
                    continue;
                if (pc.KeyIn is { } keyIn)
                {
                    long kk = keyIn(r);
                    h = Mix(h, kk != 0 ? kk : ++_unknown);
                }
                else h = pc.Key == 0
                    ? Mix(h, ++_unknown)
                    : Mix(Mix(Mix(h, pc.Key), pr.X - e.X), pr.Y - e.Y);
            }
            hash[i] = h;
        }
        // Keys in _drawn are relative to e, so they are comparable only while the surface keeps
        // its size; otherwise every planned rectangle counts as changed.
        bool same = _vs != IntPtr.Zero && _vsW == e.Width && _vsH == e.Height;
        var changed = new List<int>();
        foreach (int i in plan)
            if (!same || !_drawn.TryGetValue(Rel(rects[i], e), out long v) || v != hash[i])
                changed.Add(i);
        // A held canvas is rebuilt fresh when its size changed, when the pieces did not mostly
        // move with the extent, or when a changed rectangle touches the shown cells. Without a
        // hold, changed tiles are updated in place.
        bool fresh = !same && held;
        FreshWhy = fresh ? "a new size" : "";
        string why = fresh ? "size" : "";
        Rectangle? atRect = null;
        if (same && held)
        {
            if (!MovedWith(pieces, e))
            {
                fresh = true;
                FreshWhy = "the extent did not move with the trace";
                why = "extent";
            }
            else
                foreach (int i in changed)
                {
                    Rectangle r = rects[i];
                    if (r.IntersectsWith(core))
                    {
                        fresh = true;
                        FreshWhy = "a changed rectangle in view at " + rects[i];
                        why = "in-view";
                        atRect = rects[i];
                        break;
                    }
                }
        }
        if (fresh)
        {
            FreshKind = why;
            FreshDetail = FreshReport(why, pieces, e, atRect);
        }
        // A fresh surface starts empty, so every planned rectangle must be uploaded.
        if (fresh)
            changed = [.. plan];
        // Ensure prepares the surface, trims what will be replaced, and prunes _drawn to the
        // unchanged planned rectangles.
        string ensure = Ensure(dev, e.Width, e.Height, fresh, same, plan, changed, isNear, nb, rects, e);
        if (ensure.Length > 0)
            return ensure;
        NewSurface = fresh;
        Box = e;
        Kept = plan.Count - changed.Count;
        // The surface visual is placed at the extent's corner, then the root is emptied and its
        // children are rebuilt: fills first, then the surface on top.
        int hr = MirrorGpu.VOffset(_vsVis, e.Left, e.Top);
        if (hr != 0)
            return Fail("placing the canvas", hr);
        hr = MirrorGpu.VRemoveAll(_root);
        if (hr != 0)
            return Fail("emptying the canvas", hr);
        ReleaseFills();
        // Each fill is a 1x1 colour surface stretched by a matrix, with the scale set to the
        // rectangle's width and height and the offset to its corner.
        foreach (var fill in fills)
        {
            IntPtr content = SolidOf(dev, ctx, fill.Color, out string err);
            if (content == IntPtr.Zero)
                return err;
            hr = MirrorGpu.DCreateVisual(dev, out IntPtr visual);
            if (hr != 0)
                return Fail("a fill visual", hr);
            _fillVis.Add(visual);
            hr = MirrorGpu.VContent(visual, content);
            if (hr == 0)
                hr = MirrorGpu.VBorder(visual, 0);
            if (hr == 0)
                hr = MirrorGpu.VMatrix(visual, new MirrorGpu.Matrix3x2
                {
                    M11 = fill.R.Width,
                    M22 = fill.R.Height,
                    M31 = fill.R.Left,
                    M32 = fill.R.Top,
                });
            if (hr == 0)
                hr = MirrorGpu.VAdd(_root, visual);
            if (hr != 0)
                return Fail("placing a fill", hr);
            _fillParts.Add((content, fill.R));
            Fills++;
        }
        // Added after the fills, so painted pieces draw over every fill.
        hr = MirrorGpu.VAdd(_root, _vsVis);
        if (hr != 0)
            return Fail("placing the canvas surface", hr);
        Spent = acc;
        // nearList holds changed rectangles lying wholly in the near band. farList holds near
        // rectangles that cross the band's edge: only their part inside the band is uploaded now,
        // with no key, so _drawn does not record them and the background fill uploads them whole.
        var nearList = changed.Where(i => isNear[i] && nb.Contains(rects[i])).ToList();
        var farList = changed.Where(i => isNear[i] && !nb.Contains(rects[i])).ToList();
        if (nearList.Count + farList.Count > 0)
        {
            // The union of all parts to upload; it is painted once into _nearBmp, and each part is
            // uploaded from its place in that bitmap.
            Rectangle bound = Rectangle.Empty;
            foreach (int i in nearList)
                bound = bound.IsEmpty ? rects[i] : Rectangle.Union(bound, rects[i]);
            foreach (int i in farList)
            {
                Rectangle u = Rectangle.Intersect(rects[i], nb);
                bound = bound.IsEmpty ? u : Rectangle.Union(bound, u);
            }
            long t0 = Stopwatch.GetTimestamp();
            long prev = _nearBmp == null ? 0 : (long)_nearBmp.Width * _nearBmp.Height;
            long need = (long)bound.Width * bound.Height;
            // The bitmap is replaced when it is missing, too small in either direction, or more
            // than twice the needed area. When a probe is attached, any size difference also
            // replaces it, so the probe sees exactly the painted bound.
            if (_nearBmp == null || _nearBmp.Width < bound.Width
                    || _nearBmp.Height < bound.Height || prev > 2 * need
                    || ProbeOnPaint != null
                        && (_nearBmp.Width != bound.Width || _nearBmp.Height != bound.Height))
            {
                _nearBmp?.Dispose();
                _nearBmp = null;
                _nearBmp = new Bitmap(bound.Width, bound.Height, PixelFormat.Format32bppPArgb);
            }
            // Pieces stay in paint order; sprites is null here, so main-only pieces are painted
            // directly rather than copied.
            var list = new List<Piece>();
            foreach (var (piece, r) in painted)
            {
                if (r.IntersectsWith(bound))
                    list.Add(piece);
            }
            Paint(_nearBmp, bound, list, null);
            ProbeOnPaint?.Invoke(bound, _nearBmp);
            DrawMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            t0 = Stopwatch.GetTimestamp();
            var data = _nearBmp.LockBits(new Rectangle(0, 0, bound.Width, bound.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                foreach (int i in nearList.Concat(farList))
                {
                    bool wholeNear = nb.Contains(rects[i]);
                    Rectangle part = wholeNear
                        ? rects[i]
                        : Rectangle.Intersect(rects[i], nb);
                    // Start of the part inside the locked bitmap: rows advance by the stride and
                    // columns by 4 bytes a pixel.
                    IntPtr at = data.Scan0 + (part.Top - bound.Top) * data.Stride + (part.Left - bound.Left) * 4;
                    string err = UploadRaw(ctx, at, data.Stride, part, e, null,
                        wholeNear ? hash[i] : (long?)null, out _);
                    if (err.Length > 0)
                        return err;
                    Updates++;
                }
            }
            finally
            {
                _nearBmp.UnlockBits(data);
            }
            UploadMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        }
        // Set once the near uploads have succeeded; any earlier return leaves the canvas unplaced.
        Placed = true;
        // Each keyed piece's outward footprint corner, remembered for the next draw's MovedWith
        // and FreshReport; a key seen more than once maps to null.
        var loc = new Dictionary<long, Point?>();
        foreach (var pc in pieces)
        {
            if (pc.Key != 0)
                loc[pc.Key] = loc.ContainsKey(pc.Key)
                    ? (Point?)null
                    : Outward(pc.Footprint).Location;
        }
        _lastLoc = loc;
        if (Skipped > 0 && (_told++ < 5 || _told % 100 == 0))
            Log.Info("Overlay canvas: " + Skipped + " of " + rects.Count + " update rectangles left undrawn at the "
                + (budget / 1048576.0).ToString("F0") + " MB budget (" + plan.Count + " planned, "
                + (Spent / 1048576.0).ToString("F1") + " MB est., nearest the view first; extent "
                + e.Width + "x" + e.Height + "; " + PiecesCut + " of " + PiecesN + " pieces not drawn whole)");
        // Partly uploaded near rectangles go first, then the changed rectangles outside the band,
        // both in plan order.
        var farOrder = farList.Concat(changed.Where(i => !isNear[i])).ToList();
        if (farOrder.Count == 0)
            return "";
        var usedKeys = new HashSet<(long, int, int, int, int)>();
        // Sprites are painted on this thread before the job is queued; the job holds one reference
        // to each.
        var sprites = SpritesFor(farOrder.Select(i => rects[i]), painted, usedKeys);
        PruneSpriteCache(usedKeys);
        Sprites = sprites.Count;
        FarN = farOrder.Count;
        // The job takes the current generation, so the next Stop, Hold, Clear or Dispose makes it
        // stop.
        job = new FillJob
        {
            Owner = this, Gen = _gen, Epoch = DCompLayer.DeviceEpoch, E = e,
            Painted = painted, Sprites = sprites,
            Rects = farOrder.Select(i => (rects[i], hash[i])).ToList(),
        };
        return "";
    }

    /// <summary>
    /// Paint each main-only piece that meets the given rectangles once, as a sprite the fill copies
    /// instead of painting the piece again; keyed sprites are cached up to SpriteCacheMax bytes.
    /// </summary>
    private Dictionary<Piece, (Sprite Image, Point At)> SpritesFor(IEnumerable<Rectangle> far,
        List<(Piece Piece, Rectangle R)> painted, HashSet<(long, int, int, int, int)> usedKeys)
    {
        // Each main-only piece is painted at most once per call, clipped to its painted rectangle
        // r, at the first far rectangle it meets. Painting uses a null sprite map, so the piece
        // draws itself.
        var sprites = new Dictionary<Piece, (Sprite Image, Point At)>();
        var need = painted.Where(x => x.Piece.MainOnly).ToList();
        if (need.Count > 0)
        {
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                foreach (var f in far)
                {
                    foreach (var (pc, r) in need)
                    {
                        if (sprites.ContainsKey(pc) || !r.IntersectsWith(f))
                            continue;
                        Rectangle o = Outward(pc.Footprint);
                        // The cache key is the piece key, the clipped size and the clip's offset
                        // inside the outward footprint, so the same piece seen through the same
                        // window reuses its pixels.
                        var key = (pc.Key, r.Width, r.Height, r.X - o.X, r.Y - o.Y);
                        // Unkeyed pieces are never looked up or cached.
                        if (pc.Key != 0 && _spriteCache.TryGetValue(key, out var cached))
                        {
                            cached.AddRef();
                            sprites[pc] = (cached, r.Location);
                            usedKeys.Add(key);
                            SpriteHits++;
                            continue;
                        }
                        var b = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppPArgb);
                        try
                        {
                            Paint(b, r, [pc], null);
                        }
                        catch
                        {
                            b.Dispose();
                            throw;
                        }
                        var img = new Sprite(b);
                        long bytes = (long)r.Width * r.Height * 4;
                        // The cache takes its own reference only while the total stays within
                        // SpriteCacheMax; past that, the sprite lives only as long as the job
                        // holds it.
                        if (pc.Key != 0 && _spriteBytes + bytes <= SpriteCacheMax)
                        {
                            img.AddRef();
                            _spriteCache[key] = img;
                            _spriteBytes += bytes;
                            usedKeys.Add(key);
                        }
                        sprites[pc] = (img, r.Location);
                    }
                }
            }
            catch
            {
                // On any failure the job's references are released and the exception goes on.
                // Sprites already added to the cache keep the cache's reference.
                foreach (var s in sprites.Values)
                    s.Image.Release();
                sprites.Clear();
                throw;
            }
            SpriteMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        }
        return sprites;
    }

    /// <summary>Drop the cached sprites no rectangle used this time.</summary>
    private void PruneSpriteCache(HashSet<(long, int, int, int, int)> used)
    {
        if (_spriteCache.Count == 0)
            return;
        // usedKeys holds only keys hit or added by this draw's SpritesFor, so a sprite survives
        // only from one draw to the next while it is still needed.
        foreach (var k in _spriteCache.Keys.Where(k => !used.Contains(k)).ToList())
        {
            var img = _spriteCache[k];
            _spriteCache.Remove(k);
            // The byte count is recomputed from the key's width and height, mirroring how it was
            // added.
            _spriteBytes -= (long)k.Item2 * k.Item3 * 4;
            img.Release();
        }
    }

    /// <summary>Release every cached sprite.</summary>
    private void ReleaseSpriteCache()
    {
        foreach (var img in _spriteCache.Values)
            img.Release();
        _spriteCache.Clear();
        _spriteBytes = 0;
        return;
    }

    private string FreshReport(string kind, IReadOnlyList<Piece> pieces, Rectangle e, Rectangle? rect)
    {
        // The shift of the extent's corner since the previous draw; a piece that kept its place
        // relative to the extent moved by exactly this much.
        Point origin = new(e.Left - Box.Left, e.Top - Box.Top);
        int unkeyed = 0, fresh = 0, under = 0, moved = 0, sharedKeys = 0, elastic = 0;
        var counted = new HashSet<long>();
        var offenders = new List<string>();
        // Collects up to four example pieces; when a rectangle is given, only pieces whose
        // footprint meets it qualify.
        void Offend(Piece piece, string how)
        {
            Rectangle fp = Outward(piece.Footprint);
            if (offenders.Count < 4 && (rect is null || fp.IntersectsWith(rect.Value)))
                offenders.Add((piece.What.Length > 0 ? piece.What : "piece")
                    + " at " + fp.X + "," + fp.Y + " " + fp.Width + "x" + fp.Height + " " + how);
        }
        foreach (var pc in pieces)
        {
            if (pc.Elastic) elastic++;
            if (pc.Key == 0)
            {
                unkeyed++;
                Offend(pc, "unkeyed");
                continue;
            }
            // A key absent from the last draw's locations counts as new.
            if (!_lastLoc.TryGetValue(pc.Key, out Point? prev))
            {
                fresh++;
                Offend(pc, "new");
                continue;
            }
            // Distinct keys found again, used below to count keys that vanished since the last
            // draw.
            if (counted.Add(pc.Key))
                sharedKeys++;
            // A null location marks a key that occurred more than once last time, so its movement
            // cannot be judged.
            if (prev is not Point loc)
            {
                under++;
                continue;
            }
            Point cur = Outward(pc.Footprint).Location;
            Point dx = new(cur.X - loc.X, cur.Y - loc.Y);
            if (dx != origin)
            {
                moved++;
                Offend(pc, "moved " + dx.X + "," + dx.Y);
            }
        }
        // For example, with 12 keys last time and 10 of them found again, 2 count as gone.
        int vanished = Math.Max(0, _lastLoc.Count - sharedKeys);
        return kind + ": extent " + Box.Width + "x" + Box.Height + " at " + Box.X + "," + Box.Y
            + " -> " + e.Width + "x" + e.Height + " at " + e.X + "," + e.Y
            + " (moved " + origin.X + "," + origin.Y + ")" + (rect.HasValue ? "; rectangle " + rect.Value.X + "," + rect.Value.Y + " " + rect.Value.Width + "x" + rect.Value.Height : "")
            + "; of " + pieces.Count + " pieces " + fresh + " new, " + vanished + " gone, "
            + moved + " moved otherwise, " + under + " repeated key, " + unkeyed + " unkeyed, " + elastic + " elastic"
            + (offenders.Count > 0 ? "; e.g. " + string.Join("; ", offenders) : "");
    }

    private string Ensure(IntPtr dev, int w, int h, bool fresh, bool same,
        List<int> plan, List<int> changed, bool[] isNear, Rectangle nb, List<Rectangle> rects, Rectangle e)
    {
        // Each step returns an error text from Fail on a non-zero result; an empty text means the
        // surface is ready.
        int r;
        if (_root == IntPtr.Zero)
        {
            r = MirrorGpu.DCreateVisual(dev, out _root);
            if (r != 0)
                return Fail("the canvas root", r);
        }
        // A fresh draw releases the old surface and visual so a new, empty one is created below.
        if (fresh && _vs != IntPtr.Zero)
        {
            MirrorGpu.Release(ref _vsVis);
            MirrorGpu.Release(ref _vs);
            _vsW = _vsH = 0;
            lock (DCompLayer.Gate)
                _drawn.Clear();
        }
        // A new surface holds nothing, so _drawn is cleared; the caller has marked every planned
        // rectangle as changed in this case, since the surface was not the same.
        if (_vs == IntPtr.Zero)
        {
            lock (DCompLayer.Gate)
                _drawn.Clear();
            r = MirrorGpu.DCreateVirtualSurface(dev, w, h, out _vs);
            if (r != 0)
                return Fail("a " + w + "x" + h + " canvas surface", r);
            _vsW = w;
            _vsH = h;
            r = MirrorGpu.DCreateVisual(dev, out _vsVis);
            if (r == 0)
                r = MirrorGpu.VContent(_vsVis, _vs);
            // The surface visual is given interpolation mode 0.
            if (r == 0)
                r = MirrorGpu.VInterpolation(_vsVis, 0);
            if (r != 0)
                return Fail("the canvas surface's visual", r);
            return "";
        }
        // A size change discards all content and keys before resizing, and every planned rectangle
        // is uploaded again.
        if (!same)
        {
            lock (DCompLayer.Gate)
            {
                _drawn.Clear();
                r = MirrorGpu.VsTrimAll(_vs);
                if (r == 0)
                    r = MirrorGpu.VsResize(_vs, w, h);
            }
            if (r != 0)
                return Fail("resizing the canvas to " + w + "x" + h, r);
            _vsW = w;
            _vsH = h;
            return "";
        }
        // The trim list holds the unchanged rectangles and the changed ones about to be uploaded
        // whole now; changed rectangles left to the fill are not in it.
        var changedSet = new HashSet<int>(changed);
        var trim = new List<Rectangle>();
        foreach (int i in plan)
            if (!changedSet.Contains(i) || isNear[i] && nb.Contains(rects[i]))
                trim.Add(Rel(rects[i], e));
        lock (DCompLayer.Gate)
        {
            r = MirrorGpu.VsTrim(_vs, trim);
            // _drawn keeps only unchanged planned rectangles with their keys; entries for changed
            // or unplanned rectangles are dropped, so a fill cannot be taken as done by a stale
            // key.
            var kept = new Dictionary<Rectangle, long>();
            foreach (int i in plan)
            {
                if (changedSet.Contains(i))
                    continue;
                Rectangle k = Rel(rects[i], e);
                if (_drawn.TryGetValue(k, out long drawn))
                    kept[k] = drawn;
            }
            _drawn.Clear();
            foreach (var kv in kept)
                _drawn[kv.Key] = kv.Value;
        }
        return r == 0 ? "" : Fail("trimming the canvas", r);
    }

    /// <summary>
    /// Queue a fill for the worker, replacing this canvas's fill still in the queue, and start
    /// the worker if there is none.
    /// </summary>
    private void Start(FillJob job)
    {
        // Started is the point AwaitSettleCommit waits for a commit after.
        job.Started = Stopwatch.GetTimestamp();
        FillJob superseded = null;
        // After StopFill, a job ends at once and never reaches the queue.
        if (_fillStop)
        {
            job.State = "stopped";
            Free(job);
            job.Ended.Set();
            return;
        }
        try
        {
            lock (FillQueueLock)
            {
                // The queue holds at most one job per canvas: a newer job replaces the one still
                // waiting, and a job already running stops on its own through its generation.
                int i = FillQueue.FindIndex(q => ReferenceEquals(q.Owner, this));
                if (i >= 0)
                {
                    superseded = FillQueue[i];
                    FillQueue.RemoveAt(i);
                }
                FillQueue.Add(job);
                if (_fillWorker == null)
                {
                    var w = new Thread(FillLoop)
                    {
                        IsBackground = true, Priority = ThreadPriority.BelowNormal,
                        Name = "cymelor canvas fill",
                    };
                    w.Start();
                    _fillWorker = w;
                }
            }
            // Wakes the worker if it is waiting on an empty queue.
            FillWake.Set();
        }
        catch (Exception exc)
        {
            // If the thread could not start, the job is taken back out of the queue, reported,
            // freed and ended here.
            lock (FillQueueLock)
                FillQueue.Remove(job);
            job.State = "not started (" + exc.GetType().Name + ")";
            Report(job, "its thread could not start (" + exc.GetType().Name + ")");
            Free(job);
            job.Ended.Set();
        }
        // The replaced job is ended outside the lock so anyone waiting on Ended sees it finished.
        if (superseded != null)
        {
            superseded.State = "stopped";
            Free(superseded);
            superseded.Ended.Set();
        }
    }

    /// <summary>
    /// Stop the fill worker: the queued fills are dropped and the worker is given 500 ms to end.
    /// </summary>
    internal static void StopFill()
    {
        try
        {
            // The flag is set before the queue is emptied, so a Start racing with this call ends
            // its job at once rather than queueing it.
            _fillStop = true;
            List<FillJob> dropped;
            lock (FillQueueLock)
            {
                dropped = new List<FillJob>(FillQueue);
                FillQueue.Clear();
            }
            foreach (var j in dropped)
            {
                j.State = "stopped";
                Free(j);
                j.Ended.Set();
            }
            // Wakes a waiting worker so it sees the flag and leaves its loop.
            FillWake.Set();
            var w = _fillWorker;
            if (w != null && !w.Join(500))
                Log.Info("Overlay canvas: the fill worker did not end within 500 ms - it stops at "
                    + "its next check and uploads nothing");
            lock (FillQueueLock)
                _fillWorker = null;
        }
        catch (Exception exc)
        {
            Log.Error("Overlay canvas: stopping the fill worker failed", exc);
        }
    }

    /// <summary>Re-allow fills after StopFill.</summary>
    internal static void AllowFill()
    {
        // Only the flag is cleared; the next Start creates a new worker, since StopFill cleared
        // the old one.
        _fillStop = false;
    }

    private static void FillLoop()
    {
        // Jobs are taken first in, first out; an empty queue waits on FillWake, and the loop ends
        // once fills are stopped.
        while (!_fillStop)
        {
            FillJob j = null;
            lock (FillQueueLock)
            {
                if (FillQueue.Count > 0)
                {
                    j = FillQueue[0];
                    FillQueue.RemoveAt(0);
                }
            }
            if (j == null)
            {
                FillWake.WaitOne();
                continue;
            }
            try
            {
                // Fill handles its own failures; this catch keeps the worker alive if anything
                // escapes anyway.
                j.Owner.Fill(j);
            }
            catch { }
        }
    }

    private bool Live(FillJob j)
    {
        // A job is live while fills are allowed and its canvas has not been stopped, held, cleared
        // or drawn again since the job was made.
        return !_fillStop && Volatile.Read(ref _gen) == j.Gen;
    }

    internal bool Requeue(FillJob failed, out int count, out string why)
    {
        count = 0;
        // A job that failed on a lost device is not retried.
        if (failed.Lost)
        {
            why = "the GPU device is gone";
            return false;
        }
        if (!IsCurrent(failed))
        {
            why = "the canvas was drawn again, held or released since";
            return false;
        }
        var behind = new List<(Rectangle Rect, long Key)>();
        // Rectangles whose recorded key is missing or different are forgotten in _drawn and
        // collected; those that did reach the surface are skipped.
        lock (DCompLayer.Gate)
        {
            foreach (var pair in failed.Rects)
            {
                Rectangle r = pair.Rect;
                long k = pair.Key;
                Rectangle rel = Rel(r, failed.E);
                if (!_drawn.TryGetValue(rel, out long h) || h != k)
                {
                    _drawn.Remove(rel);
                    behind.Add((r, k));
                }
            }
        }
        count = behind.Count;
        // Nothing behind counts as success with a count of zero.
        if (behind.Count == 0)
        {
            why = "";
            return true;
        }
        Dictionary<Piece, (Sprite Image, Point At)> sprites;
        try
        {
            // The failed job's sprites were freed when it ended, so they are painted again for the
            // rectangles left.
            sprites = SpritesFor(behind.Select(x => x.Rect), failed.Painted, []);
        }
        catch (Exception exc)
        {
            why = "its labels could not be painted again (" + exc.GetType().Name + ": " + exc.Message + ")";
            return false;
        }
        // The retry keeps the failed job's generation, so a draw since then still stops it, and
        // Requeued lets it skip the wait for a commit.
        var retry = new FillJob
        {
            Owner = this, Gen = failed.Gen, Epoch = DCompLayer.DeviceEpoch, E = failed.E,
            Painted = failed.Painted, Sprites = sprites, Rects = behind, Requeued = true,
        };
        LastFill = retry;
        Start(retry);
        why = "";
        return true;
    }

    private void Fill(FillJob j)
    {
        Bitmap tile = null;
        IntPtr ctx = DCompLayer.D3DContext;
        try
        {
            // The wait also covers a generation change while it runs.
            if (!AwaitSettleCommit(j))
            {
                j.State = "stopped";
                return;
            }
            // One reusable bitmap of a full tile; edge tiles and strips get a bitmap of their own,
            // disposed after upload.
            tile = new Bitmap(Tile, Tile, PixelFormat.Format32bppPArgb);
            var list = new List<Piece>();
            foreach (var (r, k) in j.Rects)
            {
                if (ProbeFillDelayMs > 0)
                    Thread.Sleep(ProbeFillDelayMs);
                // Checked before each rectangle, so a new draw stops this job within one
                // rectangle's paint.
                if (!Live(j)) { j.State = "stopped"; return; }
                list.Clear();
                foreach (var (pc, pr) in j.Painted)
                    if (pr.IntersectsWith(r))
                        list.Add(pc);
                Bitmap bmp = r.Width == Tile && r.Height == Tile
                    ? tile
                    : new Bitmap(r.Width, r.Height, PixelFormat.Format32bppPArgb);
                string err;
                try
                {
                    Paint(bmp, r, list, j.Sprites);
                    ProbeOnPaint?.Invoke(r, bmp);
                    // The rectangle's key is passed, so a successful upload records it in _drawn
                    // and Requeue can tell it is done.
                    err = UploadRect(ctx, bmp, r, j.E, j, k, out double held);
                    if (held > j.HoldMaxMs)
                        j.HoldMaxMs = held;
                    if (held > 1)
                        j.HoldsOver1++;
                }
                finally
                {
                    if (!ReferenceEquals(bmp, tile))
                        bmp.Dispose();
                }
                // A stop is not a failure, so it is not reported.
                if (err == Stopped)
                {
                    j.State = "stopped";
                    return;
                }
                if (err.Length > 0)
                {
                    j.State = "failed: " + err;
                    Report(j, err);
                    return;
                }
                j.Done++;
                j.LastUpload = Stopwatch.GetTimestamp();
            }
            // Checked again so a job stopped after its last upload is not reported as done.
            if (!Live(j)) { j.State = "stopped"; return; }
            j.Ms = (Stopwatch.GetTimestamp() - j.Started) * 1000.0 / Stopwatch.Frequency;
            j.State = "done";
            Interlocked.Increment(ref CleanFills);
            if (_toldFill++ < 5 || _toldFill % 100 == 0)
                Log.Info("Overlay canvas: background fill drew " + j.Done + " rectangles in "
                    + j.Ms.ToString("F0") + " ms (longest gate hold "
                    + j.HoldMaxMs.ToString("F2") + " ms, " + j.HoldsOver1 + " over 1 ms)");
        }
        catch (Exception exc)
        {
            j.State = "failed: " + exc.GetType().Name + ": " + exc.Message;
            try
            {
                Report(j, exc.GetType().Name + ": " + exc.Message);
            }
            catch { }
        }
        finally
        {
            // Runs on every path: the tile bitmap and the job's sprites are released, then Ended
            // is set.
            tile?.Dispose();
            Free(j);
            j.Ended.Set();
        }
    }

    private bool AwaitSettleCommit(FillJob j)
    {
        // A retry does not wait; it only checks that it is still live.
        if (j.Requeued)
            return Live(j);
        var wait = Stopwatch.StartNew();
        // Polls every 4 ms until MirrorGpu.LastCommit passes the job's start timestamp. After
        // OpeningWaitMs it goes on anyway and marks NoOpening, which Describe reports.
        while (Volatile.Read(ref MirrorGpu.LastCommit) <= j.Started)
        {
            if (!Live(j))
                return false;
            if (wait.ElapsedMilliseconds > OpeningWaitMs)
            {
                j.NoOpening = true;
                if (_toldOpening++ < 5 || _toldOpening % 100 == 0)
                    Log.Info("Overlay canvas: no commit within " + OpeningWaitMs + " ms of the settle's "
                        + "Draw - the fill goes on without it (what the settle trimmed is let go at "
                        + "the next commit)");
                break;
            }
            Thread.Sleep(4);
        }
        return Live(j);
    }

    private void Report(FillJob j, string why)
    {
        j.Failed = why;
        if (_toldFail++ < 5 || _toldFail % 100 == 0)
            Log.Info("Overlay canvas: the background fill failed at " + j.Done + "/" + j.Rects.Count
                + " rectangles - " + why + (j.Lost ? " (the GPU device is gone)" : ""));
        // Queued for the caller, who decides whether to Requeue; Lost tells whether a retry can
        // work.
        Failures.Enqueue(new FillFailure { Canvas = this, Job = j, Why = why });
    }

    private static void Free(FillJob j)
    {
        foreach (var s in j.Sprites.Values)
            s.Image.Release();
        j.Sprites.Clear();
    }

    private void Stop()
    {
        // Raising the generation under the gate keeps an upload already holding the gate from
        // being judged against the old value.
        lock (DCompLayer.Gate)
            _gen++;
        return;
    }

    private static void Paint(Bitmap bmp, Rectangle r, List<Piece> list, Dictionary<Piece, (Sprite Image, Point At)> sprites)
    {
        using (var g = Graphics.FromImage(bmp))
        {
            // The bitmap is cleared to transparent first, since reused bitmaps keep earlier
            // pixels. The translation maps surface coordinates onto the bitmap, so r's corner
            // lands at 0,0.
            g.Clear(Color.Transparent);
            OverlaySource.Rasterise(g);
            g.TranslateTransform(-r.Left, -r.Top);
            foreach (var pc in list)
            {
                // With a sprite map, a main-only piece is copied from its sprite one to one with
                // nearest-neighbour sampling, or skipped if it has no sprite there. Without a map,
                // every piece paints itself.
                if (sprites != null && pc.MainOnly)
                {
                    if (sprites.TryGetValue(pc, out var sprite))
                    {
                        InterpolationMode im = g.InterpolationMode;
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        Bitmap sb = sprite.Image.B;
                        g.DrawImage(sb, new Rectangle(sprite.At.X, sprite.At.Y, sb.Width, sb.Height),
                            0, 0, sb.Width, sb.Height, GraphicsUnit.Pixel);
                        g.InterpolationMode = im;
                    }
                    continue;
                }
                pc.Paint(g);
            }
        }
        return;
    }

    /// <summary>
    /// Upload a painted rectangle to the surface under the gate. A background fill only tries for
    /// the gate, and gives up as soon as its canvas has been drawn again or fills are stopped.
    /// </summary>
    private string UploadRect(IntPtr ctx, Bitmap bmp, Rectangle r, Rectangle e, FillJob job, long? key, out double heldMs)
    {
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, r.Width, r.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            return UploadRaw(ctx, data.Scan0, data.Stride, r, e, job, key, out heldMs);
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    private string UploadRaw(IntPtr ctx, IntPtr at, int stride, Rectangle r, Rectangle e,
        FillJob job, long? key, out double heldMs)
    {
        heldMs = 0;
        // Draw's thread waits for the gate. A fill job only tries for it, yielding for the first
        // 50 tries and then sleeping 1 ms, and gives up with Stopped once its generation is gone.
        if (job == null)
            Monitor.Enter(DCompLayer.Gate);
        else
        {
            for (int spins = 0; !Monitor.TryEnter(DCompLayer.Gate); spins++)
            {
                if (_fillStop || Volatile.Read(ref _gen) != job.Gen)
                    return Stopped;
                if (spins < 50)
                    Thread.Yield();
                else
                    Thread.Sleep(1);
            }
        }
        try
        {
            // The hold time starts after the gate is taken, so it measures the time spent holding
            // the gate, not the wait.
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                // Checked again under the gate because Stop takes the gate too; once held, a job
                // still current cannot be superseded mid-upload.
                if (job != null && (_fillStop || Volatile.Read(ref _gen) != job.Gen))
                    return Stopped;
                int hr;
                IntPtr sh = IntPtr.Zero;
                int back = 0, user = 0;
                bool fault = FaultHr != 0;
                if (fault)
                {
                    hr = FaultHr;
                    FaultHr = 0;
                }
                else
                    hr = MirrorGpu.BeginDraw(_vs, r.Left - e.Left, r.Top - e.Top,
                        r.Right - e.Left, r.Bottom - e.Top, out sh, out back, out user);
                if (hr != 0)
                    return Fail("drawing the canvas", hr, job);
                try
                {
                    MirrorGpu.Upload(ctx, sh, back, user, r.Width, r.Height, at, stride);
                }
                finally
                {
                    // EndDraw runs after every successful BeginDraw, even when the upload throws.
                    MirrorGpu.Release(ref sh);
                    hr = MirrorGpu.EndDraw(_vs);
                }
                if (hr != 0)
                    return Fail("ending a canvas draw", hr, job);
                // A key is recorded only for a whole rectangle; partial near uploads pass none, so
                // they stay unrecorded.
                if (key is long k)
                    _drawn[Rel(r, e)] = k;
                return "";
            }
            finally
            {
                heldMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            }
        }
        finally
        {
            Monitor.Exit(DCompLayer.Gate);
        }
    }

    /// <summary>
    /// A 1x1 surface of one premultiplied colour, kept per colour, that a fill visual stretches
    /// over its rectangle.
    /// </summary>
    private IntPtr SolidOf(IntPtr dev, IntPtr ctx, Color c, out string error)
    {
        error = "";
        // Two caches: ARGB to premultiplied value, then premultiplied value to content.
        int key = c.ToArgb();
        if (!Premul.TryGetValue(key, out int bgra))
            Premul[key] = bgra = Premultiplied(c);
        if (_solid.TryGetValue(bgra, out IntPtr content))
            return content;
        int hr = MirrorGpu.DCreateSurfacePremultiplied(dev, 1, 1, out content);
        if (hr != 0)
        {
            error = Fail("a fill's surface", hr);
            return IntPtr.Zero;
        }
        IntPtr one = Marshal.AllocHGlobal(4);
        try
        {
            // One pixel in the premultiplied value's byte order, uploaded with a 4-byte stride
            // under the gate.
            Marshal.WriteInt32(one, bgra);
            lock (DCompLayer.Gate)
            {
                IntPtr sh = IntPtr.Zero;
                int back = 0, user = 0;
                if (FaultHr != 0)
                {
                    hr = FaultHr;
                    FaultHr = 0;
                }
                else
                    hr = MirrorGpu.BeginDraw(content, 0, 0, 1, 1, out sh, out back, out user);
                if (hr != 0)
                {
                    error = Fail("drawing a fill", hr);
                    return IntPtr.Zero;
                }
                try
                {
                    MirrorGpu.Upload(ctx, sh, back, user, 1, 1, one, 4);
                }
                finally
                {
                    MirrorGpu.Release(ref sh);
                    hr = MirrorGpu.EndDraw(content);
                }
                if (hr != 0)
                {
                    error = Fail("ending a fill's draw", hr);
                    return IntPtr.Zero;
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(one);
            // On any error the new content is released; only a successful content is stored in
            // _solid.
            if (error.Length > 0)
                MirrorGpu.Release(ref content);
        }
        if (content != IntPtr.Zero)
            _solid[bgra] = content;
        return content;
    }

    private static readonly Dictionary<int, int> Premul = [];

    /// <summary>What one pixel of a colour becomes once premultiplied.</summary>
    internal static int Premultiplied(Color c)
    {
        // The colour is filled over a 4x4 bitmap with the same settings Paint uses, and the pixel
        // at 1,1 is read, so the fill's colour matches what painting it would give.
        using var one = new Bitmap(4, 4, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(one))
        {
            OverlaySource.Rasterise(g);
            using var brush = new SolidBrush(c);
            g.FillRectangle(brush, 0, 0, 4, 4);
        }
        BitmapData d = one.LockBits(new Rectangle(1, 1, 1, 1),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            return Marshal.ReadInt32(d.Scan0);
        }
        finally
        {
            one.UnlockBits(d);
        }
    }

    /// <summary>
    /// Adds this canvas's contents with their placement, each with a reference of its own for the
    /// caller: every fill with its rectangle, then the surface at the box's corner.
    /// </summary>
    internal void Parts(List<(IntPtr T, int X, int Y, float W, float H)> into)
    {
        // Nothing is added before a draw has placed the canvas. The caller gets one reference to
        // each entry and must release it; the surface entry carries zero width and height.
        if (!Placed)
            return;
        foreach (var (content, r) in _fillParts)
        {
            Marshal.AddRef(content);
            into.Add((content, r.Left, r.Top, r.Width, r.Height));
        }
        if (_vs != IntPtr.Zero)
        {
            Marshal.AddRef(_vs);
            into.Add((_vs, Box.Left, Box.Top, 0f, 0f));
        }
        return;
    }

    /// <summary>
    /// A new visual showing the content at x, y - scaled by sx, sy when sx is positive.
    /// </summary>
    internal static int Copy(IntPtr device, IntPtr content, int x, int y,
        float sx, float sy, out IntPtr visual)
    {
        int h = MirrorGpu.DCreateVisual(device, out visual);
        if (h != 0)
        {
            visual = IntPtr.Zero;
            return h;
        }
        h = MirrorGpu.VContent(visual, content);
        if (h != 0)
            return h;
        // With sx of zero or less, the visual is only offset; otherwise a matrix scales it by sx,
        // sy and moves it to x, y.
        if (sx <= 0)
            return MirrorGpu.VOffset(visual, x, y);
        h = MirrorGpu.VBorder(visual, 0);
        if (h == 0)
            h = MirrorGpu.VMatrix(visual, new MirrorGpu.Matrix3x2
            {
                M11 = sx, M22 = sy, M31 = x, M32 = y,
            });
        return h;
    }

    /// <summary>
    /// Stop any fill of this canvas and hold it until the next Draw.
    /// </summary>
    internal void Hold()
    {
        // Stopping first makes any running fill give up; the next Draw may then rebuild the
        // surface fresh.
        Stop();
        _held = true;
        return;
    }

    internal void Clear()
    {
        // Stops any fill, then empties the surface, keys, sprite cache, locations and fill
        // visuals. The surface object, its visual and the solid colours remain for the next draw.
        Stop();
        _held = false;
        Placed = false;
        _nearBmp?.Dispose();
        _nearBmp = null;
        ReleaseSpriteCache();
        _lastLoc = new Dictionary<long, Point?>();
        try
        {
            lock (DCompLayer.Gate)
            {
                _drawn.Clear();
                if (_vs != IntPtr.Zero)
                    MirrorGpu.VsTrimAll(_vs);
            }
            if (_root != IntPtr.Zero)
                MirrorGpu.VRemoveAll(_root);
        }
        catch { }
        ReleaseFills();
        return;
    }

    private void ReleaseFills()
    {
        // Each visual is released through a copy, because Release takes its argument by reference.
        foreach (IntPtr v in _fillVis)
        {
            IntPtr vc = v;
            MirrorGpu.Release(ref vc);
        }
        _fillVis.Clear();
        _fillParts.Clear();
        return;
    }

    public void Dispose()
    {
        // Stops the fill first so the worker abandons this canvas at its next check, then releases
        // every GPU object, the bitmap and the cached sprites.
        Stop();
        _held = false;
        Placed = false;
        try
        {
            if (_root != IntPtr.Zero)
                MirrorGpu.VRemoveAll(_root);
        }
        catch { }
        ReleaseFills();
        MirrorGpu.Release(ref _vsVis);
        MirrorGpu.Release(ref _vs);
        foreach (IntPtr c in _solid.Values)
        {
            IntPtr cc = c;
            MirrorGpu.Release(ref cc);
        }
        _solid.Clear();
        MirrorGpu.Release(ref _root);
        _nearBmp?.Dispose();
        _nearBmp = null;
        ReleaseSpriteCache();
        lock (DCompLayer.Gate)
            _drawn.Clear();
        return;
    }

    internal string Describe()
    {
        // The fill part shows done with its time and longest gate hold, or otherwise how many of
        // the far rectangles were uploaded.
        return !Placed
            ? "canvas=none"
            : "canvas=[" + Box.Left + "," + Box.Top + " " + Box.Width + "x" + Box.Height + "] "
                + "planned=" + Planned + " kept=" + Kept + " near=" + Updates + " far=" + FarN
                + (NewSurface ? " new_surface(\"" + FreshWhy + "\")" : "")
                + " tiles=" + TilesN + " strips=" + StripsN + " fills=" + Fills + " mb=" + (Spent / 1048576.0).ToString("F1")
                + (Skipped > 0 ? " skipped=" + Skipped : "")
                + (PiecesCut > 0 ? " pieces_cut=" + PiecesCut + "/" + PiecesN : "")
                + (Clamped ? " clamped_from=" + Wanted.Width + "x" + Wanted.Height : "")
                + (FillsPainted > 0 ? " fills_painted=" + FillsPainted : "")
                + (Sprites > 0 ? " sprites=" + Sprites
                        + (SpriteHits > 0 ? "(cached " + SpriteHits + ")" : "")
                    : "")
                + (LastFill?.NoOpening == true ? " no_opening_commit" : "")
                + " main_ms=" + MainMs.ToString("F1")
                + " draw_ms=" + DrawMs.ToString("F1") + " upload_ms=" + UploadMs.ToString("F1")
                + " sprite_ms=" + SpriteMs.ToString("F1")
            + (LastFill != null
                ? " fill=" + LastFill.State
                    + (LastFill.State == "done"
                        ? " fill_ms=" + LastFill.Ms.ToString("F0") + " hold_max="
                            + LastFill.HoldMaxMs.ToString("F2")
                        : " " + LastFill.Done + "/" + FarN)
                : "");
    }

    private static long Mix(long h, long v)
    {
        // Folds v's eight bytes into h, lowest byte first: each byte is XORed in, then h is
        // multiplied by the 64-bit prime.
        for (int i = 0; i < 8; i++)
        {
            h ^= (v >> (8 * i)) & 0xff;
            h *= 1099511628211L;
        }
        return h;
    }

    /// <summary>
    /// A key for an item's drawing content, its coordinates taken relative to origin; 0 when the
    /// item cannot be keyed.
    /// </summary>
    internal static long KeyOf(object item, Point origin)
    {
        try
        {
            long h = Fnv;
            Walk(ref h, item, origin, 0);
            // Zero marks an unkeyable item, so a hash that happens to be zero becomes 1.
            return h == 0 ? 1 : h;
        }
        catch (Exception exc)
        {
            // Any exception while walking the item, including the deliberate ones for delegates
            // and depth, makes the item unkeyed.
            KeyFailures++;
            LastKeyError = item.GetType().Name + ": " + exc.GetType().Name + " " + exc.Message;
            return 0;
        }
    }

    /// <summary>Hash a value's graphics-shaping content, recursively.</summary>
    private static void Walk(ref long h, object o, Point origin, int depth)
    {
        switch (o)
        {
            case null:
                // Null contributes a fixed marker so null and missing values differ in the hash.
                Both(ref h, 126);
                return;
            // The length goes in first so adjoining strings cannot run together.
            case string s:
                Both(ref h, s.Length);
                foreach (char c in s)
                    Both(ref h, c);
                return;
            // Points and rectangle corners are hashed relative to origin; widths and heights are
            // not shifted.
            case PointF p:
                Coord(ref h, p.X, origin.X);
                Coord(ref h, p.Y, origin.Y);
                return;
            case RectangleF r:
                Coord(ref h, r.X, origin.X);
                Coord(ref h, r.Y, origin.Y);
                Coord(ref h, r.Width, 0);
                Coord(ref h, r.Height, 0);
                return;
            // A float is widened to double, so equal float and double values hash alike.
            case float f:
                Both(ref h, BitConverter.DoubleToInt64Bits(f));
                return;
            case double d:
                Both(ref h, BitConverter.DoubleToInt64Bits(d));
                return;
            case Color c:
                Both(ref h, c.ToArgb());
                return;
            case bool b:
                Both(ref h, b ? 3 : 2);
                return;
            case Enum e:
                Both(ref h, Convert.ToInt64(e, CultureInfo.InvariantCulture));
                return;
            // Other primitives (integers, chars) are hashed by their Int64 value.
            case IConvertible ic when o.GetType().IsPrimitive:
                Both(ref h, ic.ToInt64(null));
                return;
            // Delegates cannot be compared by content, so an item holding one cannot be keyed.
            case Delegate:
                throw new InvalidOperationException("a delegate cannot be keyed");
        }
        Type t = o.GetType();
        // Nesting beyond 8 levels makes the item unkeyable rather than risking cycles.
        if (depth >= 8)
            throw new InvalidOperationException("too deep to key");
        // The type name's string hash separates types with alike fields; string hashes vary
        // between processes in .NET, so keys hold within one run only.
        Both(ref h, t.FullName?.GetHashCode() ?? 0);
        // A sequence hashes each item and then the count.
        if (o is IEnumerable seq)
        {
            long n = 0;
            foreach (object v in seq)
            {
                Walk(ref h, v, origin, depth + 1);
                n++;
            }
            Both(ref h, n);
            return;
        }
        FieldInfo[] fields;
        // Every instance field, public or not, of the type and its base types is read by
        // reflection; the list is cached per type under a lock.
        lock (KeyFields)
            if (!KeyFields.TryGetValue(t, out fields))
            {
                var f = new List<FieldInfo>();
                for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                    f.AddRange(b.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                KeyFields[t] = fields = [.. f];
            }
        foreach (FieldInfo field in fields)
            Walk(ref h, field.GetValue(o), origin, depth + 1);
    }

    private static void Both(ref long h, long v)
    {
        h = Mix(h, v);
    }

    /// <summary>
    /// A key for a straight line's points as drawn in r: each point's position along the line,
    /// and its position across clamped to r widened by margin, both relative to r.
    /// </summary>
    internal static long StraightKey(Rectangle r, bool vertical,
            PointF[] pts, long look, float margin)
    {
        // The look value and the direction go first, so different styles or orientations never
        // share a key.
        long h = Mix(Fnv, look);
        Both(ref h, vertical ? 1 : 2);
        // For a vertical line, Y is clamped to r's top and bottom widened by margin and taken from
        // r.Top, while X is taken from r.Left unclamped. For example, with r from 0 to 256 and
        // margin 2, points at y -500 and -900 both hash as -2, so changes beyond the margin leave
        // the key alone.
        float lo = (vertical ? r.Top : r.Left) - margin;
        float hi = (vertical ? r.Bottom : r.Right) + margin;
        foreach (var p in pts)
        {
            float along = vertical ? p.X : p.Y;
            float pos = vertical ? p.Y : p.X;
            Coord(ref h, along, vertical ? r.Left : r.Top);
            Coord(ref h, pos < lo ? lo : pos > hi ? hi : pos,
                vertical ? r.Top : r.Left);
        }
        return h != 0 ? h : 1;
    }

    private static void Coord(ref long h, float v, int origin)
    {
        // The offset from origin is hashed as double bits. From a magnitude of 16384 up, the sign
        // and exponent of the absolute value are also mixed in, so equal offsets in different
        // binary ranges get different keys.
        long p = BitConverter.DoubleToInt64Bits((double)v - origin);
        long s = Math.Abs(v) < 16384f ? 0 : BitConverter.DoubleToInt64Bits(v) >> 52;
        h = Mix(Mix(h, p), s);
    }

    /// <summary>
    /// Whether the pieces whose key occurs once mostly moved by the same offset as the extent since
    /// the last draw.
    /// </summary>
    private bool MovedWith(IReadOnlyList<Piece> pieces, Rectangle e)
    {
        Point shift = new(e.Left - Box.Left, e.Top - Box.Top);
        // Only keys that occur once in this draw and had a single location last time vote, each
        // with its own shift.
        var seen = new Dictionary<long, int>();
        foreach (var pc in pieces)
            if (pc.Key != 0)
                seen[pc.Key] = seen.TryGetValue(pc.Key, out int n) ? n + 1 : 1;
        var counts = new Dictionary<Point, int>();
        foreach (var pc in pieces)
        {
            if (pc.Key == 0 || seen[pc.Key] > 1 || !_lastLoc.TryGetValue(pc.Key, out var from) || from is not Point loc)
                continue;
            Point cur = Outward(pc.Footprint).Location;
            Point dx = new(cur.X - loc.X, cur.Y - loc.Y);
            counts[dx] = counts.TryGetValue(dx, out int c) ? c + 1 : 1;
        }
        if (counts.Count == 0)
            return false;
        // True only when the extent's shift is the most common shift, even if tied. For example,
        // ten pieces shifted 0,256 with the extent and two shifted 5,0 gives true. No votes gives
        // false.
        int best = counts.Values.Max();
        return counts.TryGetValue(shift, out int at) && at == best;
    }

    private static Rectangle Rel(Rectangle r, Rectangle e)
    {
        return new Rectangle(r.X - e.X, r.Y - e.Y, r.Width, r.Height);
    }

    /// <summary>What one rectangle is estimated to cost; a strip also pays for each tile it is first to touch.</summary>
    internal static long Cost(Rectangle r, bool strip, Rectangle e, HashSet<long> touched)
    {
        // Tile rows and columns the rectangle spans, relative to e.
        int x0 = (r.Left - e.Left) / Tile, x1 = (r.Right - 1 - e.Left) / Tile;
        int y0 = (r.Top - e.Top) / Tile, y1 = (r.Bottom - 1 - e.Top) / Tile;
        // A strip costs StripPerTile for each tile it spans, plus StripNewTile for each tile no
        // earlier rectangle in this pass touched; order therefore changes the total.
        if (strip)
        {
            long n = 0;
            for (int ty = y0; ty <= y1; ty++)
                for (int tx = x0; tx <= x1; tx++)
                    n += StripPerTile + (touched.Add(((long)ty << 32) | (uint)tx) ? StripNewTile : 0);
            return n;
        }
        // A tile marks its tiles as touched so a strip over them later pays less.
        for (int ty = y0; ty <= y1; ty++)
            for (int tx = x0; tx <= x1; tx++)
                touched.Add(((long)ty << 32) | (uint)tx);
        // Width is rounded up to 16 and height to 8, times 4 bytes and 1.45, at least 17408, plus
        // 1024. A full 256x256 tile gives 262144 * 1.45 = 380108, plus 1024 is 381132.
        long w = (r.Width + 15) / 16 * 16, h = (r.Height + 7) / 8 * 8;
        return Math.Max(17408L, (long)(w * h * 4 * 1.45)) + 1024;
    }

    /// <summary>
    /// What the surface may hold of the trace's extent: all of a side that fits MaxSide, otherwise
    /// MaxSide of it around the middle of the shown cells.
    /// </summary>
    internal static Rectangle Clamp(Rectangle extent, Rectangle shown)
    {
        // Each axis is clamped on its own, so a long but narrow extent is cut on one axis only.
        if (extent.IsEmpty)
            return Rectangle.Empty;
        var (l, r) = ClampSpan(extent.Left, extent.Right, shown.Left, shown.Right);
        var (t, b) = ClampSpan(extent.Top, extent.Bottom, shown.Top, shown.Bottom);
        return Rectangle.FromLTRB(l, t, r, b);
    }

    internal static (int Lo, int Hi) ClampSpan(int lo, int hi, int sLo, int sHi)
    {
        if (hi - lo <= MaxSide)
            return (lo, hi);
        // A span longer than MaxSide keeps MaxSide of it centred on the shown cells, slid back
        // inside the extent. With 0..1,200,000 and shown 900,000..901,000 the centre is 900,500,
        // giving 650,500..1,150,500. With shown 1,190,000..1,195,000, the end hits 1,200,000 and
        // the start moves back to 700,000.
        int mid = (sLo + sHi) / 2;
        int start = Math.Max(lo, mid - MaxSide / 2);
        int end = Math.Min(hi, start + MaxSide);
        return (end - MaxSide < lo ? lo : end - MaxSide, end);
    }

    private static int FloorTo(int v)
    {
        // Rounds down to a multiple of Tile, toward negative infinity for negative values; CeilTo
        // rounds up.
        return (int)Math.Floor(v / (double)Tile) * Tile;
    }

    private static int CeilTo(int v)
    {
        return (int)Math.Ceiling(v / (double)Tile) * Tile;
    }

    /// <summary>A rectangle's outward-rounded int bounds.</summary>
    internal static Rectangle Outward(RectangleF r)
    {
        // Floors the left and top edges and ceils the right and bottom, so the integer rectangle
        // covers every partly covered pixel.
        return Rectangle.FromLTRB((int)Math.Floor(r.Left), (int)Math.Floor(r.Top),
            (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
    }

    /// <summary>True when the rectangle has whole-pixel edges and is at least one pixel each way.</summary>
    internal static bool Whole(RectangleF r)
    {
        return r.Width >= 1f && r.Height >= 1f && Near(r.Left) && Near(r.Top)
            && Near(r.Right) && Near(r.Bottom);
    }

    private static bool Near(float v)
    {
        // An edge counts as whole when it lies within 0.001 of an integer.
        return Math.Abs(v - Math.Round(v)) < 1e-3;
    }

    /// <summary>Squared distance between two rectangles (0 when they touch or overlap).</summary>
    private static long Dist(Rectangle a, Rectangle b)
    {
        // An empty second rectangle counts as touching, so every rectangle then falls in the first
        // budget pass.
        if (b.IsEmpty)
            return 0;
        long dx = Math.Max(0, Math.Max(b.Left - a.Right, a.Left - b.Right));
        long dy = Math.Max(0, Math.Max(b.Top - a.Bottom, a.Top - b.Bottom));
        return dx * dx + dy * dy;
    }

    private string Fail(string what, int hr, FillJob job = null)
    {
        // These result codes mark device loss: on the job for a background upload, or on the
        // canvas otherwise; Requeue refuses a lost job.
        if ((uint)hr is 0x887A0005 or 0x887A0006 or 0x887A0007 or 0x887A0020)
        {
            if (job != null)
                job.Lost = true;
            else
                DeviceLost = true;
        }
        // The text ends with the code as eight hex digits and DCompLayer's explanation.
        return what + " 0x" + hr.ToString("X8") + DCompLayer.Explain(hr);
    }

    /// <summary>
    /// Outward footprint corner of each keyed piece at the last placed draw, null for keys that
    /// occurred more than once.
    /// </summary>
    private Dictionary<long, Point?> _lastLoc = [];
    public SheetCanvas()
    {
    }

    /// <summary>
    /// Sprites kept between draws, keyed by piece key, clipped size and clip offset;
    /// PruneSpriteCache drops those a draw did not use.
    /// </summary>
    private readonly Dictionary<(long, int, int, int, int), Sprite> _spriteCache = [];

    /// <summary>
    /// Static, so failures of every canvas share one queue.
    /// </summary>
    private static readonly ConcurrentQueue<FillFailure> Failures = new();
    private static readonly object FillQueueLock = new();
    /// <summary>
    /// Guarded by FillQueueLock; holds at most one job per canvas.
    /// </summary>
    private static readonly List<FillJob> FillQueue = [];
    private static readonly AutoResetEvent FillWake = new(false);
    private static readonly Dictionary<Type, FieldInfo[]> KeyFields = [];

    /// <summary>
    /// Which tiles of a footprint the plan may reach: every tile of the near band, and around the
    /// shown cells as many tiles as the budget holds, fewer the farther a row lies off the shown rows.
    /// </summary>
    private sealed class Reach
    {
        /// <summary>
        /// Tile indices relative to e: _c is the shown cells, _n the near band, and _s the shown
        /// cells clipped to the current footprint.
        /// </summary>
        private readonly int _cx0;
        private readonly int _cx1;
        private readonly int _cy0;
        private readonly int _cy1;
        /// <summary>
        /// The near range starts empty, low above high, and stays so when there is no near band.
        /// </summary>
        private readonly int _nx0 = 1;
        private readonly int _nx1;
        private readonly int _ny0 = 1;
        private readonly int _ny1;
        private readonly int _lastCol;
        private readonly int _lastRow;
        private readonly bool _lastColFull;
        private readonly bool _lastRowFull;
        /// <summary>
        /// How many full tiles the budget buys, plus one; it limits how far from the shown cells a
        /// footprint reaches.
        /// </summary>
        private readonly long _k;
        private int _tx0;
        private int _tx1;
        private int _ty0;
        private int _ty1;
        private int _sx0;
        private int _sx1;
        private int _sy0;
        private int _sy1;
        private int _cb;
        private bool _rowWhole;

        internal Reach(Rectangle e, Rectangle core, Rectangle nb, long budget)
        {
            _cx0 = FloorDiv(core.Left - e.Left);
            _cx1 = FloorDiv(core.Right - 1 - e.Left);
            _cy0 = FloorDiv(core.Top - e.Top);
            _cy1 = FloorDiv(core.Bottom - 1 - e.Top);
            if (!nb.IsEmpty)
            {
                _nx0 = FloorDiv(nb.Left - e.Left);
                _nx1 = FloorDiv(nb.Right - 1 - e.Left);
                _ny0 = FloorDiv(nb.Top - e.Top);
                _ny1 = FloorDiv(nb.Bottom - 1 - e.Top);
            }
            // A partial last column or row is exempt from some limits below.
            _lastCol = (e.Width - 1) / Tile;
            _lastRow = (e.Height - 1) / Tile;
            _lastColFull = e.Width % Tile == 0;
            _lastRowFull = e.Height % Tile == 0;
            // With the 100 MB default, one tile costs 381132 bytes and 104857600 / 381132 = 275,
            // so _k is 276.
            long tile = Cost(new Rectangle(0, 0, Tile, Tile), false, new Rectangle(0, 0, Tile, Tile), new HashSet<long>());
            _k = Math.Max(0L, budget) / tile + 1;
        }

        private static int FloorDiv(int v)
        {
            return (int)Math.Floor(v / (double)Tile);
        }

        private static int Clip(int v, int lo, int hi)
        {
            return v < lo ? lo : v > hi ? hi : v;
        }

        internal void Footprint(int tx0, int tx1, int ty0, int ty1, out int ry0, out int ry1)
        {
            _tx0 = tx0;
            _tx1 = tx1;
            _ty0 = ty0;
            _ty1 = ty1;
            _sx0 = Clip(_cx0, tx0, tx1);
            _sx1 = Clip(_cx1, tx0, tx1);
            _sy0 = Clip(_cy0, ty0, ty1);
            _sy1 = Clip(_cy1, ty0, ty1);
            ry0 = ty0;
            ry1 = ty1;
            // A footprint whose last column is a partial last column of the extent keeps all its
            // rows.
            if (tx1 == _lastCol && !_lastColFull)
                return;
            // Rows more than _k away from the shown rows are dropped, but rows in the near band
            // that overlap the footprint are kept.
            ry0 = (int)Math.Max(ty0, _sy0 - _k);
            ry1 = (int)Math.Min(ty1, _sy1 + _k);
            if (_ny0 <= _ny1 && _ny1 >= ty0 && _ny0 <= ty1)
            {
                ry0 = Math.Min(ry0, Math.Max(ty0, _ny0));
                ry1 = Math.Max(ry1, Math.Min(ty1, _ny1));
            }
        }

        internal void Row(int ty, out int lo, out int hi)
        {
            // _cb is the row's distance in tiles from the shown rows, and Reaches reads it for the
            // same row.
            _cb = ty < _sy0 ? _sy0 - ty : ty > _sy1 ? ty - _sy1 : 0;
            _rowWhole = ty != _lastRow || _lastRowFull;
            long reach = long.MaxValue / 4;
            if (_rowWhole)
                reach = _k;
            // The reach shrinks with distance: with _k 276, a row 4 tiles off the shown rows
            // reaches 69 columns either side. A partial last row has no limit of its own, but
            // distance still divides it.
            if (_cb > 0)
                reach = Math.Min(reach, _k / _cb);
            lo = (int)Math.Max(_tx0, _sx0 - reach);
            hi = (int)Math.Min(_tx1, _sx1 + reach);
            if (ty >= _ny0 && ty <= _ny1 && _nx1 >= _tx0 && _nx0 <= _tx1)
            {
                lo = Math.Min(lo, Math.Max(_tx0, _nx0));
                hi = Math.Max(hi, Math.Min(_tx1, _nx1));
            }
        }

        internal bool Reaches(int tx, int ty)
        {
            // Near-band tiles always count; others must satisfy column distance times row distance
            // at most _k. With _k 276, a tile 10 columns and 20 rows away passes (200), and one 20
            // by 20 away does not (400).
            if (tx >= _nx0 && tx <= _nx1 && ty >= _ny0 && ty <= _ny1)
                return true;
            long dx = tx < _sx0 ? _sx0 - tx : tx > _sx1 ? tx - _sx1 : 0;
            bool colWhole = tx != _lastCol || _lastColFull;
            if (_rowWhole && dx > _k)
                return false;
            if (colWhole && _cb > _k)
                return false;
            return dx * _cb <= _k;
        }

        /// <summary>How far a rectangle lies from the shown cells, squared; a side away from where the view is heading counts double.</summary>
        internal static long Key(Rectangle r, Rectangle core, Point ahead)
        {
            if (core.IsEmpty)
                return 0;
            long dx = Math.Max(0, Math.Max(core.Left - r.Right, r.Left - core.Right));
            long dy = Math.Max(0, Math.Max(core.Top - r.Bottom, r.Top - core.Bottom));
            // A gap on the side opposite the heading counts double: with ahead 1,0, a rectangle 3
            // px left of the shown cells scores 6 squared, 36.
            if (dx > 0 && ahead.X != 0 && (r.Left >= core.Right ? 1 : -1) != ahead.X)
                dx *= 2;
            if (dy > 0 && ahead.Y != 0 && (r.Top >= core.Bottom ? 1 : -1) != ahead.Y)
                dy *= 2;
            return dx * dx + dy * dy;
        }
    }
}
