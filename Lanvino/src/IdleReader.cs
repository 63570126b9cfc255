using System;
using System.Diagnostics;
using System.Threading;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>Reads the active model in the pauses the user leaves in Excel, one slice at a time,
    /// so nothing the user does waits behind the reading.
    /// <para>Does nothing unless <see cref="Enabled"/>.</para></summary>
    internal static class IdleReader
    {
        /// <summary>How long the user must be away before reading starts.</summary>
        internal const int IdleMs = 400;
        /// <summary>The quiet a finished run of slices leaves before the next one.</summary>
        private const int YieldMs = 30;
        /// <summary>A slice that found the user back is retried here.</summary>
        private const int BusyRecheckMs = 200;
        /// <summary>Excel not ready (calculating, editing, dialog up): looked at again here.</summary>
        private const int NotReadyRecheckMs = 500;
        /// <summary>A run of slices stops at this long counted together after a slice has
        /// completed - not before, so a slice larger than this still makes progress.</summary>
        private const int BatchMs = 16;
        /// <summary>
        /// The count of failures in a row that stops the reader. A completed slice resets it to
        /// zero.
        /// </summary>
        private const int MaxFailures = 3;

        private static System.Threading.Timer _timer;
        private static Excel.Application _app;
        private const string EventsName = "idle reader";
        /// <summary>Whether a timer or a queued step is currently pending. Events that poke while
        /// this is held find a step already coming and do nothing - one kick per pending step.</summary>
        private static int _armed;
        private static int _failures;
        private static bool _stopped;
        private static bool _stepping;
        /// <summary>Bumped when the timer is replaced or removed - an action queued before then
        /// sees the bump and stands down.</summary>
        private static int _generation;

        // The timing log: one line per slice, and one line when a book's reading finishes.
        private static string _runBook;
        private static int _slices;
        private static long _maxMs;
        private static long _totalMs;

        /// <summary>Whether idle reading is on: not switched off by the environment, and turned on
        /// in the settings.</summary>
        internal static bool Enabled => !EnvOff && Settings.Current.IdleRead;
        private const string Changes = "(changes)";
        /// <summary>
        /// Read once when the class loads, so changing the variable later has no effect until
        /// restart.
        /// </summary>
        private static readonly bool EnvOff = Environment.GetEnvironmentVariable("LANVINO_IDLE_READ") == "0";

        internal static void Install()
        {
            _app = (Excel.Application)ExcelDnaUtil.Application;
            // Bumping the generation first makes any timer callback or queued step from an earlier
            // install stand down.
            var generation = Interlocked.Increment(ref _generation);
            Interlocked.Exchange(ref _armed, 0);
            _failures = 0;
            _stopped = false;
            _stepping = false;
            _timer?.Dispose();
            // The timer is created stopped; only Arm starts it, and it always fires once, never
            // repeatedly.
            _timer = new System.Threading.Timer(OnTimer, generation, Timeout.Infinite, Timeout.Infinite);
            try
            {
                // Activating a book, editing or recalculating are the signs there is something to
                // read; each waits once more for a pause, so a burst of edits costs one pause's reading.
                ExcelEvents.WorkbookActivate.Add(EventOrder.Idle, EventsName, _ => { _failures = 0; _stopped = false; Poke(); });
                ExcelEvents.SheetChange.Add(EventOrder.Idle, EventsName, _ => Poke());
                ExcelEvents.SheetCalculate.Add(EventOrder.Idle, EventsName, _ => Poke());
            }
            catch
            {
                // Events added before the failure are removed so a failed install does not leave
                // handlers behind.
                ExcelEvents.Remove(EventsName);
                throw;
            }
            Painting.IdleRefreshes = WillRefresh;
            Log.Info("idle reader installed (" + (Enabled ? "on" : "off") + ")");
            Poke();
        }

        /// <summary>Stands the reader down. Disposing the timer is guarded, so a failure there does
        /// not decide what the caller does next.</summary>
        internal static void Uninstall()
        {
            // Every step except the dispose is done without a guard first, so the generation bump
            // and the event removal always happen.
            void Off(Action step) { try { step(); } catch { } }
            Interlocked.Increment(ref _generation);
            Interlocked.Exchange(ref _armed, 0);
            ExcelEvents.Remove(EventsName);
            Painting.IdleRefreshes = null;
            Off(() => _timer?.Dispose());
            _timer = null;
            _app = null;
        }

        private static void Poke()
        {
            if (_stopped || !Enabled) return;
            Arm(IdleMs);
        }

        private static void Arm(int delayMs)
        {
            // Only the caller that flips _armed from 0 to 1 sets the timer; others return, so a
            // burst of pokes arms it once.
            if (Interlocked.Exchange(ref _armed, 1) == 1) return;
            try
            {
                _timer?.Change(delayMs, Timeout.Infinite);
            }
            catch
            {
                // If setting the timer fails, _armed is cleared so the reader is not stuck waiting
                // for a callback that never comes.
                Interlocked.Exchange(ref _armed, 0);
            }
        }

        private static void Rearm(int delayMs)
        {
            // Cleared before Arm because the caller owns the pending slot and is handing it on;
            // without this, Arm would see 1 and do nothing.
            Interlocked.Exchange(ref _armed, 0);
            Arm(delayMs);
        }

        // Thread pool context, so no Excel interop here - the slice asks the macro thread.
        private static void OnTimer(object state)
        {
            try
            {
                var generation = state is int g ? g : -1;
                // A callback from a replaced timer does nothing, including leaving _armed alone,
                // which belongs to the new timer.
                if (generation != Volatile.Read(ref _generation)) return;
                if (_stopped || !Enabled || _app == null)
                {
                    // Release _armed so a later poke can arm the timer again.
                    Interlocked.Exchange(ref _armed, 0);
                    return;
                }
                // The user is active, so this checks again sooner than the full idle wait rather
                // than queueing work onto the macro thread.
                if (UserInput.IdleForMs() < IdleMs) { Rearm(BusyRecheckMs); return; }
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    // A step queued before the reader was replaced or removed stands down.
                    if (generation == Volatile.Read(ref _generation)) Step();
                });
            }
            catch
            {
                Interlocked.Exchange(ref _armed, 0);
            }
        }

        // Macro thread. Re-checks the pause it was queued under, then reads slices until either a
        // run's worth of time has passed or they are all read, and goes back to waiting at the
        // end. Three failed slices in a row stop reading until the next workbook switch.
        private static void Step()
        {
            // A re-entrant call does nothing while a step is already running on the macro thread.
            if (_stepping) return;
            _stepping = true;
            try
            {
                if (_stopped || !Enabled) { Interlocked.Exchange(ref _armed, 0); return; }
                // Idle is checked again because time has passed between queueing and running, and
                // the user may have returned.
                if (UserInput.IdleForMs() < IdleMs || UserInput.Waiting()) { Rearm(BusyRecheckMs); return; }
                var app = _app;
                if (app == null) { Interlocked.Exchange(ref _armed, 0); return; }
                bool ready;
                // Any failure while asking Excel for its state counts as not ready, not as an
                // error, so it does not add to _failures.
                try { ready = app.Ready && app.Interactive && app.CalculationState != Excel.XlCalculationState.xlCalculating; }
                catch { ready = false; }
                if (!ready) { Rearm(NotReadyRecheckMs); return; }
                Excel.Workbook wb;
                try { wb = app.ActiveWorkbook; } catch { wb = null; }
                // With no readable book, _armed is released without setting a timer; the next
                // event poke starts reading again.
                if (wb == null || !IsModelBook(wb)) { Interlocked.Exchange(ref _armed, 0); return; }

                var sw = Stopwatch.StartNew();
                // do/while means at least one slice runs per step, even when a single slice takes
                // longer than BatchMs.
                do
                {
                    var before = sw.ElapsedMilliseconds;
                    var unit = ReadOneChunk(wb);
                    var took = sw.ElapsedMilliseconds - before;
                    // Null means nothing is left; _armed is released instead of re-armed, so
                    // reading waits for the next event.
                    if (unit == null)
                    {
                        Finish();
                        Interlocked.Exchange(ref _armed, 0);
                        // Freshen the book's display now that its reading has finished.
                        Painting.IdleRefreshed(wb);
                        return;
                    }
                    _failures = 0;
                    NoteChunk(wb, unit, took);
                    // Values changed underneath were read again - freshen the display for them.
                    if (unit == Changes) Painting.IdleRefreshed(wb);
                }
                while (sw.ElapsedMilliseconds < BatchMs && !UserInput.Waiting() && UserInput.IdleForMs() >= IdleMs);
                // A short pause, rather than a full idle wait, while more slices may remain.
                Rearm(YieldMs);
            }
            catch (Exception ex)
            {
                // A single failure may be transient and is retried; after MaxFailures in a row the
                // reader stops until the next workbook switch.
                _failures++;
                Log.Info($"idle read: a chunk did not complete ({ex.GetType().Name}: {ex.Message})"
                    + (_failures >= MaxFailures ? "; stopped until the next workbook switch" : ""));
                if (_failures >= MaxFailures) { _stopped = true; Interlocked.Exchange(ref _armed, 0); }
                else Rearm(1000);
            }
            finally { _stepping = false; }
        }

        /// <summary>Reads the next unread piece of the model and names it, or returns null when
        /// there is nothing left to read.</summary>
        private static string ReadOneChunk(Excel.Workbook wb)
        {
            var b = SnapshotBuilder.Instance;
            var id = SnapshotBuilder.BookId(wb, true);
            string activeSheet = null;
            try { activeSheet = (wb.ActiveSheet as Excel.Worksheet)?.Name; } catch { }
            var unit = b.NextUnread(wb, activeSheet);
            // Unread slices come before finishing a partial read, which comes before resyncing
            // changes, so changes are read again only once the book is fully read.
            if (unit != null) { b.SyncSlice(wb, unit); return unit; }
            // Every slice read: finish a partial read, or read again what changed since.
            if (b.IsPartial(id)) { b.Sync(wb); return "(rest)"; }
            // The traced book is not resynced here; WillRefresh reports false for it to match.
            if (b.HasPending(id) && !IsTraced(id)) { b.Resync(wb); return Changes; }
            return null;
        }

        /// <summary>Whether the idle reader will refresh this book: false when reading is stopped or
        /// off, for a book that is not a model book, and for the book being traced.</summary>
        private static bool WillRefresh(Excel.Workbook wb)
        {
            if (_stopped || !Enabled || !IsModelBook(wb)) return false;
            var id = SnapshotBuilder.BookId(wb, false);
            return id != null && !IsTraced(id);
        }

        private static bool IsTraced(string id)
        {
            try
            {
                var traced = Commands.TracedBook;
                return traced != null && SnapshotBuilder.BookId(traced, false) == id;
            }
            catch { return false; }
        }

        /// <summary>A book worth reading now: not an add-in, and with a visible window.</summary>
        private static bool IsModelBook(Excel.Workbook wb)
        {
            try
            {
                if (wb.IsAddin) return false;
                return wb.Windows.Count > 0 && wb.Windows[1].Visible;
            }
            catch { return false; }
        }

        private static void NoteChunk(Excel.Workbook wb, string unit, long ms)
        {
            var name = ActionScope.NameOf(wb, "?");
            // The counters restart whenever the book changes, so a book read in two runs with
            // another book between them is logged as two runs.
            if (_runBook != name) { _runBook = name; _slices = 0; _maxMs = 0; _totalMs = 0; }
            _slices++; _totalMs += ms; if (ms > _maxMs) _maxMs = ms;
            Log.Info($"[idle] {name}: {unit} {ms} ms");
        }

        /// <summary>Logs the finished reading of a book: how many slices it took, the longest and
        /// the total time.</summary>
        private static void Finish()
        {
            if (_runBook == null) return;
            Log.Info($"idle read: {_runBook}, {_slices} slices, max {_maxMs} ms, total {_totalMs} ms");
            _runBook = null;
        }
    }
}
