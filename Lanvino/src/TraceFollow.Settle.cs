using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static partial class TraceFollow
    {
        internal static double MsSince(long ticks) => (Stopwatch.GetTimestamp() - ticks) * 1000.0 / Stopwatch.Frequency;

        internal static bool SaysAbstain(Settled s) => s != null && s.Abstain != null;

        /// <summary>Why a settle shows nothing: its own abstain reason, else the fallback.</summary>
        internal static string ReasonOf(Settled s, string fallback) => s?.Abstain ?? fallback;

        /// <summary>A settle may still present while it is current and the selection has not moved since.</summary>
        internal static bool CanPresent(Settled s) => s.IsCurrent && (_settleSelKey == null || _inSettle || CellKeyNow() == _settleSelKey);

        /// <summary>A settle answered for a follower of every move is current while the selection stands.</summary>
        internal static bool EveryCurrent(Settled s) => s != null && s.IsCurrent;

        private static string CellKeyNow()
        {
            try { return SelectionKey((Excel.Application)ExcelDnaUtil.Application); }
            catch { return null; }
        }

        /// <summary>
        /// The workbooks' accepted state for a scope: each book's id with its engine version, so
        /// a drawing made on one state is not taken for another. Null where it cannot be read.
        /// </summary>
        internal static string AcceptedState(HashSet<string> scope)
        {
            if (scope == null) return null;
            try { return string.Join(";", scope.OrderBy(x => x, StringComparer.Ordinal).Select(id => id + "@" + SnapshotBuilder.Instance.VersionOf(id))); }
            catch { return null; }
        }

        /// <summary>
        /// Whether Excel's grid has moved since the drawing: its scroll key against the one read
        /// at the settle. Null when either cannot be read.
        /// </summary>
        internal static bool? MovedSinceSettle(out string how, bool idle)
        {
            string drawn = _drawing?.Scroll, now = ScrollKey();
            if (drawn == null || now == null) { how = drawn == null ? "nothing drawn" : "the scroll position cannot be read"; return null; }
            how = now == drawn ? "scroll " + now + (idle ? " (idle check)" : "") : "scroll " + drawn + " -> " + now;
            return now != drawn;
        }

        /// <summary>The header pixels changed with the grid in place: they are the new baseline.</summary>
        internal static void RetakePaneBaseline(long sig)
        {
            PaneSig = sig;
            PaneSigValid = true;
        }

        /// <summary>The grid moved under the drawing: hide it and settle again.</summary>
        internal static void ResettleMoved()
        {
            PaneSigValid = false;
            OnScrolled();
        }

        /// <summary>Logs the last settle's timing line, with what ended the follow.</summary>
        private static void FlushTiming(string next)
        {
            var d = _drawing;
            if (d == null || d.Timing == null) return;
            _timingLines++;
            Log.Info($"Trace follow: settled in {d.TotalMs:0.#} ms - {d.Timing}{d.Tail}; next: {next}");
            d.Timing = null;
        }

        /// <summary>
        /// The settle: ask the engine for the selected cell, have every live follower present it
        /// and note what was drawn, so the idle check can tell a later move.
        /// </summary>
        private static void Settle(FollowSession fs, MotionRun run)
        {
            FlushTiming("a new settle");
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var live = Live();
            long t0 = Stopwatch.GetTimestamp();
            Times.Reset();
            Settled s = Answer(app, live.Any(f => f.WantsTrace()));
            Compose(app, SaysAbstain(s) ? ReasonOf(s, null) : null, live, x => x.OnSettle(s), "OnSettle", null, null, false);
            fs.ViewsHidden = false;
            fs.EveryKey = null;
            IntPtr grid = OverlayHost.Frame?.Grid ?? IntPtr.Zero;
            _drawing = new Drawing
            {
                Grid = grid, Scroll = ScrollKey(), At = Stopwatch.GetTimestamp(),
                TotalMs = run != null && run.InputTicks != 0 ? MsSince(run.InputTicks) : MsSince(t0),
                Timing = $"{run?.TimingKind ?? MotionKind.Other} still by {run?.StillBy ?? "quiet"}, overlay {Times.Overlay:0.#} ms, {Times.Outcome}",
            };
            if (grid != IntPtr.Zero && OverlayHost.Frame != null)
            {
                PaneGrid = grid;
                PaneStrips = GridStill.StripsOf(OverlayHost.Frame);
                _drawing.BaseGrid = grid;
                _drawing.BaseStrips = PaneStrips;
                GridStill.ReadPaneSig(grid, true, PaneStrips, r => { if (r.Ok && PaneGrid == grid) RetakePaneBaseline(r.Sig); });
            }
        }
    }
}
