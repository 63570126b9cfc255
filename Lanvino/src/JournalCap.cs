/*
 * Limits how much undo state one edit may capture and how long capturing may take. A stopwatch
 * counts capture time and can be stopped around work that should not count. A cap value compares
 * cell, area and restore-rectangle counts with the limits for one kind of edit. A static check
 * compares elapsed time with one budget shared by every kind. Each check returns Journalled, or
 * Unjournalled together with a reason string, and the static class holds one cap per kind of edit.
 */
using System;
using System.Diagnostics;

namespace Lanvino
{
    // The wall-clock time one operation spends capturing its undo state, paused while work that
    // should not count against the budget runs.
    internal sealed class CaptureClock
    {
        /// <summary>
        /// The stopwatch starts when the clock is constructed, so capture time counts from
        /// creation.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        internal double ElapsedMs => _sw.Elapsed.TotalMilliseconds;
        internal void Pause() => _sw.Stop();
        internal void Resume() => _sw.Start();

        // A block bracketed by a stopwatch it restarts is the smallest statement of what runs
        // off the clock, no state to forget or mis-pair.
        internal void Off(Action work)
        {
            // The finally block starts the stopwatch again even when work throws. It does so
            // whether or not the clock was running before the call.
            _sw.Stop();
            try { work(); }
            finally { _sw.Start(); }
        }
    }

    // What one operation's journalled state may cost. The cell and area caps bound what is read
    // and held; MaxRestoreRects bounds how many separate rectangles undoing it would write
    // (0 means no limit).
    internal readonly struct JournalCap
    {
        internal JournalCap(string what, long maxCells, long maxAreas, long maxRestoreRects)
        { What = what; MaxCells = maxCells; MaxAreas = maxAreas; MaxRestoreRects = maxRestoreRects; }
        internal string What { get; }
        internal long MaxCells { get; }
        internal long MaxAreas { get; }
        internal long MaxRestoreRects { get; }

        // The outcome when a cap is exceeded.
        internal static CaptureOutcome PastCap => CaptureOutcome.Unjournalled;

        internal CaptureOutcome Decide(long cells, long areas, out string why)
        {
            // Cells are tested before areas, so when both are over the limit only the cell count
            // is reported. The test is strictly greater, so a count equal to the cap passes: for
            // NumberFormat, 200,000 cells is journalled and 200,001 is not.
            if (cells > MaxCells)
            {
                why = string.Format("{0:N0} cells of {1} is past the {2:N0}-cell journal cap",
                    cells, What, MaxCells);
                return PastCap;
            }
            if (areas > MaxAreas)
            {
                why = string.Format("{0:N0} areas is past the {1:N0}-area journal cap", areas, MaxAreas);
                return PastCap;
            }
            why = null;
            return CaptureOutcome.Journalled;
        }

        internal static CaptureOutcome DecideTime(CaptureClock clock, out string why)
        {
            double ms = clock.ElapsedMs;
            // The test is greater-or-equal, so reaching the budget exactly already counts as past
            // it, for example 200 ms against the default. The budget is a settable static shared
            // by every cap, so this check is static and ignores the instance limits.
            if (ms >= JournalCaps.CaptureBudgetMs)
            {
                why = string.Format("the capture reached its {0:N0} ms journal budget ", JournalCaps.CaptureBudgetMs)
                    + string.Format("after {0:N0} ms", ms);
                return PastCap;
            }
            why = null;
            return CaptureOutcome.Journalled;
        }

        internal CaptureOutcome DecideRestore(long rects, out string why)
        {
            // A limit of 0 switches this check off. With CentreAcross (550), 551 rectangles is
            // unjournalled. Formulas, Styles, TrueFalse and NativeFormats accept any rectangle
            // count.
            if (MaxRestoreRects > 0 && rects > MaxRestoreRects)
            {
                why = string.Format("putting the {0} back would take {1:N0} separate writes, past the ",
                        What, rects)
                    + string.Format("{0:N0}-rectangle undo budget", MaxRestoreRects);
                return PastCap;
            }
            why = null;
            return CaptureOutcome.Journalled;
        }
    }

    // Journal caps for each kind of undoable edit, and the time budget for capturing its state.
    internal static class JournalCaps
    {
        internal const long DefaultCaptureBudgetMs = 200;
        internal static long CaptureBudgetMs { get; set; } = DefaultCaptureBudgetMs;

        internal const int MaxJournalNames = 2000;

        internal static readonly JournalCap NumberFormat = new(
            "formats",
            200_000,
            2_000,
            900
        );

        internal static readonly JournalCap CentreAcross = new(
            "alignment",
            200_000,
            2_000,
            550
        );

        /// <summary>
        /// Checks never fail on areas: no long value can exceed long.MaxValue.
        /// </summary>
        internal static readonly JournalCap TrueFalse = new(
            "checks",
            200_000,
            long.MaxValue,
            0
        );

        internal static readonly JournalCap Formulas = new(
            "formulas",
            200_000,
            2_000,
            0
        );

        internal static readonly JournalCap Styles = new(
            "styles",
            200_000,
            2_000,
            0
        );

        /// <summary>
        /// Allows three times as many cells as the other caps but only 30 areas.
        /// </summary>
        internal static readonly JournalCap NativeFormats = new(
            "formats of the selection",
            600_000,
            30,
            0
        );
    }

    internal static class JsonRead
    {
        /// <summary>
        /// Returns null when e is not an object, the property is missing, or its value is not a
        /// JSON string.
        /// </summary>
        internal static string Str(System.Text.Json.JsonElement e, string name)
            => e.ValueKind == System.Text.Json.JsonValueKind.Object
                && e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString() : null;
        internal static string StrOrEmpty(System.Text.Json.JsonElement e, string name) => Str(e, name) ?? "";
        internal static bool Flag(System.Text.Json.JsonElement e, string name)
            => e.ValueKind == System.Text.Json.JsonValueKind.Object
                && e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;
        /// <summary>
        /// Returns null also when the number has a fractional part or does not fit in a long,
        /// because TryGetInt64 fails in both cases.
        /// </summary>
        internal static long? Long(System.Text.Json.JsonElement e, string name)
            => e.ValueKind == System.Text.Json.JsonValueKind.Object
                && e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
                && v.TryGetInt64(out long n) ? n : (long?)null;
        /// <summary>
        /// Returns 0 for a missing or non-numeric property, a value outside the int range, or a
        /// value of zero or less. For example, 5 gives 5, -3 gives 0, and the string "5" gives 0.
        /// </summary>
        internal static int Positive(System.Text.Json.JsonElement e, string name)
            => e.ValueKind == System.Text.Json.JsonValueKind.Object
                && e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
                && v.TryGetInt32(out int n) && n > 0 ? n : 0;
    }
}
