using System;
using System.Reflection;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Microsoft Office native commands (idMso), driven by late binding through the
    /// application's CommandBars.
    /// </summary>
    internal static class ComMso
    {
        /// <summary>Run a native command through the application's CommandBars.</summary>
        internal static void Execute(Application app, string idMso)
        {
            // CommandBars is read by late binding on each call, so no early-bound reference to the
            // Office core library is needed.
            object bars = app.GetType().InvokeMember("CommandBars", BindingFlags.GetProperty,
                null, app, null);
            // A null bars object would otherwise fail inside the reflection call below with a less
            // useful message; this makes the cause explicit.
            if (bars == null)
                throw new InvalidOperationException("CommandBars unavailable");
            // Any failure from ExecuteMso, such as an unknown or disabled id, propagates to the
            // caller; only Enabled and Image swallow errors.
            bars.GetType().InvokeMember("ExecuteMso",
                BindingFlags.InvokeMethod, null, bars, new object[] { idMso });
        }

        /// <summary>
        /// Whether a native command is enabled right now. Null when the id or the
        /// host cannot answer.
        /// </summary>
        internal static bool? Enabled(Application app, string idMso)
        {
            // Every failure maps to null, so callers must treat null as "unknown", never as
            // "disabled".
            try
            {
                object bars = app.GetType().InvokeMember("CommandBars", BindingFlags.GetProperty,
                    null, app, null);
                object r = bars == null ? null : bars.GetType().InvokeMember("GetEnabledMso",
                    BindingFlags.InvokeMethod, null, bars, new object[] { idMso });
                // Invariant culture keeps the conversion independent of the user's locale when the
                // host returns a string rather than a bool.
                return r == null ? (bool?)null
                    : Convert.ToBoolean(r, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The command's own Office-palette glyph as an IPictureDisp; null when unavailable.</summary>
        internal static object Image(Application app, string idMso, int px)
        {
            try
            {
                object bars = app.GetType().InvokeMember("CommandBars", BindingFlags.GetProperty,
                    null, app, null);
                // The same px is passed as width and height, so the glyph is always square, e.g.
                // 16 gives a 16x16 image.
                return bars?.GetType().InvokeMember("GetImageMso",
                    BindingFlags.InvokeMethod, null, bars, new object[] { idMso, px, px });
            }
            catch
            {
                return null;
            }
        }
    }
}
