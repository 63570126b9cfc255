using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    // One Excel event that several modules listen to - Workbook_SheetActivate,
    // App_WorkbookBeforeClose, App_WindowActivate and the like.
    //
    // The sink registers ONE Excel handler and runs its subscribers in a stated, fixed order
    // (by their EventOrder, then by name), so one module subscribing no longer takes another
    // module's subscription away. A second subscription under the same name replaces the first.
    //
    // Nesting. Every sink raises under ONE shared depth; a raise that finds the depth at 8 or
    // more is dropped and handed to the drop report with the event's name.
    //
    // Removal takes the subscriber off at once and unregisters the Excel event once no
    // subscriber is left. Inside a delivery, or off Excel's thread, the unregistration is
    // deferred and re-checked when it runs.
    //
    // Attaching is deferred the same way when the subscribe comes from inside a raise or off
    // Excel's thread. A queued attach finds nothing to do once the sink is closed or emptied,
    // and queues itself again while a raise is still underway.
    internal sealed class EventSink<T> : IEventSink where T : class
    {
        /// <summary>
        /// Pairs a registration with its callback. Delivery checks Sub.Removed on each handler, so
        /// flagging the registration silences it even inside a snapshot already taken.
        /// </summary>
        private sealed class Handler
        {
            public Handler(EventSubscription sub, Action<T> run) { Sub = sub; Run = run; }
            public EventSubscription Sub { get; }
            public Action<T> Run { get; }
        }

        /// <summary>
        /// Shared by every sink, so a raise of one event nested inside another's counts toward the
        /// same limit of 8.
        /// </summary>
        private readonly EventNesting _nesting;
        private readonly Action _attach;
        private readonly Action _detach;
        private readonly Func<T, bool> _skip;
        private readonly Action<string, string, Exception> _fault;
        private readonly Action<string, string> _said;
        private readonly Action<string, T> _dropped;
        /// <summary>
        /// Queues an action to run later on Excel's thread. It may throw; each caller reports that
        /// through _fault and carries on.
        /// </summary>
        private readonly Action<Action> _defer;

        /// <summary>
        /// Set only after _attach returns, and cleared only after _detach returns, so it tracks
        /// what Excel actually holds.
        /// </summary>
        private bool _attached;
        private bool _closed;
        private bool _detachQueued;
        // An attach that is queued and has not run yet.
        private bool _attachQueued;
        /// <summary>
        /// Zero until Open runs; while zero, no call is treated as off Excel's thread.
        /// </summary>
        private int _excelThread;
        /// <summary>
        /// Replaced, never changed in place, so a raise holding the old array is unaffected by Add
        /// or Remove.
        /// </summary>
        private Handler[] _handlers = Array.Empty<Handler>();

        internal EventSink(string eventName, EventNesting nesting, Action attach, Action detach,
                           Action<string, string, Exception> fault, Action<string, string> said,
                           Action<string, T> dropped, Action<Action> defer,
                           Func<T, bool> skip = null)
        {
            Event = eventName; _nesting = nesting; _attach = attach; _detach = detach;
            _fault = fault; _said = said; _dropped = dropped; _defer = defer; _skip = skip;
        }

        public string Event { get; }
        internal bool Attached { get { return _attached; } }
        // The subscriber count.
        internal int Count { get { return _handlers.Length; } }

        // Subscribes. The caller keeps the returned registration; disposing it removes the
        // subscription. The first subscription attaches the Excel event - at once, or queued
        // when it comes from inside a raise or off Excel's thread.
        internal EventSubscription Add(EventOrder order, string name, Action<T> run)
        {
            // Whether this call is off Excel's thread: the nesting depth is an Excel-thread count.
            bool off = OffExcelThread("Add");
            if (_closed)
            {
                throw new InvalidOperationException(
                    Event + ": Excel's events are closed (the add-in is shutting down)");
            }

            EventSubscription sub = new EventSubscription(name, order, Remove);
            // Same-name subscribers are left out, so the new subscription replaces them instead of
            // joining them.
            List<Handler> next = _handlers.Where(h => !SameName(h, name)).ToList();
            foreach (Handler replaced in _handlers.Where(h => SameName(h, name)))
            {
                // The replaced subscriber is marked removed, so a raise still underway skips it.
                replaced.Sub.Removed = true;
            }
            next.Add(new Handler(sub, run));
            Handler[] previous = _handlers;
            // Sorted by Order, then by ordinal name, so the run order does not depend on the order
            // of subscribing.
            _handlers = next.OrderBy(h => (int)h.Sub.Order).ThenBy(h => h.Sub.Name, StringComparer.Ordinal).ToArray();

            // The Excel event is already registered, or about to be; the new handler just joins
            // the list.
            if (_attached || _attachQueued)
            {
                return sub;
            }
            // Attaching from inside a raise would register with Excel while Excel is still
            // delivering an event.
            if (off || _nesting.Depth > 0)
            {
                // Deferred: a subscribe from inside a raise or off Excel's thread registers on a
                // later macro-queue run, outside the raise.
                try
                {
                    _defer(RunQueuedAttach);
                    // Set only once _defer has accepted. If queuing throws, the code falls through
                    // and attaches at once instead.
                    _attachQueued = true;
                    return sub;
                }
                catch (Exception ex)
                {
                    _fault(Event, "(queue subscribe)", ex);
                }
            }
            try
            {
                _attach();
                // Only after an attach that took.
                _attached = true;
            }
            catch
            {
                // The attach took no subscription: the subscriber off the list again (its
                // registration is dead either way).
                sub.Removed = true;
                // Restores the list as it was before this Add, including any same-name subscriber
                // it replaced (that one stays marked Removed).
                _handlers = previous;
                throw;
            }
            return sub;
        }

        // The queued attach. Nothing to attach for once the sink is attached, closed or empty;
        // run while a raise is still underway, it queues itself again.
        private void RunQueuedAttach()
        {
            // Cleared first, so a later Add can queue a fresh attach, and so can the requeue
            // below.
            _attachQueued = false;
            if (_attached || _closed || _handlers.Length == 0)
            {
                return;
            }
            // A raise is still on the stack; the attach waits for a later run instead of
            // registering mid-delivery.
            if (_nesting.Depth > 0)
            {
                try
                {
                    _defer(RunQueuedAttach);
                    _attachQueued = true;
                    return;
                }
                catch (Exception deferFault)
                {
                    _fault(Event, "(queue subscribe)", deferFault);
                }
            }
            try
            {
                _attach();
                _attached = true;
            }
            catch (Exception ex)
            {
                // Excel refused the attach: the subscribers are taken off and the fault says
                // which, so each module reads as not attached and attaches again next time.
                Handler[] refused = _handlers;
                // Emptied before the faults are raised, so a fault handler that checks Has or
                // Count already sees the subscribers gone.
                _handlers = Array.Empty<Handler>();
                foreach (Handler h in refused)
                {
                    h.Sub.Removed = true;
                    _fault(Event, "(subscribe refused: " + h.Sub.Name + " taken off)",
                        new InvalidOperationException(Event + ": Excel refused the queued subscribe, " +
                            "so the " + h.Sub.Name + " handler was taken off - its module reads as not " +
                            "attached and attaches again next time", ex));
                }
            }
        }

        // Removes every subscriber by name, through each one's own disposal path - the same
        // one a holder's Dispose takes.
        public void Remove(string name)
        {
            // Remove(h.Sub) swaps _handlers for a new array; this loop keeps walking the array it
            // started with.
            foreach (Handler h in _handlers)
            {
                if (SameName(h, name))
                {
                    Remove(h.Sub);
                }
            }
        }

        // Whether a subscriber of this name is held.
        public bool Has(string name)
        {
            foreach (Handler h in _handlers)
            {
                if (SameName(h, name))
                {
                    return true;
                }
            }
            return false;
        }

        // Taken off at once - delivery reads the flag - and the event itself unregistered once
        // no subscriber is left: at once from outside every delivery, deferred from inside one
        // or from off Excel's thread.
        private void Remove(EventSubscription sub)
        {
            if (sub.Removed)
            {
                return;
            }
            // Whether this removal is off Excel's thread - the depth below is an Excel-thread
            // count, so a Remove on a worker must not be chosen against it.
            bool off = OffExcelThread("Remove");
            sub.Removed = true;
            // Matched by reference, so a newer subscription under the same name is not taken off
            // with this one.
            _handlers = _handlers.Where(h => !ReferenceEquals(h.Sub, sub)).ToArray();
            DetachIfUnwanted(off || _nesting.Depth > 0);
        }

        // A sink call made off Excel's thread, once Open has recorded that thread, is reported
        // as a fault: the nesting depth and the handler list belong to Excel's thread alone.
        private bool OffExcelThread(string call)
        {
            int thread = Environment.CurrentManagedThreadId;
            // Before Open, and on Excel's own thread, nothing is reported.
            if (_excelThread == 0 || thread == _excelThread)
            {
                return false;
            }
            _fault(Event, "(called off Excel's thread: " + call + ")",
                new InvalidOperationException(string.Format(
                    "{0}.{1} ran on thread {2}, not Excel's ({3}) - an own bug: the nesting depth " +
                    "belongs to Excel's thread alone", Event, call, thread, _excelThread)));
            return true;
        }

        /// <summary>
        /// Closed sinks are excluded because Close detaches for itself.
        /// </summary>
        private bool Unwanted { get { return _handlers.Length == 0 && _attached && !_closed; } }

        private void DetachIfUnwanted(bool duringDelivery)
        {
            if (!Unwanted)
            {
                return;
            }
            if (!duringDelivery)
            {
                Detach();
                return;
            }
            if (_detachQueued)
            {
                return;
            }
            // Deferred, and re-checked when it runs (the Unwanted test above may no longer hold).
            try
            {
                _defer(RunQueuedDetach);
                _detachQueued = true;
            }
            catch (Exception ex)
            {
                _fault(Event, "(queue detach)", ex);
            }
        }

        private void RunQueuedDetach()
        {
            _detachQueued = false;
            // Re-decided now: a subscriber added since the detach was queued makes Unwanted false,
            // and a raise still running defers it again.
            DetachIfUnwanted(_nesting.Depth > 0);
        }

        private static bool SameName(Handler h, string name)
        {
            return string.Equals(h.Sub.Name, name, StringComparison.Ordinal);
        }

        // The one door a handler gets. An event Excel raises inside another event's raise
        // lands here nested.
        internal void Raise(T args)
        {
            if (_closed)
            {
                return;
            }
            OffExcelThread("Raise");
            // Taken before delivery; subscribers added during this raise are not called until the
            // next raise.
            Handler[] snapshot = _handlers;
            if (snapshot.Length == 0)
            {
                // Still treated as inside a delivery, so an empty sink's unregistration is queued
                // instead of run from inside Excel's event.
                DetachIfUnwanted(true);
                return;
            }
            // A raise the add-in's own read caused is given to no handler.
            if (_skip != null && IsOurOwn(args))
            {
                _said(Event, "raised by cymelor's own read, so given to no handler");
                return;
            }
            // Nested too deep: the raise is dropped and reported with the event's name.
            if (_nesting.Depth >= 8)
            {
                _dropped(Event, args);
                return;
            }
            // Raised before the handlers run, so any event they cause is seen as nested. The
            // finally block always lowers it again.
            _nesting.Depth++;
            try
            {
                foreach (Handler h in snapshot)
                {
                    // Removed mid-raise: the snapshot still lists its handler.
                    if (h.Sub.Removed)
                    {
                        continue;
                    }
                    try
                    {
                        h.Run(args);
                    }
                    catch (Exception ex)
                    {
                        // One handler's exception is reported under its name, and the handlers
                        // after it still run.
                        _fault(Event, h.Sub.Name, ex);
                    }
                }
            }
            finally
            {
                _nesting.Depth--;
                // A handler may have removed the last subscriber. Depth may still be above zero
                // from an outer raise, so the detach is queued.
                DetachIfUnwanted(true);
            }
        }

        private bool IsOurOwn(T args)
        {
            try
            {
                return _skip(args);
            }
            catch (Exception ex)
            {
                _fault(Event, "(own-read check)", ex);
                // A failing check counts as "not our own", so the event is still delivered.
                return false;
            }
        }

        private void Detach()
        {
            try
            {
                _detach();
                _attached = false;
            }
            catch (Exception ex)
            {
                _fault(Event, "(detach)", ex);
            }
        }

        // Opens the sink for a session and records the calling thread as Excel's.
        public void Open()
        {
            // Reopening clears the queued flags left from before Close. Actions already queued
            // still check _closed and _handlers when they run.
            _closed = false;
            _detachQueued = false;
            _attachQueued = false;
            _excelThread = Environment.CurrentManagedThreadId;
        }

        // Shutdown: every subscriber is taken off and the event unregistered; an attach queued
        // before it finds the sink closed.
        public void Close()
        {
            // Closed first, so a queued attach or detach that runs later finds nothing to do.
            _closed = true;
            _detachQueued = false;
            _attachQueued = false;
            Handler[] old = _handlers;
            _handlers = Array.Empty<Handler>();
            foreach (Handler h in old)
            {
                h.Sub.Removed = true;
            }
            if (_attached)
            {
                Detach();
            }
        }
    }
}
