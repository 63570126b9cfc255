using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class NameDelete
    {
        /// <summary>
        /// Deletes one defined name. Returns false with a reason when the name list could not be
        /// read or the name was not deleted.
        /// </summary>
        internal static bool Run(Excel.Application app, Excel.Workbook wb, string fullName, out string why)
        {
            var idx = Index.Read(wb, out why);
            if (idx == null) return false;

            List<string> deleted;
            Dictionary<string, string> failed;
            RunMany(app, wb, idx, new[] { fullName }, out deleted, out failed);
            // With a single target, a count of one means that target was deleted and verified.
            if (deleted.Count == 1) return true;

            // A target can be missing from failed, so a generic reason is used instead.
            why = failed.TryGetValue(fullName, out var reason) ? reason : $"'{fullName}' was not deleted";
            return false;
        }

        /// <summary>
        /// Deletes the given names in one quiet pass. A name that shares its spelling with another
        /// name is deleted while a sheet that aims the delete is active; deletions are grouped per
        /// aiming sheet and the sheet the user was on is restored afterwards.<para/>
        /// After the pass the live names are read again: a target still present did not take, a
        /// name that vanished although nothing asked for it is reported, and a same-spelled name
        /// whose definition changed (or could not be read again) is reported too.
        /// </summary>
        internal static void RunMany(Excel.Application app, Excel.Workbook wb, Index idx,
            IReadOnlyList<string> targets, out List<string> deleted, out Dictionary<string, string> failed,
            List<string>? unaimed = null)
        {
            deleted = new List<string>();
            failed = new Dictionary<string, string>(StringComparer.Ordinal);
            if (targets.Count == 0) return;

            var workbookTargets = new List<string>();
            var aiming = new List<(Excel.Worksheet Sheet, string Name, List<string> Targets)>();
            var aimIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var target in targets)
            {
                if (!idx.Has(target)) { failed[target] = $"'{target}' is not in the workbook"; continue; }
                // A name TryAim refuses is never attempted; the caller can collect it through the
                // unaimed list.
                if (!TryAim(wb, idx, target, out var aim, out var aimWhy)) { failed[target] = aimWhy; unaimed?.Add(target); continue; }
                if (aim == null) { workbookTargets.Add(target); continue; }
                string sheetName;
                try { sheetName = aim.Name; }
                catch { failed[target] = $"'{target}' shares its spelling with another name and the sheet that would aim the delete could not be read"; continue; }
                // Targets are grouped per sheet name, so each aiming sheet is activated at most
                // once.
                if (!aimIndex.TryGetValue(sheetName, out var i)) { aimIndex[sheetName] = i = aiming.Count; aiming.Add((aim, sheetName, new List<string>())); }
                aiming[i].Targets.Add(target);
            }

            // Snapshot from the index read before any delete. Departures are measured against it,
            // so a name that vanishes during the pass without being asked for still shows up.
            var before = idx.Names();               // to classify departures from the live set
            var attempted = new List<string>();
            object? priorSheet = null;              // restored (not left active) after the pass
            bool restore = false;

            using (new ExcelQuiet(app, true, false, true, true, "Name delete", false))
            {
                try
                {
                    // Names with no same-spelled sibling are deleted first. They need no
                    // particular active sheet.
                    foreach (var full in workbookTargets) Attempt(idx, full, attempted, failed);

                    if (aiming.Count > 0)
                    {
                        try { priorSheet = app.ActiveSheet; } catch { /* no grid to restore */ }
                        string? currentSheet = null;
                        try
                        {
                            // The current sheet is tracked only when the active sheet belongs to
                            // this workbook. Otherwise a same-named sheet in another book would
                            // wrongly skip activation.
                            if (priorSheet is Excel.Worksheet active && active.Parent is Excel.Workbook activeBook && activeBook.Name == wb.Name)
                                currentSheet = active.Name;
                        }
                        catch { /* the active sheet could not be read */ }

                        foreach (var (sheet, sheetName, sheetTargets) in aiming)
                        {
                            // Activation is skipped when the group's sheet is already active. The
                            // restore flag is set only when a switch actually happened.
                            if (!StringComparer.Ordinal.Equals(currentSheet, sheetName))
                            {
                                try { sheet.Activate(); restore = true; currentSheet = sheetName; }
                                catch (Exception e)
                                {
                                    foreach (var target in sheetTargets)
                                        failed[target] = $"'{target}' shares its spelling with another name and {sheetName} could not be activated to aim the delete ({e.GetType().Name})";
                                    // The whole group is skipped. Deleting without the aiming
                                    // sheet active could hit the wrong same-spelled name.
                                    continue;
                                }
                            }
                            foreach (var full in sheetTargets) Attempt(idx, full, attempted, failed);
                        }
                    }
                }
                finally
                {
                    if (restore && priorSheet != null)
                    {
                        // Activate is invoked late-bound because the prior sheet may be a chart or
                        // another non-worksheet sheet type.
                        try { priorSheet.GetType().InvokeMember("Activate", System.Reflection.BindingFlags.InvokeMethod, null, priorSheet, null); }
                        catch { /* the sheet the user was on is gone or was never a sheet */ }
                    }
                }
            }

            Dictionary<string, Excel.Name> after;
            try { after = LiveByName(wb); }
            catch (Exception e)
            {
                // If the names cannot be re-read, nothing is reported as deleted, and every
                // attempted name carries this reason.
                foreach (var name in attempted) failed[name] = $"the delete could not be verified ({e.GetType().Name})";
                return;
            }

            var departed = new HashSet<string>(attempted, StringComparer.Ordinal);
            // Excel matches names case-insensitively, so 'rate' and 'Rate' count as one spelling.
            var bareTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // delete is case-insensitive
            foreach (var t in attempted) bareTargets.Add(Bare(t));
            var foreignDeleted = new List<string>();
            var presentChanged = new List<string>();
            var unverified = new List<(string Name, string Why)>();
            foreach (var name in before)
            {
                // Targets are judged in the final loop against the live read, not here.
                if (departed.Contains(name)) continue;              // our target: measured below, from the live read
                if (!after.ContainsKey(name))                       // gone although nothing asked for it
                {
                    foreignDeleted.Add(name);
                    continue;
                }
                // Only names sharing a target's spelling can be hit by an aimed delete, so only
                // they are compared for a changed definition.
                if (!bareTargets.Contains(Bare(name))) continue;
                // No baseline definition was read for this name, so a change cannot be detected.
                // It is logged as unverified rather than treated as changed.
                if (idx.Unread.TryGetValue(name, out var cachedFault))
                {
                    unverified.Add((name, cachedFault));
                    continue;
                }
                var readFault = NameDefinition.Read(after[name], out var refersNow);
                if (readFault != null)
                    unverified.Add((name, readFault + " after the delete"));
                else if (!StringComparer.Ordinal.Equals(refersNow, idx.RefersTo(name)))
                    presentChanged.Add(name);
            }

            if (unverified.Count > 0)
                Log.Warn($"NameDelete: {unverified.Count:N0} name(s) sharing a deleted name's spelling could not be checked for a changed definition; first: '{unverified[0].Name}' ({unverified[0].Why})");

            // Bare spellings, case-insensitive, of names that left or changed unasked. A target
            // whose spelling falls in this set is reported as failed even though it is gone. For
            // example, if deleting 'Rate' also removed 'Sheet1!RATE', then 'Rate' is not counted
            // as deleted.
            var spoiled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in foreignDeleted)
            {
                spoiled.Add(Bare(name));
                Log.Error($"NameDelete: '{name}' is gone and nothing asked for it — reported, not hidden");
            }
            foreach (var name in presentChanged)
            {
                spoiled.Add(Bare(name));
                Log.Error($"NameDelete: '{name}' now refers to something else — reported, not hidden");
            }
            foreach (var target in attempted)
            {
                if (after.ContainsKey(target))
                {
                    failed[target] = $"the delete of '{target}' did not take — reported, not hidden";
                    Log.Error($"NameDelete: {failed[target]}");
                }
                else if (spoiled.Contains(Bare(target)))
                    // A same-spelled name left or changed along with this one — the pass touched
                    // more than was asked for.
                    failed[target] = $"the delete of '{target}' hit another name of the same spelling — reported, not hidden";
                else
                    deleted.Add(target);
            }
        }

        private static void Attempt(Index idx, string full, List<string> attempted, Dictionary<string, string> failed)
        {
            var n = idx.Live(full);
            if (n == null) { failed[full] = $"'{full}' is not in the workbook"; return; }
            try { n.Delete(); }
            catch (Exception e) { failed[full] = $"Excel refused the delete ({FirstLine(e.Message)})"; return; }
            // A name is recorded as attempted only after Delete() returns without an exception.
            // Only attempted names are verified afterwards.
            attempted.Add(full);
        }

        /// <summary>
        /// Picks the worksheet that must be active before Delete() runs: null when no other name
        /// shares the spelling; the owner sheet for a sheet-level name; for a workbook-level name,
        /// the first visible sheet that holds no same-spelled name. Refuses when the scope or the
        /// sheet cannot be read, no such sheet exists, or the aiming sheet is hidden.
        /// </summary>
        private static bool TryAim(Excel.Workbook wb, Index idx, string fullName, out Excel.Worksheet? aim, out string why)
        {
            aim = null; why = "";
            var siblings = idx.Siblings(fullName);
            // With no sibling, the plain Delete() call is unambiguous, and a null aim means no
            // activation is needed.
            if (siblings.Count == 0) return true;            // nothing shadows it: plain Delete() is unambiguous

            if (!idx.TryOwnerSheetOf(fullName, out var owner))
            { why = $"'{fullName}' shares its spelling with another name and its scope could not be read"; return false; }

            if (owner != null)                               // sheet-scoped target: aim from its own sheet
            {
                try { aim = (Excel.Worksheet)((Excel._Workbook)wb).Worksheets[owner]; }
                catch { why = $"'{fullName}' shares its spelling with another name and its sheet could not be reached"; return false; }
            }
            else                                             // workbook-level target, shaded by a same-spelled sheet-local name
            {
                // These are sheets that carry a same-spelled local name. While one of them is
                // active, the delete would reach that local name instead of the workbook-level
                // one. For example, with 'Rate' and 'Sheet1!Rate', Sheet1 is shaded and the first
                // visible other sheet aims.
                var shaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var sibling in siblings)
                {
                    // If any sibling's scope is unreadable, the whole target is refused, because a
                    // shading sheet could be missed.
                    if (!idx.TryOwnerSheetOf(sibling, out var sheetOwner))
                    {
                        why = $"'{fullName}' shares its spelling with '{sibling}', whose scope could not be read";
                        return false;
                    }
                    if (sheetOwner != null) shaded.Add(sheetOwner);
                }
                foreach (var s in idx.Sheets())
                {
                    string name;
                    // A sheet whose name cannot be read is passed over rather than chosen.
                    try { name = ((Excel._Worksheet)s).Name; } catch { continue; }
                    if (shaded.Contains(name) || !IsVisible(s)) continue;
                    aim = s; break;
                }
                if (aim == null)
                {
                    why = $"'{fullName}' shares its spelling with a sheet-scoped name on every visible sheet, " +
                          "so Excel cannot be aimed at the workbook-scoped one";
                    return false;
                }
            }
            // A hidden or unreadable sheet cannot be used to aim, even when it owns the target.
            // The aim is cleared so nothing is activated.
            if (!IsVisible(aim))
            { why = $"'{fullName}' shares its spelling with another name and the sheet that would aim the delete ({ActionScope.NameOf(aim, "a sheet")}) is hidden"; aim = null; return false; }
            return true;
        }

        internal static string Bare(string fullName)
        { LinkedNames.Split(fullName, out _, out var bare); return bare; }

        /// <summary>True when the Name object's declaration sheet could be read; owner is its sheet, or null for workbook-level.</summary>
        private static bool OwnerSheet(Excel.Name n, out string? owner)
        {
            owner = null;
            try { owner = (n.Parent as Excel.Worksheet)?.Name; return true; }
            catch { return false; }
        }

        /// <summary>
        /// Only a sheet whose Visible is xlSheetVisible may aim a delete; hidden, very hidden and
        /// unreadable sheets are not.
        /// </summary>
        private static bool IsVisible(Excel.Worksheet ws)
        {
            try
            {
                return ws.Visible == Excel.XlSheetVisibility.xlSheetVisible;
            }
            catch { return false; }   // unreadable visibility must not be trusted as visible
        }

        /// <summary>The workbook's live names by exact spelling; the first occurrence wins.</summary>
        internal static Dictionary<string, Excel.Name> LiveByName(Excel.Workbook wb)
        {
            var live = new Dictionary<string, Excel.Name>(StringComparer.Ordinal);
            foreach (Excel.Name n in ((Excel._Workbook)wb).Names)
            {
                string full;
                try { full = n.Name; }
                catch { continue; }
                // Keeps the first occurrence, the same rule Index.Read follows, so the keys of
                // both reads agree.
                if (!live.ContainsKey(full)) live[full] = n;
            }
            return live;
        }

        internal static string FirstLine(string m) => NameDefinition.FirstLine(m);

        /// <summary>
        /// One read of the workbook's live names: each name's object, its definition (or the
        /// reason it could not be read), its owner sheet on demand, and the names that share
        /// its spelling in any letter case.
        /// </summary>
        internal sealed class Index
        {
            private readonly Excel.Workbook _wb;
            private List<Excel.Worksheet>? _sheets;
            /// <summary>
            /// This constant is not referenced by the code shown.
            /// </summary>
            internal const int RefersToCutAt = 8191;

            // Keyed by fully-qualified name with ordinal comparison; the first occurrence wins.
            private readonly Dictionary<string, Excel.Name> _live = new Dictionary<string, Excel.Name>(StringComparer.Ordinal);
            private readonly Dictionary<string, string> _refs = new Dictionary<string, string>(StringComparer.Ordinal);
            // One entry per spelling, any case variant.
            private readonly Dictionary<string, List<string>> _spelling = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, string?> _owner = new Dictionary<string, string?>(StringComparer.Ordinal);
            private readonly HashSet<string> _ownerUnread = new HashSet<string>(StringComparer.Ordinal);
            private readonly Dictionary<string, string> _unread = new Dictionary<string, string>(StringComparer.Ordinal);

            private Index(Excel.Workbook wb)
            {
                _wb = wb;
            }

            /// <summary>Names whose definition could not be read, with the reason.</summary>
            internal IReadOnlyDictionary<string, string> Unread => _unread;

            /// <summary>Live names whose spelling could not be read; they are counted, not indexed.</summary>
            internal int Nameless { get; private set; }

            /// <summary>The definition read for the name, or false when it was not read.</summary>
            internal bool TryRefersTo(string full, out string refersTo)
            {
                refersTo = "";
                // A definition that failed to read is reported as not read, even though an entry
                // was stored for it.
                if (_unread.ContainsKey(full) || !_refs.TryGetValue(full, out var r)) return false;
                refersTo = r;
                return true;
            }

            internal static Index? Read(Excel.Workbook wb, out string why)
            {
                why = "";
                var idx = new Index(wb);
                try
                {
                    foreach (Excel.Name n in ((Excel._Workbook)wb).Names)
                    {
                        string full;
                        try { full = n.Name; }
                        catch { idx.Nameless++; continue; }

                        // Later listings of the same exact spelling are ignored; the first Name
                        // object is the one deleted and compared.
                        if (idx._live.ContainsKey(full)) continue;   // duplicate listings: first occurrence wins
                        idx._live[full] = n;

                        string refersTo;
                        string? failure = NameDefinition.Read(n, out refersTo);
                        if (failure != null) idx._unread[full] = failure;
                        // The definition is stored even when the read failed. Unread tells the two
                        // cases apart.
                        idx._refs[full] = refersTo;

                        var bare = Bare(full);
                        if (!idx._spelling.TryGetValue(bare, out var spellings)) idx._spelling[bare] = spellings = new List<string>();
                        spellings.Add(full);
                    }
                }
                catch (Exception e) { why = $"the name list could not be read ({e.GetType().Name})"; return null; }
                return idx;
            }

            internal List<string> Names() => new List<string>(_live.Keys);
            internal bool Has(string full) => _live.ContainsKey(full);
            internal Excel.Name? Live(string full) => _live.TryGetValue(full, out var n) ? n : null;
            internal string RefersTo(string full) => _refs.TryGetValue(full, out var r) ? r : "";

            /// <summary>Other live names with the same spelling in any letter case.</summary>
            internal List<string> Siblings(string full)
            {
                var siblings = new List<string>();
                if (_spelling.TryGetValue(Bare(full), out var spellings))
                {
                    foreach (var s in spellings)
                        if (!StringComparer.Ordinal.Equals(s, full)) siblings.Add(s);
                }
                return siblings;
            }

            /// <summary>True when the name's owner sheet is known; owner is null for a workbook-level name.</summary>
            internal bool TryOwnerSheetOf(string full, out string? owner)
            {
                // A scope that failed to read is remembered, so the Parent read is not retried for
                // the same name.
                if (_ownerUnread.Contains(full)) { owner = null; return false; }
                if (_owner.TryGetValue(full, out owner)) return true;
                var n = Live(full);
                if (n != null && !OwnerSheet(n, out owner))
                {
                    _ownerUnread.Add(full);
                    return false;
                }
                // Known owners are cached, including null for workbook-level names.
                _owner[full] = owner;
                return true;
            }

            internal List<Excel.Worksheet> Sheets()
            {
                // The sheet list is read once per index and reused for every target.
                if (_sheets != null) return _sheets;
                _sheets = new List<Excel.Worksheet>();
                try
                {
                    foreach (Excel.Worksheet ws in ((Excel._Workbook)_wb).Worksheets) _sheets.Add(ws);
                }
                catch (Exception e)
                {
                    // On failure the partially read list is kept. Sheets missing from it are never
                    // chosen to aim.
                    Log.Warn($"Name delete: the worksheet list could not be read in full, so a sheet-level twin may not be aimed around ({e.Message})");
                }
                return _sheets;
            }
        }
    }
}
