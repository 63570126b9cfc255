using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Lanvino
{
    /// <summary>
    /// Zero lag: while Excel glides after an input, the live lines are moved on the composition
    /// device's own clock along a plan predicted from Excel's records, so they keep pace with the
    /// grid instead of a frame behind it. Each frame checks the plan against the record; a plan
    /// off by more than a pixel is stopped and the mirror shows again.
    /// </summary>
    internal sealed class ZeroLag
    {
        internal static bool Enabled = true;
        /// <summary>Plans at any zoom, not only at 100%.</summary>
        internal static bool AnyZoom;

        private const int MaxFrames = 120;
        private const double Decay = 0.9, OffPx = 1.0;

        /// <summary>A glide's frames: S[i] is the vertical offset at frame T0 + P*i; the live lines take over at Switch.</summary>
        internal sealed class Plan
        {
            internal long Gen, P, Switch, T0, T509;
            internal double Sx;
            internal double[] S = Array.Empty<double>();
            internal bool Eased;
            internal double At(int i) => S.Length == 0 ? 0 : S[Math.Max(0, Math.Min(S.Length - 1, i))];
            internal int FrameAt(long x) => P <= 0 ? 0 : (int)Math.Floor((x - T0) / (double)P);
        }

        private static long _lastFrame, _period;
        private static long _gen;
        private static int _engages, _inert, _plans, _dropped, _stopped, _held;
        private static readonly Dictionary<string, int> Why = new Dictionary<string, int>(StringComparer.Ordinal);

        private readonly IZeroLagSink _sink;
        private readonly LateRecord _late;
        private readonly string _why;
        private Plan _plan;
        private long _input;
        private (long Qpc, double Sy)? _prev;
        private bool _ended;

        private ZeroLag(IZeroLagSink sink, LateRecord late, string why) { _sink = sink; _late = late; _why = why; }

        /// <summary>Starts for an engage; with a reason it runs inert and only counts why.</summary>
        internal static ZeroLag Begin(IZeroLagSink sink, ScrollFeed feed, EtwPlacement seed, string why, LateRecord late)
        {
            lock (Why)
            {
                _engages++;
                if (why.Length > 0) { _inert++; Why[why] = Why.TryGetValue(why, out int n) ? n + 1 : 1; }
            }
            return new ZeroLag(sink, late, why);
        }

        /// <summary>Every mirrored frame: the display's frame period is learned from their spacing.</summary>
        internal static void SeeFrame(long frameQpc)
        {
            long d = frameQpc - _lastFrame;
            _lastFrame = frameQpc;
            // Gaps over 50 ms are pauses, not frames.
            if (d <= 0 || d > Stopwatch.Frequency / 20) return;
            _period = _period == 0 ? d : (_period * 7 + d) / 8;
        }

        internal static string Describe()
        {
            lock (Why)
                return $"zero lag: {_engages} engages ({_inert} without a live image"
                    + (Why.Count > 0 ? ": " + string.Join(", ", Why.Select(kv => kv.Key + " " + kv.Value)) : "")
                    + $"), {_plans} plans, {_held} held to the end, {_stopped} stopped, {_dropped} dropped";
        }

        internal void Dropped(Plan p)
        {
            lock (Why) _dropped++;
            if (ReferenceEquals(_plan, p)) _plan = null;
        }

        /// <summary>A new input: the plan in play no longer says where Excel goes.</summary>
        internal void Input(long qpc)
        {
            _input = qpc;
            _prev = null;
            Stop("a new input");
        }

        /// <summary>
        /// One frame with Excel's record for it: a plan in play is held to the record; with none,
        /// two moving records after the input set the glide's pace and a plan carries it on, each
        /// frame's step a fixed part of the last until under half a pixel.
        /// </summary>
        internal void Check(long frameQpc, EtwResult res)
        {
            if (_ended || _why.Length > 0 || _input == 0 || _late(frameQpc, out _, out double sy) != 1) return;
            var p = _plan;
            if (p != null)
            {
                int i = p.FrameAt(frameQpc);
                if (i >= p.S.Length) { _plan = null; lock (Why) _held++; return; }
                if (Math.Abs(p.At(i) - sy) > OffPx) Stop(FormattableString.Invariant($"off the record by {p.At(i) - sy:0.##} px"));
                return;
            }
            if (!res.Placed || !res.Moving || frameQpc < _input) return;
            var prev = _prev;
            _prev = (frameQpc, sy);
            if (prev == null || _period <= 0 || frameQpc <= prev.Value.Qpc) return;
            double v = (sy - prev.Value.Sy) * _period / (frameQpc - prev.Value.Qpc);
            if (Math.Abs(v) < 0.5) return;
            var s = new List<double>();
            double y = sy;
            for (int k = 0; k < MaxFrames && Math.Abs(v) >= 0.5; k++) { v *= Decay; y += v; s.Add(y); }
            long t0 = frameQpc + _period;
            var plan = new Plan
            {
                Gen = System.Threading.Interlocked.Increment(ref _gen), P = _period, T0 = t0, Switch = t0, T509 = res.EtwQpc,
                Sx = res.Sx, S = s.ToArray(), Eased = true,
            };
            _plan = plan;
            lock (Why) _plans++;
            _sink.Go(plan);
        }

        private void Stop(string why)
        {
            var p = _plan;
            if (p == null) return;
            _plan = null;
            lock (Why) _stopped++;
            _sink.Stop(System.Threading.Interlocked.Increment(ref _gen), why);
        }

        internal void End()
        {
            if (_ended) return;
            Stop("the engage ended");
            _ended = true;
        }
    }
}
