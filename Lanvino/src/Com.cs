/*
 * Lets callers carry on past a caught exception. Com.Expected passes Excel refusals over silently
 * and sends anything else to OwnBugs, which logs it under the caller's file name and line with
 * only the message's first line. Expected returns true on both paths. CommandDef holds one ribbon
 * command's settings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Lanvino
{
    internal static class Com
    {
        // An exception the caller goes on from: an Excel refusal is passed over, anything else is logged once through OwnBugs.
        internal static bool Expected(Exception ex, [CallerMemberName] string where = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // Each step has its own catch-all, so a failure inside the check or the logging never
            // escapes to the caller.
            try { if (IsExcelRefusal(ex)) return true; }
            catch { }
            try { OwnBugs.Note(file, line, where, ex); }
            catch { }
            return true; // caught and carried on from, rather than rethrown
        }

        /// <summary>
        /// A refusal is any COMException, an ExcelRepeat.Withheld, an E_INVALIDARG
        /// ArgumentException from late-bound dispatch (ForwardCallToInvokeMember), or a
        /// TargetInvocationException whose inner exception is one of these, unwrapped recursively.
        /// </summary>
        internal static bool IsExcelRefusal(Exception ex) =>
            ex is COMException ||
            ex is ExcelRepeat.Withheld ||
            ex is ArgumentException a && a.HResult == unchecked((int)0x80070057) && a.TargetSite?.Name == "ForwardCallToInvokeMember" ||
            (ex is TargetInvocationException tie && tie.InnerException is { } inner && IsExcelRefusal(inner));
    }

    // Logs a caught exception under the caller's file and line.
    internal static class OwnBugs
    {
        private static readonly RatedLog Rated = new RatedLog("Own bug");

        /// <summary>
        /// The first argument is the bare file name and line, such as Com.cs:74, with the directory
        /// path stripped.
        /// </summary>
        internal static void Note(string file, int line, string where, Exception ex) =>
            Rated.Note($"{Path.GetFileName(file)}:{line}", $"{where} ({Path.GetFileName(file)}:{line}) caught {ex.GetType().Name} 0x{ex.HResult:X8}: {FirstLine(ex.Message)}" +
                " - logged only; that item is unread and the operation went on");

        private static string FirstLine(string message)
        {
            string m = (message ?? "").Trim();
            // "Bad value\r\n  at X" gives "Bad value"; a null message gives "".
            int cut = m.IndexOfAny(new[] { '\r', '\n' });
            return cut >= 0 ? m.Substring(0, cut).TrimEnd() : m;
        }
    }

    // One per ribbon command.
    internal sealed class CommandDef
    {
        public CommandDef(string id, string macro, string label, string defaultKey, Action run, string help = "", bool mutates = false, Invalidation? invalidates = null, Action onFailed = null, string partOf = null)
        {
            Id = id; Macro = macro; Label = label; DefaultKey = defaultKey; Run = run; Help = help; Mutates = mutates; OnFailed = onFailed;
            PartOf = partOf;
            // An explicit invalidates wins; otherwise a mutating command invalidates Settings and
            // any other command invalidates Nothing.
            Invalidates = invalidates ?? (mutates ? Invalidation.Settings : Invalidation.Nothing);
        }

        public string Id { get; }
        public string Macro { get; }
        public string Label { get; }
        public string DefaultKey { get; }
        public Action Run { get; }
        public string Help { get; }
        public bool Mutates { get; }
        public Invalidation Invalidates { get; }
        public Action OnFailed { get; }
        public string PartOf { get; }
    }
}
