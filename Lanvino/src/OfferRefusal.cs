using System;
using System.Collections.Generic;
using System.Diagnostics;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // A typed-edit offer's refusal, spoken ONCE per workbook and place: the first refusal per place is
    // said on the status bar and the same place is not repeated; a DIFFERENT place says fresh, and a
    // WHOLE-SHEET refusal repeats on a five-minute horizon.
    internal static class OfferRefusal
    {
        // Key → Clock milliseconds of the last saying.
        private const long SheetAgainMs = 300_000; // 5 minutes
        private static readonly Dictionary<string, long> Said = new Dictionary<string, long>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // True when this refusal should be spoken - and records the saying. Thread-safe.
        internal static bool FirstTime(string feature, string sheet, string cell, string why, bool wholeSheet)
        {
            var book = "";
            try { book = ((Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application).ActiveWorkbook?.FullName ?? ""; } catch { }
            // A whole-sheet key uses "*" in place of the cell, so any cell on that sheet with the
            // same reason shares it. The workbook's full name keeps identically named sheets in
            // different books apart.
            var key = wholeSheet ? feature + "|" + book + "|" + sheet + "|*|" + why : feature + "|" + book + "|" + sheet + "|" + cell + "|" + why;
            var now = Clock.ElapsedMilliseconds;
            lock (Said)
            {
                if (Said.TryGetValue(key, out var last))
                {
                    // A cell-level key is never said again. A whole-sheet key is said again once
                    // 300,000 ms have passed since the last time.
                    if (!wholeSheet || now - last < SheetAgainMs) return false;
                }
                // A crude cap: clearing only means a refusal may be said once more.
                if (Said.Count >= 512) Said.Clear();
                Said[key] = now;
                return true;
            }
        }

        // Probes that tell whether a feature's own picker is open; another feature's live picker keeps
        // a refusal off the status bar.
        private static readonly List<(string Label, Func<bool> Live)> LiveProbes
            = new List<(string, Func<bool>)>();

        internal static void RegisterLive(string label, Func<bool> live)
        {
            lock (LiveProbes)
            {
                // Registering the same label again replaces its probe rather than adding a second
                // one.
                int i = LiveProbes.FindIndex(p => p.Label == label);
                if (i >= 0) LiveProbes[i] = (label, live);
                else LiveProbes.Add((label, live));
            }
        }

        private static bool OtherOfferLive(string feature)
        {
            (string Label, Func<bool> Live)[] probes;
            lock (LiveProbes) probes = LiveProbes.ToArray();
            foreach (var p in probes)
                if (p.Label != feature && p.Live()) return true; // Live may touch COM - outside the lock
            return false;
        }

        internal static void Say(string feature, string sheet, string cell, string why, bool wholeSheet = false)
        {
            // Every refusal reaches OnceLog. Only the status-bar message is limited by FirstTime.
            OnceLog.Say(feature, "no offer - " + why, always: true, key: "refuse|" + why);
            // FirstTime records the key even when a live picker then keeps the message quiet, so
            // that refusal is not shown later.
            if (!FirstTime(feature, sheet, cell, why, wholeSheet)) return;
            // Another feature's live picker owns the status bar: stay quiet.
            if (OtherOfferLive(feature)) return;
            var place = wholeSheet ? $"on '{sheet}'" : $"at '{sheet}'!{cell}";
            try { StatusBarSafe.Set((Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application, $"{feature}: no offer {place} - {why}."); }
            catch { /* the log already has it */ }
        }
    }

    internal static class OfferHandoff
    {
        internal static event Action Ended;
        internal static void Raise() => Ended?.Invoke();
    }

    // Declined-offer statistics: once a session, the FIRST offer a feature declines is logged with its
    // reason; repeats are counted, not logged.
    internal static class OfferStats
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, SortedDictionary<string, int>> Counts = new Dictionary<string, SortedDictionary<string, int>>();

        internal static void Note(string feature, string what, string detail = null)
        {
            int n;
            lock (Gate)
            {
                // Counts are kept per feature. The SortedDictionary makes the summary list reasons
                // alphabetically.
                if (!Counts.TryGetValue(feature, out var c)) Counts[feature] = c = new SortedDictionary<string, int>();
                c.TryGetValue(what, out n);
                c[what] = ++n;
            }
            // n equals 1 only on the first occurrence of this feature and reason. The log call is
            // outside the lock.
            if (n == 1) Log.Info($"{feature}: offer {what}{(string.IsNullOrEmpty(detail) ? "" : " - " + detail)} (first this session)");
        }

        internal static void LogSummary(string feature)
        {
            string line;
            lock (Gate)
            {
                if (!Counts.TryGetValue(feature, out var c) || c.Count == 0) return;
                var sb = new System.Text.StringBuilder();
                foreach (var kv in c) sb.Append(sb.Length == 0 ? "" : ", ").Append(kv.Key).Append(' ').Append(kv.Value);
                line = sb.ToString();
            }
            Log.Info($"{feature}: offers this session - {line}");
        }
    }

    // The Excel application, cached until the book holder forgets it.
    internal static class OfferApp
    {
        private static Excel.Application _app;
        /// <summary>
        /// The cache is not locked. Two first calls at once would both read the same application
        /// object.
        /// </summary>
        internal static Excel.Application Get() => _app ?? (_app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application);
        internal static Excel.Application Known => _app;
        internal static void Forget() => _app = null;
        /// <summary>
        /// This static initialiser registers Forget with Books, so the cache is dropped when the
        /// book holder releases it.
        /// </summary>
        private static readonly bool HeldByBook = Books.Hold("typed-edit offers", Forget, null);
    }
}
