/*
 * Wraps Excel's application events in named-handler sinks that share one nesting counter and one
 * registry list, so Open wires every sink to a given Application and Close detaches them all
 * before letting it go. Sink builds each sink with callbacks that resolve the Application lazily
 * through App, send handler faults to a keyed failure log, and route events raised too deep to
 * OnDropped. OnDropped finds the workbook an event names, logs the loss, and passes that book, or
 * null, to Dropped. An optional probe, switched on by an environment flag, adds and removes a
 * handler while an event is being dispatched and logs what it sees.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Excel's application events, each wrapped in a sink that subscribes when Open runs and
    /// detaches when Close runs. Handlers are added by name; an event raised past the nesting
    /// cap is given to no handler, logged, and reported through Dropped.
    /// </summary>
    internal static partial class ExcelEvents
    {
        /// <summary>
        /// Set by Open and cleared by Close; App throws while it is null, so the attach and detach
        /// callbacks only work between those two calls.
        /// </summary>
        private static Excel.Application _app;

        /// <summary>
        /// One instance is handed to every sink made through Sink, so any depth it tracks spans all
        /// events rather than a single one.
        /// </summary>
        private static readonly EventNesting Nesting = new EventNesting();

        // Every sink that was made. Open, Close and Remove go through it so the list never
        // drifts from what is really wired.
        private static readonly List<IEventSink> All = new List<IEventSink>();

        private static readonly object NoArgs = new object();

        /// <summary>
        /// Each type argument is the payload its handlers receive, and the type that the names
        /// callback given to Sink reads to find a workbook when an event is dropped.
        /// </summary>
        internal static readonly EventSink<SheetEvent> SheetChange;
        internal static readonly EventSink<SheetEvent> SheetSelectionChange;
        internal static readonly EventSink<object> SheetCalculate;
        internal static readonly EventSink<object> AfterCalculate;
        internal static readonly EventSink<object> SheetActivate;
        internal static readonly EventSink<object> SheetDeactivate;
        internal static readonly EventSink<Excel.Workbook> WorkbookActivate;
        internal static readonly EventSink<Excel.Workbook> WorkbookDeactivate;
        internal static readonly EventSink<WindowEvent> WindowDeactivate;
        internal static readonly EventSink<CloseEvent> WorkbookBeforeClose;
        internal static readonly EventSink<SaveEvent> WorkbookAfterSave;
        internal static readonly EventSink<Excel.Workbook> NewWorkbook;

        // COM → sink. AppEvents' handler delegate types are event-specific; each wrapper
        // forwards Excel's arguments unchanged, so the sink sees exactly what Excel raised.
        private static readonly Excel.AppEvents_SheetChangeEventHandler ComChange;
        private static readonly Excel.AppEvents_SheetSelectionChangeEventHandler ComSelection;
        private static readonly Excel.AppEvents_SheetCalculateEventHandler ComCalculate;
        private static readonly Excel.AppEvents_AfterCalculateEventHandler ComAfterCalculate;
        private static readonly Excel.AppEvents_SheetActivateEventHandler ComSheetActivate;
        private static readonly Excel.AppEvents_SheetDeactivateEventHandler ComSheetDeactivate;
        private static readonly Excel.AppEvents_WorkbookActivateEventHandler ComBookActivate;
        private static readonly Excel.AppEvents_WorkbookDeactivateEventHandler ComBookDeactivate;
        private static readonly Excel.AppEvents_WindowDeactivateEventHandler ComWindowDeactivate;
        private static readonly Excel.AppEvents_WorkbookAfterSaveEventHandler ComAfterSave;
        private static readonly Excel.AppEvents_NewWorkbookEventHandler ComNewWorkbook;
        private static readonly Excel.AppEvents_WorkbookBeforeCloseEventHandler ComBeforeClose;

        /// <summary>
        /// Fault and OnDropped pass keys ("fault|event|handler", "drop|event") that keep each event
        /// and handler apart; the lambda each passes words the entry for a repeat.
        /// </summary>
        private static readonly RatedLog Failures = new RatedLog(
            "Excel events");

        // LANVINO_EVENT_PROBE=1 installs one extra SheetChange listener (ProbeName) that watches
        // Z1 for two commands:
        //   "probe add"       subscribes ProbeLate to SheetDeactivate from INSIDE this handler
        //                     and logs whether SheetDeactivate was subscribed before and after.
        //   "probe remove"    unsubscribes ProbeLate from SheetDeactivate from INSIDE this
        //                     handler and logs.
        // Lines are prefixed "event probe:".
        private const string ProbeName = "event probe";
        private const string ProbeLate = "event probe late";
        /// <summary>
        /// Read once when the type initializes, so later changes to the variable are not seen.
        /// </summary>
        private static readonly bool Probing = Env.Flag("LANVINO_EVENT_PROBE");

        internal static Func<bool> IsOwnRead { get; set; }

        /// <summary>
        /// OnDropped calls this with the dropped event's workbook, or null when none could be
        /// found; anything it throws goes to Fault instead of propagating.
        /// </summary>
        internal static Action<Excel.Workbook> Dropped { get; set; }

        private static EventSink<T> Sink<T>(string name, Action<Excel.Application> attach,
                                            Action<Excel.Application> detach, Func<T, object> names,
                                            string lost, bool leavesData = false,
                                            Func<T, bool> skip = null) where T : class
        {
            // Declared first as null so the Defer lambda can close over the sink being built; the
            // ?. and ?? false make the attached check read false if it runs before the assignment.
            EventSink<T> sink = null;
            // Attach and detach are wrapped so App() is read when they run, not when the sink is
            // made; before Open or after Close they throw InvalidOperationException.
            sink = new EventSink<T>(name, Nesting,
                new Action(() => attach(App())),
                new Action(() => detach(App())),
                new Action<string, string, Exception>(Fault),
                new Action<string, string>(Said),
                new Action<string, T>((eventName, args) =>
                    OnDropped(eventName, args, names, lost, leavesData)),
                new Action<Action>(run =>
                    Defer(name, run, () => sink?.Attached ?? false)),
                skip);
            // Adding the sink here is what lets Open, Close, Remove and Has reach it.
            All.Add(sink);
            return sink;
        }

        // Runs a subscribe or detach step later, as a macro, outside the current dispatch.
        private static void Defer(string eventName, Action run, Func<bool> attached)
        {
            // Exceptions inside the queued step are caught within the macro and sent to Fault with
            // a parenthesised label, which Fault words as a failed step, not a handler throwing.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    run();
                    if (Probing)
                        Log.Info("event probe: queued step for " + eventName + " ran at " + ProbeNow()
                            + ", depth " + Nesting.Depth + ", subscribed now " + attached());
                }
                catch (Exception ex) { Fault(eventName, "(queued subscribe or detach)", ex); }
            });
        }

        private static void InstallProbe()
        {
            if (!Probing) return;
            try
            {
                // Runs last in Open, after every sink has been opened.
                SheetChange.Add(EventOrder.Watch, ProbeName, OnProbeChange);
                Log.Info("event probe: installed (LANVINO_EVENT_PROBE=1, a dev-only seam)");
            }
            catch (Exception ex) { Log.Error("event probe: not installed", ex); }
        }

        private static void OnProbeChange(SheetEvent e)
        {
            // The address has no $ signs, so a change to Z1 reads "Z1"; a multi-cell Target gives
            // a range address such as "Z1:Z2" and is ignored.
            if (e.Target.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing)
                   != "Z1") return;
            string command = Convert.ToString(e.Target.Value2, CultureInfo.InvariantCulture) ?? "";
            // Commands are compared exactly, with case and spacing counting.
            if (command == "probe add")
            {
                // Read before Add so the log shows whether adding a handler during dispatch
                // subscribes the sink at once or only later.
                bool before = SheetDeactivate.Attached;
                SheetDeactivate.Add(EventOrder.Watch, ProbeLate, new Action<object>(_ =>
                    Log.Info("event probe: SheetDeactivate reached the late handler at " + ProbeNow())));
                Log.Info("event probe: added mid-dispatch at " + ProbeNow()
                    + ", depth " + Nesting.Depth + ", SheetDeactivate subscribed before " + before
                    + ", after " + SheetDeactivate.Attached);
            }
            else if (command == "probe remove")
            {
                SheetDeactivate.Remove(ProbeLate);
                Log.Info("event probe: removed mid-dispatch at " + ProbeNow()
                    + ", depth " + Nesting.Depth
                    + ", SheetDeactivate still subscribed " + SheetDeactivate.Attached
                    + ", handlers left " + SheetDeactivate.Count);
            }
        }

        private static string ProbeNow()
        {
            // Millisecond wall-clock time lets the log show whether a deferred step ran before or
            // after the handler's own line.
            return DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        private static Excel.Application App()
        {
            return _app ?? throw new InvalidOperationException(
                "Excel's events are not open (AutoOpen has not reached Excel, or Teardown has run)");
        }

        internal static void Open(Excel.Application app)
        {
            // Must be set before the sinks open, since their attach callbacks read it through
            // App().
            _app = app;
            foreach (IEventSink sink in All) sink.Open();
            InstallProbe();
        }

        internal static void Close()
        {
            foreach (IEventSink sink in All) sink.Close();
            // Cleared only after every sink has closed, so the detach callbacks can still reach
            // the Application.
            _app = null;
        }

        internal static void Remove(string name)
        {
            // Removes the name from every sink, so a handler registered on several events is taken
            // off all of them.
            foreach (IEventSink sink in All) sink.Remove(name);
        }

        internal static bool Has(string name)
        {
            foreach (IEventSink sink in All) if (sink.Has(name)) return true;
            return false;
        }

        private static void Fault(string eventName, string handler, Exception ex)
        {
            // Internal steps are marked by wrapping the label in parentheses: for an event named
            // SheetChange, "(queued subscribe or detach)" becomes "SheetChange: queued subscribe
            // or detach failed".
            bool step = handler.StartsWith("(", StringComparison.Ordinal);
            string untangled = step
                ? eventName + ": " + handler.Trim('(', ')') + " failed"
                : eventName + ": the " + handler + " handler threw - "
                    + "it alone missed this event; the others ran";
            Failures.Failure("fault|" + eventName + "|" + handler, ex, untangled, o =>
                eventName + ": " + (step ? handler.Trim('(', ')') + " failed" : "the " + handler + " handler threw")
                + " again (last: " + ex.GetType().Name + ": " + ex.Message + ")");
        }

        private static void OnDropped<T>(string eventName, T args, Func<T, object> names,
                                         string lost, bool leavesData)
        {
            string where, what;
            Excel.Workbook book = null;
            try
            {
                object named = names(args);
                book = BookOf(named);
                where = named == null ? "no book (the event names none, so every open book re-reads)"
                      : book == null ? "a sheet whose parent is not a workbook (unread, so every open book re-reads)"
                      : Describe(named, book);
            }
            catch (Exception ex)
            {
                // Describe may throw after BookOf has already set book, so it is cleared again and
                // Dropped never gets a book whose description failed.
                book = null;
                where = "a book that could not be read (" + ex.GetType().Name + ": " + ex.Message
                      + "; every open book re-reads)";
            }
            // The depth is the literal 9 in this message, not EventNesting.NestCap, so the two
            // can disagree if the cap changes.
            what = string.Format(
                "{0} on {1} was raised {2} deep inside event handlers and given to no handler - ",
                eventName, where, 9)
                + "a handler re-raises it without end. What it changed re-reads in full; lost with it: " + lost;
            // Drops from sinks marked leavesData skip Failures and go straight to Log.Error each
            // time; the others go through Failures under one key per event.
            if (leavesData)
            {
                try { Log.Error(what + " (logged on every drop: cymelor's data may be left in the client's file)", null); }
                catch { }
            }
            else
            {
                Failures.Failure("drop|" + eventName, null, what, o =>
                    eventName + " dropped past the nesting cap again (this one on " + where + ")");
            }
            // Runs whether or not the description could be built, so a null book still reaches
            // Dropped.
            try { Dropped?.Invoke(book); }
            catch (Exception ex) { Fault(eventName, "(dropped-event mark)", ex); }
        }

        private static Excel.Workbook BookOf(object named)
        {
            // A sheet or chart whose Parent is not a Workbook gives null, which OnDropped reports
            // as every open book re-reading.
            return named switch
            {
                Excel.Workbook book => book,
                Excel.Worksheet sheet => sheet.Parent as Excel.Workbook,
                Excel.Chart chart => chart.Parent as Excel.Workbook,
                _ => null,
            };
        }

        private static string Describe(object named, Excel.Workbook book)
        {
            return named is Excel.Worksheet sheet ? "'" + book.Name + "'!" + sheet.Name
                 : named is Excel.Chart chart ? "'" + book.Name + "'!" + chart.Name
                 : "'" + book.Name + "'";
        }

        private static void Said(string eventName, string sentence)
        {
            // Errors from the once-only log are swallowed so that a sink's report can never break
            // the path the event takes.
            try { OnceLog.Say("Excel events", eventName + " " + sentence + " (logged once)"); }
            catch { }
        }
    }
}
