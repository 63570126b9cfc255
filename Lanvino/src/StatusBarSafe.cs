using System;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
namespace Lanvino
{
    /// <summary>
    /// The only way Lanvino touches the status bar. Text here is bounded by
    /// Excel's 255-character limit, and the full text always goes to the log,
    /// so a reason is never lost to the cap.
    /// </summary>
    internal static class StatusBarSafe
    {
        internal const int Limit = 255;

        internal static string Fit(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Keeps Limit-2 characters plus the ellipsis, giving 254 characters: a 300-character
            // text comes out as 253 plus "…".
            return text.Length > Limit ? text.Substring(0, Limit - 2) + "…" : text;
        }

        internal static bool Set(Microsoft.Office.Interop.Excel.Application app, string text)
        {
            var full = text ?? "";
            // Last and Serial change before the write, so they reflect the attempt even when Excel
            // refuses or throws.
            Last = full;
            Serial++;
            var fitted = Fit(full);
            // The log ALWAYS carries the full line, whatever Excel accepts.
            if (fitted.Length != full.Length)
                Log.Info($"Status bar capped at {Limit} chars; full text: {full}");
            try
            {
                app.StatusBar = fitted;
                // Round-trip: a rejected write does not read back as text.
                if (app.StatusBar is string) return true;
                Log.Error($"Excel refused the status-bar line ({fitted.Length} chars) — it is only " +
                    "in the log, not on screen. Text: " + fitted);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"Could not write the status-bar line ({fitted.Length} chars): {fitted}", ex);
                return false;
            }
        }

        /// <summary>Writes the line to the status bar and to the log.</summary>
        internal static void SetAndLog(Microsoft.Office.Interop.Excel.Application app, string msg)
        {
            // Set already logs a capped line in full; this adds the plain message to the log on
            // every call.
            Set(app, msg);
            Log.Info(msg);
        }

        /// <summary>Monotonic count of every write.</summary>
        internal static long Serial { get; private set; }

        /// <summary>Last text WRITTEN into the status bar (full, pre-fit).</summary>
        internal static string Last { get; private set; } = "";

        /// <summary>The tail must survive, the body shortens.</summary>
        internal static bool SetWithTail(Microsoft.Office.Interop.Excel.Application app, string body, string tail)
        {
            body ??= "";
            tail ??= "";
            // A tail that alone reaches the limit is written by itself and then cut by Fit, so the
            // body is dropped entirely.
            if (tail.Length >= Limit) return Set(app, tail);
            if (body.Length + tail.Length > Limit)
            {
                Log.Info("Status bar body shortened to keep its tail; full text: " + body + tail);
                // Body keeps Limit - tail - 1 characters plus "…", so the whole line is exactly
                // Limit; a 10-character tail leaves 244 body characters.
                body = body.Substring(0, Math.Max(0, Limit - tail.Length - 1)) + "…";
            }
            return Set(app, body + tail);
        }

        /// <summary>Convenience for callers without an Excel handle: writes to
        /// the live application, logs when it cannot be reached.</summary>
        internal static bool Set(string text)
        {
            try { return Set((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application, text); }
            catch (Exception ex) { Log.Error("Could not reach Excel to write the status bar", ex); return false; }
        }

        internal static void Clear(Microsoft.Office.Interop.Excel.Application app)
        {
            // Assigning false hands the status bar back to Excel's own text rather than writing an
            // empty string.
            try { app.StatusBar = false; }
            catch (Exception ex) { Log.Error("Could not clear the status bar", ex); }
        }
    }
}
