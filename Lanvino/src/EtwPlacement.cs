/*
 * Turns scroll records from a ScrollFeed into pixel offsets of a scrolling pane from its resting
 * position. Seed matches the feed's latest records against the pane's measured geometry. It keeps
 * every layer whose viewport has the pane's size in some unit and whose last record sits at the
 * grid's first cell. If no layer qualifies, it builds an unbound placement that Bind completes
 * later. Each frame, Resolve waits until the feed has read past the frame's shifted time, picks
 * the layer that moved, matches a sample and scales its distance from the rest. Earlier, Next and
 * Between then gather neighbouring samples for a resolved layer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Lanvino
{
    /// <summary>
    /// The arrays _handles, _v0x, _v0y, _v0w and _ch0 run in parallel, one slot per layer. Bind
    /// replaces all of them at once with one-element arrays.
    /// </summary>
    internal sealed class EtwPlacement
    {
        /// <summary>
        /// Layout geometry of the pane as measured from its rows and columns. Seed divides Zoom by
        /// 100, so it is a percentage, and it treats a NaN origin as not yet measured. The Boundary
        /// values are used only when Frozen is set.
        /// </summary>
        internal readonly struct GridRest
        {
            internal readonly double OriginX, OriginY, PartX, PartY, BoundaryX, BoundaryY;
            internal readonly double PaneW, PaneH, FirstColW, FirstRowH, Zoom;
            internal readonly bool Frozen;

            internal GridRest(
                double originX, double originY, double partX, double partY,
                double boundaryX, double boundaryY,
                double paneW, double paneH, double firstColW, double firstRowH,
                double zoom, bool frozen)
            {
                OriginX = originX; OriginY = originY;
                PartX = partX; PartY = partY;
                BoundaryX = boundaryX; BoundaryY = boundaryY;
                PaneW = paneW; PaneH = paneH;
                FirstColW = firstColW; FirstRowH = firstRowH;
                Zoom = zoom; Frozen = frozen;
            }
        }

        private readonly ScrollFeed _feed;
        /// <summary>
        /// Resolve copies this reference once before reading it, because Bind can swap in a new
        /// array.
        /// </summary>
        private volatile uint[] _handles;
        /// <summary>
        /// Rest values per layer, in record units; an offset is the unit times the distance of a
        /// record from its rest.
        /// </summary>
        private double[] _v0x, _v0y, _v0w;
        /// <summary>
        /// The change counter of each layer at seed time. PickLayer ignores a layer whose counter
        /// still equals this value.
        /// </summary>
        private long[] _ch0;
        /// <summary>
        /// Not null only from the geometry-based constructor until Bind succeeds.
        /// </summary>
        private Unbound _unbound;
        /// <summary>
        /// Counts matches that became Value only after Resolve polled again for them.
        /// </summary>
        private static int _waited;
        internal static int Waited => _waited;

        /// <summary>
        /// Reads without waiting or binding: returns 1 with offsets when the shifted frame time is
        /// matched, 0 when the feed has not yet begun a pass beyond that window, and -1 when the
        /// feed was replaced, the layers disagree, no layer is bound, or the match fate is neither
        /// Value nor VectorBlend.
        /// </summary>
        internal int RecordAt(long frameQpc, out double sx, out double sy)
        {
            sx = sy = 0;
            if (!ReferenceEquals(ScrollFeed.Current, _feed))
                return -1;
            // Example: with ShiftMs 0 on a frozen pane, t lies 5.5 ms before the frame. At a 10
            // MHz stopwatch, that gives t = frameQpc - 55000.
            long t = frameQpc + (long)((ShiftMs + (_frozen ? FrozenShiftMs : 0)) * TicksPerMs);
            long lead = (long)(LeadMs * TicksPerMs);
            // Records up to t + lead are complete only once a read pass began after that time, so
            // an earlier pass gives "not yet".
            if (_feed.LastPassBeganQpc <= t + lead)
                return 0;
            int layer = PickLayer();
            if (layer < 0)
                return -1;
            var f = _feed.Match(_handles[layer], new[] { _handles[layer] }, t, lead, out EtwSample e);
            if (f != EtwFate.Value && f != EtwFate.VectorBlend)
                return -1;
            sx = Kx * (e.X - _v0x[layer]);
            sy = Ky * (e.Y - _v0y[layer]);
            return 1;
        }

        /// <summary>
        /// Returns an empty map for frozen panes and before Bind, when there are no handles.
        /// </summary>
        internal Dictionary<uint, (double X, double Y)> Rests()
        {
            var d = new Dictionary<uint, (double, double)>();
            if (_frozen)
                return d;
            for (int i = 0; i < _handles.Length; i++)
                d[_handles[i]] = (_v0x[i], _v0y[i]);
            return d;
        }

        private static EtwResult Withhold(EtwResult r, string key)
        {
            r.Placed = false;
            r.Why = key;
            return r;
        }

        /// <summary>
        /// Out-of-range layers give NaN rather than throwing, in this accessor and in the next two.
        /// </summary>
        internal double W0(int layer) =>
            layer < 0 || layer >= _v0w.Length ? double.NaN : _v0w[layer];

        internal double RestYPx(int layer) =>
            layer < 0 || layer >= _v0y.Length ? double.NaN : Ky * _v0y[layer];

        /// <summary>
        /// Example: Kx 1.25, seeded width 800 and w 780 give 1.25 × 20 = 25 pixels.
        /// </summary>
        internal double HeaderShift(int layer, double w) =>
            w <= 0 || layer < 0 || layer >= _v0w.Length ? double.NaN : Kx * (_v0w[layer] - w);

        /// <summary>
        /// Counts Resolve calls that had to keep polling because the feed's flush had not reached
        /// the needed time after the first wait.
        /// </summary>
        private static int _late;
        internal static int Late => _late;

        /// <summary>
        /// Needs a result from Resolve with a layer and window end set; otherwise it adds nothing.
        /// It collects offsets from the backMs before the placed sample, or before the window end
        /// when nothing was placed. It works newest first and skips the placed offset and any
        /// triple already in into, comparing x, y and width within 1e-6.
        /// </summary>
        internal void Earlier(EtwResult r, double backMs, List<(double Sx, double Sy, double W)> into)
        {
            int layer = r.Layer;
            if (layer < 0 || layer >= _handles.Length || r.WindowEnd == 0)
                return;
            // Subtracting one tick keeps the placed sample's own timestamp out of the range.
            long hi = r.Placed && r.EtwQpc > 0 ? r.EtwQpc - 1 : r.WindowEnd;
            var list = new List<EtwSample>();
            _feed.Recent(_handles[layer], hi - (long)(backMs * TicksPerMs), hi, list);
            list.Sort((a, b) => b.EventQpc.CompareTo(a.EventQpc));
            foreach (var e in list)
            {
                var d = (Kx * (e.X - _v0x[layer]), Ky * (e.Y - _v0y[layer]), e.W);
                if (r.Placed && Math.Abs(d.Item1 - r.Sx) < 1e-6 && Math.Abs(d.Item2 - r.Sy) < 1e-6 && Math.Abs(d.Item3 - r.EtwW) < 1e-6)
                    continue;
                if (!into.Any(q => Math.Abs(q.Item1 - d.Item1) < 1e-6 && Math.Abs(q.Item2 - d.Item2) < 1e-6 && Math.Abs(q.Item3 - d.Item3) < 1e-6))
                    into.Add(d);
            }
        }

        /// <summary>
        /// Polls for samples from the window end onward, until waitMs passes, stop is signalled or
        /// the feed is replaced; each of those returns false. Once any sample exists, it adds the
        /// first burst and returns true, even if every entry was a duplicate.
        /// </summary>
        internal bool Next(EtwResult r, double waitMs, CancellationToken stop, List<(double Sx, double Sy, double W, long Qpc)> into)
        {
            int layer = r.Layer;
            if (layer < 0 || layer >= _handles.Length || r.WindowEnd == 0)
                return false;
            long end = Stopwatch.GetTimestamp() + (long)(waitMs * TicksPerMs);
            var list = new List<EtwSample>();
            while (true)
            {
                if (stop.IsCancellationRequested || !ReferenceEquals(ScrollFeed.Current, _feed))
                    return false;
                list.Clear();
                _feed.Recent(_handles[layer], r.WindowEnd, long.MaxValue, list);
                list.Sort((a, b) => a.EventQpc.CompareTo(b.EventQpc));
                if (list.Count > 0)
                {
                    // Example: if the earliest sample is at 100 ms, samples up to 102 ms belong to
                    // the burst. These are the same 2 ms and 4 entries as BurstMs and MaxBurst.
                    long cut = list[0].EventQpc + (long)(2 * TicksPerMs);
                    foreach (var e in list)
                    {
                        // The limit of four counts entries already in into before the call, so a
                        // full list gains nothing.
                        if (e.EventQpc > cut || into.Count >= 4)
                            break;
                        var d = (Kx * (e.X - _v0x[layer]), Ky * (e.Y - _v0y[layer]), e.W, e.EventQpc);
                        if (!into.Any(q => Math.Abs(q.Item1 - d.Item1) < 1e-6 && Math.Abs(q.Item2 - d.Item2) < 1e-6 && Math.Abs(q.Item3 - d.Item3) < 1e-6))
                            into.Add(d);
                    }
                    return true;
                }
                if (Stopwatch.GetTimestamp() >= end)
                    return false;
                // Asks the feed to read, then sleeps at most half a millisecond before polling
                // again.
                _feed.Nudge();
                WaitUntil(Math.Min(end, Stopwatch.GetTimestamp() + (long)(0.5 * TicksPerMs)));
            }
        }

        /// <summary>
        /// Appends offsets from lo to hi, oldest first. Duplicates are checked on x and y only, and
        /// only against entries this call added. It then drops the oldest of those entries until at
        /// most max remain. Example: six new entries with max 4 lose the first two.
        /// </summary>
        internal void Between(int layer, long lo, long hi, int max, List<(double Sx, double Sy, double W)> into)
        {
            if (layer < 0 || layer >= _handles.Length)
                return;
            var list = new List<EtwSample>();
            _feed.Recent(_handles[layer], lo, hi, list);
            list.Sort((a, b) => a.EventQpc.CompareTo(b.EventQpc));
            int from = into.Count;
            foreach (var e in list)
            {
                var d = (Kx * (e.X - _v0x[layer]), Ky * (e.Y - _v0y[layer]), e.W);
                bool dup = false;
                for (int i = from; i < into.Count; i++)
                    if (Math.Abs(into[i].Sx - d.Item1) < 1e-6 && Math.Abs(into[i].Sy - d.Item2) < 1e-6)
                    {
                        dup = true;
                        break;
                    }
                if (!dup)
                    into.Add(d);
            }
            while (into.Count - from > max)
                into.RemoveAt(from);
        }

        /// <summary>
        /// Read once from environment variables in milliseconds. A missing or unparsable value
        /// keeps the default shown.
        /// </summary>
        internal static readonly double LeadMs = Env("LANVINO_MIRROR_ETW_LEAD_MS", 7.5);
        internal static readonly double DecideMs = Env("LANVINO_MIRROR_ETW_DECIDE_MS", 4.0);
        internal static readonly double ShiftMs = Env("LANVINO_MIRROR_ETW_SHIFT_MS", 0);
        internal static readonly double FrozenShiftMs = Env("LANVINO_MIRROR_ETW_FROZEN_SHIFT_MS", -5.5);
        private const double MaxWaitMs = 12;
        internal const double LateMaxMs = 1000;
        internal const double BurstMs = 2;
        private const int MaxBurst = 4;

        private static readonly double TicksPerMs = Stopwatch.Frequency / 1000.0;

        /// <summary>
        /// Sleeps toward due on a per-thread waitable timer, but for no more than MaxWaitMs per
        /// call, so callers loop until their deadline. If no timer can be created, it spins briefly
        /// and returns, and the callers' loops turn into polling.
        /// </summary>
        private static void WaitUntil(long due)
        {
            long now = Stopwatch.GetTimestamp();
            if (now >= due)
                return;
            double ms = Math.Min((due - now) / TicksPerMs, MaxWaitMs);
            if (_timer == IntPtr.Zero)
            {
                // If creation with the first flags fails, it is retried with flags 0.
                _timer = EtwApi.CreateWaitableTimerExW(IntPtr.Zero, null, 0x2, 0x1F0003);
                if (_timer == IntPtr.Zero)
                    _timer = EtwApi.CreateWaitableTimerExW(IntPtr.Zero, null, 0, 0x1F0003);
                if (_timer == IntPtr.Zero)
                {
                    Thread.SpinWait(1000);
                    return;
                }
            }
            // A negative due time is relative, in 100 ns units; 0.5 ms becomes -5000.
            long due100 = -(long)(ms * 10000);
            EtwApi.SetWaitableTimer(_timer, ref due100, 0, IntPtr.Zero, IntPtr.Zero, false);
            _wait ??= new[] { _timer };
            // The 100 ms timeout bounds the wait even if the timer never signals.
            EtwApi.WaitForMultipleObjects(1, _wait, false, 100);
        }

        /// <summary>
        /// Thread-static, so each thread that waits gets its own timer handle and wait array.
        /// </summary>
        [ThreadStatic] private static nint _timer;
        [ThreadStatic] private static nint[] _wait;

        /// <summary>
        /// Holds what Bind needs later: the pane geometry, the candidate units and each handle's
        /// change counter at seed time.
        /// </summary>
        private sealed class Unbound
        {
            internal GridRest Rest;
            internal List<double> Units = new List<double>();
            internal Dictionary<uint, long> Changes = new Dictionary<uint, long>();
        }

        /// <summary>
        /// Parses with the invariant culture, so "7.5" is read the same under every locale.
        /// </summary>
        private static double Env(string name, double dflt)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) || !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? dflt : d;
        }

        /// <summary>
        /// Seed passes the grid sorted by change counter, newest first. The list must not be empty,
        /// because grid[0] supplies the size in Shape.
        /// </summary>
        private EtwPlacement(
            ScrollFeed feed, double kx, double ky,
            List<(EtwSample S, long Ch)> grid, bool frozen,
            string describe, string evidence)
        {
            _feed = feed;
            Kx = kx;
            Ky = ky;
            _frozen = frozen;
            _handles = grid.Select(g => g.S.Handle).ToArray();
            _v0x = grid.Select(g => g.S.X).ToArray();
            _v0y = grid.Select(g => g.S.Y).ToArray();
            _ch0 = grid.Select(g => g.Ch).ToArray();
            _v0w = grid.Select(g => g.S.W).ToArray();
            Describe = describe;
            Evidence = evidence;
            // A compact key built from the handles, the units, the first layer's size and the
            // frozen flag.
            Shape = FormattableString.Invariant(
                $"{string.Join("+", _handles)}|{kx:0.####}:{ky:0.####}|{grid[0].S.W:0}x{grid[0].S.H:0}|{frozen}");
        }

        /// <summary>
        /// A placement with no layer yet: the rest comes from the settle's geometry
        /// and the layer is bound from the first record of the pane's size that
        /// changed since the snapshot.
        /// </summary>
        private EtwPlacement(
            ScrollFeed feed, GridRest rest, List<double> units,
            List<(EtwSample S, long Ch)> snap, string why)
        {
            _feed = feed;
            // Units stay 1 and the arrays stay empty until Bind fills them in.
            Kx = Ky = 1;
            _frozen = rest.Frozen;
            _handles = Array.Empty<uint>();
            _v0x = _v0y = _v0w = Array.Empty<double>();
            _ch0 = Array.Empty<long>();
            _unbound = new Unbound { Rest = rest, Units = units };
            foreach (var (s, ch) in snap)
                _unbound.Changes[s.Handle] = ch;
            Describe = FormattableString.Invariant(
                $"k=?;grid=size {rest.PaneW:0.#}x{rest.PaneH:0.#}{(rest.Frozen ? "(frozen)" : "")};handles=0;v0={rest.OriginX + rest.PartX:0.###}:{rest.OriginY + rest.PartY:0.###};from-geometry");
            Evidence = FormattableString.Invariant(
                $"no record to seed from ({why}): the rest {rest.OriginX + rest.PartX:0.###}:{rest.OriginY + rest.PartY:0.###} comes from the settle's geometry and the layer from the first record of the pane's size {rest.PaneW:0.#}x{rest.PaneH:0.#}");
            Shape = FormattableString.Invariant($"0|unbound|{rest.PaneW:0}x{rest.PaneH:0}|{rest.Frozen}");
        }

        internal readonly string Describe;
        internal readonly string Evidence;
        internal readonly string Shape;

        /// <summary>
        /// Whether a record's size is the pane's in one of the units, within
        /// <see cref="SizePx"/>; the closest unit wins.
        /// </summary>
        private static bool SizeUnit(double w, double pw, List<double> ks, out double k)
        {
            k = 0;
            if (w < 1 || pw < 1)
                return false;
            double best = double.MaxValue;
            foreach (double c in ks)
            {
                // Example: width 800, pane 1000 and units 1 and 1.25 give errors of 200 and 0, so
                // k becomes 1.25. With no error of 1.5 or less, it returns false.
                double d = Math.Abs(c * w - pw);
                if (d <= SizePx && d < best)
                {
                    best = d;
                    k = c;
                }
            }
            return k > 0;
        }

        /// <summary>
        /// Pixel tolerance around the first cell's bounds when the rest records are checked against
        /// the layout.
        /// </summary>
        private const double FitPx = 1.000001;
        private const double SizePx = 1.5;

        /// <summary>
        /// Returns null, with a reason, only when the origin is unmeasured or the fitting layers
        /// disagree on the unit. It returns an unbound placement when no layer has the pane's size
        /// or none sits at the first cell. Otherwise it returns a seeded placement holding every
        /// fitting layer.
        /// </summary>
        internal static EtwPlacement Seed(ScrollFeed feed, GridRest rest, uint dpi, out string why, out string evidence)
        {
            why = "";
            evidence = "";
            List<(EtwSample S, long Ch)> snap = feed.Snapshot();
            if (double.IsNaN(rest.OriginX) || double.IsNaN(rest.OriginY))
            {
                why = "the rows and columns above the pane are not measured yet";
                evidence = FormattableString.Invariant($"origin {rest.OriginX:0.#}:{rest.OriginY:0.#}");
                return null;
            }
            // Example: dpi 144 and zoom 100 try 1, 1.5, 1.5 and 1. The duplicates are dropped,
            // leaving {1, 1.5}.
            double devicePx = dpi / 96.0;
            double zoom = rest.Zoom / 100.0;
            var ks = new List<double>();
            void Add(double k)
            {
                if (k > 0 && !ks.Any(x => Math.Abs(x - k) < 1e-9))
                    ks.Add(k);
            }
            Add(1);
            Add(devicePx);
            Add(devicePx * zoom);
            Add(zoom);

            var sized = new List<(EtwSample S, long Ch, double K, double Ky)>();
            foreach (var (s, ch) in snap)
            {
                // Width and height choose their units separately, so a layer can have different
                // horizontal and vertical units.
                if (SizeUnit(s.W, rest.PaneW, ks, out double k) && SizeUnit(s.H, rest.PaneH, ks, out double ky))
                    sized.Add((s, ch, k, ky));
            }
            string snapText = string.Join(" ", snap.Take(16).Select(
                h => FormattableString.Invariant($"{h.S.Handle}:{h.S.W:0.#}x{h.S.H:0.#}@{h.S.Zoom:0.###}")));

            if (sized.Count == 0)
            {
                evidence = FormattableString.Invariant(
                    $"pane {rest.PaneW:0.#}x{rest.PaneH:0.#}, units tried {string.Join("/", ks.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)))}; viewports {snapText}");
                return new EtwPlacement(feed, rest, ks, snap,
                    snap.Count == 0 ? "no scroll record has been seen yet"
                        : "no layer's viewport is the scrolling pane's size");
            }

            var pieces = sized;
            string frag((EtwSample S, long Ch, double K, double Ky) c)
            {
                var (s, _, fk, pk) = c;
                string r = FormattableString.Invariant(
                    $"layer handle {s.Handle}, unit k={fk:0.####}:{pk:0.####} (viewport {s.W:0.#}x{s.H:0.#} x k against the pane's {rest.PaneW:0.#}x{rest.PaneH:0.#}), rest record {s.X:0.###}:{s.Y:0.###} x k = {fk * s.X:0.#}:{pk * s.Y:0.#} against the layout's {rest.OriginX:0.#}:{rest.OriginY:0.#}");
                if (rest.Frozen)
                    r += FormattableString.Invariant($" (boundary {rest.BoundaryX:0.#}:{rest.BoundaryY:0.#})");
                return r + FormattableString.Invariant($" (allowed -1..{rest.FirstColW:0.#}+1 : -1..{rest.FirstRowH:0.#}+1)");
            }

            var ok = new List<((EtwSample S, long Ch, double K, double Ky) P, string Using)>();
            foreach (var c in pieces)
            {
                string fits = "";
                // A frozen pane tries the sheet origin first, then the origin less the frozen
                // boundary.
                foreach (int fb in rest.Frozen ? new[] { 0, 1 } : new[] { 0 })
                {
                    double ox = rest.OriginX - (fb == 1 ? rest.BoundaryX : 0);
                    double oy = rest.OriginY - (fb == 1 ? rest.BoundaryY : 0);
                    // Example: unit 1.5, record X 100 and origin 140 give ix = 10. This fits when
                    // the first column is at least 9 pixels wide.
                    double ix = c.K * c.S.X - ox, iy = c.Ky * c.S.Y - oy;
                    if (ix >= -FitPx && ix <= rest.FirstColW + FitPx && iy >= -FitPx && iy <= rest.FirstRowH + FitPx)
                    {
                        fits = fb == 0 ? "sheet origin" : "frozen boundary";
                        break;
                    }
                }
                if (fits.Length > 0)
                    ok.Add((c, fits));
            }
            // Most recently changed layer first. PickLayer falls back to index 0 and Shape reads
            // grid[0], so this order matters.
            ok = ok.OrderByDescending(x => x.P.Ch).ToList();
            if (ok.Count == 0)
            {
                evidence = string.Join(" | ", pieces.OrderByDescending(f => f.Ch).Take(3).Select(frag));
                return new EtwPlacement(feed, rest, ks, snap,
                    "the grid layer's last record is not where Excel's rows and columns put the grid");
            }
            // Every fitting layer must share the unit of the first one, because the placement
            // keeps a single Kx and Ky.
            if (ok.Any(c => Math.Abs(c.P.K - ok[0].P.K) > 1e-9 || Math.Abs(c.P.Ky - ok[0].P.Ky) > 1e-9))
            {
                why = "layers of the scrolling pane's size disagree on the unit";
                evidence = string.Join(" | ", ok.Take(3).Select(x => frag(x.P)));
                return null;
            }
            var c0 = ok[0].P;
            evidence = string.Join(" | ", ok.Take(3).Select(x => frag(x.P) + " from the " + x.Using))
                + (ok.Count > 1 ? FormattableString.Invariant($" ({ok.Count} candidate layers; each frame reads the one Excel moves)") : "");
            string describe = FormattableString.Invariant(
                $"k={c0.K:0.####}:{c0.Ky:0.####};grid=size {c0.S.W:0.#}x{c0.S.H:0.#}{(rest.Frozen ? "(frozen)" : "")};handles={string.Join("/", ok.Select(x => x.P.S.Handle))};v0=")
                + string.Join("/", ok.Select(x => FormattableString.Invariant($"{x.P.S.X:0.###}:{x.P.S.Y:0.###}")));
            return new EtwPlacement(feed, c0.K, c0.Ky, ok.Select(x => (x.P.S, x.P.Ch)).ToList(), rest.Frozen, describe, evidence);
        }

        internal double Kx { get; private set; }
        internal double Ky { get; private set; }
        private readonly bool _frozen;

        /// <summary>
        /// Steps: give up if abandoned, sleep to the decide time, then poll until the feed's flush
        /// passes the target or a second has gone. After that it binds, picks the layer and
        /// matches. It waits again while the match is Pending or Gliding, then converts the sample.
        /// </summary>
        internal EtwResult Resolve(long frameQpc, CancellationToken stop, Func<bool> wanted)
        {
            var r = new EtwResult();
            r.Seed = this;
            var h0 = _handles;
            r.Handle = h0.Length > 0 ? h0[0] : 0;

            long target = frameQpc + (long)((ShiftMs + (_frozen ? FrozenShiftMs : 0)) * TicksPerMs);
            // Only frozen panes add the lead to the waiting deadlines. The match window below
            // always spans LeadMs.
            double lead = _frozen ? LeadMs : 0;
            // Returns "stopped" when the feed was replaced, "abandoned" when cancelled or no
            // longer wanted, and an empty string otherwise.
            string gone() => ReferenceEquals(ScrollFeed.Current, _feed)
                ? (stop.IsCancellationRequested || !wanted() ? "abandoned" : "")
                : "stopped";
            string g0 = gone();
            if (g0 != null && g0.Length > 0)
                return Withhold(r, g0);
            _feed.Nudge();
            WaitUntil(target + (long)((lead + DecideMs) * TicksPerMs));
            // The flush must reach 0.7 ms past the target plus lead. The hard limit is LateMaxMs,
            // one second after the target.
            long need = target + (long)((lead + 0.7) * TicksPerMs);
            long hard = target + (long)(LateMaxMs * TicksPerMs);
            bool late = false;
            while (_feed.LastFlushEndQpc < need && Stopwatch.GetTimestamp() < hard)
            {
                late = true;
                string g1 = gone();
                if (g1 != null && g1.Length > 0)
                    return Withhold(r, g1);
                _feed.Nudge();
                WaitUntil(Math.Min(hard, Stopwatch.GetTimestamp() + (long)(0.5 * TicksPerMs)));
            }
            if (_feed.LastFlushEndQpc < need)
                return Withhold(r, "the feed read nothing for a second");
            if (late)
                Interlocked.Increment(ref _late);
            // Binding happens here, after the wait, so records written during the wait can bind
            // the layer.
            if (!Bind())
                return Withhold(r, "no-record-yet");
            int layer = PickLayer();
            if (layer < 0)
                return Withhold(r, "disagree");
            uint h = _handles[layer];
            var one = new[] { h };
            r.Handle = h;
            r.Layer = layer;
            r.WindowEnd = target + (long)(LeadMs * TicksPerMs);

            var f = _feed.Match(h, one, target, (long)(LeadMs * TicksPerMs), out EtwSample e);
            // Re-matches until the fate settles, the feed begins a pass beyond the window, or the
            // hard limit passes.
            if (f == EtwFate.Pending || f == EtwFate.Gliding)
            {
                long firstEnd = target + (long)(LeadMs * TicksPerMs);
                while ((f == EtwFate.Pending || f == EtwFate.Gliding)
                    && _feed.LastPassBeganQpc <= firstEnd && Stopwatch.GetTimestamp() < hard)
                {
                    string gx = gone();
                    if (gx != null && gx.Length > 0)
                        return Withhold(r, gx);
                    _feed.Nudge();
                    WaitUntil(Math.Min(hard, Stopwatch.GetTimestamp() + (long)(0.5 * TicksPerMs)));
                    f = _feed.Match(h, one, target, (long)(LeadMs * TicksPerMs), out e);
                    if (f == EtwFate.Value)
                        _waited++;
                }
            }
            r.Fate = f;
            if (e.W > 0)
            {
                r.EtwW = e.W;
                r.EtwH = e.H;
            }
            // Pending and Gliding are withheld but marked as moving, and NoData is withheld. Every
            // other fate is placed, and it counts as moving only for Value.
            switch (f)
            {
                case EtwFate.Pending:
                    r.Moving = true;
                    return Withhold(r, "pending");
                case EtwFate.Gliding:
                    r.Moving = true;
                    return Withhold(r, "gliding");
                case EtwFate.NoData:
                    return Withhold(r, "nodata");
                default:
                    r.Placed = true;
                    r.Sx = Kx * (e.X - _v0x[layer]);
                    r.Sy = Ky * (e.Y - _v0y[layer]);
                    r.EtwQpc = e.EventQpc;
                    r.EtwX = e.X;
                    r.EtwY = e.Y;
                    r.Moving = f == EtwFate.Value;
                    return r;
            }
        }

        /// <summary>Binds the layer from the newest record of the pane's size that changed since the snapshot.</summary>
        private bool Bind()
        {
            // A null value means the placement is already bound, or was seeded from a record.
            var u = _unbound;
            if (u == null)
                return true;
            (EtwSample S, long Ch, double K, double Ky)? pick = null;
            foreach (var (s, ch) in _feed.Snapshot())
            {
                // Skips handles whose counter is unchanged since seed time. Handles first seen
                // after seeding are not in Changes and stay candidates.
                if (u.Changes.TryGetValue(s.Handle, out var was) && was == ch)
                    continue;
                if (SizeUnit(s.W, u.Rest.PaneW, u.Units, out double k) && SizeUnit(s.H, u.Rest.PaneH, u.Units, out double ky)
                    && (pick == null || ch > pick.Value.Ch))
                    pick = (s, ch, k, ky);
            }
            if (pick == null)
                return false;
            var c = pick.Value;
            double x = u.Rest.OriginX + u.Rest.PartX;
            double y = u.Rest.OriginY + u.Rest.PartY;
            string anchor = "sheet origin";
            // On a frozen pane, the anchor whose position is closer to the record wins, with the
            // distance summed over x and y.
            if (u.Rest.Frozen)
            {
                double a = Math.Abs(c.K * c.S.X - x) + Math.Abs(c.Ky * c.S.Y - y);
                double b = Math.Abs(c.K * c.S.X - (x - u.Rest.BoundaryX)) + Math.Abs(c.Ky * c.S.Y - (y - u.Rest.BoundaryY));
                if (b < a)
                {
                    x -= u.Rest.BoundaryX;
                    y -= u.Rest.BoundaryY;
                    anchor = "frozen boundary";
                }
            }
            // The rest is stored in record units. Example: x 150 with unit 1.5 gives 100.
            _v0x = new[] { x / c.K };
            _v0y = new[] { y / c.Ky };
            _v0w = new[] { c.S.W };
            // With a single handle, PickLayer always returns 0, so the zero counter is never
            // compared.
            _ch0 = new long[1];
            Kx = c.K;
            Ky = c.Ky;
            _handles = new[] { c.S.Handle };
            _unbound = null;
            Log.Info(FormattableString.Invariant(
                $"Scroll mirror: the grid's layer found from its first record - handle {c.S.Handle}, unit k={c.K:0.####}:{c.Ky:0.####}, first record {c.S.X:0.###}:{c.S.Y:0.###} (viewport {c.S.W:0.#}x{c.S.H:0.#}), the rest from the settle's geometry {x:0.###}:{y:0.###} from the {anchor}"));
            return true;
        }

        /// <summary>
        /// Returns -1 with no layers and 0 with one. With several layers, every layer that changed
        /// since seed time must agree on its offset with the first changed layer within 0.5 pixels,
        /// or it returns -1. It returns that first changed layer, or 0 when none changed.
        /// </summary>
        private int PickLayer()
        {
            if (_handles.Length == 0)
                return -1;
            if (_handles.Length == 1)
                return 0;
            int any = -1;
            for (int i = 0; i < _handles.Length; i++)
            {
                if (!_feed.TryLast(_handles[i], out EtwSample s, out long ch) || ch == _ch0[i])
                    continue;
                if (any < 0)
                {
                    any = i;
                    continue;
                }
                // Compares against the first changed layer, whose last record was found above.
                _feed.TryLast(_handles[any], out EtwSample a, out _);
                if (Math.Abs((s.X - _v0x[i]) - (a.X - _v0x[any])) * Kx > 0.5
                    || Math.Abs((s.Y - _v0y[i]) - (a.Y - _v0y[any])) * Ky > 0.5)
                    return -1;
            }
            return any < 0 ? 0 : any;
        }
    }
}
