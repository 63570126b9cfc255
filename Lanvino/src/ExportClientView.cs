using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    /// <summary>
    /// Export for client view: copy the selected pages out, strip
    /// the grey back-end sheets and every external link, save nothing — the
    /// user reviews and saves. Formulas that pointed at the model become
    /// hard-coded values where an external link is what carried them: once
    /// the link is broken, guessing would be worse than a number you can see.
    /// </summary>
    internal static class ExportClientView
    {
        /// <summary>
        /// Entry point for the export. It changes only a new workbook that Excel creates; every
        /// early return before the copy leaves the model untouched.
        /// </summary>
        internal static void Run()
        {
            var app = (Application)ExcelDnaUtil.Application;
            Workbook wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return; }

            // Back-end sheets are excluded, and hidden or very hidden sheets are dropped too, so
            // the picker and the remembered list can only name visible model pages.
            var ordinary = new List<string>();
            foreach (Worksheet s in ModelSheets.Of(wb, false))
                if (s.Visible == XlSheetVisibility.xlSheetVisible) ordinary.Add(s.Name);
            if (ordinary.Count == 0) { StatusBarSafe.SetAndLog(app, "cymelor: this workbook has no visible sheets"); return; }

            string active;
            // ActiveSheet can be a chart sheet or can fail through COM; the empty name then
            // preselects nothing in the picker.
            try { active = (app.ActiveSheet as Worksheet)?.Name ?? ""; }
            catch { active = ""; }

            // Remembered pages skip the picker — but never offer a sheet
            // that is not on this model.
            List<string> chosen;
            string pickError = null;
            // Remembered names are filtered against this workbook, so a list saved from another
            // model may shrink to zero and end at the "no pages selected" message.
            IList<string> remembered = Settings.Current.ExportClientViewPages;
            if (remembered != null && remembered.Count > 0)
                chosen = remembered.Where(ordinary.Contains).ToList();
            else
                chosen = SheetPicker.Pick(
                    "Export for Client View",
                    "Tick the pages the client should see. They are copied to a new " +
                        "workbook and every link back to this model is broken.",
                    "Export", ordinary, new[] { active }, "sheets", out pickError);
            // Null is the picker's cancel or failure signal, kept apart from an empty list, which
            // is a deliberate choice of nothing.
            if (chosen == null)
            {
                // Null with no error means the user cancelled the picker; an
                // error means it could not be shown.
                StatusBarSafe.SetAndLog(app, pickError == null
                    ? "cymelor: export cancelled"
                    : "cymelor: export not started - the page picker could not open (" + pickError + ") · your model was not changed");
                return;
            }
            if (chosen.Count == 0) { StatusBarSafe.SetAndLog(app, "cymelor: no pages selected — nothing exported"); return; }

            Workbook copy;
            // Alerts are switched off for the copy so Excel raises no prompts while the sheets
            // move; the scope ends before the links are broken.
            using (new ExcelQuiet(app, alerts: true,
                                  label: "Export for client view"))
            {
            try
            {
                // Indexing Worksheets with a string array gives one Sheets group, so all chosen
                // pages are copied together into a single new workbook and keep their references
                // to each other.
                Sheets copies = (Sheets)wb.Worksheets[chosen.ToArray()];
                // Copy with no Before or After makes Excel create a new workbook and activate it;
                // no reference to it is returned.
                copies.Copy(Type.Missing, Type.Missing);
                copy = app.ActiveWorkbook;
                // If the model is still active, the copy did not happen, and going on would scrub
                // names and break links in the model itself.
                if (copy == null || copy.Name == wb.Name)
                    throw new InvalidOperationException("the copy did not become the active workbook");
            }
            catch (Exception ex)
            {
                Log.Error("Export for client view: the sheet copy failed", ex);
                StatusBarSafe.SetAndLog(app, "cymelor: export failed at the copy step — see the log · your model was not changed");
                return;
            }
            }

            // What the copy linked to before the scrub, kept so the links can
            // still be broken and reported even if a later read fails.
            string[] beforeLinks = ExternalLinks.TryReadSources(copy, out List<string> read, out _) ? read.ToArray() : null;

            // Links are broken before the copy's outside names go, so a formula that reads
            // the model through a name keeps its value rather than turning to #NAME?.
            LinkResult links = BreakEverything(copy, beforeLinks);
            var liveSheets = SheetNames.LocalSheets(copy);
            // The copy's unsaved name is what counts as "this workbook" when references are
            // tested, so references to it are not treated as outside.
            string book = copy.Name;
            NameResult scrub = ScrubNames(app, copy, liveSheets, book);

            // Names are read again after BreakLink, which can turn an outside reference into a
            // value, so this count reflects the copy's final state.
            List<string> stillOutside = StillOutside(copy, liveSheets, book, out bool nameReadFailed);
            // Links that are still present and names that still point outside are reported as one
            // "still linked" total.
            int refLeft = links.Remaining + stillOutside.Count;
            // Example: 6 visible pages with 4 exported gives "(2 left behind)".
            int left = ordinary.Count - chosen.Count;
            StatusBarSafe.SetAndLog(app,
                $"cymelor: exported {chosen.Count} page(s) to a new workbook"
                + (left > 0 ? $" ({left} left behind)" : "")
                + (stillOutside.Count > 0
                    ? $" · {stillOutside.Count} NAME(S) STILL POINT AT ANOTHER WORKBOOK ({string.Join(", ", stillOutside.Take(3))}) — see the log"
                    : "")
                + (links.Unreadable
                    ? " · the copy's LINK LIST COULD NOT BE READ — it may still point at this model; see the log"
                    : $" · {links.Broken} external link(s) broken"
                      + (refLeft > 0 ? $", {refLeft} STILL LINKED — the copy points at another workbook; see the log" : ""))
                + ((scrub.Unreadable || nameReadFailed)
                    ? " · the copy's NAMES COULD NOT BE READ — outside names may remain; see the log"
                    : $" · {scrub.Gone} outside name(s) deleted"
                      + (scrub.Stuck > 0 ? $", {scrub.Stuck} REFUSED" : ""))
                + " · unsaved, review before sending");
        }

        /// <summary>
        /// The names that still point OUTSIDE the copied pages once the
        /// scrub has run. These are the dangerous ones: they would let an
        /// assumption edit reach the source workbook. Re-read here because
        /// the scrub loop's copy of the verdict may already have dropped
        /// the names it managed to delete.
        /// </summary>
        private static List<string> StillOutside(Workbook copy, ICollection<string> sheets, string book, out bool unreadable)
        {
            var left = new List<string>();
            // A fresh Index is needed; the one from the scrub reflects the names as they stood
            // before deletion.
            NameDelete.Index idx = NameDelete.Index.Read(copy, out string why);
            unreadable = idx == null;
            if (idx == null)
            {
                Log.Error($"Export: could not re-read the copy's names after the scrub — {why}");
                return left;
            }
            // Prime gets the definitions of only the readable names; it is disposed before this
            // method returns.
            using (RefTokens.Prime(idx.Names().Where(n => idx.TryRefersTo(n, out _)).Select(idx.RefersTo),
                                   sheets, book))
            {
                foreach (string name in idx.Names())
                {
                    // Names whose definition Excel would not give are skipped here; the scrub has
                    // already logged them.
                    if (!idx.TryRefersTo(name, out string to)) continue;
                    if (RefTokens.HasExternalBook(to, sheets, book))
                    {
                        left.Add(name);
                        Log.Error($"Export: the copy's name '{name}' STILL points at another workbook after the scrub — {to}");
                    }
                }
                return left;
            }
        }

        /// <summary>
        /// Remove every definition on the COPY that still points outside it
        /// or at a deleted cell.
        /// </summary>
        private static NameResult ScrubNames(Application app, Workbook copy, ICollection<string> sheets, string book)
        {
            string why;
            // A null index means no name could be read at all, reported as Unreadable rather than
            // as zero deleted.
            NameDelete.Index idx = NameDelete.Index.Read(copy, out why);
            if (idx == null)
            {
                Log.Error("Export: could not read the copy's names — " + why);
                return new NameResult(0, 0, unreadable: true);
            }
            // Ordinal keys keep names that differ only in case as separate entries.
            var stale = new Dictionary<string, string>(StringComparer.Ordinal);
            using (RefTokens.Prime(idx.Names().Where(n => idx.TryRefersTo(n, out _)).Select(idx.RefersTo),
                                   sheets, book))
            {
                foreach (string name in idx.Names())
                {
                    if (!idx.TryRefersTo(name, out string to)) continue;
                    // A #REF! name points at a cell that did not come with the copied pages, so it
                    // goes along with the outside ones.
                    if (RefTokens.HasExternalBook(to, sheets, book) || RefTokens.HasErrorToken(to, "#REF!"))
                        stale[name] = to;
                }
                // A "Kept not checked" entry is a name whose definition Excel
                // would not hand over — it may still point outside this copy,
                // so it is reported rather than passed over in silence.
                if (idx.Unread.Count > 0)
                {
                    KeyValuePair<string, string> first = idx.Unread.First();
                    Log.Error($"Export: {idx.Unread.Count:N0} name(s) on the copy were kept NOT CHECKED - Excel would not give the " +
                              $"definition, so it may still point at another workbook; first: '{first.Key}' ({first.Value})");
                }
                int gone = 0;
                var stuck = new Dictionary<string, string>(StringComparer.Ordinal);
                // Batched: every queued name is handed to NameDelete in one pass.
                var queue = new List<string>(stale.Keys);
                // A null idx after a failed re-read ends the loop, leaving the names in the last
                // refused list as they are.
                while (queue.Count > 0 && idx != null)
                {
                    var aimedOut = new List<string>();
                    NameDelete.RunMany(app, copy, idx, queue,
                                       out List<string> goneNow, out Dictionary<string, string> refusedNow, aimedOut);
                    foreach (string done in goneNow)
                    {
                        gone++;
                        // Stuck is keyed by name, so a name refused on one pass and deleted on a
                        // later pass counts only as gone.
                        stuck.Remove(done);       // a retry succeeded — drop the
                                                  // stale "REFUSED" verdict
                        Log.Info($"Export: deleted name '{done}' -> {stale[done]}");
                    }
                    foreach (var kv in refusedNow)
                        stuck[kv.Key] = kv.Value;
                    // Another pass only when a pass actually made progress AND
                    // left names that could not be aimed while their twins
                    // existed; only those are retried. A pass that made no
                    // progress ends the loop.
                    if (goneNow.Count == 0 || aimedOut.Count == 0) break;
                    Log.Info($"Export: {aimedOut.Count} name(s) could not be aimed while their twins existed " +
                             $"(first: '{aimedOut[0]}') — trying again now that {goneNow.Count} name(s) are gone");
                    queue = aimedOut;
                    idx = NameDelete.Index.Read(copy, out string reread);
                    if (idx == null)
                        Log.Error("Export: the copy's names could not be re-read for the retry — " + reread + ". " +
                                  $"The {aimedOut.Count} name(s) below were NOT retried: the reason beside each is " +
                                  "from before their twins were deleted, and they may now be deletable");
                }
                foreach (var kv in stuck)
                    Log.Error($"Export: could not delete name '{kv.Key}' — {kv.Value}");
                // Stuck.Count counts unique names that were never deleted on any pass.
                return new NameResult(gone, stuck.Count, unreadable: false);
            }
        }

        /// <summary>
        /// Break every external link the copy holds: the sources read before
        /// the scrub together with the ones read now, then read the list
        /// again to see which links are really gone.
        /// </summary>
        private static LinkResult BreakEverything(Workbook copy, string[] before)
        {
            // A failed read here does not throw `before` away: what the copy
            // pointed at when it was made is already known.
            bool readable = ExternalLinks.TryReadSources(copy, out List<string> after, out _);
            // Only when neither read worked is nothing known; otherwise whatever list was read is
            // still broken.
            if (!readable && before == null) return new LinkResult(0, 0, unreadable: true);
            var set = new List<string>();
            // The before and after lists are joined without case-sensitive duplicates, because
            // file paths differ only in letter case. Example: "C:\M.xlsx" plus "c:\m.xlsx" is one
            // break.
            foreach (string s in (before ?? Array.Empty<string>()).Concat(readable ? after : Enumerable.Empty<string>()))
                if (!set.Contains(s, StringComparer.OrdinalIgnoreCase)) set.Add(s);

            int broken = 0;
            foreach (string source in set)
            {
                // Broken counts calls that did not throw; the read below gives the true number
                // left.
                try { copy.BreakLink(source, XlLinkType.xlLinkTypeExcelLinks); broken++; }
                catch (Exception ex) { Log.Error($"Export: could not break the link to {source}", ex); }
            }

            // "Broken" on the strength of Excel's return value alone is not
            // trusted: the list is read again, because a link whose BreakLink
            // succeeded must then be gone from it.
            if (!ExternalLinks.TryReadSources(copy, out List<string> remaining, out _))
                return new LinkResult(broken, 0, unreadable: true);
            foreach (string r in remaining)
                Log.Error($"Export: the copy is STILL linked to {r} after BreakLink — a protected sheet or another object Excel does not rewrite holds it");
            // Remaining is the number of links still there after breaking, regardless of how many
            // calls succeeded.
            return new LinkResult(broken, remaining.Count, unreadable: false);
        }

        private readonly struct LinkResult
        {
            public LinkResult(int broken, int remaining, bool unreadable)
            { Broken = broken; Remaining = remaining; Unreadable = unreadable; }
            public int Broken { get; }
            /// <summary>Links the copy still held AFTER BreakLink was run on every one.</summary>
            public int Remaining { get; }
            /// <summary>The copy's link list could not be read at all — it may still point at the model.</summary>
            public bool Unreadable { get; }
        }
        /// <summary>
        /// Gone and Stuck are meaningful only when Unreadable is false; a failed first read gives 0
        /// and 0.
        /// </summary>
        private readonly struct NameResult
        {
            public NameResult(int gone, int stuck, bool unreadable)
            { Gone = gone; Stuck = stuck; Unreadable = unreadable; }
            public int Gone { get; }
            public int Stuck { get; }
            /// <summary>The copy's names could not be read at all — outside names may remain.</summary>
            public bool Unreadable { get; }
        }
    }
}
