using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;
using ExcelDna.Logging;

namespace Lanvino
{
    // Excel-DNA's own troubles joined to the add-in's log: Excel-DNA hands its warnings and
    // errors to its own window and nowhere else.
    //
    // Two sources. A TRACE warning or error is copied as it is traced; an UNHANDLED EXCEPTION
    // is kept in the log where Excel-DNA would have shown its error window. Recurrence is
    // counted per kind (Seen), and only first occurrences and doubling points reach the log.
    //
    // Once the trace listener is joined, Excel-DNA's window listener is removed, so its errors
    // from then on are only in this log.
    internal static class ExcelDnaLog
    {
        // The marker every copied error line leads with.
        internal const string ErrorMarker = "Excel-DNA error";

        // The name the forwarding listener registers under.
        private const string ListenerName = "cymelor log";
        private const string WindowListenerName = "LogDisplay";

        // Past this many kinds, new kinds share one bucket.
        private const int MaxEscapeKinds = 64;

        /// <summary>
        /// Read and written only under its own lock in Seen, because trace listeners can run on any
        /// thread.
        /// </summary>
        private static readonly Dictionary<string, int> EscapesSeenByKind = new Dictionary<string, int>();

        // The area names, by the trace id Excel-DNA writes.
        private static readonly string[] Areas = new string[]
        {"?", "initialization", "dna compilation", "registration", "COM add-in", "RTD server", "runtime", "COM server"};

        // Registers the unhandled-exception handler and joins Excel-DNA's trace log to this one.
        internal static void Install()
        {
            try
            {
                ExcelIntegration.RegisterUnhandledExceptionHandler(OnEscaped);
            }
            catch (Exception ex)
            {
                Log.Error("Excel-DNA's unhandled-exception hook could not be " +
                    "set - an exception escaping a queued macro opens Excel-DNA's error window this " +
                    "session", ex);
            }
            try
            {
                Listen();
            }
            catch (Exception ex)
            {
                Log.Warn("Excel-DNA's own log could not be joined - its errors " +
                    "show only in its own window this session: " + ex.Message);
            }
        }

        /// <summary>
        /// kind is passed by ref so that, once capped, the caller logs the shared bucket's name and
        /// count.
        /// </summary>
        private static int Seen(ref string kind)
        {
            lock (EscapesSeenByKind)
            {
                // Past the cap a new kind joins one shared bucket.
                if (!EscapesSeenByKind.ContainsKey(kind) && EscapesSeenByKind.Count >= MaxEscapeKinds)
                {
                    // The bucket is allowed one entry past the cap, so the dictionary holds at
                    // most 65 keys.
                    kind = "(other kinds)";
                }
                int seen = EscapesSeenByKind.TryGetValue(kind, out int prior) ? prior + 1 : 1;
                EscapesSeenByKind[kind] = seen;
                return seen;
            }
        }

        // A recurring kind is written at its doubling points only: 1, 2, 4, 8, ...
        private static bool Writes(int seen)
        {
            // Powers of two only. seen = 8 gives 8 & 7 = 0, so it writes. seen = 6 gives 6 & 5 =
            // 4, so it does not. seen starts at 1, so 0 never occurs.
            return (seen & (seen - 1)) == 0;
        }

        // Excel-DNA's unhandled-exception handler: the exception is kept in this log, and
        // #VALUE! is what Excel gets back.
        private static object OnEscaped(object exceptionObject)
        {
            try
            {
                // A non-Exception object thrown is wrapped in an Exception, so the kind and the
                // log always have a type to name.
                Exception ex = exceptionObject as Exception
                    ?? new Exception(Convert.ToString(exceptionObject, CultureInfo.InvariantCulture));
                MethodBase site = ex.TargetSite;
                // The kind is the type plus the throwing method, so the same exception type thrown
                // from two places is counted separately.
                string kind = ex.GetType().FullName + " at " + (site == null
                    ? "?"
                    : site.DeclaringType?.FullName + "." + site.Name);
                int seen = Seen(ref kind);
                if (seen == 1)
                {
                    Log.Error("Excel-DNA error: an exception escaped into Excel-DNA " +
                        "(a queued macro, a command or a worksheet function) - kept here instead of " +
                        "Excel-DNA's error window", ex);
                }
                else if (Writes(seen))
                {
                    Log.Error(
                        $"{ErrorMarker}: {kind} escaped again ({seen} times this session; " +
                        $"the first is logged with its stack): {NameDefinition.FirstLine(ex.Message)}", null);
                }
            }
            catch
            {
                // The handler runs inside Excel-DNA's own catch; whatever happens here happens to it.
            }
            // Returned even when logging failed.
            return ExcelError.ExcelErrorValue;
        }

        private static void Listen()
        {
            // The trace source Excel-DNA writes its traces to, reached through reflection.
            MethodInfo method = typeof(ExcelIntegration)
                .GetMethod("GetIntegrationTraceSource", BindingFlags.Static | BindingFlags.NonPublic);
            // Null if the method is not found or returns no TraceSource; both cases are reported
            // the same way.
            TraceSource excel = method?.Invoke(null, null) as TraceSource;
            if (excel == null)
            {
                Log.Warn("Excel-DNA's own log was not found " +
                    "(ExcelIntegration.GetIntegrationTraceSource) - its errors show only in its own " +
                    "window this session");
                return;
            }
            bool joined = false;
            TraceListener window = null;
            foreach (TraceListener listener in excel.Listeners)
            {
                // Matched by name, so running Install again does not add a second forwarder and
                // double every line.
                if (listener.Name == ListenerName)
                {
                    joined = true;
                }
                else if (listener.Name == WindowListenerName)
                {
                    window = listener;
                }
            }
            if (!joined)
            {
                excel.Listeners.Add(new Forward());
                Log.Info("Excel-DNA's own warnings and errors are copied to this log");
            }
            if (window == null)
            {
                return;
            }
            // What the window buffered so far is copied before its listener goes.
            CopyEarlyLines();
            excel.Listeners.Remove(window);
            Log.Info("Excel-DNA's error window is off: its errors from here on are only in this log");
        }

        // Traces one error through Excel-DNA's own trace source, in the runtime area.
        internal static void TraceTestError(string message)
        {
            MethodInfo method = typeof(ExcelIntegration)
                .GetMethod("GetIntegrationTraceSource", BindingFlags.Static | BindingFlags.NonPublic);
            TraceSource excel = method?.Invoke(null, null) as TraceSource;
            if (excel != null)
            {
                excel.TraceEvent(TraceEventType.Error, 6, message);
                return;
            }
            Log.Warn("Crash records: dnalog found no Excel-DNA TraceSource - nothing traced");
        }

        // Copies the lines Excel-DNA's window buffered before this log was joined: errors and
        // critical lines as errors, the rest as warnings.
        private static void CopyEarlyLines()
        {
            Type windowClass = typeof(LogDisplay);
            List<string> strings = windowClass
                .GetField("LogStrings", BindingFlags.Static | BindingFlags.NonPublic)
                ?.GetValue(null) as List<string>;
            object gate = strings == null ? null : windowClass
                .GetField("SyncRoot", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            if (gate == null)
            {
                Log.Warn("Excel-DNA's window buffer (LogDisplay.LogStrings) was not found " +
                    "- anything it logged before AutoOpen is unread here");
                return;
            }
            List<string> snapshot;
            lock (gate)
            {
                // The buffer is copied under Excel-DNA's own lock, and the log is written outside
                // it so the lock is not held during logging.
                snapshot = new List<string>(strings);
            }
            foreach (string line in snapshot)
            {
                LogText entry;
                if (line.Contains("[Error]") || line.Contains("[Critical]"))
                {
                    entry = $"{ErrorMarker} (before AutoOpen): {line}";
                    Log.Error(entry, null);
                }
                else
                {
                    entry = $"Excel-DNA (before AutoOpen): {line}";
                    Log.Warn(entry);
                }
            }
        }

        private sealed class Forward : TraceListener
        {
            internal Forward() : base(ListenerName)
            {
            }

            public override void TraceEvent(System.Diagnostics.TraceEventCache eventCache, string source,
                TraceEventType eventType, int id)
            {
                Keep(eventType, id, "(no message)");
            }

            public override void TraceEvent(System.Diagnostics.TraceEventCache eventCache, string source,
                TraceEventType eventType, int id, string message)
            {
                Keep(eventType, id, message ?? "");
            }

            public override void TraceEvent(System.Diagnostics.TraceEventCache eventCache, string source,
                TraceEventType eventType, int id, string format, params object[] args)
            {
                // Filtered here as well, so a trace below Warning is never formatted.
                if (eventType > TraceEventType.Warning)
                {
                    return;
                }
                string message = format ?? "";
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        // Invariant culture, so numbers in a message read the same on any locale.
                        message = string.Format(CultureInfo.InvariantCulture, message, args);
                    }
                    catch (FormatException)
                    {
                        // The raw format string is what the trace said; keep it.
                    }
                }
                Keep(eventType, id, message);
            }

            public override void TraceData(System.Diagnostics.TraceEventCache eventCache, string source,
                TraceEventType eventType, int id, object data)
            {
                if (eventType <= TraceEventType.Warning)
                {
                    Keep(eventType, id, Text(data));
                }
            }

            public override void TraceData(System.Diagnostics.TraceEventCache eventCache, string source,
                TraceEventType eventType, int id, params object[] data)
            {
                if (eventType <= TraceEventType.Warning)
                {
                    Keep(eventType, id, data == null
                        ? "(no data)"
                        : string.Join(", ", data.Select(Text)));
                }
            }

            private static string Text(object data)
            {
                try
                {
                    return Convert.ToString(data, CultureInfo.InvariantCulture) ?? "(null)";
                }
                catch (Exception ex)
                {
                    return "(its text could not be read: " + ex.GetType().Name + ")";
                }
            }

            private static void Keep(TraceEventType eventType, int id, string text)
            {
                if (eventType > TraceEventType.Warning)
                {
                    // Information and below: the day's log is for what went wrong.
                    return;
                }
                // Ids outside the table are shown as the number itself. Example: id 9 shows as
                // "9".
                string area = id >= 0 && id < Areas.Length ? Areas[id] : id.ToString(CultureInfo.InvariantCulture);
                // Only the first line of the text goes into the kind, so messages that differ
                // after their first line are counted as one.
                string kind = eventType + " (" + area + "): " + NameDefinition.FirstLine(text);
                int seen = ExcelDnaLog.Seen(ref kind);
                if (!ExcelDnaLog.Writes(seen))
                {
                    return;
                }
                // Example: the fourth repeat of a kind writes " [4 times this session]".
                string again = seen == 1 ? "" : " [" + seen + " times this session]";
                LogText entry;
                if (eventType == TraceEventType.Warning)
                {
                    entry = $"Excel-DNA warning ({area}){again}: {text}";
                    Log.Warn(entry);
                }
                else
                {
                    entry = $"{ErrorMarker} ({area}){again}: {text}";
                    Log.Error(entry, null);
                }
            }

            // Plain writes are not traces of a kind; nothing is kept from them.
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }
        }
    }
}
