// Stands in for Excel-DNA's log window (ExcelDna.Logging): the lines it would show are kept and echoed to stderr.
using System.Diagnostics;

namespace ExcelDna.Logging
{
    public static class LogDisplay
    {
        static readonly List<string> LogStrings = new List<string>();
        static readonly object SyncRoot = new object();

        internal static void Add(string line)
        {
            lock (SyncRoot) LogStrings.Add(line);
            Console.Error.WriteLine("Excel-DNA " + line);
        }
    }

    internal sealed class LogDisplayTraceListener : TraceListener
    {
        public LogDisplayTraceListener() : base("LogDisplay") { }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) =>
            LogDisplay.Add($"[{eventType}] {message}");

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args) =>
            TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(format, args));

        public override void Write(string message) => LogDisplay.Add(message);

        public override void WriteLine(string message) => LogDisplay.Add(message);
    }
}
