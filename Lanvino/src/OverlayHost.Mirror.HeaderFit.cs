using System;
using System.Globalization;
using System.Linq;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        private static partial class Mirror
        {
            /// <summary>The row header's width for a record's chrome width: the engage's, moved by what the layer's width lost.</summary>
            private static double HeaderFor(double w)
            {
                Engagement e = _eng;
                if (e == null) return double.NaN;
                double best = double.NaN, gap = double.PositiveInfinity;
                // The record's layer is the one whose rest chrome is nearest its width.
                for (int l = 0; !double.IsNaN(e.Seed.W0(l)); l++)
                    if (Math.Abs(e.Seed.W0(l) - w) < gap) { gap = Math.Abs(e.Seed.W0(l) - w); best = e.Seed.HeaderShift(l, w); }
                return double.IsNaN(best) ? e.Sh : e.Sh + best;
            }

            /// <summary>
            /// The newest picture's header strips against the reference's at a record's place:
            /// rows shifted by its y, columns by its x less the row header; an axis with too little
            /// overlap is NaN, far when neither overlaps.
            /// </summary>
            private static (double mad, double rows, double cols, bool far, double hx) FitAt(double x, double y, double h)
            {
                Engagement e = _eng;
                if (e == null) return (double.PositiveInfinity, double.NaN, double.NaN, true, h);
                Arming a = e.Arm;
                double rows = a.Rows.MadAt(_bufRows, _refRows, y - e.RefSy, 0, MirrorStrip.Phase(e.RefSy));
                double cols = a.Cols.MadAt(_bufCols, _refCols, x - h - e.RefSx, 0, MirrorStrip.Phase(e.RefSx));
                bool far = double.IsNaN(rows) && double.IsNaN(cols);
                double mad = far ? double.PositiveInfinity : Math.Max(double.IsNaN(rows) ? 0 : rows, double.IsNaN(cols) ? 0 : cols);
                return (mad, rows, cols, far, h);
            }

            /// <summary>Whether the own record is already among the labels, within half a pixel (Places[0] is the own record).</summary>
            private static bool IsOwnLabel((double y, double x, double chromeW) l) =>
                Places.Count > 0 && Places[0].slot != "earlier" && Places[0].slot != "next"
                && Math.Abs(l.Item1 - Places[0].px) < 0.5 && Math.Abs(l.Item2 - Places[0].py) < 0.5;

            /// <summary>
            /// The row numbers of the newest picture against each place's rest: 0 when the check is
            /// off or one place fits, 2 when none fits, 3 when more than one does.
            /// </summary>
            private static int CheckRowLines()
            {
                RowPlaces.Clear();
                Engagement e = _eng;
                RowLayout rl = e?.Arm.RowLayout;
                if (e == null || !e.Stats.RowOn || _rowCheck == null || rl == null) return 0;
                Arming a = e.Arm;
                double rest = e.Seed.RestYPx(0);
                _rowCheck.Begin(_bufRows, a.RowW, a.Rows.Lo, a.Rows.Hi);
                foreach (var (px, py, w, _) in Places)
                {
                    MirrorRowCheck.Verdict v = _rowCheck.Check(py + rest, rl);
                    if (v.Unknown) e.Stats.RowUnknown++;
                    else if (v.Fits) AddRowPlace(px, py, w);
                }
                if (RowPlaces.Count == 0) { e.Stats.RowNone++; return 2; }
                if (RowPlaces.Count > 1) { e.Stats.RowAmbiguous++; return 3; }
                e.Stats.RowDrawn++;
                return 0;
            }

            private static string RowLineNote()
            {
                Engagement e = _eng;
                if (e == null || !e.Stats.RowOn) return "";
                return "; row lines fit " + (RowPlaces.Count == 0 ? "no record"
                    : string.Join("/", RowPlaces.Select(p => p.y.ToString("0.##", CultureInfo.InvariantCulture))));
            }

            /// <summary>
            /// The newest picture becomes the reference on the lost axes, at the own record's place;
            /// its records are tried as labels on the next settles until one is confirmed.
            /// </summary>
            private static void Reseed(bool rows, bool cols, string why, string kind)
            {
                Engagement e = _eng;
                if (e == null || Places.Count == 0) return;
                var (px, py, _, _) = Places[0];
                if (rows) { Array.Copy(_bufRows, _refRows, _bufRows.Length); e.RefSy = Math.Round(py); e.RefFreshY = true; }
                if (cols) { Array.Copy(_bufCols, _refCols, _bufCols.Length); e.RefSx = Math.Round(px - e.RefHCols); e.RefFreshX = true; }
                long window = (long)(CandidateMs * System.Diagnostics.Stopwatch.Frequency / 1000);
                e.RefLabLo = _newestQpc - window;
                e.RefLabHi = _newestQpc + window;
                e.Stats.Reseeds++;
                e.Stats.AfterReseed = true;
                Rate("reseed|" + kind, "Scroll mirror: " + why);
            }

            /// <summary>An axis is probed for a shift of its own only when its strip is long enough to search.</summary>
            private static bool ShouldProbe(bool header)
            {
                Engagement e = _eng;
                return e != null && e.RefOk && (header ? e.Arm.Cols : e.Arm.Rows).Usable;
            }
        }
    }
}
