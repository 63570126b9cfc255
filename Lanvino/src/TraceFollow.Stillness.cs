using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Rest = Lanvino.OverlayHost.RecordRest;

namespace Lanvino
{
    internal static partial class TraceFollow
    {
        /// <summary>
        /// The real ports: each hook reads the live state the settle gate consults — the
        /// overlay's records and mirror, the drawn scroll, the mouse button and the button swap,
        /// the active sheet's grid, Excel's ready state, the cell editor and its settled clock,
        /// the live followers, and a running calculation.
        /// </summary>
        private sealed class LivePort : StillPort
        {
            /// <summary>
            /// Each Noted flag says its note was taken this frame; without it a false or zero note
            /// cannot be told from one never read.
            /// </summary>
            internal bool MovingNoted, MovingNote, PicNoted;
            internal long PicNote;

            internal override long Qpc() => Stopwatch.GetTimestamp();
            internal override long ClockMs() => Clock.ElapsedMilliseconds;

            /// <summary>
            /// Translates the overlay's record verdict one to one; an unknown value throws so a new
            /// overlay state cannot pass as a known one.
            /// </summary>
            internal override Rest RecordsSince(long since, long handled, out long newest, out string why)
            {
                switch (OverlayHost.RecordsSince(since, handled, out newest, out why))
                {
                    case OverlayHost.RecordRest.NoFeed: return Rest.NoFeed;
                    case OverlayHost.RecordRest.NotRead: return Rest.NotRead;
                    case OverlayHost.RecordRest.Nothing: return Rest.Nothing;
                    case OverlayHost.RecordRest.Moving: return Rest.Moving;
                    case OverlayHost.RecordRest.Settling: return Rest.Settling;
                    case OverlayHost.RecordRest.Arrived: return Rest.Arrived;
                    default: throw new InvalidOperationException();
                }
            }
            internal override string ScrollKey() => TraceFollow.ScrollKey();
            /// <summary>
            /// Null when nothing has been drawn yet.
            /// </summary>
            internal override string DrawnScroll() => TraceFollow._drawing?.Scroll;

            /// <summary>Notes are per-frame: the mirror and the witness describe the one
            /// frame at hand, and a stale note from the previous frame would read as this
            /// frame's truth.</summary>
            internal void ClearMirrorNotes()
            {
                MovingNoted = MovingNote = PicNoted = false;
                PicNote = 0;
            }
            /// <summary>
            /// Records what the mirror said so the frame's later reasoning can cite the same
            /// reading.
            /// </summary>
            internal override bool MirrorMoving()
            {
                bool m = OverlayHost.MirrorMoving;
                MovingNote = m;
                MovingNoted = true;
                return m;
            }
            internal override long MirrorLastChange()
            {
                long c = OverlayHost.MirrorLastChange;
                PicNote = c;
                PicNoted = true;
                return c;
            }
            internal override bool MirrorStillByRecord() => OverlayHost.MirrorStillByRecord(out _);
            internal override bool MirrorEngaged() => OverlayHost.MirrorEngaged;
            internal override bool ButtonHeld() => TraceFollow.ButtonHeld();
            /// <summary>
            /// begin starts a fresh grid baseline before sampling. Only successful samples are
            /// timed, in microseconds, and at most 512 are kept.
            /// </summary>
            internal override bool Sample(bool begin, out long sig, out bool blank)
            {
                if (begin) TraceFollow.BeginGrid();
                long t0 = Stopwatch.GetTimestamp();
                bool got = GridStill.TrySample(out sig, out blank);
                if (got && TraceFollow._sampleUs.Count < 512)
                    TraceFollow._sampleUs.Add((Stopwatch.GetTimestamp() - t0) * 1e6 / Stopwatch.Frequency);
                return got;
            }
            internal override bool EditorOpen() => TypingWatch.EditorOpen();
            internal override bool EditSettled() => TypingWatch.SettledBefore(Environment.TickCount);
            internal override short KeyState(int vk) => TraceFollow.GetAsyncKeyState(vk);
            /// <summary>
            /// Read so the button check knows which physical button is primary when the user has
            /// swapped them.
            /// </summary>
            internal override int SwapButtons() => GetSystemMetrics(SM_SWAPBUTTON);
            internal override bool SelfWriting() => ShadowRecorder.IsSelfWriting;
            internal override int ExcelReady() => TraceFollow.ExcelReadyState((Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application);
            // Only every-move followers may leave the draw clock to the moves alone; with no
            // follower live, or any discrete one, the settle triggers itself.
            internal override bool NotOnlyEveryMove()
            {
                var live = TraceFollow.Live();
                // An empty follower list counts as not only every-move, so the settle still
                // triggers itself.
                return live.Length == 0 || live.Any(f => !(f is IFollowsEveryMove));
            }
            internal override string CellKey() => TraceFollow.CellKey((Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application);
            internal override void Arm(int ms) => TraceFollow.Arm(ms);
            internal override void Kick() => TraceFollow.Kick();

            /// <summary>A running calculation moves the drawing on its own: hide for it as an
            /// Other motion. Returns true when hiding failed, so the settle asks again.</summary>
            internal override bool CalcMotion()
            {
                try
                {
                    Motion(false, MotionKind.Other, 200);
                    return false;
                }
                catch (Exception ex)
                {
                    // Logs at most 20 failures in total to keep a repeating failure from flooding
                    // the log.
                    if (TraceFollow._logged++ < 20)
                        Log.Error("Trace follow: hiding for a running calculation failed - the settle asks again", ex);
                    // True asks the settle to call again rather than treat the calculation as
                    // handled.
                    return true;
                }
            }

            internal override void Rated(string key, Func<int, string> make)
                => OverlayHost.LogRated(key, make);
            internal override void Info(string kind, string line) => Log.Info(line);
            internal override void Stats() => TraceFollow.LogScrollStats(false);
        }
    }
}
