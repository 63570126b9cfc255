using System;
using System.Diagnostics;

namespace Lanvino
{
    // How long a dead GPU path waits before the next try. The wait starts at
    // five seconds and doubles, up to five minutes, each time a retry fails
    // again. The wait is measured from when the failure RETURNED, not from when
    // the attempt started, using stopwatch ticks rather than wall time, so a
    // clock move cannot shorten or stretch it.
    internal sealed class CanvasBackoff
    {
        internal const int BaseMs = 5000;
        internal const int CapMs = 300000;
        internal int Ms = BaseMs;
        private long _at;             // stopwatch ticks when the last failure was recorded
        private bool _retried;

        internal void Fell(long now)
        {
            // Doubling only happens when this failure followed a retry Due allowed; a failure
            // recorded before any retry keeps the current wait. From 5000 the waits run 10000,
            // 20000, 40000, 80000, 160000, then stay at 300000.
            if (_retried) Ms = Math.Min(CapMs, Ms * 2);
            _retried = false;
            _at = now;
        }

        internal bool Due(long now)
        {
            // Ticks are turned into milliseconds with Stopwatch.Frequency before comparing, so the
            // test reads the same on any timer resolution.
            if ((now - _at) * 1000.0 / Stopwatch.Frequency < Ms) return false;
            // Marks that a retry was granted, so the next Fell doubles the wait.
            _retried = true;
            return true;
        }

        /// <summary>
        /// Leaves _at alone; Due can still answer true only after a later Fell sets a new start.
        /// </summary>
        internal void Clean() { Ms = BaseMs; _retried = false; }
    }

    // One rung of the ladder. Two failures in a row mean it really cannot draw.
    internal sealed class CanvasFallback
    {
        internal int Fails;
        internal string Why = "";
        internal readonly CanvasBackoff Backoff = new CanvasBackoff();

        internal bool Failed(string why, long now)
        {
            // The first failure only counts; the path is given up only once the count reaches two.
            if (++Fails < 2) return false;
            Why = "its background fill failed twice (" + why + ")";
            Backoff.Fell(now);
            return true;
        }

        /// <summary>
        /// Unlike Reset, keeps Why, so a path already given up stays given up.
        /// </summary>
        internal void Clean() { Fails = 0; Backoff.Clean(); }
        internal void Reset() { Fails = 0; Why = ""; Backoff.Clean(); }

        // A display that restarts draws again and has to be believed. Clearing
        // the count outright would cost two more failures before giving up
        // again; one confirming failure is enough to trust the giving up again,
        // and a success clears this too.
        internal bool Expire(long now)
        {
            if (Why.Length == 0 || !Backoff.Due(now)) return false;
            Why = "";
            // Starting at one means a single further failure gives up again.
            Fails = 1;
            return true;
        }
    }

    // A lost GPU device is not a failed fill. Device loss is its own count,
    // separate from the failure count, with its own back-off: two losses in a
    // row withdraw the path until the back-off expires.
    internal sealed class CanvasLossRun
    {
        internal int Run;
        internal string Why = "";
        private int _cleanSeen;
        private int _countedEpoch;
        internal readonly CanvasBackoff Backoff = new CanvasBackoff();

        // Once the number of clean fills has moved on since last seen, the run
        // and its back-off are cleared, as an ordinary success does.
        internal void BeginDrain(int cleanFills)
        {
            // Only a change in the clean-fill count clears the run; the same count seen twice
            // clears nothing.
            if (cleanFills == _cleanSeen) return;
            _cleanSeen = cleanFills;
            Run = 0;
            Backoff.Clean();
        }

        // One abandoned wait records one loss, however many later fills find
        // the device still lost: a loss is counted once per epoch, so the run
        // must not outpace the fills that produced it.
        internal bool Lost(string why, int epoch, long now)
        {
            // Epochs at or below the last one counted are ignored, so repeated reports of one loss
            // add nothing.
            if (epoch <= _countedEpoch) return false;
            _countedEpoch = epoch;
            if (++Run >= 2)
            {
                // Run is at least two here, so the message always reports two or more losses.
                Why = string.Format("the GPU device was lost {0} times in a row ({1})", Run, why);
                Backoff.Fell(now);
            }
            return true;
        }

        // Retried the same way a failed fill is retried (CanvasBackoff),
        // measured from the last loss.
        //
        // The one exception is a change of scope, which clears the back-off
        // and retries at once. The run still starts at one, so a fill that the
        // device loses again withdraws after two, not three.
        internal bool Expire(long now, bool scopeChanged)
        {
            if (Why.Length == 0) return false;
            if (scopeChanged) Backoff.Clean();
            else if (!Backoff.Due(now)) return false;
            Why = "";
            Run = 1;
            return true;
        }
    }
}
