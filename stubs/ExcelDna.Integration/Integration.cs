// Stands in for Excel-DNA (ExcelDna.Integration), the library that loads the add-in into Excel:
// the add-in interface, the export attributes, the Excel handles, the macro queue and the C API calls used.
using System.Collections.Concurrent;
using System.Diagnostics;
using ExcelDna.Logging;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelCommandAttribute : Attribute
    {
        public string Name;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name;
        public string Description;
        public bool IsHidden;
    }

    public delegate void ExcelAction();

    public delegate object UnhandledExceptionHandler(object exceptionObject);

    public enum ExcelError
    {
        ExcelErrorValue = 15
    }

    // What xlfCaller gives when a worksheet cell made the call; no cell calls into the stand-in, so none is made.
    public class ExcelReference
    {
    }

    // The host's Excel: its Application object, main window and the loaded add-in file (set by Host.Load).
    public static class ExcelDnaUtil
    {
        public static object Application { get; set; }
        public static IntPtr WindowHandle { get; set; }
        public static string XllPath { get; set; }
    }

    public static class ExcelAsyncUtil
    {
        static readonly ConcurrentQueue<ExcelAction> Queue = new ConcurrentQueue<ExcelAction>();

        // The host's UI thread, captured by Host.Load; without one the queue waits for Host.Pump.
        internal static SynchronizationContext Main;

        // Runs the action as a macro once the current one is over: on the UI thread, or at the next pump.
        public static void QueueAsMacro(ExcelAction action)
        {
            Queue.Enqueue(action);
            Main?.Post(_ => Drain(), null);
        }

        // Runs what was queued before this call; what those actions queue waits for the next turn.
        internal static int Drain()
        {
            int count = Queue.Count, run = 0;
            while (run < count && Queue.TryDequeue(out var action))
            {
                run++;
                try { action(); }
                catch (Exception ex) { ExcelIntegration.Escaped(ex, "queued macro"); }
            }
            return run;
        }
    }

    public static class ExcelIntegration
    {
        static readonly TraceSource Trace = NewTrace();
        static UnhandledExceptionHandler _handler;

        public static void RegisterUnhandledExceptionHandler(UnhandledExceptionHandler exceptionHandler) => _handler = exceptionHandler;

        // Where the stand-in writes its own warnings and errors; its "LogDisplay" listener keeps them for the window.
        static TraceSource GetIntegrationTraceSource() => Trace;

        static TraceSource NewTrace()
        {
            var trace = new TraceSource("ExcelDna.Integration", SourceLevels.Warning);
            trace.Listeners.Clear();
            trace.Listeners.Add(new LogDisplayTraceListener());
            return trace;
        }

        internal static void TraceError(string message) => Trace.TraceEvent(TraceEventType.Error, 6, message);

        // An exception out of a macro, function or queued action: the add-in's handler answers, else it is traced.
        internal static object Escaped(Exception ex, string where)
        {
            if (ex is System.Reflection.TargetInvocationException { InnerException: { } inner }) ex = inner;
            if (_handler != null)
            {
                try { return _handler(ex); }
                catch (Exception again) { ex = again; }
            }
            TraceError($"{where}: {ex}");
            return ExcelError.ExcelErrorValue;
        }
    }

    // The Excel C API calls the add-in makes, answered from the host's Application object.
    public static class XlCall
    {
        public const int xlfGetDocument = 52;
        public const int xlfCaller = 89;
        public const int xlcWorkbookActivate = 0x8000 | 103;

        public enum XlReturn
        {
            XlReturnSuccess = 0,
            XlReturnInvXlfn = 2,
            XlReturnFailed = 32
        }

        public static object Excel(int xlFunction, params object[] parameters)
        {
            var r = TryExcel(xlFunction, out var result, parameters);
            if (r != XlReturn.XlReturnSuccess)
                throw new InvalidOperationException($"XlCall {xlFunction} failed ({r})");
            return result;
        }

        public static XlReturn TryExcel(int xlFunction, out object result, params object[] parameters)
        {
            result = null;
            dynamic app = ExcelDnaUtil.Application;
            try
            {
                switch (xlFunction)
                {
                    case xlfCaller:
                        return XlReturn.XlReturnSuccess;
                    case xlfGetDocument when parameters.Length == 1 && Convert.ToInt32(parameters[0]) == 76:
                        result = "[" + (string)app.ActiveWorkbook.Name + "]" + (string)app.ActiveSheet.Name;
                        return XlReturn.XlReturnSuccess;
                    case xlcWorkbookActivate when parameters.Length == 1:
                        app.ActiveWorkbook.Sheets[parameters[0]].Activate();
                        result = true;
                        return XlReturn.XlReturnSuccess;
                    default:
                        return XlReturn.XlReturnInvXlfn;
                }
            }
            catch (Exception)
            {
                return XlReturn.XlReturnFailed;
            }
        }
    }
}
