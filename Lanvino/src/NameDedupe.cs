/*
 * Finds defined names that share one bare name across workbook and sheet scopes, decides for each
 * such group whether it can be merged into one survivor, and performs the merges the caller picks.
 * Analyse reads the name index and the sheets once, builds a member for each visible name, plans
 * the groups, then scans formula cells, other names' definitions and conditional formats,
 * validations and charts, collecting rewrites, cells to verify and hazards per group before
 * planning again with those hazards attached. Execute reads the names afresh, drops groups whose
 * reads changed, splices the rewrites again for the groups still running, and captures names and
 * cells for one undo entry. It then writes definitions, formulas and deletions, and compares the
 * verified values, rolling back through the entry when any changed or could not be read. The
 * Analysis object carries the groups, their work and the definition fingerprints from the first
 * phase to the second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;

namespace Lanvino
{
    /// <summary>
    /// Merges the same name held twice across a workbook's name list.
    ///
    /// <see cref="Analyse"/> reads every defined name once, groups the duplicates through
    /// <see cref="NameDedupePlan.Plan"/> and collects, for each group, the formula cells and
    /// definitions that would have to be rewritten and every hazard that keeps a group from being
    /// merged (protection, tables, arrays, unread sheets, conditional formats, validations, charts).
    /// <see cref="ExecuteChosen"/> writes the chosen groups: the survivor's definition, the rewritten
    /// formulas, then the deleted losers - journalled as one undo entry, and rolled back when any
    /// verified formula value changes.
    /// </summary>
    internal static class NameDedupe
    {
        /// <summary>
        /// Prefixes every log line and status message, labels the undo entry and is the gesture
        /// name handed to the command dispatcher.
        /// </summary>
        internal const string Gesture = "Deduplicate";

        // Above this many formula cells that read a duplicated name, no group is proven.
        private const int MaxCells = 20_000;

        // The validation probes all sheets share.
        private const int MaxValidationProbes = 65_536;

        /// <summary>
        /// Bare names matched here, case-insensitively, never become members in Analyse, and
        /// neither does any bare name that starts with "_xl".
        /// </summary>
        private static readonly HashSet<string> Builtins = new(StringComparer.OrdinalIgnoreCase)
        {
            "Print_Area", "Print_Titles", "_FilterDatabase", "Consolidate_Area", "Database",
            "Criteria", "Extract", "Sheet_Title", "Auto_Open", "Auto_Close", "Recorder",
        };

        /// <summary>
        /// Test pick: <c>all</c> also ticks the groups the plan marks as "safe, but the cells
        /// differ"; anything else (or unset) ticks only the safe ones.
        /// </summary>
        internal static readonly string TestPick = Environment.GetEnvironmentVariable("LANVINO_DEDUPE_PICK");

        /// <summary>
        /// A sentinel that no Value2 read can return, not even null for an empty cell; ValuesOf
        /// stores it for cells it could not calculate or read, and the verification tests for it by
        /// reference.
        /// </summary>
        private static readonly object NotRead = new object();

        /// <summary>One read of the workbook: the duplicated groups, their verdicts and the work each needs.</summary>
        internal static Analysis Analyse(ExcelApp app, Workbook wb)
        {
            // On any early failure the analysis comes back with Failure set and Groups still
            // empty, which RunHeadless checks before it picks anything.
            var an = new Analysis { Book = wb };
            var idx = NameDelete.Index.Read(wb, out var noRead);
            if (idx == null) { an.Failure = "the defined names could not be read: " + noRead; return an; }

            // The local sheet names and the workbook's own name go to every parser call so that
            // references to this book can be told from external ones; book stays empty when the
            // name cannot be read.
            var sheets = SheetNames.LocalSheets(wb);
            var book = "";
            try { book = wb.Name; } catch { }

            // Tab positions count only non-stash worksheets, starting from zero; a stash sheet
            // gets no position and goes into stashes instead, so members scoped to it are skipped
            // below.
            var sheetOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var stashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tab = 0;
            try
            {
                foreach (Worksheet ws in wb.Worksheets)
                {
                    if (StashSheets.IsStash(ws)) { stashes.Add(ws.Name); continue; }
                    sheetOrder[ws.Name] = tab++;
                    // A sheet whose table list cannot be read adds no names, and its tables are
                    // then not checked as a clash.
                    try { foreach (ListObject t in ws.ListObjects) tables.Add(t.Name); } catch { }
                }
            }
            catch (Exception e)
            {
                an.Failure = "the sheets could not be read: " + NameDelete.FirstLine(e.Message);
                return an;
            }

            // The same name list is walked for members here and again, through idx, in ScanNames.
            var names = idx.Names();

            var members = new List<DedupeMember>();
            // Every readable definition goes to the parser in one call before the per-name reads
            // below, and the scope is disposed when Analyse returns, after the scans that also
            // parse definitions.
            using (var primed = RefTokens.Prime(
                names.Where(n => idx.TryRefersTo(n, out _)).Select(idx.RefersTo), sheets, book))
            {
                foreach (var full in names)
                {
                    // Hidden names, and names whose visibility cannot be read, are passed over
                    // without becoming members.
                    Name live = idx.Live(full);
                    try { if (live == null || !live.Visible) continue; }
                    catch { continue; }
                    LinkedNames.Split(full, out var scope, out var bare);
                    if ((scope != null && stashes.Contains(scope)) || Builtins.Contains(bare)
                        || bare.StartsWith("_xl", StringComparison.OrdinalIgnoreCase)) continue;
                    // Member evaluates each definition, so this loop is where the analysis touches
                    // Excel's calculation for every visible name.
                    members.Add(Member(app, wb, idx, full, scope, bare, sheetOrder, sheets, book));
                }
                // Only the count and the first unread definition are logged; the per-name reasons
                // stay in idx.Unread and reach each member through Member.
                if (idx.Unread.Count > 0)
                {
                    var first = idx.Unread.First();
                    Log.Info($"{Gesture}: {idx.Unread.Count:N0} name definition(s) could not be read - first: '{first.Key}' ({first.Value}); "
                        + "a group with one is left, and any other is not rewritten (what was read of it leaves the groups it mentions)");
                }

                // A first plan with no hazards (the callback answers null for every name) only
                // finds which bare names form groups; groups it already leaves are dropped so the
                // scans do no work for them.
                var groups = NameDedupePlan.Plan(members, _ => null).Where(g => g.Verdict != DedupeVerdict.Left).ToList();

                var hazards = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                // Collects reasons per bare name, each distinct text once and in the order first
                // seen; the second plan receives them joined with "; ".
                void Hazard(string bare, string why)
                {
                    if (!hazards.TryGetValue(bare, out var l)) hazards[bare] = l = new List<string>();
                    if (!l.Contains(why)) l.Add(why);
                }
                var work = new Dictionary<string, GroupWork>(StringComparer.OrdinalIgnoreCase);
                if (groups.Count > 0)
                {
                    // Maps each group's bare name to the sheets its sheet-local members live on;
                    // the scans use the keys as the names to look for and pass the map to
                    // ReadUses.
                    var groupScopes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var g in groups)
                    {
                        // The scope set holds only sheet-local members, so a group whose members
                        // are all at workbook scope maps to an empty set.
                        groupScopes[g.Name] = new HashSet<string>(g.Members.Where(m => m.Scope != null).Select(m => m.Scope!), StringComparer.OrdinalIgnoreCase);
                        // Every group starts with an entry, so "there are no rewrites" is an
                        // answer the execution can get, not the absence of one.
                        work[g.Name] = new GroupWork();
                        if (tables.Contains(g.Name)) Hazard(g.Name, "a table has the same name");
                        foreach (var m in g.Members.Where(m => m.Scope != null))
                        {
                            // Any throw, whether from finding the sheet by name, the cast to
                            // Worksheet or the protection read, becomes a hazard for the group
                            // rather than an error for the whole analysis.
                            try { if (Protection.Contents((Worksheet)wb.Worksheets[m.Scope!]) != default) Hazard(g.Name, $"sheet '{m.Scope}' is protected"); }
                            catch { Hazard(g.Name, $"sheet '{m.Scope}' is not a worksheet this can hold"); }
                        }
                    }
                    // All three scans report into the same hazard collector, but only ScanCells
                    // and ScanNames add work; ScanOutside only adds hazards and NotRead entries.
                    ScanCells(wb, sheets, book, groupScopes, work, Hazard, an);
                    ScanNames(idx, members, stashes, sheets, book, groupScopes, work, Hazard);
                    ScanOutside(wb, sheets, book, groupScopes, Hazard, an);
                }

                // The second plan sees each group's joined hazards, or null for a name that has
                // none, and its groups replace the first plan's.
                an.Groups = NameDedupePlan.Plan(members, bare => hazards.TryGetValue(bare, out var l) && l.Count > 0 ? string.Join("; ", l) : null);
                foreach (var g in an.Groups)
                {
                    // Work is attached only to groups the second plan does not leave, and Identity
                    // stores, once per full name, the R1C1 definition of each member and each name
                    // to be rewritten, so Execute can tell what changed since.
                    if (g.Verdict != DedupeVerdict.Left && work.TryGetValue(g.Name, out var gw))
                    {
                        an.Work[g] = gw;
                        foreach (var full in g.Members.Select(m => m.Full).Concat(gw.NameEdits.Select(e => e.Name)))
                            if (!an.Identity.ContainsKey(full)) an.Identity[full] = IdentityOf(idx, full);
                    }
                    // One log line per group, with the survivor and whether it moves to workbook
                    // scope.
                    Log.Info($"{Gesture}: '{g.Name}' x{g.Members.Count} - {g.Verdict}: {g.Why}"
                        + (g.Survivor == null ? "" : $" (keeps {g.Survivor.Full}{(g.Promote ? ", promoted to workbook scope" : "")})"));
                }

                return an;
            }
        }

        /// <summary>
        /// Builds one member and sets UncleanWhy to the first reason found, in this order: an
        /// unread definition or a parse failure return early, then another workbook beats a #REF!,
        /// which beats an error value, which beats an unreadable value; Clean is true only when no
        /// reason was found.
        /// </summary>
        private static DedupeMember Member(Microsoft.Office.Interop.Excel.Application app, Workbook wb, NameDelete.Index idx,
            string full, string? scope, string bare, Dictionary<string, int> tabs, ICollection<string> sheets, string book)
        {
            // TabOrder is -1 for a workbook-level member and for a scope that is not among the
            // counted worksheets.
            var m = new DedupeMember { Full = full, Bare = bare, Scope = scope,
                TabOrder = scope != null && tabs.TryGetValue(scope, out var o) ? o : -1 };

            if (!idx.TryRefersTo(full, out var refRaw))
            {
                // The index's own reason for the unread definition is kept when it has one, so the
                // member and the log say the same thing.
                m.DefinitionUnread = idx.Unread.TryGetValue(full, out var why) ? why : "its definition could not be read";
                m.UncleanWhy = m.DefinitionUnread;
                return m;
            }
            m.RefersTo = refRaw;

            var read = RefTokens.Read(m.RefersTo, sheets, book);
            if (!read.Ok) { m.UncleanWhy = "the parser would not read its definition"; return m; }
            m.Relative = read.Refs.Any(r => r.Relative);
            // An error token that still carries a book name counts as pointing at another
            // workbook, not as a plain #REF!.
            var otherBook = read.Refs.Any(r => r.Kind == "external" || (r.Kind == "error" && r.Book != null));
            var deadRef = read.Refs.Any(r => r.Kind == "error");

            // The definition without its leading "=" is what Evaluate receives and what the single
            // token's text must equal below.
            var g = m.RefersTo.StartsWith("=", StringComparison.Ordinal) ? m.RefersTo.Substring(1) : m.RefersTo;

            // True only when the whole definition is one cell or range token: "=Sheet1!$A$1"
            // strips to "Sheet1!$A$1", which equals its token text, while "=Sheet1!$A$1+0" has the
            // same single token but a longer text, so it is false.
            m.PointsAtCells = read.Refs.Count == 1
                && read.Refs[0].Kind is "cell" or "range" && string.Equals(read.Refs[0].Text, g, StringComparison.Ordinal);
            if (otherBook) m.UncleanWhy = "it points at another workbook";
            else if (deadRef) m.UncleanWhy = "its definition holds a #REF!";

            try
            {
                // A definition over 255 characters throws inside Value, so it lands in the catch
                // with a null ValueKey and an unread-value reason.
                var val = Value(app, wb, scope, g, out var big);
                // A range too big to read is keyed by its upper-cased definition, so two such
                // members match only when their definitions are the same text apart from case.
                m.ValueKey = big ? "def:" + m.RefersTo.ToUpperInvariant() : Key(val);
                // An error value makes the member unclean only when no earlier reason was already
                // set.
                if (NameRows.IsError(val) && m.UncleanWhy == null) m.UncleanWhy = "its value is an error";
            }
            catch (Exception e) { m.ValueKey = null; m.UncleanWhy ??= "its value could not be read (" + NameDelete.FirstLine(e.Message) + ")"; }
            m.Clean = m.UncleanWhy == null;
            return m;
        }

        /// <summary>
        /// The R1C1 definition serves as the fingerprint Stale compares; it is null when the name
        /// is no longer live or ReadR1C1 returns a reason instead of succeeding.
        /// </summary>
        private static string? IdentityOf(NameDelete.Index idx, string full)
        {
            Name? live = idx.Live(full);
            if (live == null || NameDefinition.ReadR1C1(live, out var r1c1) != null) return null;
            return r1c1;
        }

        /// <summary>
        /// The full definition's value, sheet-local or workbook-level. Past 255 characters it has
        /// no value at all (<c>Evaluate</c> accepts no more); a range of more than 4,096 cells is
        /// reported as <paramref name="big"/> instead of read.
        /// </summary>
        private static object? Value(ExcelApp app, Workbook wb, string? scope, string def, out bool big)
        {
            // Sheet-scoped definitions are evaluated on their own sheet so that the names and
            // references local to that sheet resolve the way the name itself sees them.
            big = false;
            if (def.Length > 255) throw new InvalidOperationException("its definition is longer than Evaluate accepts");
            var v = scope == null
                ? app.Evaluate(def)
                : (object)((Worksheet)wb.Worksheets[scope]).Evaluate(def);
            // A reference result is sized through CountLarge as a double: A1:B2048 holds 4,096
            // cells and is read, while A1:B2049 holds 4,098 and is reported big with a null value.
            if (v is Range r)
            {
                if (Convert.ToDouble(r.CountLarge, CultureInfo.InvariantCulture) > 4096) { big = true; return null; }
                v = r.Value2;
            }
            return v;
        }

        /// <summary>A string naming a value's content, not just its shape.</summary>
        private static string Key(object? v)
        {
            // Arrays are keyed with their dimensions first, so a 2x1 and a 1x2 array holding the
            // same two values get different keys; the elements follow in C#'s row-major
            // enumeration order.
            if (v is object[,] a)
            {
                var s = new StringBuilder($"a:{a.GetLength(0)}x{a.GetLength(1)}:");
                // Each element's key ends with the unit-separator character, so adjacent string
                // elements cannot run together into one ambiguous key.
                foreach (var x in a) s.Append(KeyPart(x)).Append('\u001F');
                return s.ToString();
            }
            return KeyPart(v);
        }

        /// <summary>
        /// The type prefix keeps the text "1" apart from the number 1, and "R" formatting
        /// round-trips a double so that two different numbers never share a key; the error test
        /// runs before the general fallback.
        /// </summary>
        internal static string KeyPart(object? x) => x switch
        {
            null => "z",
            string s => "s:" + s,
            bool b => b ? "b:1" : "b:0",
            double d => "n:" + d.ToString("R", CultureInfo.InvariantCulture),
            _ when NameRows.IsError(x) => "e:" + NameRows.FormatValue(x, false),
            _ => "?:" + x.ToString(),
        };

        /// <summary>
        /// Every formula cell on the sheets that reads a duplicated name: its hazards, and for each
        /// group the cells to verify and the rewrites to write. A cell that is part of an array, a
        /// spill or a data table, a rewrite that does not parse back clean, or a sheet that could not
        /// be read to the end names a hazard instead.
        /// </summary>
        private static void ScanCells(Workbook wb, ICollection<string> sheets, string book,
            Dictionary<string, HashSet<string>> groupScopes, Dictionary<string, GroupWork> work,
            Action<string, string> hazard, Analysis an)
        {
            // Gives every scanned group the same hazard; it is used wherever a failure could hide
            // a use of any duplicated name.
            void All(string why) { foreach (var name in groupScopes.Keys) hazard(name, why); }
            // A formula the parser could not read counts as mentioning a group, so LargeSheets
            // keeps it rather than letting it slip past; name tokens and external tokens carrying
            // a group name both count.
            bool Mentions(RefTokens.Answer a) => !a.Ok || a.Refs.Any(r => (r.Kind == "name" || r.Kind == "external")
                && r.Name != null && groupScopes.ContainsKey(r.Name));

            int total = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                if (StashSheets.IsStash(ws)) continue;

                LargeSheets.Read read;
                // A sheet whose scan throws is skipped after hazarding every group, because
                // nothing on it could be checked.
                try { read = LargeSheets.Scan(ws, sheets, book, Mentions); }
                catch (Exception e)
                {
                    All($"sheet '{SafeName(ws)}' could not be read ({NameDelete.FirstLine(e.Message)})");
                    continue;
                }
                // An incomplete read is still used for what it did read, but it is recorded in
                // NotRead and hazards every group.
                if (!read.Complete)
                {
                    an.NotRead.Add($"'{read.Sheet}': {read.Why}");
                    All($"sheet '{read.Sheet}' could not be read to the end ({read.Why})");
                }
                if (read.UnreadCells > 0)
                    All($"{read.UnreadCells:N0} formula cell(s) on '{read.Sheet}' returned no text");

                var cells = new List<(int, int)>();
                // Each distinct formula text is checked once here, and its cells are gathered for
                // the per-cell reads below.
                foreach (var f in read.Unique)
                {
                    if (f.Cells == null || f.Cells.Count == 0 || f.Answer == null) continue;
                    foreach (var (name, why) in NameDedupePlan.ReadUses(f.Answer, f.Text, groupScopes, book).Hazards)
                        hazard(name, why);
                    cells.AddRange(f.Cells);
                }
                if (cells.Count == 0) continue;

                // The limit applies to the running total, so a book with 15,000 such cells on each
                // of two sheets passes the first sheet and stops at the second.
                total += cells.Count;
                if (total > MaxCells)
                {
                    All($"more than {MaxCells:N0} formula cells read a duplicated name - too many to prove");
                    return;
                }

                var texts = new Dictionary<(int, int), string>();
                var plain = new HashSet<(int, int)>();
                // Formula texts are read one rectangle at a time; a rectangle is plain only when
                // HasArray is the boolean false and it does not spill, and a rectangle with mixed
                // HasArray returns a non-boolean, so its cells get checked one by one later.
                foreach (var (r1, c1, r2, c2) in CellGeometry.Rectangles(cells))
                {
                    try
                    {
                        var rng = RangeOf(ws, r1, c1, r2, c2);
                        var arr = FormulaAccessor.Read(rng);
                        object hasArray = rng.HasArray;
                        var isPlain = hasArray is bool inArray && !inArray && TypedCells.Spills(rng) == false;
                        for (int r = r1; r <= r2; r++)
                            for (int c = c1; c <= c2; c++)
                            {
                                if (CellValues.At(arr, r - r1, c - c1) is string t) texts[(r, c)] = t;
                                if (isPlain) plain.Add((r, c));
                            }
                    }
                    catch { }
                }

                var formulas = new List<string>(cells.Count);
                var at = new List<(int, int)>();
                foreach (var (row, col) in cells)
                {
                    try
                    {
                        if (!texts.TryGetValue((row, col), out var text))
                        {
                            // Cells whose content is not a string, or whose text does not start
                            // with "=", are constants and are skipped.
                            if (!(FormulaAccessor.Read((Range)ws.Cells[row, col]) is string one)) continue;
                            text = one;
                        }
                        if (!text.StartsWith("=", StringComparison.Ordinal)) continue;
                        formulas.Add(text);
                        at.Add((row, col));
                    }
                    catch (Exception e)
                    {
                        // A cell that cannot be read hazards every group, because its formula
                        // could use any of them.
                        All($"a cell on '{ws.Name}' could not be read ({NameDelete.FirstLine(e.Message)})");
                    }
                }

                Dictionary<string, RefTokens.Answer> answers;
                // Answers are keyed by formula text, so identical formulas share one parse; a
                // parser failure abandons only this sheet after hazarding every group.
                try { answers = RefTokens.Batch(formulas, sheets, book, ws.Name); }
                catch (Exception e)
                {
                    All($"the parser could not read the formulas on '{ws.Name}' ({NameDelete.FirstLine(e.Message)})");
                    continue;
                }

                // The rewritten formulas are parsed back below; they go to the parser in one call first.
                RefTokens.Scope? primed = null;
                try
                {
                    primed = RefTokens.Prime(
                        formulas.Select(t => NameDedupePlan.ReadUses(answers[t], t, groupScopes, book))
                            .Zip(formulas, (u, t) => u.Edits.Count > 0 ? NameDedupePlan.Splice(t, u.Edits) : null)
                            .Where(t => t != null)
                            .Select(t => t!),
                        sheets, book);
                }
                catch (Exception e)
                {
                    Log.Info($"{Gesture}: the rewritten formulas on '{ws.Name}' go to the parser one by one ({NameDelete.FirstLine(e.Message)})");
                }

                using (primed)
                {
                    for (int i = 0; i < formulas.Count; i++)
                    {
                        var (row, col) = at[i];
                        // ReadUses runs again per cell so that each cell's hazards and edits are
                        // tied to its own position.
                        var uses = NameDedupePlan.ReadUses(answers[formulas[i]], formulas[i], groupScopes, book);
                        foreach (var (name, why) in uses.Hazards) hazard(name, why);
                        // A cell that does not use any group name gets neither a verify nor a
                        // rewrite entry.
                        if (!uses.UsesGroupName) continue;

                        var named = uses.Names.ToList();
                        string? rewritten = null;
                        if (uses.Edits.Count > 0)
                        {
                            // Splice returns null when edits overlap, and then every group the
                            // formula names is hazarded, not just the ones whose edits collide.
                            rewritten = NameDedupePlan.Splice(formulas[i], uses.Edits);
                            if (rewritten == null)
                            {
                                foreach (var name in named) hazard(name, "two rewrites in one formula overlap");
                                continue;
                            }
                            var back = RefTokens.Read(rewritten, sheets, book);
                            var again = back.Ok ? NameDedupePlan.ReadUses(back, rewritten, groupScopes, book) : null;
                            // The rewritten text must parse, need no further edits and raise no
                            // hazards; otherwise the rewrite would leave the formula still reading
                            // a duplicated name or reading it differently.
                            if (again == null || again.Edits.Count > 0 || again.Hazards.Count > 0)
                            {
                                foreach (var name in named) hazard(name, "a rewritten formula would not parse back clean");
                                continue;
                            }
                            bool shared = false;
                            // Only cells not already proven plain by their rectangle are checked
                            // singly, and any throw during that check counts the cell as shared.
                            if (!plain.Contains((row, col)))
                            {
                                try
                                {
                                    var cell = (Range)ws.Cells[row, col];
                                    object cellArray = cell.HasArray;
                                    shared = !(cellArray is bool cellInArray && !cellInArray && TypedCells.Spills(cell) == false);
                                }
                                catch { shared = true; }
                            }
                            if (shared)
                            {
                                foreach (var name in named)
                                    hazard(name, $"{ws.Name}!R{row}C{col} is part of an array, a spill or a data table and would need a rewrite");
                                continue;
                            }
                        }

                        // Every group the formula names verifies this cell, rewritten or not,
                        // while a CellWork is added only for groups with an edit here; each
                        // CellWork carries all the formula's edits so Execute can drop those of
                        // groups that do not run.
                        foreach (var name in named)
                        {
                            var gw = work[name];
                            gw.Verify.Add((ws, row, col));
                            if (rewritten != null && uses.Edits.Any(e => string.Equals(e.Item3, name, StringComparison.OrdinalIgnoreCase)))
                                gw.Rewrites.Add(new CellWork
                                {
                                    Ws = ws, Row = row, Col = col, Old = formulas[i], New = rewritten,
                                    Edits = uses.Edits.ToList(),
                                });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A sheet whose name cannot be read is reported as "?" so that building a message never
        /// throws.
        /// </summary>
        private static string SafeName(Worksheet ws)
        {
            try { return ws.Name; } catch { return "?"; }
        }

        /// <summary>
        /// Every defined name's definition that uses a duplicated name: its hazards and the
        /// rewritten definition. A definition of a name that is itself going is a hazard.
        /// </summary>
        private static void ScanNames(NameDelete.Index idx, List<DedupeMember> members, HashSet<string> stashes,
            ICollection<string> sheets, string book, Dictionary<string, HashSet<string>> groupScopes,
            Dictionary<string, GroupWork> work, Action<string, string> hazard)
        {
            // Every member of each scanned group, survivor included, is in this set, so any of
            // their definitions that needs an edit is a hazard rather than a rewrite.
            var going = new HashSet<string>(members.Where(m => groupScopes.ContainsKey(m.Bare)).Select(m => m.Full), StringComparer.Ordinal);
            foreach (var full in idx.Names())
            {
                LinkedNames.Split(full, out var scope, out _);
                // Names scoped to stash sheets are neither rewritten nor searched for uses.
                if (scope != null && stashes.Contains(scope)) continue;

                // When the definition cannot be parsed in full, a plain case-insensitive substring
                // search stands in: a definition containing "Rates" counts as mentioning a group
                // named "Rate".
                if (!idx.TryRefersTo(full, out var def))
                {
                    def = idx.RefersTo(full);
                    foreach (var name in groupScopes.Keys)
                        if (def.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            hazard(name, "the definition of " + full + " could not be read in full and mentions it");
                    continue;
                }

                var read = RefTokens.Read(def, sheets, book);
                var uses = NameDedupePlan.ReadUses(read, def, groupScopes, book);
                // Hazards found in a definition name the definition's full name, so the log points
                // at where the use was found.
                foreach (var (name, why) in uses.Hazards) hazard(name, why + " (in the definition of " + full + ")");
                if (!uses.UsesGroupName) continue;

                var named = uses.Names.ToList();
                // A definition that uses a group name but needs no edit adds no work and no
                // hazard.
                if (uses.Edits.Count == 0) continue;
                if (going.Contains(full))
                {
                    foreach (var name in named) hazard(name, "the definition of " + full + " uses a name that is going");
                    continue;
                }
                // A null result means two edits overlap, which hazards every group the definition
                // names.
                var rewritten = NameDedupePlan.Splice(def, uses.Edits);
                if (rewritten == null)
                {
                    foreach (var name in named) hazard(name, "two rewrites in the definition of " + full + " overlap");
                    continue;
                }
                // Only the groups whose edits appear in the definition receive the work, each with
                // the definition's full edit list for later resplicing.
                foreach (var name in named.Where(n => uses.Edits.Any(e => string.Equals(e.Item3, n, StringComparison.OrdinalIgnoreCase))))
                    work[name].NameEdits.Add((full, def, rewritten, uses.Edits.ToList()));
            }
        }

        /// <summary>
        /// Conditional formats, validations and charts: they are not rewritten, so any use of a
        /// duplicated name in them is a hazard, and what could not be read is named in the analysis.
        /// </summary>
        private static void ScanOutside(Workbook wb, ICollection<string> sheets, string book,
            Dictionary<string, HashSet<string>> groupScopes, Action<string, string> hazard, Analysis an)
        {
            // Each found text is paired with a place description that ends up in any hazard raised
            // for it.
            var found = new List<(string Text, string Place)>();
            // A fresh copy of the probe budget for each analysis, passed by ref so every sheet's
            // validation read draws on the same count.
            int probes = MaxValidationProbes;
            foreach (Worksheet ws in wb.Worksheets)
            {
                if (StashSheets.IsStash(ws)) continue;
                try
                {
                    bool formatsWhole, validationsWhole, guarded;
                    foreach (var f in LiveFormulas.ConditionalFormats(ws, out formatsWhole))
                        found.Add((f, "a conditional format on '" + ws.Name + "'"));
                    // A partial conditional-format read is recorded in NotRead but does not hazard
                    // any group.
                    if (!formatsWhole) an.NotRead.Add("conditional formats on '" + ws.Name + "' not read to the end");

                    foreach (var rule in LiveFormulas.Validations(ws, ref probes, out validationsWhole, out guarded))
                    {
                        // Both formulas of a validation rule are checked, and empty ones are
                        // skipped.
                        if (!string.IsNullOrEmpty(rule.Formula1)) found.Add((rule.Formula1, "a validation on '" + ws.Name + "'"));
                        if (!string.IsNullOrEmpty(rule.Formula2)) found.Add((rule.Formula2, "a validation on '" + ws.Name + "'"));
                    }
                    // A protected sheet's dropdowns are reported differently from a read that
                    // simply ran out, and only one of the two notes is added.
                    if (guarded) an.NotRead.Add("dropdowns on protected sheet '" + ws.Name + "' (Excel will not search them)");
                    else if (!validationsWhole) an.NotRead.Add("dropdowns on '" + ws.Name + "' not read to the end");
                }
                catch (Exception e)
                {
                    an.NotRead.Add("'" + SafeName(ws) + "' conditional formats / validations (" + NameDelete.FirstLine(e.Message) + ")");
                }
            }

            try
            {
                List<string> seriesUnread;
                // Chart series formulas and chart text parts are gathered in one try block, so a
                // throw from either loses the rest of the chart reads and is logged once.
                foreach (var s in LiveFormulas.Series(wb, StashSheets.IsStash, out seriesUnread))
                    found.Add((s.Item3, "a chart series (" + s.Item2 + ")"));
                foreach (var why in seriesUnread) an.NotRead.Add("chart series: " + why);

                var chartUnread = new List<string>();
                foreach (var part in LiveFormulas.ChartParts(LiveFormulas.Charts(wb, StashSheets.IsStash, chartUnread), chartUnread))
                    found.Add((part, "chart text"));
                foreach (var why in chartUnread) an.NotRead.Add("chart: " + why);
            }
            catch (Exception e)
            {
                an.NotRead.Add("charts (" + NameDelete.FirstLine(e.Message) + ")");
            }

            // Blank texts are dropped before parsing, and with nothing left there is nothing to
            // hazard.
            var texts = found.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToList();
            if (texts.Count == 0) return;

            Dictionary<string, RefTokens.Answer> answers;
            // All outside texts are parsed in one call with no sheet context; a parser failure is
            // recorded in NotRead and hazards nothing.
            try { answers = RefTokens.Batch(texts.Select(t => t.Text), sheets, book, null); }
            catch (Exception e)
            {
                an.NotRead.Add("outside formulas (the parser: " + NameDelete.FirstLine(e.Message) + ")");
                return;
            }

            foreach (var (text, place) in texts)
            {
                // Uses that parse but need no rewrite are accepted, while any edit becomes a
                // hazard because these places are never rewritten.
                var uses = NameDedupePlan.ReadUses(answers[text], text, groupScopes, book);
                foreach (var (name, why) in uses.Hazards) hazard(name, why + " (in " + place + ")");
                foreach (var e in uses.Edits) hazard(e.Item3, "it is used qualified in " + place + ", which this does not rewrite");
            }
        }

        /// <summary>
        /// Runs the analysis and ticks groups without asking: the safe ones, plus those safe with
        /// different cells only when TestPick is exactly "all".
        /// </summary>
        internal static void RunHeadless(ExcelApp app, Workbook wb)
        {
            var an = Analyse(app, wb);
            if (an.Failure != null) { Log.Info($"{Gesture}: {an.Failure}"); return; }
            var chosen = an.Groups.Where(g => g.Verdict == DedupeVerdict.Safe
                || (TestPick == "all" && g.Verdict == DedupeVerdict.SafeDifferentCells)).ToList();
            if (chosen.Count == 0) { Log.Info($"{Gesture}: nothing ticked"); return; }
            var out_ = RunChosen(app, an, chosen);
            if (out_ != null) Log.Info($"{Gesture}: {out_}");
        }

        private static Range RangeOf(Worksheet ws, int r1, int c1, int r2, int c2)
        {
            // A single cell is addressed directly and a rectangle through its two corner cells.
            if (r1 == r2 && c1 == c2) return (Range)ws.Cells[r1, c1];
            return ws.Range[(Range)ws.Cells[r1, c1], (Range)ws.Cells[r2, c2]];
        }

        /// <summary>Value2 of every cell in the set, each rectangle read once; <c>NotRead</c> on failure.</summary>
        private static Dictionary<(Worksheet, int, int), object?> ValuesOf(
            ExcelApp app, IEnumerable<(Worksheet ws, int row, int col)> cells)
        {
            // These are values that will be compared, so outside automatic calculation the cells
            // are calculated first; a cell that could not be calculated is not proven.
            bool manual = true;
            // Manual stays true when the mode cannot be read, so in doubt the cells are calculated
            // before they are read.
            try { manual = app.Calculation != XlCalculation.xlCalculationAutomatic; }
            catch (Exception e)
            { Log.Info($"{Gesture}: the calculation mode could not be read, so the proof calculates what it reads ({NameDelete.FirstLine(e.Message)})"); }

            var vals = new Dictionary<(Worksheet, int, int), object?>();
            foreach (var g in cells.GroupBy(c => c.ws))
                foreach (var (r1, c1, r2, c2) in CellGeometry.Rectangles(g.Select(c => (c.row, c.col))))
                {
                    // ok is false when getting the range or its values throws, and readOk is false
                    // only when calculating it throws.
                    object? arr = null;
                    bool ok = true, readOk = true;
                    try
                    {
                        var rng = RangeOf(g.Key, r1, c1, r2, c2);
                        if (manual)
                        {
                            try { rng.Calculate(); }
                            catch (Exception e)
                            {
                                readOk = false;
                                Log.Info($"{Gesture}: {TypedCells.SafeAddr(rng)} could not be calculated, so it is not proven ({NameDelete.FirstLine(e.Message)})");
                            }
                        }
                        arr = rng.Value2;
                    }
                    catch { ok = false; }
                    for (int r = r1; r <= r2; r++)
                        for (int c = c1; c <= c2; c++)
                        {
                            object? value = NotRead;
                            // A successful rectangle read gives each cell's value; after a failed
                            // read with no calculation failure each cell is retried alone; after a
                            // calculation failure the whole rectangle is NotRead.
                            if (readOk && ok) value = CellValues.At(arr, r - r1, c - c1);
                            else if (readOk)
                            {
                                try
                                {
                                    var cell = (Range)g.Key.Cells[r, c];
                                    if (manual) cell.Calculate();
                                    value = cell.Value2;
                                }
                                catch { value = NotRead; }
                            }
                            vals[(g.Key, r, c)] = value;
                        }
                }
            return vals;
        }

        /// <summary>The formula (or constant) text of every cell in the set; <c>null</c> where unreadable.</summary>
        private static Dictionary<(Worksheet, int, int), string?> TextsNow(
            IEnumerable<(Worksheet ws, int row, int col)> cells)
        {
            var texts = new Dictionary<(Worksheet, int, int), string?>();
            // Duplicate cells are merged first, so a cell listed by several groups is read once.
            foreach (var g in cells.Distinct().GroupBy(c => c.ws))
                foreach (var (r1, c1, r2, c2) in CellGeometry.Rectangles(g.Select(c => (c.row, c.col))))
                {
                    object? arr = null;
                    bool ok;
                    try { arr = FormulaAccessor.Read(RangeOf(g.Key, r1, c1, r2, c2)); ok = true; }
                    catch { ok = false; }
                    for (int r = r1; r <= r2; r++)
                        for (int c = c1; c <= c2; c++)
                        {
                            string? t;
                            // A readable cell with no string gets an empty text, while an
                            // unreadable one gets null, so Stale can tell "changed" from "could
                            // not be read again".
                            if (ok) t = CellValues.At(arr, r - r1, c - c1) as string ?? "";
                            else try { t = FormulaAccessor.Read((Range)g.Key.Cells[r, c]) as string ?? ""; }
                                catch { t = null; }
                            texts[(g.Key, r, c)] = t;
                        }
                }
            return texts;
        }

        /// <summary>
        /// The groups whose read changed since the list was built, with why: one row per thing a
        /// group read (group, what it is, the text then, the text now).
        /// </summary>
        internal static Dictionary<string, string> Stale(IEnumerable<(string Group, string What, string Before, string Now)> rows)
        {
            // Only the first reason per group is kept; once a group is stale its later rows are
            // skipped.
            var left = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (group, what, before, now) in rows)
            {
                if (left.ContainsKey(group)) continue;
                // A missing fingerprint from analysis time is reported before any comparison; a
                // definition that has since disappeared reads as "" now, so it shows as changed
                // unless its earlier text was also "".
                if (before == null) left[group] = what + " could not be read when the list was built";
                else if (now == null) left[group] = what + " could not be read again";
                else if (!string.Equals(before, now, StringComparison.Ordinal)) left[group] = what + " changed after the list was built";
            }
            return left;
        }

        /// <summary>
        /// The planned text with only the running groups' edits: the plan itself when all of them
        /// run, otherwise the old text spliced again and parsed back; <c>null</c> when that is not clean.
        /// </summary>
        private static string? Respliced(string old, string planned, List<(int, int, string)> edits, HashSet<string> running,
            IReadOnlyDictionary<string, HashSet<string>> scopes, ICollection<string> sheets, string book)
        {
            // With edits for groups A and B and only A running, the old text is spliced with A's
            // edit alone, then must parse back with no edits and no hazards against the running
            // groups' scopes.
            var kept = edits.Where(e => running.Contains(e.Item3)).ToList();
            // When every edit belongs to a running group, the text planned during the analysis is
            // used unchanged.
            if (kept.Count == edits.Count) return planned;
            var text = NameDedupePlan.Splice(old, kept);
            if (text == null) return null;
            var read = RefTokens.Read(text, sheets, book);
            var uses = read.Ok ? NameDedupePlan.ReadUses(read, text, scopes, book) : null;
            return uses != null && uses.Edits.Count <= 0 && uses.Hazards.Count <= 0 ? text : null;
        }

        /// <summary>
        /// A group with no recorded work gets an empty one, so it rewrites and verifies nothing.
        /// </summary>
        private static GroupWork WorkOf(Analysis an, DedupeGroup g) => an.Work.TryGetValue(g, out var w) ? w : new GroupWork();

        private static void WriteFormulas(Worksheet ws, IEnumerable<CellWork> cells)
        {
            var byCell = new Dictionary<(int r, int c), string>();
            // A cell listed more than once keeps its last text, and the rectangles are built only
            // from the cells listed.
            foreach (var c in cells) byCell[(c.Row, c.Col)] = c.New;
            foreach (var (r1, c1, r2, c2) in CellGeometry.Rectangles(byCell.Keys))
            {
                var dest = RangeOf(ws, r1, c1, r2, c2);
                // A single cell is written directly; a rectangle is written as one block and, if
                // Excel refuses that, cell by cell, where a failure is not caught here but reaches
                // Execute.
                if (r1 == r2 && c1 == c2) { FormulaAccessor.Write(dest, byCell[(r1, c1)]); continue; }
                var block = new object[r2 - r1 + 1, c2 - c1 + 1];
                for (int r = r1; r <= r2; r++)
                    for (int c = c1; c <= c2; c++)
                        block[r - r1, c - c1] = byCell[(r, c)];
                try { FormulaAccessor.Write(dest, block); continue; }
                catch (Exception e)
                {
                    Log.Info($"{Gesture}: {TypedCells.SafeAddr(dest)} refused its block write ({NameDelete.FirstLine(e.Message)}) - cell by cell");
                }
                for (int r = r1; r <= r2; r++)
                    for (int c = c1; c <= c2; c++)
                        FormulaAccessor.Write((Range)ws.Cells[r, c], byCell[(r, c)]);
            }
        }

        /// <summary><see cref="Analyse"/>, with how long it took and what it found in the log.</summary>
        internal static Analysis AnalyseLogged(ExcelApp app, Workbook wb)
        {
            var sw = Stopwatch.StartNew();
            var an = Analyse(app, wb);
            // The counts come from the second plan; the note on VBA is appended every time.
            Log.Info($"{Gesture}: analysed in {sw.ElapsedMilliseconds} ms - {an.Groups.Count} group(s), "
                + $"{an.Groups.Count(g => g.Verdict == DedupeVerdict.Safe)} safe, {an.Groups.Count(g => g.Verdict == DedupeVerdict.SafeDifferentCells)} safe with different cells, "
                + $"{an.Groups.Count(g => g.Verdict == DedupeVerdict.Left)} left"
                + (an.NotRead.Count > 0 ? "; not read: " + string.Join("; ", an.NotRead) : "")
                + "; VBA is not read");
            return an;
        }

        /// <summary>The chosen groups, performed through the command dispatcher.</summary>
        internal static string? RunChosen(ExcelApp app, Analysis an, List<DedupeGroup> chosen)
        {
            string? error = null;
            bool ran = false, failed = false;
            // Dispatch may run the action at once, defer it or refuse it; ran and failed are set
            // from inside, so afterwards they tell failure before running, failure while running
            // and a deferred run apart.
            CommandRegistry.Dispatch("name_manager_write", Gesture, () => { ran = true; error = ExecuteChosen(app, an, chosen); }, () => failed = true);
            // Failure is checked before ran, so an action that started and then failed reports the
            // failure rather than a deferral.
            if (failed) return ran ? "Deduplicate failed while it ran - the log has the reason." : "Deduplicate did not run - the status line says why.";
            if (!ran) return "Deduplicate is waiting for a refresh in flight and runs once it ends; its result goes to the log.";
            return error;
        }

        /// <summary>
        /// Executes against the workbook the analysis was taken from, not whichever workbook is
        /// active now.
        /// </summary>
        internal static string? ExecuteChosen(ExcelApp app, Analysis an, List<DedupeGroup> chosen)
            => Execute(app, an.Book, an, chosen);

        /// <summary>
        /// The chosen groups, performed: a group whose reads changed since the analysis is left,
        /// the names and formula cells are captured for one undo entry, the survivor definitions and
        /// rewritten definitions are written, then the formulas, then the losers are deleted. When
        /// any verified formula value changes, everything is rolled back.
        /// </summary>
        private static string? Execute(ExcelApp app, Workbook wb, Analysis an, List<DedupeGroup> chosen)
        {
            // The index is read again because names may have been edited, added or deleted since
            // the analysis.
            var idx = NameDelete.Index.Read(wb, out var noRead);
            if (idx == null) return "The defined names could not be read: " + noRead;

            // A group that touches a name whose definition can no longer be read is not run.
            var unreadable = chosen.Where(g => g.Members.Any(m => idx.Unread.ContainsKey(m.Full))
                || (an.Work.TryGetValue(g, out var w) && w.NameEdits.Any(e => idx.Unread.ContainsKey(e.Name)))).ToList();
            if (unreadable.Count > 0)
            {
                Log.Info($"{Gesture}: {unreadable.Count:N0} ticked group(s) left - a name they touch could no longer be read; first: '{unreadable[0].Name}'");
                chosen = chosen.Except(unreadable).ToList();
                if (chosen.Count == 0) return "Nothing was changed: a name the ticked groups touch could no longer be read (see the log).";
            }

            var sheetNames = new Dictionary<Worksheet, string>();
            // Sheet names are read once per worksheet and cached for messages.
            string At(Worksheet ws, int row, int col)
            {
                if (!sheetNames.TryGetValue(ws, out var sheet)) sheetNames[ws] = sheet = SafeName(ws);
                return $"{sheet}!R{row}C{col}";
            }

            // What each group read when the list was built, against what it reads now.
            var textsNow = TextsNow(chosen.SelectMany(g => WorkOf(an, g).Rewrites).Select(c => (c.Ws, c.Row, c.Col)));
            var rows = new List<(string Group, string What, string? Before, string? Now)>();
            foreach (var g in chosen)
            {
                var gw = WorkOf(an, g);
                foreach (var c in gw.Rewrites)
                    rows.Add((g.Name, "the formula in " + At(c.Ws, c.Row, c.Col), c.Old, textsNow[(c.Ws, c.Row, c.Col)]));
                // Each member and rewritten name is compared by R1C1 fingerprint; a name no longer
                // present reads as "".
                foreach (var full in g.Members.Select(m => m.Full).Concat(gw.NameEdits.Select(e => e.Name)).Distinct(StringComparer.Ordinal))
                    rows.Add((g.Name, "the definition of " + full,
                        an.Identity.TryGetValue(full, out var identity) ? identity : null,
                        idx.Has(full) ? IdentityOf(idx, full) : ""));
                // A promotion with no existing workbook-level member expects nothing at workbook
                // scope: an empty fingerprint now matches "", while a name created since makes the
                // group stale.
                if (g.Promote && !g.Members.Any(m => m.Scope == null))
                    rows.Add((g.Name, $"a workbook-scoped '{g.Name}' (made after the list was built)", "",
                        idx.Has(g.Name) ? IdentityOf(idx, g.Name) : ""));
            }
            // Stale treats null before or now as unreadable, so the nullable rows are passed
            // through as they are.
            var left = Stale(rows!);

            var sheets = SheetNames.LocalSheets(wb);
            var book = "";
            try { book = wb.Name; } catch { }

            // Without the groups that are left, the rewrites are spliced again; a rewrite that is
            // no longer clean leaves the groups it served, until nothing more is left.
            var cellWork = new Dictionary<(Worksheet, int, int), CellWork>();
            var nameWork = new Dictionary<string, (string Old, string New)>(StringComparer.Ordinal);
            int before;
            do
            {
                var running = new HashSet<string>(chosen.Select(g => g.Name).Where(name => !left.ContainsKey(name)), StringComparer.OrdinalIgnoreCase);
                var scopes = chosen.Where(g => running.Contains(g.Name)).ToDictionary(g => g.Name,
                    g => new HashSet<string>(g.Members.Where(m => m.Scope != null).Select(m => m.Scope!), StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase);
                cellWork.Clear();
                nameWork.Clear();
                before = left.Count;

                void Leave(List<(int, int, string)> spans, string why)
                {
                    foreach (var name in spans.Select(e => e.Item3).Where(running.Contains))
                        if (!left.ContainsKey(name)) left[name] = why;
                }

                foreach (var g in chosen.Where(x => running.Contains(x.Name)))
                {
                    var gw = WorkOf(an, g);
                    foreach (var c in gw.Rewrites)
                    {
                        // The first running group to claim a cell writes it with the edits of
                        // every running group, so a later group sharing the cell skips it.
                        if (cellWork.ContainsKey((c.Ws, c.Row, c.Col))) continue;
                        var text = Respliced(c.Old, c.New, c.Edits, running, scopes, sheets, book);
                        if (text != null)
                            cellWork[(c.Ws, c.Row, c.Col)] = new CellWork { Ws = c.Ws, Row = c.Row, Col = c.Col, Old = c.Old, New = text, Edits = c.Edits };
                        else
                            Leave(c.Edits, "the formula in " + At(c.Ws, c.Row, c.Col) + " would not parse back clean without the unticked groups' rewrites");
                    }
                    foreach (var (full, old, planned, edits) in gw.NameEdits)
                    {
                        if (nameWork.ContainsKey(full)) continue;
                        var text = Respliced(old, planned, edits, running, scopes, sheets, book);
                        if (text != null) nameWork[full] = (old, text);
                        else Leave(edits, "the definition of " + full + " would not parse back clean without the unticked groups' rewrites");
                    }
                }
            }
            while (left.Count != before);

            var leftNote = "";
            if (left.Count > 0)
            {
                foreach (var kv in left) Log.Info($"{Gesture}: ticked group '{kv.Key}' left - {kv.Value}");
                var first = left.First();
                // One left group is named in full; with more, the first is named and the log lists
                // the rest.
                leftNote = left.Count == 1
                    ? $"'{first.Key}' was left: {first.Value}"
                    : $"{left.Count:N0} ticked groups were left (first: '{first.Key}' - {first.Value}; the log names each)";
                // Groups left here are removed before any capture, so nothing of theirs is
                // written.
                chosen = chosen.Where(g => !left.ContainsKey(g.Name)).ToList();
                if (chosen.Count == 0) return "Nothing was changed: " + leftNote + ".";
            }

            // A name whose definition cannot be read is still captured, with its raw text and the
            // reason, so the undo entry can account for it.
            NameCapture CaptureOf(string full, Name live) =>
                idx.TryRefersTo(full, out var def)
                    ? NameCapture.Of(wb, live, full, def, true, false, null)
                    : NameCapture.Of(wb, live, full, idx.RefersTo(full), true, false,
                        idx.Unread.TryGetValue(full, out var unreadWhy) ? unreadWhy : "its definition could not be read");

            // --- capture before any write ---
            var captures = new List<(NameCapture, string)>();
            var deletes = new List<NameCapture>();
            // The cell writes come from the resplice loop, not from the analysis, so they hold
            // only running groups' edits.
            var writes = cellWork.Values.ToList();
            var verify = chosen.SelectMany(g => WorkOf(an, g).Verify).Distinct().ToList();
            var names = new CaptureSet(Gesture, false);
            var survivors = new List<(NameCapture, string)>();      // promoted survivors - written first
            var rewrittenNames = new List<(NameCapture, string)>(); // definitions that used a loser

            // Rewritten definitions are captured with the text the plan was built from and later
            // defined with the resplicing result; a name no longer live is skipped.
            foreach (var (full, (old, planned)) in nameWork.Select(kv => (kv.Key, kv.Value)))
            {
                var live = idx.Live(full);
                if (live == null) continue;
                var capture = names.Take($"name '{full}'", () => NameCapture.Of(wb, live, full, old, true, false, null));
                if (capture != null) rewrittenNames.Add((capture, planned));
            }
            // Every sheet-scoped member of each chosen group is captured for deletion;
            // workbook-scoped members are not put in this list.
            foreach (var g in chosen)
                foreach (var m in g.Members.Where(m => m.Scope != null))
                {
                    var live = idx.Live(m.Full);
                    if (live == null) continue;
                    var capture = names.Take($"name '{m.Full}'", () => CaptureOf(m.Full, live));
                    if (capture != null) deletes.Add(capture);
                }
            // A promoted survivor is captured either as its existing workbook-level member or as
            // an absent name, and paired with the group's target definition.
            foreach (var g in chosen.Where(x => x.Promote))
            {
                var wbLevel = g.Members.FirstOrDefault(m => m.Scope == null);
                var live = wbLevel == null ? null : idx.Live(wbLevel.Full);
                var capture = live != null
                    ? names.Take($"name '{wbLevel!.Full}'", () => CaptureOf(wbLevel.Full, live))
                    : names.Take($"name '{g.Name}'", () => NameCapture.Absent(wb, g.Name));
                if (capture != null) survivors.Add((capture, g.TargetDefinition));
            }
            // The captures list holds the survivors first, then the rewritten definitions, in the
            // order Define receives them.
            captures.AddRange(survivors);
            captures.AddRange(rewrittenNames);

            var cellEdits = new List<IAction>();
            bool cellsJournalled = true;
            foreach (var sheet in writes.GroupBy(c => c.Ws))
            {
                var ws = sheet.Key;
                Range? union = null;
                // Each sheet's rewritten cells are captured as one union; if the union or the
                // capture fails, the gesture loses its undo entry.
                try { union = Painting.UnionOf(app, ws, CellGeometry.Rectangles(sheet.Select(c => (c.Row, c.Col)))); }
                catch { union = null; }
                if (union == null
                    || CellEdit.TryCapture(wb, ws, union, EditKind.Formulas, Gesture, out var edit, out _, null, CellEdit.DirectFormats.None) != default)
                {
                    cellsJournalled = false;
                    Log.Info($"{Gesture}: the formulas on '{SafeName(ws)}' could not be journalled - the whole gesture runs with no Ctrl+Z");
                }
                else cellEdits.Add(edit);
            }

            // Without both the names and every sheet's cells journalled there is no entry, and a
            // failure later can only be reported, not rolled back.
            var journalled = names.Journalled && cellsJournalled;
            // Values are read before any write, so every later comparison is against the workbook
            // as it was.
            var verifyBefore = ValuesOf(app, verify);
            Entry? entry = null;
            if (journalled)
            {
                var captured = names.Entry(Gesture, ActionScope.NameOf(wb, "workbook"), null);
                // The entry is also null when the name capture produces nothing.
                if (captured != null) entry = new Entry(wb, captured, cellEdits, ActionScope.DescribeWorkbook(wb, "the workbook"));
            }

            using (var tx = ActionHistory.Begin(app, Gesture))
            {
                // The entry is journalled before the writes start, so a failure part way leaves it
                // available to undo.
                if (entry != null) tx.Journal(entry);
                tx.Attempting();
                int rewrote = 0, removed = 0;
                string? failure = null;
                using (new ExcelQuiet(app, true, false, false, true, Gesture, false))
                {
                    try
                    {
                        if (captures.Count > 0)
                        {
                            // Any capture that comes back with a non-default result, or an
                            // unreadable set, throws into the catch below, so no formula is
                            // written after a failed definition.
                            var run = NameCapture.Define(app, wb, captures, new NameRestore(Gesture) { Attempting = tx.Attempting });
                            var bad = run.Results.FirstOrDefault(r => r.Item2 != default);
                            if (run.Unreadable != null || bad.Item1 != null)
                                throw new InvalidOperationException("the name '" + (bad.Item1?.Full ?? "?") + "' could not be written: " + (bad.Item3 ?? run.Unreadable));
                        }

                        // Formulas are written after the definitions so that a formula naming a
                        // promoted survivor finds it already defined.
                        foreach (var sheet in writes.GroupBy(c => c.Ws)) WriteFormulas(sheet.Key, sheet);
                        rewrote = writes.Count;

                        // The index is read again after the writes, and only losers still present
                        // are deleted.
                        var after = NameDelete.Index.Read(wb, out var readWhy)
                            ?? throw new InvalidOperationException("the name list could not be read: " + readWhy);
                        var gone = deletes.Select(d => d.Full).Where(after.Has).ToList();
                        if (gone.Count > 0)
                        {
                            NameDelete.RunMany(app, wb, after, gone, out var deleted, out var refused, null);
                            removed = deleted.Count;
                            // A refused deletion throws so that it becomes the failure and
                            // triggers the rollback below.
                            if (refused.Count > 0)
                            {
                                var firstRefused = refused.First();
                                throw new InvalidOperationException("'" + firstRefused.Key + "' could not be deleted: " + firstRefused.Value);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        failure = NameDelete.FirstLine(e.Message);
                        Log.Error($"{Gesture}: the write failed - {failure}", e);
                    }
                }

                if (failure == null)
                {
                    // Sealing records the after-state, so an undo or a redo of the entry has both
                    // sides to work from.
                    entry?.SealAfter();
                    int changed = 0, unread = 0;
                    string firstChanged = "", firstUnread = "";
                    var verifyAfter = ValuesOf(app, verify);
                    foreach (var cell in verify)
                    {
                        var was = verifyBefore[cell];
                        var now = verifyAfter[cell];
                        // A cell read as NotRead on either side counts as unproven, and unproven
                        // cells fail the merge just as changed ones do.
                        if (was == NotRead || now == NotRead)
                        {
                            unread++;
                            if (firstUnread.Length == 0) firstUnread = At(cell.Item1, cell.Item2, cell.Item3);
                        }
                        else if ((NameRows.IsError(now) && !NameRows.IsError(was)) || !CellEdit.PayloadEquals(was, now))
                        {
                            changed++;
                            if (firstChanged.Length == 0) firstChanged = At(cell.Item1, cell.Item2, cell.Item3);
                        }
                    }
                    // Changed cells take precedence in the message over unreadable ones, and both
                    // stop the merge.
                    if (changed > 0) failure = $"{changed:N0} formula(s) changed value after the merge (first: {firstChanged})";
                    else if (unread > 0) failure = $"{unread:N0} formula value(s) could not be read to prove nothing changed (first: {firstUnread})";
                }

                if (failure != null)
                {
                    if (entry != null)
                    {
                        // The rolled-back flag makes a later Redo skip this entry instead of
                        // merging again.
                        entry.SealAfter();
                        entry.RolledBack = true;
                        tx.Attempting();
                        var result = entry.Undo(app, out var note);
                        int differ = 0;
                        // After an undo reported whole, the cells that could be read before are
                        // read again; a cell that is now unreadable or different keeps the entry
                        // on Ctrl+Z.
                        if (result == ActionResult.Done && entry.LastUndoWhole)
                        {
                            var again = ValuesOf(app, verify);
                            foreach (var cell in verify.Where(c => verifyBefore[c] != NotRead))
                                if (again[cell] == NotRead || !CellEdit.PayloadEquals(verifyBefore[cell], again[cell])) differ++;
                            if (differ > 0) note += $" - but {differ:N0} verified cell(s) do not read their old value again";
                        }
                        // Only a complete undo with every value back removes the entry from the
                        // history and reports that nothing was written.
                        if (result == ActionResult.Done && entry.LastUndoWhole && differ == 0)
                        {
                            Log.Info($"{Gesture}: rolled back - {note}");
                            tx.Unjournal();
                            tx.WroteNothing(true);
                            StatusBarSafe.Set(app, $"{Gesture}: nothing was changed - {failure}; everything it did was put back");
                            return $"{Gesture} was undone and left the workbook as it was: {failure}.";
                        }
                        Log.Info($"{Gesture}: the roll-back did not finish ({result}) - {note}; the entry stays on Ctrl+Z");
                        StatusBarSafe.SetWithTail(app, $"{Gesture}: stopped - {failure}; putting it back did not finish (the log names what is left)",
                            tx.UndoClause(" · Ctrl+Z tries the rest again"));
                        return $"{Gesture} stopped ({failure}) and could not put everything back: {note}. Ctrl+Z tries the rest again; the log names each item.";
                    }
                    // Without an entry nothing can be put back, so the gesture stops with the
                    // workbook part way changed.
                    StatusBarSafe.SetWithTail(app, $"{Gesture}: stopped - {failure}", tx.UndoClause(" · Ctrl+Z undoes it"));
                    return $"{Gesture} stopped part way ({failure}) and could not put everything back: it ran with no Ctrl+Z. See the log.";
                }

                // The status tail counts the groups the plan left and, separately, the ticked
                // groups this run left.
                var leftGroups = an.Groups.Count(g => g.Verdict == DedupeVerdict.Left);
                var tail = leftGroups > 0 ? $" · {leftGroups:N0} group(s) left - see the log" : "";
                if (left.Count > 0) tail += $" · {left.Count:N0} ticked group(s) left - see the log";
                StatusBarSafe.SetWithTail(app,
                    $"{Gesture}: merged {chosen.Count:N0} name(s), removed {removed:N0}, rewrote {rewrote:N0} formula(s){tail}",
                    tx.UndoClause(" · Ctrl+Z puts it all back"));
                Log.Info(StatusBarSafe.Last);
                // Null means a full success; a text is returned only when some ticked groups were
                // left.
                return left.Count > 0 ? $"{Gesture} merged {chosen.Count:N0} group(s); {leftNote}." : null;
            }
        }

        /// <summary>One formula cell to rewrite.</summary>
        internal sealed class CellWork
        {
            /// <summary>
            /// The cell to rewrite, by sheet and position.
            /// </summary>
            internal required Worksheet Ws;
            internal int Row;
            internal int Col;
            /// <summary>
            /// Old is the formula text the rewrite was built from; Execute compares it against the
            /// current text and resplices from it.
            /// </summary>
            internal string Old = "";
            internal string New = "";
            /// <summary>
            /// Each edit's third item is the bare name of the group it belongs to, which is how
            /// Respliced keeps only running groups' edits.
            /// </summary>
            internal List<(int, int, string)> Edits = new();
        }

        /// <summary>What a group needs: the cells to rewrite, the definitions to rewrite and the cells to verify.</summary>
        internal sealed class GroupWork
        {
            /// <summary>
            /// Several groups can hold a CellWork for the same cell, each with all of that
            /// formula's edits.
            /// </summary>
            internal readonly List<CellWork> Rewrites = new();
            /// <summary>
            /// A definition to rewrite: the name, its text when analysed, the planned text and the
            /// edits it carries.
            /// </summary>
            internal readonly List<(string Name, string Old, string New, List<(int, int, string)> Edits)> NameEdits = new();
            /// <summary>
            /// Every cell that reads one of the group's names, rewritten or not, whose value must
            /// be unchanged after the merge.
            /// </summary>
            internal readonly List<(Worksheet, int, int)> Verify = new();
        }

        /// <summary>One workbook's look at its duplicated defined names.</summary>
        internal sealed class Analysis
        {
            /// <summary>
            /// The workbook the analysis read, and the one Execute writes to.
            /// </summary>
            internal required Workbook Book;
            /// <summary>
            /// Set only when the names or the sheets could not be read; groups are then never
            /// planned.
            /// </summary>
            internal string? Failure;
            internal List<DedupeGroup> Groups = new();
            /// <summary>
            /// Keyed by the group object from the second plan, so Execute finds work only for
            /// groups taken from Groups.
            /// </summary>
            internal readonly Dictionary<DedupeGroup, GroupWork> Work = new();
            /// <summary>
            /// Places not read to the end; the log reports them but they do not hazard any group by
            /// themselves.
            /// </summary>
            internal readonly List<string> NotRead = new();
            /// <summary>
            /// Fingerprint per full name taken during the analysis; null when the R1C1 definition
            /// could not be read then.
            /// </summary>
            internal readonly Dictionary<string, string?> Identity = new(StringComparer.Ordinal);
        }

        /// <summary>The undo entry: the captured names and the journalled formula cells.</summary>
        private sealed class Entry : IAction, IActionSize, ISealableAction
        {
            private readonly Workbook _wb;
            /// <summary>
            /// Starts with the one name capture; Names appends any failed remainder split off
            /// during an undo or a redo so a later run retries it.
            /// </summary>
            private readonly List<CapturedEdit> _names;
            private readonly List<IAction> _cells;
            /// <summary>
            /// Set on a rolled-back merge so Redo refuses it.
            /// </summary>
            internal bool RolledBack;

            internal Entry(Workbook wb, CapturedEdit names, List<IAction> cells, string where)
            {
                _wb = wb;
                _names = new List<CapturedEdit> { names };
                _cells = cells;
                Where = where;
            }

            /// <summary>
            /// True only when the last undo left no problems and skipped no name changed since.
            /// </summary>
            internal bool LastUndoWhole { get; private set; }

            public string Label => Gesture;

            public string Where { get; }

            /// <summary>
            /// A fixed 1,024 bytes plus the names' sizes, with 4,096 assumed for each cell edit
            /// that reports none.
            /// </summary>
            public long ApproxBytes =>
                1024L + _names.Sum(n => n.ApproxBytes) + _cells.Sum(e => e is IActionSize s ? s.ApproxBytes : 4096L);

            /// <summary>
            /// A cell edit that throws while answering counts as not on the sheet.
            /// </summary>
            public bool OnSheet(string wbName, string wsName) =>
                _cells.Any(e => { try { return e.OnSheet(wbName, wsName); } catch { return false; } });

            public bool Resolve(out string why) => ActionScope.ResolveWorkbook(_wb, out why);

            public void SealAfter()
            {
                foreach (var e in _names) e.SealAfter();
                foreach (var c in _cells)
                    if (c is ISealableAction s) s.SealAfter();
            }

            /// <summary>
            /// Names go back before the formulas, and problems from both are gathered into one
            /// report.
            /// </summary>
            public ActionResult Undo(ExcelApp app, out string note)
            {
                var problems = new List<string>();
                var leftSome = Names(app, true, problems);
                EditsReplay.Run(_cells, app, true, problems);
                LastUndoWhole = problems.Count == 0 && !leftSome;
                return Report(problems, leftSome, "the names and formulas are back as they were", out note);
            }

            /// <summary>
            /// Redo applies names and then formulas, the order Execute used, unless the entry was
            /// rolled back.
            /// </summary>
            public ActionResult Redo(ExcelApp app, out string note)
            {
                if (RolledBack)
                {
                    note = "this merge changed values and was rolled back, so it is not redone";
                    return ActionResult.Skip;
                }
                var problems = new List<string>();
                var leftSome = Names(app, false, problems);
                EditsReplay.Run(_cells, app, false, problems);
                return Report(problems, leftSome, "the names are merged again", out note);
            }

            private bool Names(ExcelApp app, bool undoing, List<string> problems)
            {
                bool leftSome = false;
                // The loop runs over a copy, so a remainder appended to _names is not visited in
                // this pass.
                foreach (var c in _names.ToList())
                {
                    string note;
                    var result = undoing ? c.Undo(app, out note) : c.Redo(app, out note);
                    if (result == ActionResult.Failed) problems.Add("names: " + note);
                    else if (result == ActionResult.Done && c.SplitOffFailedRemainder() is CapturedEdit rest)
                    {
                        _names.Add(rest);
                        problems.Add("names: " + note);
                    }
                    // Names changed since the merge are skipped rather than overwritten, which
                    // makes the undo count as not whole.
                    if (c.LastRunLeftTargets)
                    {
                        leftSome = true;
                        Log.Info($"{Gesture}: names changed since were left - {note}");
                    }
                }
                return leftSome;
            }

            /// <summary>
            /// Any problem makes the result Failed and is logged; the note names the first and
            /// counts them all, while skipped names only extend the note.
            /// </summary>
            private static ActionResult Report(List<string> problems, bool leftSome, string done, out string note)
            {
                note = done + (leftSome ? ", but for names changed since, which are left as they are (the log names them)" : "");
                if (problems.Count == 0) return ActionResult.Done;
                foreach (var p in problems) Log.Info($"{Gesture}: {p}");
                note += $" - {problems.Count} item(s) could NOT be written ({problems[0]})";
                return ActionResult.Failed;
            }
        }
    }
}
