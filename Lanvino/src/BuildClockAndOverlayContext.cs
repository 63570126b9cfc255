using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using ExcelDna.Integration;

namespace Lanvino
{
    /// <summary>Where a cell build spent its time, with the collections and thread CPU
    /// it cost along the way.</summary>
    internal sealed class BuildClock
    {
        internal void Start() { _g0 = GC.CollectionCount(0); _g1 = GC.CollectionCount(1); _g2 = GC.CollectionCount(2); _cpu0 = ThreadCpu(); }
        internal void Add(string name, double ms, int reads = -1, string note = "")
        { if (_phases.Count < 48) _phases.Add((name, ms, reads, note)); }
        internal IEnumerable<(string, double)> Numbers { get { foreach (var p in _phases) yield return (p.Item1, p.Item2); } }

        internal string Line()
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            foreach (var (name, ms, reads, note) in _phases)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(name).Append(' ').Append(ms.ToString("0.0", c));
                // A reads value below zero means not counted, so no read count is printed.
                if (reads >= 0) sb.Append('/').Append(reads).Append('r');
                if (note.Length > 0) sb.Append(" (").Append(note).Append(')');
            }
            // Collection counts are deltas since Start; a gen-2 collection also increments the
            // lower counts.
            int g0 = GC.CollectionCount(0) - _g0, g1 = GC.CollectionCount(1) - _g1, g2 = GC.CollectionCount(2) - _g2;
            sb.Append("; gc +").Append(g0).Append("/+").Append(g1).Append("/+").Append(g2);
            long cpu1 = ThreadCpu();
            // Thread times are 100ns ticks, so dividing by 10000 yields milliseconds; it is
            // omitted when either reading failed.
            if (_cpu0 >= 0 && cpu1 >= 0) sb.Append(", thread cpu ").Append(((cpu1 - _cpu0) / 10000.0).ToString("0", c));
            return sb.ToString();
        }

        /// <summary>
        /// True once any full collection has run since Start.
        /// </summary>
        internal bool FullCollection => GC.CollectionCount(2) != _g2;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool GetThreadTimes(IntPtr thread, out long created, out long exited, out long kernel, out long user);

        /// <summary>Kernel plus user time on this thread, in 100ns ticks; -1 where it
        /// cannot be read.</summary>
        private static long ThreadCpu()
        {
            try { return GetThreadTimes(GetCurrentThread(), out _, out _, out long kernel, out long user) ? kernel + user : -1; }
            catch (Exception) { return -1; }
        }

        private readonly List<(string, double, int, string)> _phases = new List<(string, double, int, string)>();
        private int _g0, _g1, _g2;
        private long _cpu0 = -1;
    }

    internal sealed class OverlayContext
    {
        internal OverlayContext(TraceFollow.Settled settled, GridFrame frame, Placement active)
        { Settled = settled; Frame = frame; Active = active; Animate = Sys.AnimationsOn(); HighContrast = Sys.HighContrastOn(); }

        internal BuildClock Clock { get; } = new BuildClock();

        internal TraceFollow.Settled Settled { get; }
        internal GridFrame Frame { get; }
        internal Placement Active { get; }
        internal Microsoft.Office.Interop.Excel.Worksheet Sheet => Frame.Ws;
        internal OverlayRect Client => Frame.Cells;
        /// <summary>Where the card's plan lives, when a card may draw.</summary>
        internal IDrawsCard CardSource { get; set; }
        internal RectangleF? CardBody()
        {
            // A failing card source is logged with only its exception type and treated as having
            // no body.
            try { return CardSource?.CardBody(this); }
            catch (Exception x)
            {
                Log.Info($"Overlay: the card's plan could not be read ({x.GetType().Name})");
                return null;
            }
        }

        internal bool Animate { get; }
        internal bool HighContrast { get; }

        internal int PlaceMisses { get; private set; }
        internal double PlaceMs { get; private set; }

        /// <summary>The sheet's DPI, as latched on the frame; Px is the plain scale from it.</summary>
        internal uint Dpi => Frame.Dpi;
        internal float Px(float dip) => dip * Frame.Dpi / 96f;
        /// <summary>Device pixels at this sheet's DPI and current zoom.</summary>
        internal float ZoomPx(float dip) => Px(dip) * (float)(Frame.Zoom / 100.0);

        private OffGridReader _far;
        private System.Runtime.ExceptionServices.ExceptionDispatchInfo _farFault;
        private bool _farWitnessed;

        /// <summary>The off-grid reader for this settled sheet, made once; a failure to make
        /// it is remembered and rethrown on every later use.</summary>
        internal OffGridReader Far
        {
            get
            {
                // A failure to build the reader is replayed with its original stack rather than
                // retried on each access.
                _farFault?.Throw();
                if (_far != null) return _far;
                try
                {
                    // The key prefers the workbook's id and uses the book name only when there is
                    // no workbook object.
                    var wb = Settled.Book; string id = wb != null ? XBook.IdOf(wb) : Settled.BookName;
                    return _far = new OffGridReader(Frame, id + "|" + Settled.Sheet, Settled.Accepted);
                }
                catch (Exception x) { _farFault = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(x); throw; }
            }
        }

        internal bool FarMade => _far != null;
        internal OffGridReader FarGeometry() => Far;

        internal void WitnessFar()
        { if (!_farWitnessed) { _farWitnessed = true; OverlayHost.WitnessAtRest(Far); } }

        private readonly Dictionary<(int row, int col), Placement> _placed = new Dictionary<(int, int), Placement>();

        /// <summary>Placement memoised for the cell's life: its geometry is static at this
        /// settled zoom.</summary>
        internal Placement Place(int row, int col)
        {
            // A hit skips the timing, so PlaceMs and PlaceMisses count only the placements
            // actually computed.
            if (_placed.TryGetValue((row, col), out var p)) return p;
            long t = Stopwatch.GetTimestamp();
            p = OverlayGeometry.Place(Frame, row, col, true);
            // Stopwatch ticks converted to milliseconds through Stopwatch.Frequency, which need
            // not equal 100ns ticks.
            PlaceMs += (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
            PlaceMisses++;
            _placed[(row, col)] = p;
            return p;
        }

        private string _abstain;
        private string _empty;
        internal const string OutOfView = "scrolled out of view";
        internal void Abstain(string reason) { _abstain = reason; }
        /// <summary>Why this settled cell shows nothing. Remembered until taken.</summary>
        internal void Empty(string reason) { _empty = reason; }
        /// <summary>The reason taken, so one failure is read once rather than per look that follows it.</summary>
        internal string TakeEmpty() { var r = _empty; _empty = null; return r; }
        internal string TakeAbstain() { var r = _abstain; _abstain = null; return r; }

        /// <summary>Beside the anchor, clamped to the grid client. Prefers the right, then
        /// the left; squeezed out, it goes below or above the anchor.</summary>
        internal RectangleF PlaceBeside(OverlayRect anchor, SizeF size, float gap = -1)
        {
            // A negative gap means unset; the default is 6 DIPs scaled to the sheet's DPI, so zero
            // remains a valid explicit gap.
            if (gap < 0) gap = Px(6);
            var c = Client;
            float x = anchor.R + gap;
            // Flipping left may still fall off the left edge; the next line pulls it back inside
            // the grid, over the anchor if it must.
            if (x + size.Width > c.R) x = anchor.L - gap - size.Width;   // flip left
            if (x < c.L) x = Math.Max(c.L, Math.Min(c.R - size.Width, anchor.L));
            float y = anchor.T;
            if (y + size.Height > c.B) y = anchor.B - size.Height;       // raise it
            if (y < c.T) y = c.T;
            // Runs after the vertical steps because the earlier horizontal clamp can leave x left
            // of the grid when the card is wider than it.
            if (x < c.L) x = c.L;   // a caption wider than the grid still starts at its left edge
            // If clamping left the card overlapping the anchor's columns, it moves below, then
            // above, so it never covers the anchor.
            if (x < anchor.R && x + size.Width > anchor.L)               // squeezed out: below or above
            {
                y = anchor.B + gap;
                if (y + size.Height > c.B) y = anchor.T - gap - size.Height;
                if (y < c.T) y = c.T;
            }
            return new RectangleF(x, y, size.Width, size.Height);
        }

        internal static class Sys
        {
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            private static extern bool SystemParametersInfo(uint action, uint param, ref HIGHCONTRAST value, uint winIni);
            private const uint SPI_GETCLIENTAREAANIMATION = 0x1042, SPI_GETHIGHCONTRAST = 0x0042, HCF_HIGHCONTRASTON = 0x1;
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private struct HIGHCONTRAST { public uint cbSize; public uint dwFlags; public IntPtr lpszDefaultScheme; }
            internal static bool AnimationsOn()
            { try { return !SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out bool on, 0) || on; } catch { return true; } }
            internal static bool HighContrastOn()
            {
                try
                {
                    var hc = new HIGHCONTRAST { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<HIGHCONTRAST>() };
                    // cbSize must hold the struct's size before the call; high contrast counts as
                    // on only when the call succeeds and the flag bit is set.
                    return SystemParametersInfo(SPI_GETHIGHCONTRAST, hc.cbSize, ref hc, 0) && (hc.dwFlags & HCF_HIGHCONTRASTON) != 0;
                }
                catch { return false; }
            }
        }
    }
}
