/*
 * Rewrites the formulas the engine's name_substitutions answer serves, block by block, keeps a
 * cell's rewrite only when its Value2 reads the same afterwards, and then deletes the substituted
 * names that no cell reads and in which ReadWitnesses finds no other reader. Run fixes the order:
 * left cells are answered before the plan is built, each sheet's formulas are captured for undo
 * before any write, and deletion runs only once a rewrite was written. The BreakNamesPlan is
 * shared and marked as cells land or are left. The names list Run journals is the one DeleteUnused
 * fills, so Entry undoes whatever was deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino
{
    // Break Names rewrites each formula that uses a defined name so it
    // refers to the name's cells directly: the engine serves every rewrite
    // (name_substitutions), and a cell keeps its rewrite only when its
    // value reads the same after the write. The names the rewrites leave
    // unused are then deleted, each one checked against everything
    // outside the cells that may still read it (charts, validations,
    // conditional formats, controls, shapes, hyperlinks, sources, queries,
    // large sheets and the other names' definitions).
    static class BreakNames
    {
        // Write the feature's log lines: every block the write put back
        // as it was, and the typed blocks it wrote cell by cell instead.
        private sealed class WriteNotes
        {
            /// <summary>
            /// Addresses of blocks whose Value2 could not be read before writing; none of their
            /// cells was written.
            /// </summary>
            internal readonly List<string> ValuesUnread = new List<string>();
            /// <summary>
            /// Blocks whose single formula write threw; their cells then go through the per-cell
            /// write in WriteUnit.
            /// </summary>
            internal readonly List<string> BlockRefused = new List<string>();
            /// <summary>
            /// Cells WriteUnit could not even address for their own write; each is marked left in
            /// the plan.
            /// </summary>
            internal readonly List<string> Unreached = new List<string>();
            /// <summary>
            /// Cells whose new formula changed the value and whose old formula was written back,
            /// each listed with its before and after values.
            /// </summary>
            internal readonly List<string> PutBack = new List<string>();
            /// <summary>
            /// Logs one tallied line per non-empty list, in the order above; the lists are not
            /// cleared, so a second call repeats the same lines.
            /// </summary>
            internal void Flush(string feature)
            {
                if (ValuesUnread.Count > 0)
                    Log.Info(feature + ": " + BreakNamesPlan.Tally("block(s) left - their values could not be read before the write, so no rewrite could be proven", ValuesUnread, 3));
                if (BlockRefused.Count > 0)
                    Log.Info(feature + ": " + BreakNamesPlan.Tally("block(s) refused the block write and were written cell by cell", BlockRefused, 3));
                if (Unreached.Count > 0)
                    Log.Info(feature + ": " + BreakNamesPlan.Tally("cell(s) could not be reached - left as they were", Unreached, 3));
                if (PutBack.Count > 0)
                    Log.Info(feature + ": " + BreakNamesPlan.Tally("cell(s) put back as they were - their value would have changed", PutBack, 3));
            }
        }

        // One formula to write back, already served by the engine.
        internal sealed class Rewrite
        {
            internal string Sheet = "";
            /// <summary>
            /// Row and Col index ws.Cells directly, so they are Excel's 1-based row and column;
            /// Sheet is the worksheet name looked up through wb.Worksheets[...].
            /// </summary>
            internal int Row;
            internal int Col;
            /// <summary>
            /// Formula is the rewritten text written through FormulaAccessor.Write; Names holds the
            /// names the engine reports for this rewrite.
            /// </summary>
            internal string Formula = "";
            internal List<string> Names = new List<string>();
        }

        // A cell the engine left unrewritten whose formula may still use
        // names; Names is what ReadLeftCells found in it.
        internal sealed class LeftCell
        {
            internal string Sheet = "";
            internal int Row;
            internal int Col;
            /// <summary>
            /// ReadLeftCells sets an empty set when the cell holds no formula now, and otherwise
            /// the live names its parsed formula uses; it stays null when the cell or its formula
            /// could not be read.
            /// </summary>
            internal HashSet<string> Names; // null: not yet answered
        }

        // A name the engine left in some formulas, and why, for the log.
        internal sealed class Abstention
        {
            /// <summary>
            /// Cells is the count of formulas the name was left in, shown in Run's log line.
            /// </summary>
            internal Abstention(string name, string reason, int cells)
            {
                Name = name;
                Reason = reason;
                Cells = cells;
            }
            internal string Name { get; }
            internal string Reason { get; }
            internal int Cells { get; }
        }

        // A function the engine saw reading names by their text, and
        // where: which names it reads could not be told.
        internal sealed class DynamicRead
        {
            /// <summary>
            /// Formula, when given, is an index into the formulas list sent with the request;
            /// ReadWitnesses uses it to find where that formula was seen. At is optional, and
            /// DynamicText prefers a caller's location over it.
            /// </summary>
            internal DynamicRead(string function, string at, int? formula)
            {
                Function = function;
                At = at;
                Formula = formula;
            }
            internal string Function { get; }
            internal string At { get; }
            internal int? Formula { get; }
        }

        private sealed class DeleteOutcome
        {
            /// <summary>
            /// Kept counts every candidate not deleted; InUse and UnreadKept are parts of it, for
            /// names something still reads and for names kept because a reader or a large sheet
            /// could not be read.
            /// </summary>
            internal int Kept;
            internal int InUse;
            internal int Deleted;
            internal int UnreadKept;
            /// <summary>
            /// UnreadReader names the first unread reader, for the status line; KeptBecause is set
            /// only when every candidate was kept wholesale.
            /// </summary>
            internal string UnreadReader;
            internal string KeptBecause;
            // A name was deleted with nothing captured to bring it back:
            // the gesture then runs with no Ctrl+Z.
            internal bool DeletedUncaptured;
        }

        // Read budget shared by the validation rules of every sheet.
        private const int MaxProbes = 65536;

        // The most cells one bulk read of a large sheet takes.
        private const long MaxFallbackCells = 5000000L;

        // Test only: a sheet named here is treated as not found.
        private static readonly string LostSheet = System.Environment.GetEnvironmentVariable(
            "LANVINO_BREAKNAMES_LOST_SHEET");

        // The engine's answer for one workbook, front to back: what was
        // rewritten (block list order), what was left where, and what it
        // could not reach.
        internal sealed class Substitutions
        {
            /// <summary>
            /// Ok false means the engine refused; Build then fills only Why and leaves every list
            /// empty.
            /// </summary>
            internal bool Ok;
            internal string Why;
            internal List<Rewrite> Cells = new List<Rewrite>();
            internal List<string> Substituted = new List<string>();
            internal List<string> StillUsed = new List<string>();
            internal List<Abstention> Abstained = new List<Abstention>();
            internal DynamicRead TextReadDynamic;
            internal List<string> TextReadNames = new List<string>();
            /// <summary>
            /// Counts cells and items whose names could not be read at all: cells with neither
            /// rewrite, names nor location, plus unreadable still_used and text_read_names items.
            /// </summary>
            internal int NamesUnknown;
            /// <summary>
            /// One entry per item of the reply that could not be read, shared by the readers in
            /// Build; LogUnread shows only its first entry.
            /// </summary>
            internal List<string> Unread = new List<string>();
            /// <summary>
            /// Names used by cells the engine could not rewrite but whose names were read;
            /// duplicates across cells are kept as read.
            /// </summary>
            internal List<string> LeftNames = new List<string>();
            internal List<LeftCell> LeftCells = new List<LeftCell>();

            /// <summary>
            /// Both overloads parse through ReplyRead.Parse with Build, so a root element and raw
            /// JSON yield the same Substitutions.
            /// </summary>
            internal static Answer<Substitutions> Read(JsonElement root)
            {
                return ReplyRead.Parse<Substitutions>("name_substitutions", root, Build);
            }

            internal static Answer<Substitutions> Read(string json)
            {
                return ReplyRead.Parse<Substitutions>("name_substitutions", json, Build);
            }

            private static Substitutions Build(JsonElement r)
            {
                // When the engine refused, nothing else of the reply is read.
                var s = new Substitutions { Ok = ReplyRead.Ok(r, out var why), Why = why };
                if (!s.Ok) return s;
                // Each cell item falls through three reads in turn: a full rewrite, then its names
                // alone, then its location alone.
                foreach (var (c, at) in ReplyRead.Arr(r, "cells", ""))
                {
                    var rw = ReplyRead.Item(() => new Rewrite
                    {
                        Sheet = ReplyRead.Str(c, "sheet", at),
                        Row = ReplyRead.Int(c, "r", at),
                        Col = ReplyRead.Int(c, "c", at),
                        Formula = ReplyRead.Str(c, "formula", at),
                        Names = ReplyRead.Strings(c, "names", at)
                    }, s.Unread);
                    // Example: an item with sheet, r, c and names but an unreadable formula fails
                    // the first read, so its names go into LeftNames. If its names are unreadable
                    // too, its sheet, r and c make a LeftCell for ReadLeftCells. If even those
                    // fail, it only raises NamesUnknown.
                    if (rw != null) s.Cells.Add(rw);
                    else
                    {
                        // A cell whose formula could not be rewritten.
                        // When its names' uses were read, the cell is
                        // only left: it stays, and a name is kept while
                        // it still uses it.
                        var names = ReplyRead.Item(
                            () => ReplyRead.Strings(c, "names", at),
                            new List<string>());
                        // The fallback reads pass a fresh list rather than s.Unread, so what they
                        // fail to read adds nothing more to Unread.
                        if (names != null) s.LeftNames.AddRange(names);
                        else
                        {
                            var lc = ReplyRead.Item(() => new LeftCell
                            {
                                Sheet = ReplyRead.Str(c, "sheet", at),
                                Row = ReplyRead.Int(c, "r", at),
                                Col = ReplyRead.Int(c, "c", at)
                            }, new List<string>());
                            if (lc != null) s.LeftCells.Add(lc);
                            else s.NamesUnknown++;
                        }
                    }
                }
                // An unreadable substituted item goes to Unread only; unlike still_used below, it
                // does not raise NamesUnknown.
                s.Substituted = ReplyRead.EachString(r, "substituted", "", s.Unread);
                // Names the engine could not read are counted as unknown:
                // the count is read off .Unread's growth.
                var before = s.Unread.Count;
                s.StillUsed = ReplyRead.EachString(r, "still_used", "", s.Unread);
                // Example: Unread holds 2 entries and still_used has one item that cannot be read,
                // so Unread grows to 3 and NamesUnknown rises by 1.
                s.NamesUnknown += s.Unread.Count - before;
                // Abstentions that fail to read come back null and are skipped.
                foreach (var a in ReplyRead.Each(r, "abstained", "", (e, at) => new Abstention(
                             ReplyRead.Str(e, "name", at), ReplyRead.Str(e, "reason", at),
                             ReplyRead.Int(e, "cells", at)), s.Unread))
                    if (a != null) s.Abstained.Add(a);
                // text_read_dynamic is optional; when it is present but unreadable,
                // TextReadDynamic stays null.
                var dyn = ReplyRead.OptObj(r, "text_read_dynamic", "");
                if (dyn.HasValue)
                {
                    var d = dyn.Value;
                    s.TextReadDynamic = ReplyRead.Item(() => new DynamicRead(
                        ReplyRead.Str(d, "function", "text_read_dynamic"),
                        ReplyRead.OptStr(d, "at", "text_read_dynamic"),
                        ReplyRead.OptInt(d, "formula", "text_read_dynamic")), s.Unread);
                }
                // Names another formula reads by their own text: the
                // names are kept.
                before = s.Unread.Count;
                s.TextReadNames = ReplyRead.OptEachString(r, "text_read_names", "", s.Unread);
                s.NamesUnknown += s.Unread.Count - before;
                return s;
            }
        }

        // The names partial_refs finds spelled in one formula. Truncated =
        // true when the engine stopped at its reference cap - part of the
        // formula may then be unread.
        internal sealed class PrefixNames
        {
            /// <summary>
            /// Ok and Why mirror the partial_refs reply; Spelled lists the names the formula
            /// spells, as the engine wrote them.
            /// </summary>
            internal bool Ok;
            internal string Why;
            internal List<string> Spelled = new List<string>();
            internal bool Truncated;
            // Items of the engine's answer that could not be read.
            internal List<string> Unread = new List<string>();
            /// <summary>
            /// True only when the engine neither hit its cap nor left any item unread;
            /// PrefixNamesOf then relies on Spelled alone.
            /// </summary>
            internal bool ReadWhole => !Truncated && Unread.Count == 0;

            internal static Answer<PrefixNames> Read(JsonElement root) => Of(PartialRefsReply.Read(root));

            internal static Answer<PrefixNames> Read(string json) => Of(PartialRefsReply.Read(json));

            private static Answer<PrefixNames> Of(Answer<PartialRefsReply> answer)
            {
                // A reply that could not be parsed becomes an unread answer, while a parsed
                // refusal becomes an answer whose Ok is false, so callers can tell the two apart.
                if (!answer.Is(out var p)) return Answer<PrefixNames>.Unread(answer.Why);
                var o = new PrefixNames { Ok = p.Ok, Why = p.Why };
                if (!o.Ok) return Answer<PrefixNames>.Of(o);
                // The skipped items the engine took for a name are the
                // names the formula spells.
                foreach (var sk in p.Skipped)
                    if (sk != null && sk.Why == "a name" && sk.Text is string t && t.Length > 0)
                        o.Spelled.Add(sk.Text);
                o.Truncated = p.Truncated;
                o.Unread = p.SkippedUnread;
                return Answer<PrefixNames>.Of(o);
            }
        }

        /// <summary>
        /// Limits the engine's answer to the active worksheet.
        /// </summary>
        internal static void Sheet()
        {
            Run(false);
        }

        /// <summary>
        /// Covers every sheet: the engine is asked with no sheet list.
        /// </summary>
        internal static void Workbook()
        {
            Run(true);
        }

        /// <summary>
        /// Every outcome reaches the status bar. Each early return before the writes leaves the
        /// workbook unchanged, since nothing is written until GatherBlocks has produced blocks.
        /// </summary>
        private static void Run(bool wholeWorkbook)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            if (wb == null)
            {
                StatusBarSafe.Set(app, "Break Names: no workbook is open.");
                return;
            }
            // ActiveSheet may be a chart sheet, which the as cast turns into null; only the sheet
            // gesture needs a worksheet, and ws is read only on that path.
            var ws = app.ActiveSheet as Excel.Worksheet;
            if (!wholeWorkbook && ws == null)
            {
                StatusBarSafe.Set(app, "Break Names: no worksheet is active.");
                return;
            }
            string scope = wholeWorkbook ? "the workbook" : "'" + ws.Name + "'";
            BreakNamesPlan plan;
            string textDynamic = null;
            try
            {
                // The reply is disposed when this block ends, so the plan and the dynamic-read
                // text are taken from it inside; for the sheet gesture only the active sheet's
                // name is sent.
                using (var reply = EngineAsk.Ask(wb, "name_substitutions",
                           wholeWorkbook ? null : new { sheets = new[] { ws.Name } }, true))
                {
                    var answer = Substitutions.Read(reply.Root);
                    if (!answer.Is(out var subs))
                    {
                        Log.Info("Break Names: " + answer.Why + " - nothing was changed");
                        StatusBarSafe.Set(app, "Break Names: refusing - the engine's answer could not be read. Nothing was changed.");
                        return;
                    }
                    if (!subs.Ok)
                    {
                        StatusBarSafe.Set(app, "Break Names: refusing - " + subs.Why + ". Nothing was changed.");
                        return;
                    }
                    // Answers the left cells before BreakNamesPlan.Of reads subs, so their names
                    // are filled in when the plan is built.
                    ReadLeftCells(wb, subs, "Break Names");
                    plan = BreakNamesPlan.Of(subs);
                    LogUnread(subs, plan.Cells, "Break Names");
                    // Kept as text for DeleteUnused, which puts it at the head of the unread
                    // readers.
                    if (subs.TextReadDynamic != null)
                        textDynamic = DynamicText(subs.TextReadDynamic, null);
                    foreach (var a in subs.Abstained)
                        Log.Info($"Break Names: '{a.Name}' left in {a.Cells} formula(s) - {a.Reason}");
                }
            }
            catch (Exception e)
            {
                // Any throw in this step comes before the first write, so refusing leaves the
                // workbook as it was.
                Log.Error("Break Names: the engine could not rewrite the formulas - nothing was changed", e);
                StatusBarSafe.Set(app, "Break Names: refusing - the formulas could not be read. Nothing was changed.");
                return;
            }
            // No sheet has a rewrite to make; the plan words the reason.
            if (plan.BySheet.Count == 0)
            {
                StatusBarSafe.Set(app, plan.NothingToRewrite(scope));
                return;
            }
            // GatherBlocks drops sheets that are missing or protected and marks their formulas
            // left in the plan, so blocks can be empty even when BySheet was not.
            var blocks = GatherBlocks(wb, plan, "Break Names");
            if (blocks.Count == 0)
            {
                StatusBarSafe.Set(app, plan.NoneWritable());
                return;
            }
            // Every sheet's formulas are captured for Ctrl+Z before any
            // write; one that cannot be leaves the whole gesture unjournalled.
            var edits = new List<IAction>();
            // Each sheet's units are united into one range to capture. More units than
            // JournalCaps.Formulas.MaxAreas, a failing Union or a failed capture clears
            // journalled, and the loop then stops capturing since the gesture is unjournalled
            // anyway.
            bool journalled = true;
            foreach (var (sheet, sheetWs, units) in blocks)
            {
                if (!journalled) break;
                Excel.Range union = null;
                if (units.Count <= JournalCaps.Formulas.MaxAreas)
                {
                    try
                    {
                        foreach (var (_, range) in units)
                            union = union == null ? range : app.Union(union, range);
                    }
                    catch { union = null; }
                }
                // TryCapture signals success by returning default; any other value counts as a
                // failed capture.
                if (union == null || CellEdit.TryCapture(wb, sheetWs, union, EditKind.Formulas, "Break Names",
                        out var edit, out _, null, CellEdit.DirectFormats.None) != default)
                {
                    journalled = false;
                    Log.Info($"Break Names: the formulas on '{sheet}' could not be journalled - the whole gesture runs with no Ctrl+Z");
                }
                else edits.Add(edit);
            }
            // Entry receives this same list before any name is deleted; DeleteUnused fills it
            // later, so the journal entry undoes the deletes too.
            var names = new List<NameCapture>();
            using (var tx = ActionHistory.Begin(app, "Break Names"))
            {
                // The entry is journalled only when every sheet was captured; its description
                // follows the gesture's scope.
                if (journalled)
                    tx.Journal(new Entry(wb, edits, names, plan.LandedCells,
                        wholeWorkbook ? ActionScope.DescribeWorkbook(wb, "the workbook") : ActionScope.Describe(wb, ws, "the sheet")));
                // Write problems are gathered while Excel is quieted and logged once all writes
                // end.
                var notes = new WriteNotes();
                using (new ExcelQuiet(app, true, false, false, true, "Break Names", false))
                {
                    // tx.Attempting is handed to WriteUnit, which calls it just before a unit's
                    // first write, so a unit whose values could not be read never counts as
                    // attempted.
                    foreach (var (_, _, units) in blocks)
                        foreach (var (unit, range) in units)
                            WriteUnit(unit, range, plan, tx.Attempting, notes);
                }
                notes.Flush("Break Names");
                // These counts only feed the status line; they stay zero when no rewrite was
                // written.
                int kept = 0, inUse = 0, unreadKept = 0;
                string unreadReader = null, keptBecause = null;
                // Deletion is tried only when the plan reports a written rewrite; with none, every
                // name stays in place.
                if (plan.Written > 0)
                {
                    var unused = new List<string>();
                    // Candidates gets each substituted name with no definition and no present map,
                    // so its verdict rests on what the plan's cells still read. A name some cell
                    // still reads counts as kept and in use; any other verdict that is not Unused
                    // counts as kept only.
                    foreach (var (name, verdict) in BreakNamesPlan.Candidates(
                                 plan.Substituted.Select(n => (n, (string)null)), plan.Cells, null))
                    {
                        if (verdict == BreakNamesPlan.Verdict.Unused) unused.Add(name);
                        else
                        {
                            kept++;
                            if (verdict == BreakNamesPlan.Verdict.CellsRead) inUse++;
                        }
                    }
                    if (unused.Count > 0)
                    {
                        // Marks the gesture attempted before any name is deleted.
                        tx.Attempting();
                        var outcome = DeleteUnused(app, wb, unused, names, "Break Names", textDynamic);
                        kept += outcome.Kept;
                        inUse += outcome.InUse;
                        unreadKept = outcome.UnreadKept;
                        unreadReader = outcome.UnreadReader;
                        keptBecause = outcome.KeptBecause;
                        // A name deleted with no capture could not be brought back, so the whole
                        // gesture drops its journal.
                        if (outcome.DeletedUncaptured) journalled = false;
                    }
                }
                // HasVba answers true when the property throws, so an unreadable VBA state still
                // gets this note.
                if (names.Count > 0 && HasVba(wb))
                    Log.Info($"Break Names: VBA was not checked for the {names.Count:N0} deleted name(s)");
                // With nothing changed the transaction reports nothing written; with changes but
                // no full journal it drops its undo entry.
                bool changed = plan.ChangedCells || names.Count > 0;
                if (!changed) tx.WroteNothing(tx.Attempted);
                else if (!journalled) tx.Unjournal();
                // The Ctrl+Z clause is added only when something changed.
                StatusBarSafe.SetWithTail(app,
                    plan.Line(scope, names.Count, kept, inUse, keptBecause, unreadKept, unreadReader) +
                    (names.Count > 0 ? EngineAsk.OtherBooksNote(wb) : ""),
                    changed ? tx.UndoClause(" · Ctrl+Z undoes it") : "");
            }
        }

        // The engine's answer again, for a redo: what the cells still read.
        private static BreakNamesPlan.CellReads NamesCellsStillRead(Excel.Workbook wb, out string textDynamic)
        {
            // Asks about the whole workbook, whatever the first run's scope, so the cells of every
            // sheet are weighed. A refusal or an unreadable answer throws, and DeleteAgain then
            // keeps every name.
            using (var reply = EngineAsk.Ask(wb, "name_substitutions", null, true))
            {
                var answer = Substitutions.Read(reply.Root);
                if (!answer.Is(out var subs)) throw new InvalidOperationException(answer.Why);
                if (!subs.Ok) throw new InvalidOperationException(subs.Why ?? "the engine refused");
                ReadLeftCells(wb, subs, "Break Names redo");
                var reads = BreakNamesPlan.CellsRead(subs, true);
                LogUnread(subs, reads, "Break Names redo");
                var dyn = subs.TextReadDynamic;
                textDynamic = dyn != null ? DynamicText(dyn, null) : null;
                return reads;
            }
        }

        // Reads which names each left cell's formula still uses; a cell
        // that cannot be read stays unanswered.
        private static void ReadLeftCells(Excel.Workbook wb, Substitutions r, string feature)
        {
            // An empty LeftCells list needs no read of the name list.
            if (r.LeftCells.Count == 0) return;
            var unread = new List<string>();
            int uses = 0;
            try
            {
                // Every live name, each tested against each parsed formula below; if this read
                // throws, no left cell gets answered.
                var all = NameDelete.LiveByName(wb).Keys.ToList();
                var formulas = new List<(LeftCell Cell, string Formula)>();
                foreach (var cell in r.LeftCells)
                {
                    try
                    {
                        var range = (Excel.Range)((Excel.Worksheet)wb.Worksheets[cell.Sheet]).Cells[cell.Row, cell.Col];
                        // HasFormula is read as object. True with formula text sends the cell to
                        // the parser, and false gives it an empty name set. Anything else,
                        // including true whose text is not a string, leaves it unanswered.
                        object has = range.HasFormula;
                        if (has is true && FormulaAccessor.Read(range) is string text)
                        {
                            formulas.Add((cell, text));
                            continue;
                        }
                        if (has is false)
                            cell.Names = new HashSet<string>(StringComparer.Ordinal);
                        else
                            unread.Add($"'{cell.Sheet}'!R{cell.Row}C{cell.Col} (Excel would not say whether it holds a formula)");
                    }
                    catch (Exception e)
                    {
                        unread.Add($"'{cell.Sheet}'!R{cell.Row}C{cell.Col} ({NameDelete.FirstLine(e.Message)})");
                    }
                }
                if (formulas.Count > 0)
                {
                    // All formulas go to the parser in one batch, and answers are looked up by
                    // formula text, so cells with the same text share one answer; UsesName still
                    // weighs each cell's own sheet.
                    var answers = RefTokens.Batch(formulas.Select(f => f.Formula), SheetNames.LocalSheets(wb), wb.Name, null);
                    foreach (var (cell, text) in formulas)
                    {
                        var answer = answers[text];
                        if (!answer.Ok)
                            unread.Add($"'{cell.Sheet}'!R{cell.Row}C{cell.Col} (the parser could not read its formula: {answer.Reason})");
                        else
                        {
                            // A name counts when the parsed formula uses it as seen from the
                            // cell's sheet; the total of such uses feeds the log line.
                            cell.Names = new HashSet<string>(all.Where(n => answer.UsesName(n, cell.Sheet, all)), StringComparer.Ordinal);
                            uses += cell.Names.Count;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A throw here leaves the cells answered so far with their sets and every other
                // cell unanswered.
                unread.Add("the cells' formulas or the name list (" + NameDelete.FirstLine(e.Message) + ")");
            }
            // Example: of three left cells two are answered, so one line tells of two cells
            // keeping their uses and another tallies the one unanswered.
            int answered = r.LeftCells.Count(c => c.Names != null);
            if (answered > 0)
                Log.Info($"{feature}: {answered:N0} cell(s) whose rewrite could not be read were left - they keep the {uses:N0} name use(s) their formulas hold now");
            if (r.LeftCells.Count - answered > 0)
                Log.Info(feature + ": " + BreakNamesPlan.Tally("cell(s) whose rewrite could not be read were left, and what they use could not be read either - no name is deleted while one is unknown", unread, 3));
        }

        /// <summary>
        /// Only the count and the first unreadable item of the reply are logged; the plan's cost
        /// line follows when some cell's names are unknown.
        /// </summary>
        private static void LogUnread(Substitutions r, BreakNamesPlan.CellReads reads, string feature)
        {
            if (r.Unread.Count > 0)
                Log.Info($"{feature}: {r.Unread.Count:N0} item(s) of the engine's answer could not be read, each left as it was - the first: {r.Unread[0]}");
            if (reads.Unknown > 0)
                Log.Info(feature + ": " + reads.UnknownCost);
        }

        // The blocks to write, sheet by sheet; a sheet that cannot be
        // found or is protected leaves its formulas as they are.
        private static List<(string Sheet, Excel.Worksheet Ws, List<(BreakNamesPlan.Unit Unit, Excel.Range Range)> Units)> GatherBlocks(
            Excel.Workbook wb, BreakNamesPlan plan, string feature)
        {
            // Each sheet of the plan is looked up by name. A failed lookup or protection marks all
            // its formulas left; otherwise plan.Cut works against what GatherRuns sees in the
            // cells now.
            var blocks = new List<(string Sheet, Excel.Worksheet Ws, List<(BreakNamesPlan.Unit Unit, Excel.Range Range)> Units)>();
            foreach (var pair in plan.BySheet)
            {
                Excel.Worksheet ws;
                try
                {
                    var lost = LostSheet;
                    // The test hook matches the sheet name ignoring case and behaves as a failed
                    // lookup.
                    if (lost != null && string.Equals(lost, pair.Key, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("LANVINO_BREAKNAMES_LOST_SHEET (test only) lost this sheet");
                    ws = (Excel.Worksheet)wb.Worksheets[pair.Key];
                }
                catch (Exception e)
                {
                    plan.LeaveSheet(pair.Key);
                    Log.Info($"{feature}: '{pair.Key}' could not be found ({NameDelete.FirstLine(e.Message)}) - its {pair.Value.Count:N0} formula(s) were left and their names kept");
                    continue;
                }
                // Only an Allowed answer lets the sheet be written; any other answer is logged
                // with its reason.
                var protection = Protection.Contents(ws);
                if (protection != ProtectionAnswer.Allowed)
                {
                    plan.LeaveSheet(pair.Key);
                    Log.Info($"{feature}: {Protection.Why(ws, protection)} - its {pair.Value.Count:N0} formula(s) were left");
                    continue;
                }
                var cutNotes = new List<string>();
                // Cut's notes are logged line by line, and a sheet left with no units adds no
                // block.
                var units = plan.Cut(ws.Name, pair.Value, GatherRuns(ws, pair.Value), cutNotes);
                foreach (var line in cutNotes)
                    Log.Info(feature + ": " + line);
                if (units.Count > 0)
                    blocks.Add((pair.Key, ws, units.Select(u => (u, RangeOf(ws, u))).ToList()));
            }
            return blocks;
        }

        // What each run of rewritten cells holds now: its formulas, and
        // whether it is plain (neither an array nor a spill).
        private static List<BreakNamesPlan.RunSeen> GatherRuns(Excel.Worksheet ws, List<Rewrite> cells)
        {
            // One RunSeen per run from BreakNamesPlan.Runs, each a single column from FirstRow to
            // LastRow.
            var runs = new List<BreakNamesPlan.RunSeen>();
            foreach (var (first, col, last) in BreakNamesPlan.Runs(cells))
            {
                var run = new BreakNamesPlan.RunSeen { FirstRow = first, Col = col, LastRow = last };
                runs.Add(run);
                // Example: a run from row 4 to row 6 has rows = 3, and Column turns each read into
                // three items.
                int rows = last - first + 1;
                object[] formula, formula2;
                bool plain;
                try
                {
                    var range = first == last
                        ? (Excel.Range)ws.Cells[first, col]
                        : ws.Range[ws.Cells[first, col], ws.Cells[last, col]];
                    // Both the Formula text and the FormulaAccessor text are read, since Cut
                    // receives both forms.
                    formula = Column(range.Formula, rows);
                    formula2 = Column(FormulaAccessor.Read(range), rows);
                    // A run is plain only when HasArray reads false and Spills answers false; a
                    // mixed or unknown answer counts as not plain.
                    plain = range.HasArray is false && TypedCells.Spills(range) == false;
                }
                catch (Exception e)
                {
                    // A run that cannot be read records why and keeps Formula, Formula2 and Plain
                    // at their defaults.
                    run.Unread = NameDelete.FirstLine(e.Message);
                    continue;
                }
                run.Formula = formula;
                run.Formula2 = formula2;
                run.Plain = plain;
                run.CellPlain = new bool?[rows];
                for (int i = 0; i < rows; i++)
                {
                    // Only the rows AskCell selects are probed one by one; the others keep null in
                    // CellPlain.
                    if (!BreakNamesPlan.AskCell(run, i)) continue;
                    bool cellPlain;
                    try
                    {
                        var cell = (Excel.Range)ws.Cells[first + i, col];
                        // A cell whose probe throws counts as not plain.
                        cellPlain = cell.HasArray is false && TypedCells.Spills(cell) == false;
                    }
                    catch { cellPlain = false; }
                    run.CellPlain[i] = cellPlain;
                }
            }
            return runs;
        }

        // One unit's cells as a single range.
        private static Excel.Range RangeOf(Excel.Worksheet ws, BreakNamesPlan.Unit u)
        {
            // Builds the same single-cell or column shape as GatherRuns, so the range's Value2
            // reads as Column expects.
            return u.FirstRow == u.LastRow
                ? (Excel.Range)ws.Cells[u.FirstRow, u.Col]
                : ws.Range[ws.Cells[u.FirstRow, u.Col], ws.Cells[u.LastRow, u.Col]];
        }

        // One column of cell values as objects: Value2 of a block reads
        // as an object[rows,1] when there is more than one cell, else as
        // the scalar itself.
        private static object[] Column(object payload, int rows)
        {
            // Example: a three-row block reads as object[1..3,1..1], so raw = 1 and col = 1, and
            // o[0] = m[1,1] through o[2] = m[3,1]. Lower bounds are taken from the array, not
            // assumed.
            if (payload is object[,] m)
            {
                var o = new object[rows];
                int raw = m.GetLowerBound(0), col = m.GetLowerBound(1);
                for (int i = 0; i < rows; i++) o[i] = m[raw + i, col];
                return o;
            }
            // A scalar becomes a one-item array whatever rows says; a single-cell range reads this
            // way.
            return new[] { payload };
        }

        private static void WriteUnit(BreakNamesPlan.Unit u, Excel.Range range, BreakNamesPlan plan,
                                      Action attempting, WriteNotes notes)
        {
            // n is the unit's cell count and matches the range's rows; before, fieldAfter, u.Old
            // and u.Cells are all indexed by the same row offset.
            int n = u.Cells.Count;
            // The block's values before the write - the proof the two
            // writes below are compared against; a block whose values
            // could not be read is not written at all.
            object[] before;
            try { before = Column(range.Value2, n); }
            catch (Exception e)
            {
                // Every cell of the block is marked left, and attempting is never called for it.
                foreach (var c in u.Cells) plan.CellLeft(c);
                notes.ValuesUnread.Add(TypedCells.SafeAddr(range) + " (" + NameDelete.FirstLine(e.Message) + ")");
                return;
            }
            // Called only once the values to compare against are in hand, just before the first
            // write.
            attempting();
            // One formula write over the whole block.
            bool typed = false;
            try
            {
                object payload;
                // A single cell takes the formula string; a column takes an n-by-1 array written
                // in one call.
                if (n == 1) payload = u.Cells[0].Formula;
                else
                {
                    var arr = new object[n, 1];
                    for (int i = 0; i < n; i++) arr[i, 0] = u.Cells[i].Formula;
                    payload = arr;
                }
                FormulaAccessor.Write(range, payload);
                // typed marks that the block write returned without throwing.
                typed = true;
            }
            catch (Exception e)
            {
                notes.BlockRefused.Add(TypedCells.SafeAddr(range) + " (" + NameDelete.FirstLine(e.Message) + ")");
            }
            // The block's values after the write, when one was made; if
            // they cannot be read, every cell is written on its own.
            var fieldAfter = new object[n];
            if (typed)
            {
                // If the values after the block write cannot be read, typed falls back to false
                // and each cell is written again on its own, with its own Value2 as the after
                // value.
                try { fieldAfter = Column(range.Value2, n); }
                catch { typed = false; }
            }
            for (int i = 0; i < n; i++)
            {
                Excel.Range cell = null;
                bool ok = false;
                // resting marks that a new formula may now sit in the cell, so a changed value
                // must be undone; it stays false only when the cell could not be addressed for its
                // own write.
                bool resting = typed;
                try
                {
                    // range.Cells is relative and 1-based, so offset i is row i + 1 of the block.
                    cell = n == 1 ? range : (Excel.Range)range.Cells[i + 1, 1];
                    // A cell the block write did not carry is written on
                    // its own; either way its value must read as it did
                    // before, or the old formula is put back below.
                    if (!typed)
                    {
                        resting = true;
                        FormulaAccessor.Write(cell, u.Cells[i].Formula);
                        fieldAfter[i] = cell.Value2;
                    }
                    // Example: a cell that read 42 and reads 42 after the write lands; one that
                    // read 42 and reads 43 has its old formula put back.
                    ok = CellEdit.PayloadEquals(before[i], fieldAfter[i]);
                }
                catch { ok = false; }
                // Landed cells count for the plan; a cell that could not be addressed is only
                // marked left.
                if (ok) plan.Landed(u.Cells[i]);
                else if (!resting)
                {
                    plan.CellLeft(u.Cells[i]);
                    notes.Unreached.Add("a cell of " + TypedCells.SafeAddr(range));
                }
                else
                {
                    // The write put the new formula in but the value
                    // changed: put the old formula back.
                    string a = cell == null ? "a cell" : TypedCells.SafeAddr(cell);
                    try
                    {
                        if (cell == null) throw new InvalidOperationException("the cell could not be reached");
                        // Without the old formula text there is nothing to restore, which is
                        // reported like a failed write.
                        if (u.Old[i] == null) throw new InvalidOperationException("its old formula was not read");
                        FormulaAccessor.Write(cell, u.Old[i]);
                        plan.CellLeft(u.Cells[i]);
                        notes.PutBack.Add(a + " (" + Show(before[i]) + " -> " + Show(fieldAfter[i]) + ")");
                    }
                    catch (Exception e)
                    {
                        // A cell that keeps a value-changing formula is marked apart from left
                        // cells and logged as an error with both values.
                        plan.CellNotPutBack(u.Cells[i]);
                        Log.Error($"Break Names: {a} could NOT be put back - its value would have changed " +
                                  $"({Show(before[i])} -> {Show(fieldAfter[i])}) and the old formula {u.Old[i]} did not write", e);
                    }
                }
            }
        }

        /// <summary>
        /// A null Value2 shows as empty; other values show through ToString.
        /// </summary>
        private static string Show(object v) => v == null ? "empty" : v.ToString() ?? "";

        private static string DynamicText(DynamicRead dyn, string where)
        {
            // A caller's location wins over the engine's At; with neither, only the function is
            // named.
            string at = where ?? dyn.At;
            return at == null ? dyn.Function : $"{dyn.Function} in {at}";
        }

        private static bool HasVba(Excel.Workbook wb)
        {
            // An unreadable HasVBProject counts as having VBA.
            try { return wb.HasVBProject; } catch { return true; }
        }

        // Deletes the candidates nothing outside the cells still reads;
        // each deleted name is captured into gone for Ctrl+Z.
        private static DeleteOutcome DeleteUnused(Excel.Application app, Excel.Workbook wb, List<string> candidates,
                                                  List<NameCapture> gone, string feature, string textDynamic,
                                                  NameDelete.Index idx = null)
        {
            // Gathers the outside readers, lets the plan give each candidate a verdict, then
            // deletes only the names judged unused whose live name and definition could be read
            // for a capture.
            var outcome = new DeleteOutcome();
            // idx is passed by ref: when the caller gave none, ReadWitnesses reads the name list
            // and hands it back here.
            var witnesses = ReadWitnesses(wb, candidates, feature, ref idx);
            // A function seen in the cells reading names by text heads the list of unread readers.
            if (textDynamic != null)
                witnesses.NotRead.Insert(0, textDynamic + " (reads names by text)");
            var verdicts = BreakNamesPlan.Deletes(candidates, witnesses);
            // When the core readers or the name list could not be read, every candidate is kept
            // and the verdicts go unused.
            if (witnesses.CoreUnread != null || idx == null)
            {
                outcome.KeptBecause = witnesses.CoreUnread ?? "the name list could not be read";
                outcome.Kept += candidates.Count;
                return outcome;
            }
            // Definitions that could not be read show as null in Present.
            int definitionsUnread = witnesses.Present.Values.Count(v => v == null);
            // BreakNamesPlan.UnreadReaderKeepsItsNames decides whether an unread reader keeps its
            // names; the log wording follows it.
            if (witnesses.NotRead.Count > 0)
                Log.Info(feature + ": " + BreakNamesPlan.Tally(BreakNamesPlan.UnreadReaderKeepsItsNames
                    ? "reader(s) could not be read - every name only they could use is kept"
                    : "reader(s) could not be read - a name only they use may be deleted (Ctrl+Z brings it back)",
                    witnesses.NotRead, 3));
            if (definitionsUnread > 0)
                Log.Info(feature + ": " + BreakNamesPlan.Tally("defined name(s) whose definition could not be read in full" +
                    (BreakNamesPlan.UnreadReaderKeepsItsNames ? " - every name only they could use is kept" : " - a name only they use may be deleted"),
                    witnesses.Present.Where(kv => kv.Value == null)
                        .Select(kv => "'" + kv.Key + "' (" + UnreadWhy(idx, kv.Key) + ")").ToList(), 3));
            var toDelete = new List<string>();
            var captured = new Dictionary<string, NameCapture>(StringComparer.Ordinal);
            var stillUsed = new List<string>();
            var namesUnknown = new List<string>();
            var largeUnread = new List<string>();
            var readerUnread = new List<string>();
            var definitionUnread = new List<string>();
            // Each verdict other than Unused counts as kept, with its own log list; InUse covers
            // only Outside, and UnreadKept only the large-sheet and reader cases.
            foreach (var (name, verdict) in verdicts)
            {
                if (verdict == BreakNamesPlan.Verdict.Outside)
                {
                    outcome.Kept++;
                    outcome.InUse++;
                    stillUsed.Add("'" + name + "'");
                }
                else if (verdict == BreakNamesPlan.Verdict.NamesUnknown)
                {
                    outcome.Kept++;
                    namesUnknown.Add("'" + name + "'");
                }
                else if (verdict == BreakNamesPlan.Verdict.LargeSheetUnread)
                {
                    outcome.Kept++;
                    outcome.UnreadKept++;
                    largeUnread.Add("'" + name + "'");
                }
                else if (verdict == BreakNamesPlan.Verdict.ReaderUnread)
                {
                    outcome.Kept++;
                    outcome.UnreadKept++;
                    readerUnread.Add("'" + name + "'");
                }
                else if (verdict == BreakNamesPlan.Verdict.DefinitionUnread)
                {
                    outcome.Kept++;
                    definitionUnread.Add("'" + name + "' (" + UnreadWhy(idx, name) + ")");
                }
                else if (verdict == BreakNamesPlan.Verdict.Unused)
                {
                    // An Unused name is deleted only when it is still live and its definition
                    // reads, so a capture exists for Ctrl+Z; otherwise it is neither deleted nor
                    // counted as kept.
                    var live = idx.Live(name);
                    if (live != null)
                    {
                        var refersTo = witnesses.Present[name];
                        if (refersTo != null)
                        {
                            captured[name] = NameCapture.Of(wb, live, name, refersTo, true, false, null);
                            toDelete.Add(name);
                        }
                    }
                }
            }
            // An unread large sheet is named first; otherwise the plan picks the first unread
            // reader.
            outcome.UnreadReader = largeUnread.Count > 0
                ? "large sheet '" + witnesses.LargeUnread[0] + "'"
                : BreakNamesPlan.FirstUnreadReader(witnesses);
            if (stillUsed.Count > 0)
                Log.Info(feature + ": " + BreakNamesPlan.Tally("name(s) kept - something outside the cells (a chart, dropdown, conditional format, control, shape, hyperlink, sparkline, pivot, a large sheet, a cut definition or a text read) still uses them", stillUsed, 3));
            if (namesUnknown.Count > 0)
                Log.Info(string.Format("{0}: {1:N0} item(s) of the engine's answer about names read by text name names that could not be read - ", feature, witnesses.TextNamesUnknown) +
                         BreakNamesPlan.Tally("name(s) kept", namesUnknown, 3));
            if (largeUnread.Count > 0)
                Log.Info(feature + ": large sheet '" + witnesses.LargeUnread[0] + "' could not be read, nor by its one fallback read - " + BreakNamesPlan.Tally("name(s) kept", largeUnread, 3));
            if (readerUnread.Count > 0)
                Log.Info(feature + ": " + outcome.UnreadReader + " could not be read - " + BreakNamesPlan.Tally("name(s) kept", readerUnread, 3));
            if (definitionUnread.Count > 0)
                Log.Info(feature + ": " + BreakNamesPlan.Tally("name(s) kept - the definition could not be read, so Ctrl+Z could not put it back", definitionUnread, 3));
            // The captures stand in gone while the deletes run, and only
            // the names actually deleted stay there.
            int mark = gone.Count;
            foreach (var name in toDelete) gone.Add(captured[name]);
            NameDelete.RunMany(app, wb, idx, toDelete, out var deleted, out var failed, null);
            gone.RemoveRange(mark, gone.Count - mark);
            // Names RunMany failed to delete are counted as kept, each logged with its reason.
            outcome.Kept += failed.Count;
            if (failed.Count > 0)
                Log.Info(feature + ": " + BreakNamesPlan.Tally("name(s) could not be deleted",
                    failed.Select(kv => "'" + kv.Key + "' (" + kv.Value + ")").ToList(), 3));
            // Only names RunMany reports deleted get a sealed capture; a deleted name with no
            // capture here marks the gesture unjournalled.
            foreach (var name in deleted)
            {
                if (captured.TryGetValue(name, out var capture))
                {
                    capture.SealDeleted();
                    gone.Add(capture);
                }
                else outcome.DeletedUncaptured = true;
            }
            outcome.Deleted = deleted.Count;
            // Each deleted name is logged with its captured definition, or ? when none was
            // captured.
            if (deleted.Count > 0)
                Log.Info(feature + ": " + BreakNamesPlan.Tally("name(s) deleted - nothing uses them any more",
                    deleted.Select(full => "'" + full + "' (" + (captured.TryGetValue(full, out var c) ? c.RefersTo : "?") + ")").ToList(), 3));
            return outcome;
        }

        /// <summary>
        /// Maps every indexed name to its definition, or to null when TryRefersTo cannot give it;
        /// names compare ordinally.
        /// </summary>
        private static Dictionary<string, string> PresentOf(NameDelete.Index idx)
        {
            return idx.Names().ToDictionary(n => n, n => idx.TryRefersTo(n, out var refersTo) ? refersTo : null, StringComparer.Ordinal);
        }

        /// <summary>
        /// Falls back to a general reason when the index kept none for the name.
        /// </summary>
        private static string UnreadWhy(NameDelete.Index idx, string full)
        {
            return idx.Unread.TryGetValue(full, out var why) ? why : "its definition could not be read";
        }

        // Everything outside the cells that may still read a name: each
        // formula found, with where it was, and each reader that could
        // not be read.
        private static BreakNamesPlan.Witnesses ReadWitnesses(Excel.Workbook wb, List<string> candidates, string feature,
                                                              ref NameDelete.Index idx)
        {
            // Readers fall into two kinds. A chart, sheet part, source or query that cannot be
            // read only adds to NotRead. A failed text-read answer, name list or cut definition
            // sets CoreUnread, and DeleteUnused then keeps every candidate.
            var w = new BreakNamesPlan.Witnesses();
            var whereOf = new Dictionary<string, string>(StringComparer.Ordinal);
            var hyperlinks = new List<string>();
            // One validation probe budget for every sheet, drawn down by ref in
            // LiveFormulas.Validations.
            int probes = MaxProbes;

            // Every formula is added with its home sheet, even an empty one; only the first place
            // a formula text was seen is kept for the logs.
            void Outside(string f, string home, string where)
            {
                w.Outside.Add((f, home));
                if (f.Length > 0 && !whereOf.ContainsKey(f)) whereOf[f] = where;
            }

            void NotRead(string what)
            {
                w.NotRead.Add(what);
            }

            // Logs the refusal and sets CoreUnread; the check after the outer try then returns the
            // witnesses unfinished.
            void Refuse(string log, string why)
            {
                Log.Info($"{feature}: {log} - no name is deleted");
                w.CoreUnread = why;
            }

            // Used only once Answers holds the parser's answers, for the refused-formula log.
            string Describe(string f)
            {
                return (whereOf.TryGetValue(f, out var where) ? where : "a formula outside the cells") +
                       ": " + f + " (" + w.Answers[f].Reason + ")";
            }

            try
            {
                try
                {
                    var chartNotes = new List<string>();
                    // Stash sheets are skipped; each note from the chart reads goes to NotRead,
                    // and a throw marks all charts unread without refusing.
                    var charts = LiveFormulas.Charts(wb, StashSheets.IsStash, chartNotes);
                    foreach (var (_, _, formula) in LiveFormulas.SeriesOf(charts, chartNotes))
                        Outside(formula, null, "a chart series");
                    foreach (var part in LiveFormulas.ChartParts(charts, chartNotes))
                        Outside(part, null, "a chart title or label");
                    foreach (var note in chartNotes)
                        NotRead(note);
                }
                catch (Exception e)
                {
                    NotRead("the charts");
                    Log.Info(feature + ": the chart read threw - " + NameDelete.FirstLine(e.Message));
                }
                var formatNotes = new List<string>();
                // Each sheet has its own try, so one sheet's failure marks only that sheet partly
                // unread.
                foreach (Excel.Worksheet sheet in ModelSheets.Of(wb, false))
                {
                    if (StashSheets.IsStash(sheet)) continue;
                    string s = ActionScope.NameOf(sheet, "a sheet");
                    try
                    {
                        bool rulesWhole, rulesLocked;
                        foreach (var rule in LiveFormulas.Validations(sheet, ref probes, out rulesWhole, out rulesLocked))
                        {
                            Outside(rule.Formula1, s, "a validation rule on '" + s + "'");
                            Outside(rule.Formula2, s, "a validation rule on '" + s + "'");
                        }
                        // A protected sheet's dropdowns count as unread; otherwise a rule list
                        // read only in part does.
                        if (rulesLocked) NotRead("the dropdowns on protected sheet '" + s + "'");
                        else if (!rulesWhole) NotRead("some dropdowns on '" + s + "'");
                        int notesBefore = formatNotes.Count;
                        bool formatsRead, formatsCapped;
                        foreach (var f in LiveFormulas.ConditionalFormats(sheet, out formatsRead, formatNotes, out formatsCapped))
                            Outside(f, s, "a conditional format on '" + s + "'");
                        // Formats count as unread when the read was capped, or when it failed
                        // without adding a note; a note already stands for its own failure in
                        // formatNotes.
                        if (formatsCapped || !formatsRead && formatNotes.Count == notesBefore)
                            NotRead("some conditional formats on '" + s + "' (past the read cap, or the list itself could not be read)");
                        var controlNotes = new List<string>();
                        foreach (var control in LiveFormulas.Controls(sheet, controlNotes))
                        {
                            Outside(control.Fill, s, "control " + control.Where);
                            Outside(control.Link, s, "control " + control.Where);
                        }
                        foreach (var note in controlNotes)
                            NotRead(note);
                        bool shapesRead;
                        foreach (var f in LiveFormulas.ShapeFormulas(sheet, out shapesRead))
                            Outside(f, s, "a shape on '" + s + "'");
                        if (!shapesRead) NotRead("some shapes on '" + s + "'");
                        bool linksRead;
                        foreach (var place in LiveFormulas.HyperlinkPlaces(sheet, out linksRead))
                        {
                            // A hyperlink's place becomes a HYPERLINK formula with quotes doubled,
                            // so a place my"x is written as #my""x inside the call; it goes only
                            // to the text-read check below, not into Outside.
                            string link = "=HYPERLINK(\"#" + place.Replace("\"", "\"\"") + "\")";
                            hyperlinks.Add(link);
                            if (!whereOf.ContainsKey(link))
                                whereOf[link] = "a hyperlink on '" + s + "'";
                        }
                        if (!linksRead) NotRead("some hyperlinks on '" + s + "'");
                    }
                    catch (Exception e)
                    {
                        NotRead("part of '" + s + "'");
                        Log.Info($"{feature}: a reader on '{s}' threw - {NameDelete.FirstLine(e.Message)}");
                    }
                }
                // All conditional-format notes become a single unread reader, giving the count and
                // the first.
                if (formatNotes.Count > 0)
                    NotRead(string.Format("{0:N0} conditional format(s) (the first: {1})", formatNotes.Count, formatNotes[0]));
                try
                {
                    bool sourcesRead;
                    foreach (var f in LiveFormulas.OtherSources(wb, out sourcesRead))
                        Outside(f, null, "a sparkline, pivot or connection source");
                    if (!sourcesRead) NotRead("some sparkline, pivot or connection sources");
                }
                catch (Exception e)
                {
                    NotRead("the sparkline, pivot and connection sources");
                    Log.Info(feature + ": the source read threw - " + NameDelete.FirstLine(e.Message));
                }
                try
                {
                    bool queriesRead;
                    // Query texts are searched, ignoring case, for each candidate's bare name
                    // inside double quotes; a hit adds =full as an outside formula with no home
                    // sheet. Example: a query holding "Rate" marks the candidate whose bare name
                    // is Rate.
                    var queries = LiveFormulas.QueryTexts(wb, out queriesRead);
                    if (!queriesRead) NotRead("some Power Queries");
                    foreach (var full in candidates)
                    {
                        LinkedNames.Split(full, out _, out var bare);
                        if (queries.Any(q => q.IndexOf("\"" + bare + "\"", StringComparison.OrdinalIgnoreCase) >= 0))
                            w.Outside.Add(("=" + full, null));
                    }
                }
                catch (Exception e)
                {
                    NotRead("the Power Queries");
                    Log.Info(feature + ": the query read threw - " + NameDelete.FirstLine(e.Message));
                }
                // Sheets the snapshot skipped are scanned here. A complete scan with every formula
                // text read needs nothing more; otherwise one bulk read is tried before the sheet
                // is counted unread.
                foreach (var sheetName in SnapshotBuilder.Instance.SkippedNames.ToList())
                {
                    Excel.Worksheet large = null;
                    string notWhole;
                    try
                    {
                        large = (Excel.Worksheet)wb.Worksheets[sheetName];
                        var read = LargeSheets.Scan(large, null, null, null);
                        foreach (var formula in read.Unique)
                            Outside(formula.Text, sheetName, "a formula on large sheet '" + sheetName + "'");
                        notWhole = read.Complete ? null : read.Why;
                        if (notWhole == null && read.UnreadCells > 0)
                            notWhole = string.Format("{0:N0} formula cell(s) gave no formula text", read.UnreadCells);
                    }
                    catch (Exception e)
                    {
                        notWhole = "it could not be read (" + NameDelete.FirstLine(e.Message) + ")";
                    }
                    if (notWhole == null) continue;
                    string bulkWhy = "the sheet could not be found";
                    var bulk = large == null ? null : FormulasInOneRead(large, out bulkWhy);
                    if (bulk != null)
                    {
                        foreach (var f in bulk)
                            Outside(f, sheetName, "a formula on large sheet '" + sheetName + "'");
                        Log.Info($"{feature}: large sheet '{sheetName}' was not read to the end ({notWhole}) - read in one bulk read instead, {bulk.Count:N0} distinct formula(s)");
                    }
                    else
                    {
                        w.LargeUnread.Add(sheetName);
                        Log.Info($"{feature}: large sheet '{sheetName}' was not read to the end ({notWhole}), nor in one bulk read ({bulkWhy}) - the names it may still use are kept");
                    }
                }
                // The names the outside formulas read by their text.
                var outsideFormulas = w.Outside.Select(x => x.Item1).Concat(hyperlinks)
                    .Where(f => f.Length > 0).Distinct().ToList();
                // Outside formulas and hyperlink formulas go to the engine in one request,
                // distinct and non-empty; names they read by text join TextUsed, and unreadable
                // ones raise TextNamesUnknown.
                if (outsideFormulas.Count > 0)
                {
                    using (var reply = EngineAsk.Ask(wb, "name_substitutions", new { formulas = outsideFormulas }, true))
                    {
                        var answer = Substitutions.Read(reply.Root);
                        if (!answer.Is(out var subs))
                        {
                            Log.Info(feature + ": " + answer.Why);
                            Refuse("the engine's answer about names read by text could not be read", "what else uses the names could not be read");
                        }
                        else if (!subs.Ok)
                            Refuse("the engine could not read the outside formulas for names read by text", "what else uses the names could not be read");
                        else
                        {
                            w.TextUsed.UnionWith(subs.TextReadNames);
                            if (subs.Unread.Count > 0)
                                NotRead(string.Format("{0:N0} item(s) of the engine's answer about names read by text (the first: {1})", subs.Unread.Count, subs.Unread[0]));
                            w.TextNamesUnknown += subs.NamesUnknown;
                            var dyn = subs.TextReadDynamic;
                            if (dyn != null)
                            {
                                // The engine's formula index points into outsideFormulas and so
                                // finds where that formula was seen; an index out of range falls
                                // back to a general place.
                                string spot = dyn.Formula is int at && at >= 0 && at < outsideFormulas.Count &&
                                              whereOf.TryGetValue(outsideFormulas[at], out var found)
                                    ? found
                                    : "a formula outside the cells";
                                NotRead(DynamicText(dyn, spot) + " (reads names by text)");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Refuse("what else uses the names could not be read: " + NameDelete.FirstLine(e.Message), "what else uses the names could not be read");
            }
            // With CoreUnread set, the name list is not read at all.
            if (w.CoreUnread != null) return w;
            string listWhy = "";
            // The redo path passes its own index; otherwise it is read here and returned to the
            // caller through ref.
            if (idx == null) idx = NameDelete.Index.Read(wb, out listWhy);
            if (idx == null)
            {
                Log.Info(feature + ": the name list could not be read - no name is deleted: " + listWhy);
                w.CoreUnread = "the name list could not be read";
                return w;
            }
            try
            {
                w.Present = PresentOf(idx);
                foreach (var full in idx.Names())
                {
                    // A readable definition is itself a reader, with the name's home taken from
                    // LinkedNames.Split; an unreadable one is searched only for the names it
                    // spells, and a failed search refuses the whole delete.
                    LinkedNames.Split(full, out var home, out _);
                    var refersTo = w.Present[full];
                    if (refersTo != null) w.Outside.Add((refersTo, home));
                    else
                    {
                        var failed = PrefixNamesOf("name '" + full + "''s cut definition", idx.RefersTo(full), w.PrefixUsed, w.Present.Keys);
                        if (failed != null)
                        {
                            Refuse(failed, "a cut name definition could not be checked");
                            return w;
                        }
                    }
                }
                if (idx.Nameless > 0)
                    NotRead(string.Format("{0:N0} defined name(s) whose own name could not be read", idx.Nameless));
                // Every outside formula, definitions included, is parsed in one batch; the
                // formulas the parser refuses are picked out next.
                w.Answers = RefTokens.Batch(w.Outside.Select(x => x.Item1), SheetNames.LocalSheets(wb), wb.Name, null);
            }
            catch (Exception e)
            {
                Log.Info(feature + ": what else uses the names could not be read - no name is deleted: " + NameDelete.FirstLine(e.Message));
                w.CoreUnread = "what else uses the names could not be read";
                return w;
            }
            // Each refused formula is searched for the names it spells, which go into PrefixUsed;
            // one that cannot be searched refuses the whole delete.
            var refused = BreakNamesPlan.Refused(w);
            if (refused.Count > 0)
            {
                foreach (var f in refused)
                {
                    var failed = PrefixNamesOf("the formula the parser refused at " +
                                               (whereOf.TryGetValue(f, out var place) ? place : "a place outside the cells"),
                                               f, w.PrefixUsed, w.Present.Keys);
                    if (failed != null)
                    {
                        Refuse(failed, "a formula the parser refused could not be checked");
                        return w;
                    }
                }
                Log.Info(feature + ": " + BreakNamesPlan.Tally("formula(s) outside the cells the parser could not read - the names they spell are kept",
                    refused.Select(Describe).ToList(), 3));
            }
            return w;
        }

        // A large sheet's distinct formulas in one bulk read; null when
        // that read cannot be made, with why.
        private static List<string> FormulasInOneRead(Excel.Worksheet ws, out string why)
        {
            // An empty list means the sheet holds no formula; null means the read could not be
            // made, with why set.
            why = "";
            try
            {
                var used = ws.UsedRange;
                int top = used.Row;
                int left = used.Column;
                int rows = used.Rows.Count;
                int cols = used.Columns.Count;
                // Example: a UsedRange of 1,000 by 1,000 is 1,000,000 cells, above 250,000, so
                // CountAEnd shrinks it to its last filled row and column; no end found is taken as
                // no formulas.
                if ((long)rows * cols > 250000L)
                {
                    var end = SnapshotBuilder.CountAEnd(ws.Application, ws, top, left, top + rows - 1, left + cols - 1, out _);
                    if (!end.HasValue) return new List<string>();
                    rows = end.Value.Item1 - top + 1;
                    cols = end.Value.Item2 - left + 1;
                }
                long cells = (long)rows * cols;
                // The bulk read is refused past MaxFallbackCells, with the count in why.
                if (cells > MaxFallbackCells)
                {
                    why = string.Format("its {0:N0} cells are more than one read takes ({1:N0})", cells, MaxFallbackCells);
                    return null;
                }
                var range = ((Excel.Range)ws.Cells[top, left]).Resize[rows, cols];
                // HasFormula false over the block means no formula at all, and true means every
                // cell holds one; any other answer sends the grid to ClassifyFormulas, which can
                // probe column slices through the callback.
                object has = range.HasFormula;
                if (has is false) return new List<string>();
                var text = SnapshotBuilder.As2D(FormulaAccessor.Read(range), rows, cols);
                if (text == null)
                {
                    why = "its formula text did not read as a grid";
                    return null;
                }
                // Sized rows + 1 by cols + 1 so the grid is indexed from 1, like the text grid.
                var isFormula = new bool[rows + 1, cols + 1];
                if (has is true)
                {
                    for (int row = 1; row <= rows; row++)
                        for (int col = 1; col <= cols; col++)
                            isFormula[row, col] = true;
                }
                else if (!SnapshotBuilder.ClassifyFormulas(text, SnapshotBuilder.As2D((object)range.Value2, rows, cols), isFormula, rows, cols,
                             (c, r1, r2) => ((Excel.Range)range.Cells[r1, c]).Resize[r2 - r1 + 1, 1].HasFormula, out why, null))
                    return null;
                // Only cells classified as formulas whose text is a string count, and equal texts
                // count once.
                var formulas = new HashSet<string>(StringComparer.Ordinal);
                for (int row = 1; row <= rows; row++)
                    for (int col = 1; col <= cols; col++)
                        if (isFormula[row, col] && text[row, col] is string t)
                            formulas.Add(t);
                return formulas.ToList();
            }
            catch (Exception e)
            {
                why = NameDelete.FirstLine(e.Message);
                return null;
            }
        }

        // Adds the names part spells to into; when part was not read in
        // full, every name is added so none can be deleted. Returns why
        // part could not be checked, or null.
        private static string PrefixNamesOf(string subject, string part, HashSet<string> into, IEnumerable<string> names)
        {
            // An empty part spells nothing and needs no engine call.
            if (part.Length == 0) return null;
            try
            {
                // partial_refs is asked with no workbook and an empty sheet, so only the text
                // itself is searched.
                using (var reply = EngineAsk.Ask((Excel.Workbook)null, "partial_refs", new { formula = part, sheet = "" }, true))
                {
                    var answer = PrefixNames.Read(reply.Root);
                    if (!answer.Is(out var found))
                        return "the engine's answer about " + subject + " could not be read (" + answer.Why + ")";
                    if (!found.Ok)
                        return "partial_refs refused " + subject + " (" + (found.Why ?? "no reason given") + ")";
                    // Each spelled name is reduced to its bare part before it goes into into.
                    foreach (var spelled in found.Spelled)
                    {
                        LinkedNames.Split(spelled, out _, out var bare);
                        into.Add(bare);
                    }
                    // When the text was not read whole, every name's bare part is added so none
                    // can be deleted, and the call still returns null; added counts only the names
                    // not already there.
                    if (found.ReadWhole) return null;
                    var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var full in names)
                    {
                        LinkedNames.Split(full, out _, out var bare);
                        if (into.Add(bare)) added.Add(bare);
                    }
                    Log.Info("Break Names: " + subject + " was not read in full (" +
                             (found.Truncated
                                 ? "past the engine's 2,048-reference cap"
                                 : string.Format("an unread item: {0:N0} thing(s) in the engine's answer could not be read, the first: {1}", found.Unread.Count, found.Unread[0])) +
                             string.Format(") - kept: {0:N0} could not be checked", added.Count));
                    return null;
                }
            }
            catch (Exception e)
            {
                // An engine throw is logged and returned as the reason, which makes the caller
                // refuse.
                Log.Error($"Break Names: {subject} could not be read by the engine", e);
                return subject + " could not be read by the engine (" + NameDelete.FirstLine(e.Message) + ")";
            }
        }

        // The Ctrl+Z entry: the formula edits and the deleted names.
        private sealed class Entry : IAction, IActionSize, ISealableAction
        {
            private readonly Excel.Workbook _wb;
            private readonly List<IAction> _edits;
            /// <summary>
            /// The list Run keeps filling after the entry is journalled, so it ends holding the
            /// deleted names' sealed captures.
            /// </summary>
            private readonly List<NameCapture> _names;
            /// <summary>
            /// The plan's landed cells, which decide which sheets Redo asks the engine about again.
            /// </summary>
            private readonly List<Rewrite> _landed;

            internal Entry(Excel.Workbook wb, List<IAction> edits, List<NameCapture> names, List<Rewrite> landed, string where)
            {
                _wb = wb;
                _edits = edits;
                _names = names;
                _landed = landed;
                Where = where;
            }

            public string Label => "Break Names";

            public string Where { get; }

            /// <summary>
            /// Example: two edits, one reporting 2,000 bytes and one with no size, and no names:
            /// 1024 + 2000 + 4096 = 7120.
            /// </summary>
            public long ApproxBytes =>
                1024L + _edits.Sum(e => e is IActionSize size ? size.ApproxBytes : 4096L) + _names.Sum(n => n.ApproxBytes);

            /// <summary>
            /// A sheet counts when any edit says so; an edit that throws answers false.
            /// </summary>
            public bool OnSheet(string wbName, string wsName)
            {
                return _edits.Any(e =>
                {
                    try { return e.OnSheet(wbName, wsName); }
                    catch { return false; }
                });
            }

            public bool Resolve(out string why)
            {
                return ActionScope.ResolveWorkbook(_wb, out why);
            }

            public void SealAfter()
            {
                foreach (var edit in _edits)
                    (edit as ISealableAction)?.SealAfter();
            }

            /// <summary>
            /// Deleted names are restored first, then the formula edits are replayed, so the old
            /// formulas are written after the names they spell exist again; names made again since
            /// the run are left and noted.
            /// </summary>
            public ActionResult Undo(Excel.Application app, out string note)
            {
                var problems = new List<string>();
                int restored = PutBack(app, problems, out var changedSince);
                EditsReplay.Run(_edits, app, true, problems);
                foreach (var change in changedSince)
                    Log.Info("Break Names undo: left as changed since - " + change);
                return Report(problems, "the names are back in their formulas" +
                                        (restored > 0 ? $", {restored} deleted name(s) restored" : "") +
                                        (changedSince.Count > 0
                                            ? string.Format(" - {0:N0} name(s) made again since were left as they are ({1})", changedSince.Count, changedSince[0])
                                            : ""), out note);
            }

            /// <summary>
            /// Rewrites, then deletes, then reseals; if nothing could be rewritten again, no name
            /// is deleted and the redo fails with the problems.
            /// </summary>
            public ActionResult Redo(Excel.Application app, out string note)
            {
                var problems = new List<string>();
                var plan = RewriteAgain(problems);
                if (plan == null) return Report(problems, "nothing was rewritten again", out note);
                var (kept, keptBecause) = DeleteAgain(app);
                SealAgain(plan);
                note = plan.RedoLine(kept, keptBecause);
                return ActionResult.Done;
            }

            private void SealAgain(BreakNamesPlan plan)
            {
                // Resealing matters only when some formula was written with a changed target, and
                // happens only when no formula was left or dropped either.
                if (plan.Redecided == 0) return;
                if (plan.Left + plan.NoLongerRewritten == 0)
                {
                    foreach (var edit in _edits)
                        (edit as CellEdit)?.ResealAfter();
                    return;
                }
                Log.Info($"Break Names redo: not sealed again - {plan.Left + plan.NoLongerRewritten:N0} formula(s) were left as they are now, " +
                         $"so the next Ctrl+Z compares against the first run's seal and names the {plan.Redecided:N0} written with today's text as changed since");
            }

            private BreakNamesPlan RewriteAgain(List<string> problems)
            {
                BreakNamesPlan plan;
                // With no landed cells there is nothing to rewrite, and the engine is not asked.
                if (_landed.Count == 0)
                    plan = BreakNamesPlan.Redo(new Substitutions(), _landed);
                else
                {
                    try
                    {
                        // Only the sheets that held landed cells are asked about, matched ignoring
                        // case.
                        var sheets = _landed.Select(c => c.Sheet).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        using (var reply = EngineAsk.Ask(_wb, "name_substitutions", new { sheets }, true))
                        {
                            var answer = Substitutions.Read(reply.Root);
                            if (!answer.Is(out var subs))
                            {
                                problems.Add("the engine's answer could not be read (" + answer.Why + "), so no formula was rewritten again");
                                return null;
                            }
                            if (!subs.Ok)
                            {
                                problems.Add("the engine refused (" + (subs.Why ?? "no reason given") + "), so no formula was rewritten again");
                                return null;
                            }
                            ReadLeftCells(_wb, subs, "Break Names redo");
                            plan = BreakNamesPlan.Redo(subs, _landed);
                            LogUnread(subs, plan.Cells, "Break Names redo");
                        }
                    }
                    catch (Exception e)
                    {
                        problems.Add("the formulas could not be read again, so none was rewritten: " + NameDelete.FirstLine(e.Message));
                        return null;
                    }
                }
                if (plan.Redecided > 0)
                    Log.Info($"Break Names redo: {plan.Redecided:N0} formula(s) rewritten with the cells their names point at now - a name was redefined since the undo");
                if (plan.NoLongerRewritten > 0)
                    Log.Info($"Break Names redo: {plan.NoLongerRewritten:N0} formula(s) the engine no longer rewrites (a name redefined as a constant or formula, or the cell changed) were left as they are now");
                var notes = new WriteNotes();
                // The redo writes through the same gather and unit write as Run, with a no-op
                // attempting callback.
                foreach (var (_, _, units) in GatherBlocks(_wb, plan, "Break Names redo"))
                    foreach (var (unit, range) in units)
                        WriteUnit(unit, range, plan, () => { }, notes);
                notes.Flush("Break Names redo");
                return plan;
            }

            private (int Kept, string KeptBecause) DeleteAgain(Excel.Application app)
            {
                BreakNamesPlan.CellReads reads;
                string textDynamic;
                try
                {
                    // Any failure to learn what the cells read keeps every captured name.
                    reads = NamesCellsStillRead(_wb, out textDynamic);
                }
                catch (Exception e)
                {
                    Log.Info("Break Names redo: what reads the names could not be checked, so none was deleted: " + NameDelete.FirstLine(e.Message));
                    return (_names.Count, "what reads them could not be checked");
                }
                var idx = NameDelete.Index.Read(_wb, out var why);
                if (idx == null)
                {
                    Log.Info("Break Names redo: the name list could not be read, so none was deleted: " + why);
                    return (_names.Count, "the name list could not be read");
                }
                var unused = new List<string>();
                var redefined = new List<string>();
                var definitionUnread = new List<string>();
                var stillRead = new List<string>();
                var namesUnknown = new List<string>();
                // Each captured name is judged with its captured definition against the current
                // one, so a name redefined since the undo is kept.
                foreach (var (name, verdict) in BreakNamesPlan.Candidates(
                             _names.Select(n => (n.Full, n.RefersTo)), reads, PresentOf(idx)))
                {
                    if (verdict == BreakNamesPlan.Verdict.Redefined)
                        redefined.Add("'" + name + "'");
                    else if (verdict == BreakNamesPlan.Verdict.DefinitionUnread)
                        definitionUnread.Add("'" + name + "' (" + UnreadWhy(idx, name) + ")");
                    else if (verdict == BreakNamesPlan.Verdict.CellsRead)
                        stillRead.Add("'" + name + "'");
                    else if (verdict == BreakNamesPlan.Verdict.NamesUnknown)
                        namesUnknown.Add("'" + name + "'");
                    else if (verdict == BreakNamesPlan.Verdict.Unused)
                        unused.Add(name);
                }
                if (redefined.Count > 0)
                    Log.Info("Break Names redo: " + BreakNamesPlan.Tally("name(s) kept - redefined since the undo", redefined, 3));
                if (definitionUnread.Count > 0)
                    Log.Info("Break Names redo: " + BreakNamesPlan.Tally("name(s) kept - the definition could not be read, so it cannot be shown unchanged since the undo", definitionUnread, 3));
                if (stillRead.Count > 0)
                    Log.Info("Break Names redo: " + BreakNamesPlan.Tally("name(s) kept - a formula still reads them", stillRead, 3));
                if (namesUnknown.Count > 0)
                    Log.Info("Break Names redo: " + reads.UnknownCost + " - " + BreakNamesPlan.Tally("name(s) kept", namesUnknown, 3));
                int kept = redefined.Count + definitionUnread.Count + stillRead.Count + namesUnknown.Count;
                if (unused.Count == 0) return (kept, null);
                // The fresh list discards the new captures; the entry keeps the first run's
                // captures for the next undo.
                var outcome = DeleteUnused(app, _wb, unused, new List<NameCapture>(), "Break Names redo", textDynamic, idx);
                kept += outcome.Kept;
                if (outcome.KeptBecause != null)
                    Log.Info($"Break Names redo: {outcome.Kept:N0} name(s) kept - {outcome.KeptBecause}");
                if (outcome.DeletedUncaptured)
                    Log.Warn("Break Names redo: a name was deleted with nothing captured - Ctrl+Z will not bring it back");
                return (kept, outcome.KeptBecause);
            }

            /// <summary>
            /// Any problem turns the result into Failed, and the note gives the count and the first
            /// problem.
            /// </summary>
            private static ActionResult Report(List<string> problems, string done, out string note)
            {
                note = done;
                if (problems.Count == 0) return ActionResult.Done;
                foreach (var problem in problems)
                    Log.Info("Break Names: " + problem);
                note += string.Format(" - {0} item(s) could NOT be written ({1})", problems.Count, problems[0]);
                return ActionResult.Failed;
            }

            private int PutBack(Excel.Application app, List<string> problems, out List<string> changedSince)
            {
                changedSince = new List<string>();
                // With no deleted names there is nothing to restore.
                if (_names.Count == 0) return 0;
                // Restores each captured name to its before side; an unreadable name list stops
                // the whole restore as one problem.
                var run = NameCapture.RestoreAll(app, _wb, _names, Side.Before, new NameRestore("Break Names undo"));
                var unreadable = run.Unreadable;
                if (unreadable != null)
                {
                    problems.Add("the name list could not be read: " + unreadable);
                    return 0;
                }
                foreach (var (capture, restored, why) in run.Results)
                {
                    if (restored == Restored.Failed)
                        problems.Add("name '" + capture.Full + "': " + why);
                    else if (restored == Restored.Diverged)
                        changedSince.Add(why);
                }
                // Returns only the count of names restored in full.
                return run.With(Restored.Done).Count();
            }
        }
    }
}
