using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>Tells whether a held COM reference still answers, has gone, or gave an answer that
    /// cannot be read. Only the two HRESULTs named here are taken as gone; any other failure is
    /// unread and logged, never taken as closed.</summary>
    internal static class HeldRefs
    {
        /// <summary>
        /// Callers should treat only Gone as closed. Unread must not be taken as either open or
        /// closed.
        /// </summary>
        internal enum Presence
        {
            /// <summary>The object answered: it is there.</summary>
            Here,
            /// <summary>The call failed with one of the "gone" HRESULTs.</summary>
            Gone,
            /// <summary>Any other failure - the object's state is not known.</summary>
            Unread,
        }

        /// <summary>
        /// The dispatch and vtable routes report the same condition with different HRESULT
        /// families, so both are checked.
        /// </summary>
        internal const int GoneViaDispatch = unchecked((int)0x800A01A8);
        internal const int GoneViaVtable = unchecked((int)0x800401A8);

        /// <summary>Asks through the held pointer, and names an answer that could not be given.</summary>
        internal static Presence Of(string what, Func<object> read, out int hresult)
        {
            hresult = 0;
            try
            {
                // The value is thrown away; the call is made only to see whether it throws.
                read();
                return Presence.Here;
            }
            catch (COMException ex) when (ex.HResult is GoneViaVtable or GoneViaDispatch)
            {
                // The HRESULT is given back for Gone as well, so callers can tell which route
                // reported it.
                hresult = ex.HResult;
                return Presence.Gone;
            }
            catch (Exception ex)
            {
                // This catches every non-gone failure, including non-COM exceptions, and records
                // it as Unread.
                hresult = ex.HResult;
            }
            NoteUnread(what, hresult);
            return Presence.Unread;
        }
        internal static Presence Of(string what, Func<object> read) => Of(what, read, out _);

        /// <summary>True when reading the sheet's name and its workbook's name shows the held
        /// sheet has gone.</summary>
        internal static bool Gone(Excel.Worksheet ws) =>
            Of("a held sheet", () => ws.Name + ((Excel._Workbook)ws.Parent).Name) == Presence.Gone;

        internal static bool Gone(Excel.Workbook wb) =>
            Of("a held workbook", () => wb.Name) == Presence.Gone;

        // While a reap runs, unread answers are gathered here by what was asked and logged
        // together when it ends; outside a reap they are logged at most once a minute each.
        private static Dictionary<string, int> _reapUnread;
        /// <summary>
        /// Between BeginReap and EndReap, each question keeps only its latest HRESULT. Calls must
        /// be paired; a nested BeginReap throws away what was gathered so far.
        /// </summary>
        internal static void BeginReap() => _reapUnread = new Dictionary<string, int>(StringComparer.Ordinal);
        internal static void EndReap()
        {
            var unread = _reapUnread;
            _reapUnread = null;
            if (unread is { Count: > 0 }) Log.Info("[books] reap: " + string.Join("; ",
                unread.Select(u => $"{u.Key} unread 0x{u.Value:X8}")) + " - its state is kept for the next reap");
        }

        private static void NoteUnread(string what, int hr)
        {
            var reaping = _reapUnread;
            // During a reap nothing is logged here; EndReap writes a single combined line.
            if (reaping != null) { reaping[what] = hr; return; }
            // The throttle key is the question plus its HRESULT, so a new failure code for the
            // same question is logged at once.
            var key = what + "|" + hr.ToString("X8", CultureInfo.InvariantCulture);
            var now = Stopwatch.GetTimestamp();
            if (LastLogged.TryGetValue(key, out var seen) && now - seen < LogEveryTicks) return;
            LastLogged[key] = now;
            Log.Info($"[books] {what} unread 0x{hr:X8} - not taken as closed (logged at most once a minute)");
        }
        private static readonly Dictionary<string, long> LastLogged = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Stopwatch ticks per second times 60 gives one minute in timestamp units.
        /// </summary>
        private static readonly long LogEveryTicks = Stopwatch.Frequency * 60;
    }
}
