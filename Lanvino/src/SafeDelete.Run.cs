/*
 * Deletes the chosen sheets after turning everything elsewhere that reads them into fixed values,
 * so those cells show their current results instead of #REF!. This covers cell formulas, defined
 * names, chart series and dropdown lists. Before anything changes, refusal checks run and the
 * engine is synced and asked, sheet by sheet, which cells read each sheet. Readers then collect
 * every formula text that could be parsed, and RefTokens is primed once with that whole set. Next
 * it journals the cells, reads their shown values, plans names, series and lists, and stashes
 * copies of the sheets so Ctrl+Z can restore them. Excel then deletes, and if only part of the
 * group went, the freeze is narrowed to what reads the sheets that are really gone. The local
 * functions at the end share doomedNames, tableNames and inboundOf with the body through closure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino
{
    internal static partial class SafeDelete
    {
        /// <summary>
        /// Every refusal before the delete returns with a status bar message and leaves the
        /// workbook untouched. Once the delete has been attempted, each path reports through both
        /// the status bar and the log.
        /// </summary>
        internal static void Run()
        {
            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            var book = app.ActiveWorkbook;
            // A missing workbook and an active sheet that is not a Worksheet, such as a chart
            // sheet, both stop here before anything is read.
            if (book == null || !(app.ActiveSheet is Worksheet))
            {
                StatusBarSafe.Set(app, "Safe Delete: no worksheet is active.");
                return;
            }

            // A null from Doomed ends the command here with no further message.
            var doomed = Doomed(app, book);
            if (doomed == null) return;
            // Matching ignores case because Excel treats sheet names that differ only in case as
            // the same sheet.
            var doomedNames = new HashSet<string>(doomed.Select(d => d.Name), StringComparer.OrdinalIgnoreCase);
            // Example: deleting sheets A and B gives "'A', 'B'", the text used in the log lines
            // and in the final status line.
            string deleting = string.Join(", ", doomed.Select(d => "'" + d.Name + "'"));

            // The tables on the deleted sheets, by sheet: names a formula elsewhere can be reading.
            var tableNames = new List<string>();
            // Each doomed sheet maps to its table names. Later steps use this to find formulas on
            // one deleted sheet that read another deleted sheet's table. After a partial delete,
            // they use it to split the tables between the sheets that went and the sheets that
            // stayed.
            var tablesOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var tablesUnread = new List<string>();
            foreach (var d in doomed)
            {
                // The sheet's list is stored before enumeration starts. If enumeration throws
                // partway, tablesOf and tableNames keep the names read so far, and the sheet is
                // also counted in tablesUnread. That count later decides whether the sheets are
                // stashed in one copy.
                try
                {
                    var mine = tablesOf[d.Name] = new List<string>();
                    foreach (ListObject lo in d.ListObjects) { tableNames.Add(lo.Name); mine.Add(lo.Name); }
                }
                catch (Exception ex)
                {
                    tablesUnread.Add(ActionScope.NameOf(d, "a sheet"));
                    Log.Info("Safe Delete: the tables on '" + ActionScope.NameOf(d, "a sheet")
                        + "' could not be read - formulas naming them are not frozen (" + NameDelete.FirstLine(ex.Message) + ")");
                }
            }
            // localSheets is handed to both ReadLargeSheets and RefTokens.Prime.
            var localSheets = SheetNames.LocalSheets(book);

            // Denied stops the delete. Unreadable is only logged, and the attempt goes on.
            var inStructure = Protection.Structure(book);
            if (inStructure == ProtectionAnswer.Unreadable)
                Log.Info("Safe Delete: the workbook's structure protection could not be read - trying the delete; Excel refuses it if the structure is protected");
            // When the structure is denied, the visible-sheet count is not computed and 1 is
            // passed instead. A non-null answer is the reason to refuse.
            string inaction = SafeDeletePlan.Refusal(inStructure == ProtectionAnswer.Denied,
                inStructure == ProtectionAnswer.Denied ? 1 : VisibleLeft(book, doomedNames));
            if (inaction != null)
            {
                StatusBarSafe.Set(app, "Safe Delete: " + inaction + ". Nothing was changed.");
                return;
            }

            // reach gathers what the engine reports: rectangles of reading cells on each sheet,
            // names, other workbooks, cells it could not check, and cells it could not read.
            var reach = new SafeDeletePlan.Reach(doomedNames);
            var inboundOf = new Dictionary<string, InboundReply>(StringComparer.OrdinalIgnoreCase);
            // Every book the engine was asked about that it could not place in the file.
            var heldUnsynced = new HashSet<string>(StringComparer.Ordinal);
            // heldUnsynced is filled by UnreadBooksNote and passed to reach before any answer is
            // added. That way, books the engine could not place are already known while answers
            // come in. stale is the note shown at the end.
            string stale = EngineAsk.UnreadBooksNote(book, heldUnsynced);
            reach.StaleBooks(heldUnsynced);
            // Any exception during the sync or an ask refuses the whole delete. This includes a
            // reply whose shape cannot be read.
            try
            {
                // Sync first so the answer reads this workbook's formulas.
                SnapshotBuilder.Instance.Sync(book);
                foreach (var d in doomed)
                {
                    // The reply is disposed once it has been parsed. The parsed answer is kept in
                    // inboundOf so ReachOf can rebuild a narrower reach after a partial delete.
                    using (var reply = EngineAsk.Ask(book, "sheet_inbound", new { sheet = d.Name }))
                    {
                        var read = InboundReply.Read(reply.Root);
                        // A reply whose shape cannot be read is not an empty one.
                        if (!read.Is(out var inbound)) throw new InvalidOperationException(read.Why);
                        inboundOf[d.Name] = inbound;
                        // A non-null reason from reach.Add refuses at once. Nothing has been
                        // written at this point.
                        string reason0 = reach.Add(d.Name, inbound);
                        if (reason0 != null)
                        {
                            StatusBarSafe.Set(app, "Safe Delete: refusing - " + reason0 + ". Nothing was changed.");
                            return;
                        }
                        // Unread items do not refuse. Only their count and the first one are
                        // logged here.
                        if (inbound.Unread.Count > 0) Log.Info($"Safe Delete: {inbound.Unread.Count:N0} item(s) of the engine's answer about '{d.Name}' could not be read - the first: {inbound.Unread[0]}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Safe Delete: the reference check failed - refusing to delete unverified", ex);
                StatusBarSafe.Set(app, "Safe Delete: refusing - the workbook could not be checked for references. Nothing was changed.");
                return;
            }
            // This runs only after every sheet's engine answer has been accepted. It works on the
            // same reach as the engine answers.
            ReadLargeSheets(book, reach, doomedNames, tableNames, localSheets);

            // The names in the book and what each refers to.
            var nameIndex = NameDelete.Index.Read(book, out string nameTrouble);
            if (nameIndex == null) Log.Info("Safe Delete: the defined names could not be read - names pointing at the sheet are not frozen (" + nameTrouble + ")");
            // Only names whose RefersTo could be read get an entry. These definitions are among
            // the first texts added to tokens.
            var nameDef = new Dictionary<string, string>(StringComparer.Ordinal);
            if (nameIndex != null)
                foreach (var n in nameIndex.Names()) if (nameIndex.TryRefersTo(n, out var refersTo)) nameDef[n] = refersTo;

            // One probe budget is shared by reference between the Validations calls and the later
            // UnitsOn calls. Probes spent on validation rules reduce what is left for splitting
            // formula blocks.
            int probesLeft = MaxProbes;
            // Series on the doomed sheets and on Excel 4 macro sheets are skipped. Series whose
            // formula Excel would not give go into seriesUnread. Item3 of each tuple is the SERIES
            // formula text, and it is also the key into seriesArgs.
            var seriesAll = LiveFormulas.Series(book, d => !doomedNames.Contains(d.Name)
                                                       && d.Type != XlSheetType.xlExcel4MacroSheet
                                                       && d.Type != XlSheetType.xlExcel4IntlMacroSheet,
                                                out var seriesUnread);
            // Per sheet: rows = data validation, clean = every row was read and none skipped.
            var rulesOf = new Dictionary<string, (List<LiveFormulas.Rule> rows, bool clean)>();
            var cfOf = new Dictionary<string, CfRules.SheetRules>();
            var readers = new SafeDelete.Readers { Book = book };
            var controlUnread = new List<string>();
            var tableHitsOf = new Dictionary<string, List<(int row, int col, string formula)>>();
            // Each SERIES formula is split into its arguments. The count of ones that could not be
            // split appears in the final status as SeriesArgsUnread.
            var seriesArgs = SeriesArgsOf(seriesAll.Select(x => x.Item3), out int seriesArgsUnread);

            // Everything a formula may read, collected as the reads come in.
            var tokens = nameDef.Values.Concat(seriesAll.Select(x => x.Item3))
                .Concat(seriesArgs.Values.SelectMany(a => a ?? new List<string>())).ToList();
            var readersFailed = new List<string>();

            // Empty entries are stored before the try, so that rulesOf, cfOf and tableHitsOf have
            // a key for every sheet this filter passes even when a reader throws. The later loops
            // use the same ModelSheets.Of call and filter, and rely on those keys.
            foreach (var ws in ModelSheets.Of(book, false))
            {
                if (ws != null && !doomedNames.Contains(ws.Name) && !StashSheets.IsStash(ws))
                {
                    rulesOf[ws.Name] = (new List<LiveFormulas.Rule>(), false);
                    cfOf[ws.Name] = new CfRules.SheetRules();
                    tableHitsOf[ws.Name] = new List<(int, int, string)>();
                    try
                    {
                        // The rows count as clean only when every rule was read and none was
                        // skipped for lack of probes.
                        var vr = LiveFormulas.Validations(ws, ref probesLeft, out bool allRead, out bool anySkipped);
                        rulesOf[ws.Name] = (vr, allRead && !anySkipped);
                        tokens.AddRange(vr.SelectMany(r => new[] { r.Formula1, r.Formula2 }));
                        var sr = CfRules.Read(ws);
                        cfOf[ws.Name] = sr;
                        foreach (var cf in sr.Rules)
                        {
                            string f1 = cf.Parts.F1;
                            if (f1 != null) tokens.Add(f1);
                            string f2 = cf.Parts.F2;
                            if (f2 != null) tokens.Add(f2);
                            tokens.AddRange(cf.Parts.Thresholds);
                        }
                        // Form controls from all kept sheets are gathered in one list. Names of
                        // controls that could not be read are collected in controlUnread.
                        foreach (var c in LiveFormulas.Controls(ws, controlUnread))
                            readers.Controls.Add(new SafeDelete.ControlRec { Owner = c.Owner, Where = c.Where, Fill = c.Fill, Link = c.Link });
                        // Table formulas are read only when at least one doomed sheet has a table
                        // that could be listed.
                        if (tableNames.Count > 0)
                        {
                            var hits = ReadTableFormulas(ws);
                            tableHitsOf[ws.Name] = hits;
                            tokens.AddRange(hits.Select(c => c.formula));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A throwing reader leaves whatever it had already stored for that sheet.
                        // The sheet's name is reported as unread later, and the delete continues.
                        readersFailed.Add(ws.Name);
                        Log.Info("Safe Delete: a reader on '" + ws.Name + "' threw - what it holds is not frozen, the delete goes on (" + NameDelete.FirstLine(ex.Message) + ")");
                    }
                }
            }

            // When several sheets are deleted: the formulas on each that name ANOTHER deleted sheet's table.
            var tablesByDeleted = new Dictionary<string, List<(int row, int col, string formula)>>(StringComparer.OrdinalIgnoreCase);
            var tableHitsKept = new List<string>();
            // This applies only when several sheets go and at least one has a table. Example:
            // deleting A (table T1) and B (no table). For A, no other deleted sheet has a table,
            // so A is skipped. For B, A has T1, so B's formulas are read.
            if (doomed.Count > 1 && tableNames.Count > 0)
                foreach (var d in doomed)
                {
                    string me = ActionScope.NameOf(d, "a sheet");
                    if (!tablesOf.Any(kv => !string.Equals(kv.Key, me, StringComparison.OrdinalIgnoreCase) && kv.Value.Count > 0))
                        continue;                        // no other deleted sheet has a table to read
                    try
                    {
                        var hits = ReadTableFormulas(d);
                        tablesByDeleted[me] = hits;
                        tokens.AddRange(hits.Select(c => c.formula));
                    }
                    catch (Exception ex)
                    {
                        // Sheets whose formulas could not be read here are reported as unread
                        // later.
                        tableHitsKept.Add(me);
                        Log.Info("Safe Delete: the formulas on '" + me + "' could not be read for another deleted sheet's tables - one naming one comes back #REF! if stashed one sheet at a time (" + NameDelete.FirstLine(ex.Message) + ")");
                    }
                }

            // Control input ranges and linked cells are the last texts added before priming.
            tokens.AddRange(readers.Controls.SelectMany(c => new[] { c.Fill, c.Link }));
            // tokenScope is disposed in the finally block, however the block below exits.
            var tokenScope = RefTokens.Prime(tokens, localSheets, book.Name);
            try
            {
                // Only formulas whose parsed tokens use one of the doomed sheets' tables are kept,
                // with their row and column, as hits for that sheet.
                if (tableNames.Count > 0)
                    foreach (var ws in ModelSheets.Of(book, false))
                        if (ws != null && !doomedNames.Contains(ws.Name) && !StashSheets.IsStash(ws))
                            reach.AddTableHits(ws.Name, tableHitsOf[ws.Name].Where(c => tableNames.Any(RefTokens.Read(c.formula, null, null).UsesTable)).Select(c => (c.row, c.col)).ToList());
                foreach (var deletedSheet in tablesByDeleted)
                {
                    // The key sheet's own table names are excluded, so only formulas reading a
                    // different deleted sheet's table are recorded.
                    string sheet = deletedSheet.Key;                   // reads the others' tables, so it dies too
                    var others = tablesOf.Where(t => !string.Equals(t.Key, sheet, StringComparison.OrdinalIgnoreCase)).SelectMany(t => t.Value).ToList();
                    reach.AddLinkTableHits(sheet, deletedSheet.Value.Where(c => others.Any(RefTokens.Read(c.formula, null, null).UsesTable))
                        .Select(c => (c.row, c.col)).ToList());
                }

                // This is read before the capture loop starts, and is reported in the final log
                // and status line.
                int uncheckedLeft = reach.UncheckedLeft();
                var left = new SafeDeletePlan.Left();
                var kept = new SafeDelete.Readers { Book = book };
                // One cell budget is shared by reference across every KeepCells call and
                // KeepLinks.
                int cellsLeft = MaxKeptCells;
                var done = new List<IAction>();
                var units = new List<SafeDelete.Unit>();
                bool readingOk = true;
                int protectedLeft = 0;
                var sw = Stopwatch.StartNew();
                // Each rectangle is (top row, left column, bottom row, right column), inclusive.
                // Example: rows 2 to 4 and columns 1 to 2 give (4-2+1)*(2-1+1) = 6 cells.
                foreach (var entry in reach.Rects)
                {
                    var ws = SheetNamed(book, entry.Key);
                    // Cells on a sheet the engine named but Excel cannot find are counted as lost,
                    // not frozen.
                    if (ws == null)
                    {
                        int lost = entry.Value.Sum(q => (q.Item3 - q.Item1 + 1) * (q.Item4 - q.Item2 + 1));
                        left.Lost(string.Format("{0:N0} formula(s) on '{1}', a sheet the engine named that Excel could not find - not frozen, they read #REF!", lost, entry.Key), lost,
                            string.Format("{0:N0} formula(s) on '{1}'", lost, entry.Key));
                        continue;
                    }
                    // A protected sheet refuses cell formulas: its cells are kept one by one instead.
                    if (Protection.Contents(ws) != ProtectionAnswer.Allowed)
                    {
                        // These cells are not rewritten. They are kept for the undo, and their
                        // count starts cellsNotFrozen.
                        int n = entry.Value.Sum(q => (q.Item3 - q.Item1 + 1) * (q.Item4 - q.Item2 + 1));
                        protectedLeft += n;
                        left.Add(string.Format("{0:N0} formula(s) on protected sheet '{1}'", n, entry.Key));
                        KeepCells(ws, entry.Value, kept, ref cellsLeft, true);
                        continue;
                    }
                    // UnitsOn spends from the same probe budget as the validation reads. A sheet
                    // with no units adds nothing.
                    var sheetUnits = UnitsOn(ws, entry.Value, ref probesLeft);
                    if (sheetUnits.Count == 0) continue;
                    units.AddRange(sheetUnits);
                    // After one capture fails, units are still collected so they can be frozen,
                    // but nothing more is journalled.
                    if (!readingOk) continue;
                    // Above JournalCaps.Formulas.MaxAreas units, no union is built. That counts as
                    // a failed capture, so the delete loses Ctrl+Z.
                    var area = sheetUnits.Count <= JournalCaps.Formulas.MaxAreas ? UnionOf(app, sheetUnits) : null;
                    CellEdit middle = null;
                    if (area == null || CellEdit.TryCapture(book, ws, area,
                            EditKind.Formulas, "Safe Delete", out middle, out _, null,
                            CellEdit.DirectFormats.None) != CaptureOutcome.Ok)
                    {
                        readingOk = false;
                        Log.Info("Safe Delete: the formulas on '" + entry.Key + "' could not be journalled - the whole delete runs with no Ctrl+Z");
                        continue;
                    }
                    // done holds one captured CellEdit per sheet, and goes into the journal entry.
                    done.Add(middle);
                }

                // The values the formulas show now: what the frozen cells will hold.
                foreach (var u in units)
                {
                    // Values are read before anything is written, so each one is the result the
                    // formula shows now. Whole units are read with no text prefix, and partial
                    // units with TextPrefix.UnitExactly. A failure is noted in left.
                    try
                    {
                        u.Values = TypedCells.ReadValues(u.Range, u.Whole ? null : (TextPrefix?)TextPrefix.UnitExactly);
                    }
                    catch (Exception ex) { left.Add(TypedCells.SafeAddr(u.Range) + ": its values could not be read (" + NameDelete.FirstLine(ex.Message) + ")"); }
                }

                var frozenNames = new List<SafeDelete.NameRec>();
                var unreadNames = new List<(string full, string why)>();
                var dynamic = new List<string>();
                if (nameIndex != null)
                    foreach (var fullName in nameIndex.Names())
                    {
                        // Only the plain part of the name is used below. The part for the sheet
                        // scope is discarded.
                        LinkedNames.Split(fullName, out var plain, out _);
                        // bySheet is true when the engine listed this name as reading a doomed
                        // sheet, and engineDef is the definition the engine gave.
                        bool bySheet = reach.Names.TryGetValue(fullName, out string engineDef);
                        // Definition chooses between Excel's text and the engine's text.
                        // fromEngine marks names whose text came from the engine's reading at the
                        // last sync, and those names are logged together.
                        string def = SafeDeletePlan.Definition(nameIndex.TryRefersTo(fullName, out var excelDef) ? excelDef : null, engineDef,
                            NameDefinition.CutWhy, out bool fromEngine);
                        if (fromEngine)
                            dynamic.Add("'" + fullName + "' (" + (nameIndex.Unread.TryGetValue(fullName, out var why) ? why : "its definition could not be read") + ")");
                        // The Excel RefersTo is passed only when no definition was chosen. The
                        // step is one of Skip, Candidate, Unread, or the fall-through case where
                        // the name is left reading #REF!.
                        var step = SafeDeletePlan.Name(plain, def, def == null ? nameIndex.RefersTo(fullName) : "", bySheet, doomedNames,
                            ReadsDoomed, text => CutTextReads(text, doomedNames));
                        if (step == SafeDeletePlan.NameStep.Skip) continue;
                        if (step == SafeDeletePlan.NameStep.Candidate)
                        {
                            // A name that cannot be frozen is kept with its A1 and R1C1
                            // definitions, so an undo can put it back.
                            if (FreezeName(fullName, nameIndex.Live(fullName), def, doomedNames, out var rec, out var reason))
                                frozenNames.Add(rec);
                            else
                            {
                                left.Add("name '" + fullName + "' (" + reason + ")");
                                kept.Names.Add(new SafeDelete.NameRec { Full = fullName, Before = def, BeforeR1C1 = R1C1Of(nameIndex.Live(fullName)) });
                            }
                            continue;
                        }
                        // Unread and lost both use the same reason text. It is the recorded one if
                        // there is one, otherwise a generic note.
                        string known = nameIndex.Unread.TryGetValue(fullName, out var u) ? u : "its definition could not be read";
                        if (step == SafeDeletePlan.NameStep.Unread) { unreadNames.Add((fullName, known)); continue; }
                        left.Lost("name '" + fullName + "' (" + known + "; " + (bySheet ? "the engine lists it as reading the sheet" : "what was read of it reads the sheet")
                            + ", so it is left reading #REF! and Ctrl+Z cannot mend it)", 1, "name '" + fullName + "'");
                    }
                // Tally lists at most three of the names in the log line.
                if (dynamic.Count > 0) Log.Info("Safe Delete: " + SafeDeletePlan.Tally("name(s) whose definition Excel would not give now - taken from the engine's reading at the last sync", dynamic, 3));

                var frozenSeries = new List<SafeDelete.SeriesRec>();
                var frozenLists = new List<SafeDelete.ListRec>();
                int rulesSeen = 0;
                var rulesUnread = new List<(string from, int count)>();
                var rulesNotFrozen = new List<string>();
                var rulesNotKept = new List<string>();
                // This starts with the names already chosen for freezing and is passed to
                // CaptureLists.
                var seenSet = new HashSet<string>(frozenNames.Select(n => n.Full), StringComparer.OrdinalIgnoreCase);
                ICollection<string> allNames = nameIndex?.Names() ?? new List<string>();
                // Each series is checked with its split arguments when they exist, and with null
                // when they do not.
                foreach (var (s, op, xl) in seriesAll)
                    CaptureSeries(s, op, xl, seriesArgs.TryGetValue(xl, out var args) ? args : null, ReadsDoomed, frozenSeries, left);
                foreach (var s in seriesUnread)
                    left.Unread(s + " (Excel would not give its formula, so it may read the sheet)", 1);
                // Same sheets and filter as the reader loop, so rulesOf[ws.Name] and cfOf[ws.Name]
                // are always present here.
                foreach (var ws in ModelSheets.Of(book, false))
                {
                    if (ws != null && !doomedNames.Contains(ws.Name) && !StashSheets.IsStash(ws))
                    {
                        var rr = rulesOf[ws.Name];
                        CaptureLists(ws, ReadsDoomed, seenSet, allNames, frozenLists, left, kept, rr.rows, rr.clean);
                        // rulesSeen only counts the conditional formats; it does not change them.
                        rulesSeen += CaptureRules(app, ws, ReadsDoomed, kept, cfOf[ws.Name], rulesUnread, rulesNotFrozen, rulesNotKept);
                    }
                }
                if (rulesNotFrozen.Count > 0) Log.Info("Safe Delete: " + SafeDeletePlan.Tally("conditional format(s) read the sheet and are NOT frozen", rulesNotFrozen, 3));
                if (rulesNotKept.Count > 0) Log.Info("Safe Delete: " + SafeDeletePlan.Tally("conditional format(s) not kept for the undo - an undo leaves them reading #REF!", rulesNotKept, 3));
                if (rulesUnread.Count > 0) left.Unread(string.Format("{0:N0} conditional format(s) that could not be read (the first: {1}) - they may read the sheet", rulesUnread.Sum(r => r.count), rulesUnread[0].from), rulesUnread.Sum(r => r.count));
                // Controls reading a doomed sheet are not rewritten. They are listed as not frozen
                // and kept for the undo.
                foreach (var c in readers.Controls)
                    if (SafeDeletePlan.ReadsSheet(c.Fill, c.Link, ReadsDoomed))
                    {
                        left.Add("form control " + c.Where + " (its input range or linked cell is on the sheet)");
                        kept.Controls.Add(c);
                    }
                foreach (var c in controlUnread) left.Unread(c + " could not be read - if it is a control reading the sheet, it is not frozen", 1);
                // Cells the engine could not check are kept for the undo, except on stash sheets.
                // On a sheet Excel cannot find, they are only counted as unread.
                foreach (var e in reach.Unchecked)
                {
                    Worksheet ws = SheetNamed(book, e.Key);
                    if (ws != null)
                    {
                        if (!StashSheets.IsStash(ws)) KeepCells(ws, e.Value, kept, ref cellsLeft, false);
                    }
                    else
                    {
                        int n = e.Value.Sum(q => (q.Item3 - q.Item1 + 1) * (q.Item4 - q.Item2 + 1));
                        left.Unread(string.Format("{0:N0} formula(s) the engine could not check on '{1}', a sheet Excel could not find", n, e.Key), n);
                    }
                }
                // Links between the deleted sheets are kept only while the delete can still be
                // undone.
                if (readingOk)
                {
                    KeepLinks(doomed, reach, kept, ref cellsLeft);
                }
                foreach (var t in tableHitsKept)
                    left.Unread("formulas on '" + t + "' naming a table on another deleted sheet (they could not be read)", 1);
                // All remaining unread sources are passed in one call. nameTrouble goes in only
                // when the index could not be built.
                left.Unread(tablesUnread, nameIndex == null ? nameTrouble : null, nameIndex?.Nameless ?? 0, unreadNames, readersFailed, reach.LargeUnread, reach.Unread);
                foreach (var note in left.Notes) Log.Info("Safe Delete: " + note);

                // Other open workbooks reading the sheets: they are not written.
                var otherBooks = reach.OtherBookCounts();
                foreach (var (otherBook, refs, unplaced) in otherBooks)
                {
                    // Item1 holds the cells with counted references, and Item2 holds those with
                    // links the engine could not place.
                    var cells = reach.OtherBooks[otherBook];
                    if (refs > 0)
                    {
                        kept.Lose(string.Format("{0:N0} formula(s) in '{1}'", refs, otherBook), refs);
                        Log.Info($"Safe Delete: {refs:N0} formula(s) in the open workbook '{otherBook}' read {deleting} - another workbook is not written, so they read #REF! and Ctrl+Z does not bring them back: {CellList(cells.Item1)}");
                    }
                    if (unplaced > 0)
                    {
                        kept.NotChecked += unplaced;
                        Log.Info($"Safe Delete: NOT checked - {unplaced:N0} formula(s) in '{otherBook}' use a link into another workbook the engine cannot place, so they may read {deleting}: {CellList(cells.Item2)}");
                    }
                }
                foreach (var s in reach.OtherBooksStale)
                    Log.Info("Safe Delete: NOT checked - what the engine listed in " + s + "; that book is named as not checked");
                if (reach.OtherBooksUnread.Count > 0)
                    left.Unread(string.Format("what {0:N0} other-book item(s) of the engine's answer list (first: {1}) - they may read the sheet", reach.OtherBooksUnread.Count, reach.OtherBooksUnread[0].Item2), reach.OtherBooksUnread.Count);
                // The leading spaces and separator dots of the note are trimmed for this log line.
                if (stale.Length > 0)
                    Log.Info("Safe Delete: NOT checked - " + stale.TrimStart(' ', '·'));
                // Totals from left move into kept, so the journal entry carries what the undo does
                // not cover.
                kept.NotKept += left.NotKept;
                kept.Uncovered.AddRange(left.NotKeptBrief);
                kept.NotChecked += left.NotChecked;
                Log.Info($"Safe Delete {deleting}: captured in {sw.ElapsedMilliseconds} ms - {units.Count} formula block(s), {frozenNames.Count} name(s), {frozenSeries.Count} series, {frozenLists.Count} dropdown(s), {rulesSeen} conditional format(s) seen, {left.Items.Count} item(s) that cannot be frozen, {left.NotChecked} place(s) not checked, {kept.Vals.Count + kept.Rules.Count + kept.Names.Count + kept.Cells.Count} kept for the undo, {kept.Links.Values.Sum(l => l.Count)} block(s) of links between the deleted sheets kept");

                var stashes = new List<SafeDelete.Stash>();
                var stashTrouble = new List<string>();
                using (var tx = ActionHistory.Begin(app, "Safe Delete"))
                {
                    tx.Attempting();
                    // Visibility is recorded before any stash or unhide, so sheets that survive a
                    // refused delete can be hidden again.
                    var wasVisible = doomed.ToDictionary(d => d.Name, d => SafeVisible(d), StringComparer.OrdinalIgnoreCase);
                    bool inOneCopy = false;
                    if (readingOk)
                    {
                        if (doomed.Count > 1)
                        {
                            try { doomed[0].Select(true); } catch { }
                        }
                        // Stash records follow the order of doomed, and copies[k] is assigned by
                        // index. MakeGroupStash must therefore return copies in that same order.
                        var pending = doomed.Select(d => new SafeDelete.Stash { Name = d.Name }).ToList();
                        using (new SafeDelete.Quiet(app, true))
                        {
                            // StashInOneCopy decides from the sheet count, whether there are
                            // tables, whether tables could not be read, and whether any sheet is
                            // hidden. If the group copy returns null, the code falls back to one
                            // stash per sheet.
                            if (SafeDeletePlan.StashInOneCopy(doomed.Count, tableNames.Count > 0, tablesUnread.Count > 0,
                                    wasVisible.Values.Any(v => v != XlSheetVisibility.xlSheetVisible)))
                            {
                                var copies = MakeGroupStash(book, doomed, pending, stashTrouble);
                                if (copies != null)
                                {
                                    for (int k = 0; k < pending.Count; k++) pending[k].Sheet = copies[k];
                                    inOneCopy = true;
                                }
                            }
                            if (inOneCopy) stashes.AddRange(pending);
                            else
                                foreach (var (d, s) in doomed.Zip(pending, (d, s) => (d, s)))
                                {
                                    s.Sheet = MakeStash(book, d, s, stashTrouble);
                                    // One failed stash stops the loop and turns off Ctrl+Z. The
                                    // stashes made so far are removed below.
                                    if (s.Sheet == null) { readingOk = false; break; }
                                    stashes.Add(s);
                                }
                        }
                        if (doomed.Count > 1)
                            Log.Info(inOneCopy
                                ? "Safe Delete: " + deleting + " stashed in one copy - the links between them come back with Ctrl+Z"
                                : "Safe Delete: " + deleting + " stashed one sheet at a time (" + (stashTrouble.Count > 0 ? "the group copy: " + stashTrouble[0] : "a sheet holds a table, its tables could not be read, or a sheet is hidden")
                                  + string.Format(") - {0:N0} link(s) between them kept as text for Ctrl+Z", reach.Between));
                        if (!readingOk)
                        {
                            using (new SafeDelete.Quiet(app, true))
                            {
                                foreach (var s in stashes) DeleteHidden(s.Sheet, "an unused stash");
                            }
                            stashes.Clear();
                            Log.Info("Safe Delete: a sheet could not be stashed (" + string.Join("; ", stashTrouble) + ") - the delete runs with no Ctrl+Z");
                        }
                    }

                    SafeDelete.Entry journalEntry = null;
                    // The journal entry is made only when every doomed sheet has its stash.
                    if (readingOk && stashes.Count == doomed.Count)
                    {
                        journalEntry = new SafeDelete.Entry(book, stashes, done, units, frozenNames, frozenSeries, frozenLists, kept, inOneCopy, null);
                        Live.Add(journalEntry);
                        tx.Journal(journalEntry);
                    }

                    // Hidden doomed sheets are made visible before the delete, and errors doing so
                    // are ignored.
                    using (new ExcelQuiet(app, false, true, false, false, "Safe Delete", false))
                    {
                        try
                        {
                            foreach (var d in doomed)
                            {
                                try
                                {
                                    if (d.Visible != XlSheetVisibility.xlSheetVisible) d.Visible = XlSheetVisibility.xlSheetVisible;
                                }
                                catch { }
                            }
                            MacroRunner.MoveOffBeforeDelete(book, doomed.Select(d => d.Name).ToList());
                            // A single sheet is deleted directly, and several are deleted as one
                            // Sheets group. A refusal is only logged, because the surviving sheets
                            // decide what happens next.
                            if (doomed.Count == 1) doomed[0].Delete();
                            else ((Sheets)book.Worksheets[doomed.Select(d => (object)d.Name).ToArray()]).Delete();
                        }
                        catch (Exception ex)
                        {
                            Log.Info("Safe Delete: Excel refused the delete - " + NameDelete.FirstLine(ex.Message));
                        }
                    }

                    // Alive tells which doomed sheets still exist after the attempt.
                    var survivors = doomed.Where(Alive).ToList();
                    if (survivors.Count > 0)
                    {
                        using (new SafeDelete.Quiet(app, true))
                        {
                            // With any survivor, no stash is needed. Each stash that is deleted is
                            // marked as no longer in stash.
                            foreach (var s in stashes)
                                if (DeleteHidden(s.Sheet, "an unused stash")) s.InStash = false;
                            foreach (var w in survivors)
                            {
                                try { w.Visible = wasVisible[w.Name]; }
                                catch (Exception ex)
                                {
                                    Log.Warn($"Safe Delete: '{ActionScope.NameOf(w, "a sheet")}' could not be hidden again after the delete was refused ({ex.Message})");
                                }
                            }
                        }
                        if (survivors.Count > 1)
                        {
                            try { ((Sheets)book.Worksheets[survivors.Select(d => (object)d.Name).ToArray()]).Select(true); } catch { }
                        }
                        // Any survivor withdraws the journal entry, so what follows runs without
                        // Ctrl+Z.
                        if (journalEntry != null)
                        {
                            tx.Unjournal();
                            journalEntry = null;
                        }
                        // If every sheet survived, the transaction records that nothing was
                        // written and the command returns. The finally block still disposes
                        // tokenScope.
                        if (survivors.Count == doomed.Count)
                        {
                            tx.WroteNothing(true);
                            StatusBarSafe.Set(app, "Safe Delete: Excel did not delete it - nothing was changed (see the log).");
                            return;
                        }

                        // Part of the group is gone: freeze only what reads a sheet that is really gone.
                        Log.Info("Safe Delete: only part of the group was deleted - freezing only what points at the deleted sheets, with no Ctrl+Z");
                        stashes.Clear();
                        readingOk = false;
                        var keptNames = new HashSet<string>(survivors.Select(d => ActionScope.NameOf(d, "")), StringComparer.OrdinalIgnoreCase);
                        var goneNames = doomedNames.Where(n => !keptNames.Contains(n)).ToList();
                        var goneTables = goneNames.SelectMany(n => tablesOf.TryGetValue(n, out var t) ? t : new List<string>()).ToList();
                        var keptTables = keptNames.SelectMany(n => tablesOf.TryGetValue(n, out var t) ? t : new List<string>()).ToList();
                        // Both reaches are rebuilt from the saved engine answers, one for the
                        // sheets that went and one for those Excel kept.
                        var goneRects = ReachOf(goneNames).Rects;
                        var keptRects = ReachOf(keptNames).Rects;
                        var none = new List<(int, int, int, int)>();
                        var cut = new List<string>();
                        var unknown = new List<string>();
                        int dropped = 0;
                        // A unit overlapping gone rectangles only is kept. One overlapping both is
                        // lost, and one overlapping kept rectangles only is dropped. One
                        // overlapping neither came from table or large-sheet reads: it is kept
                        // when the gone sheets have tables and the kept ones have none, and
                        // otherwise listed as unknown.
                        units = units.Where(u =>
                        {
                            string on = u.Range.Worksheet.Name;
                            bool readsGone = Touches(goneRects.TryGetValue(on, out var gr) ? gr : (IEnumerable<(int, int, int, int)>)none, u.Range);
                            bool readsKept = Touches(keptRects.TryGetValue(on, out var kr) ? kr : (IEnumerable<(int, int, int, int)>)none, u.Range);
                            if (readsGone && readsKept) { cut.Add(TypedCells.SafeAddr(u.Range)); return false; }
                            if (readsGone) return true;
                            if (readsKept) { dropped++; return false; }
                            if (goneTables.Count > 0 && keptTables.Count == 0) return true;
                            unknown.Add(TypedCells.SafeAddr(u.Range));
                            return false;
                        }).ToList();
                        foreach (var c in cut)
                            left.Lost(c + " (it reads a deleted sheet but shares its block with formulas reading a sheet Excel kept, so it was not frozen)", 1, null);
                        foreach (var c in unknown)
                            left.Unread(c + " (it reads one of the sheets through a table or on a large sheet, and which one is not known, so it was not frozen)", 1);
                        int namesBefore = frozenNames.Count;
                        int seriesBefore = frozenSeries.Count;
                        int listsBefore = frozenLists.Count;
                        // Names, series and lists stay only if their former text still names a
                        // gone sheet or one of its tables.
                        frozenNames.RemoveAll(n => !Reads(n.Before, goneNames, goneTables));
                        frozenSeries.RemoveAll(s => !Reads(s.Before, goneNames, goneTables));
                        frozenLists.RemoveAll(l => !Reads(l.Before, goneNames, goneTables));
                        Log.Info($"Safe Delete: {goneNames.Count:N0} of {doomedNames.Count:N0} sheet(s) deleted - not frozen, as they read only a sheet Excel kept: {dropped:N0} formula block(s), {namesBefore - frozenNames.Count:N0} name(s), {seriesBefore - frozenSeries.Count:N0} series, {listsBefore - frozenLists.Count:N0} dropdown(s)");
                    }

                    if (journalEntry != null)
                    {
                        // When the workbook reports a VBA project, the undo does not restore each
                        // stashed sheet's VBA code name, and this is recorded.
                        bool hasCode = false;
                        try { hasCode = book.HasVBProject; } catch { }
                        if (hasCode)
                            foreach (var s in stashes) tx.NotCovered("'" + s.Name + "''s VBA code name");
                        // LinksLost counts the links between deleted sheets that Ctrl+Z brings
                        // back reading #REF!.
                        int linksLost = SafeDeletePlan.LinksLost(inOneCopy, kept.LinksNotKept, kept.LinkNames);
                        if (linksLost > 0)
                        {
                            tx.NotCovered(string.Format("{0:N0} link(s) between the deleted sheets", linksLost));
                            Log.Info($"Safe Delete: {kept.LinksNotKept:N0} formula(s) on the deleted sheets that read another could not be kept, and {kept.LinkNames:N0} name(s) scoped to one read another - stashed one sheet at a time, Ctrl+Z brings them back reading #REF!");
                        }
                        foreach (var note in kept.Uncovered) tx.NotCovered(note);
                    }

                    // Protected-sheet cells counted earlier start out as not frozen.
                    int cellsFrozen = 0, cellsNotFrozen = protectedLeft, namesFrozen = 0, seriesFrozen = 0, listsFrozen = 0;
                    using (new ExcelQuiet(app, true, true, false, true, "Safe Delete", true))
                    {
                        // Whole units are written before partial ones.
                        foreach (var u in units.Where(u => u.Whole)) WriteUnit(u, ref cellsFrozen, ref cellsNotFrozen, left.Items);
                        foreach (var u in units.Where(u => !u.Whole)) WriteUnit(u, ref cellsFrozen, ref cellsNotFrozen, left.Items);
                        // Defined names are set after the cells.
                        var narm = new List<(string full, Name live, string after, bool byScope)>();
                        // Names with no live Name object are not set, so they are not counted as
                        // frozen.
                        foreach (var n in frozenNames)
                        {
                            var live = nameIndex?.Live(n.Full);
                            if (live != null) narm.Add((n.Full, live, n.After, false));
                        }
                        var nameNotes = new List<string>();
                        var namesKept = new HashSet<string>(StringComparer.Ordinal);
                        SetNames(app, book, narm, nameNotes, namesKept);
                        left.Items.AddRange(nameNotes);
                        // Names that SetNames placed in namesKept are not counted as frozen.
                        namesFrozen = narm.Count - namesKept.Count;
                        foreach (var s in frozenSeries)
                            if (Freeze(s, left.Items)) seriesFrozen++;
                        foreach (var l in frozenLists)
                            try { l.Cells.Validation.Modify(XlDVType.xlValidateList, l.Alert, XlFormatConditionOperator.xlBetween, l.After); listsFrozen++; }
                            catch (Exception ex) { left.Items.Add("dropdown " + l.Where + ": " + NameDelete.FirstLine(ex.Message)); }
                        SealAfterDelete(frozenSeries, frozenLists, kept, frozenNames);
                        if (journalEntry != null)
                        {
                            // With a journal entry the links are sealed against the stashes.
                            // Without one they are cleared.
                            SealLinks(stashes, kept);
                        }
                        else
                        {
                            // No Ctrl+Z: the links between the deleted sheets have nothing to come back to.
                            kept.Links.Clear();
                        }
                    }

                    // The snapshot is marked dirty after all writes.
                    SnapshotBuilder.Instance.MarkAllDirty();
                    foreach (var note in left.Items) Log.Info("Safe Delete: NOT frozen - " + note);
                    foreach (var note in left.Unchecked) Log.Info("Safe Delete: NOT checked - " + note);
                    // Formulas the engine could not check, such as INDIRECT or OFFSET, are
                    // reported but not frozen.
                    if (uncheckedLeft > 0)
                        Log.Info($"Safe Delete: {uncheckedLeft:N0} formula(s) not checked (INDIRECT/OFFSET or unreadable) - what they point at was not frozen");
                    // Only other workbooks with counted references appear in the status. Undoable
                    // reflects whether the journal entry survived.
                    StatusBarSafe.Set(app, SafeDeletePlan.Line(deleting, new SafeDeletePlan.Done {
                        Cells = cellsFrozen, Names = namesFrozen, Series = seriesFrozen, Lists = listsFrozen,
                        Left = left.Items.Count, NotChecked = left.NotChecked, RulesSeen = rulesSeen, UncheckedCells = uncheckedLeft,
                        SeriesArgsUnread = seriesArgsUnread, Undoable = journalEntry != null, NotHeld = reach.NotHeld,
                        OtherBooks = otherBooks.Where(b => b.Item2 > 0).Select(b => (b.Item1, b.Item2)).ToList(),
                        OtherBookNotes = reach.OtherBookNotes }, stale));
                    return;
                }
            }
            finally { tokenScope?.Dispose(); }

            // Whether a formula text names one of the sheets or one of the tables.
            bool Reads(string text, IEnumerable<string> sheets, IEnumerable<string> tables)
            {
                // Example with sheet Data: in "=Data!A1" the text before "Data!" is '=' and it
                // matches. In "=MyData!A1" the 'y' joins it to a longer name. In "=[Book]Data!A1"
                // the ']' marks another workbook. For the quoted form, a sheet named Bob's is
                // searched as 'Bob''s'!.
                if (string.IsNullOrEmpty(text)) return false;
                foreach (var s in sheets)
                    if (NamedAt(text, s + "!", c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == ']' || c == '\\' || c == '\'')
                        || NamedAt(text, "'" + s.Replace("'", "''") + "'!", c => c == '\''))
                        return true;
                return tables.Any(RefTokens.Read(text, null, null).UsesTable);
            }

            // Whether the token occurs where the character before it does not join it to a longer
            // sheet name or to another workbook's name.
            bool NamedAt(string text, string token, Func<char, bool> joins)
            {
                // Every occurrence is tried, ignoring case. The first one at the start of the
                // text, or not joined to the character before it, is enough.
                for (int i = text.IndexOf(token, StringComparison.OrdinalIgnoreCase); i >= 0;
                     i = text.IndexOf(token, i + 1, StringComparison.OrdinalIgnoreCase))
                    if (i == 0 || !joins(text[i - 1])) return true;
                return false;
            }

            // This is the single test for "reads a doomed sheet" used by names, series, lists,
            // rules and controls.
            bool ReadsDoomed(string text) => Reads(text, doomedNames, tableNames);

            // The cells the engine reported as reading the given sheets.
            SafeDeletePlan.Reach ReachOf(IEnumerable<string> sheets)
            {
                // The new Reach covers only the given sheets. A sheet with no saved engine answer
                // adds nothing.
                var r = new SafeDeletePlan.Reach(new HashSet<string>(sheets, StringComparer.OrdinalIgnoreCase));
                foreach (var s in sheets)
                    if (inboundOf.TryGetValue(s, out var inbound)) r.Add(s, inbound);
                return r;
            }

            bool Touches(IEnumerable<(int, int, int, int)> rects, Range area)
            {
                // Overlap uses inclusive bounds. Example: area B2:C3 gives rows 2 to 3 and columns
                // 2 to 3. The rectangle (3,1,5,2) overlaps it, because 3≤3, 2≤5, 1≤3 and 2≤2 all
                // hold.
                int top = area.Row, first = area.Column;
                int bottom = top + area.Rows.Count - 1, last = first + area.Columns.Count - 1;
                foreach (var (r1, c1, r2, c2) in rects)
                    if (r1 <= bottom && top <= r2 && c1 <= last && first <= c2) return true;
                return false;
            }
        }
    }
}
