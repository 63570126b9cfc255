using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino {
    /// <summary>The editing of a Safe Delete: the cells another sheet reads replaced with the values
    /// they evaluated to, the names, charts and dropdowns that used it made to stand on values that
    /// still hold, and what they were kept so the whole of it can be undone.</summary>
    static partial class SafeDelete {
        /// <summary>Write a block's values back. The whole block in one write first; where that does
        /// not take, each cell is written on its own, and the cells that would not take a value are
        /// counted as stuck.</summary>
        static void WriteUnit(Unit u, ref int cells, ref int stuck, List<string> left) {
            // No captured values means nothing can be written, so the whole block counts as one
            // stuck unit rather than a count of cells.
            if (u.Values == null) { stuck++; return; }
            try {
                u.Values.WriteValues(u.Range);
                // HasFormula is read back because a write can return without error and still leave
                // formulas in place. Only a plain false proves every cell took its value; a mixed
                // block answers with a non-bool and goes on to the cell-by-cell pass.
                object holds = u.Range.HasFormula;
                // Success counts every value in the block, not one per block.
                if (holds is bool b && !b) { cells += u.Values.Count; return; }
            } catch (Exception e) {
                Log.Info("Safe Delete: " + TypedCells.SafeAddr(u.Range)
                    + " refused its block write (" + NameDelete.FirstLine(e.Message) + ") - retrying cell by cell");
            }
            // An array that must stay whole cannot be split into single cells, so a failed block
            // write leaves the whole array stuck.
            if (u.Whole) {
                stuck++;
                left.Add(TypedCells.SafeAddr(u.Range) + ": the array could not be written whole");
                return;
            }
            // r and c follow the position in Values so each cell gets its own value; w is the
            // width used to wrap to the next row.
            int r = 0, c = 0, w = u.Values.Cols, failed = 0;
            foreach (Excel.Range cell in u.Range.Cells) {
                try {
                    u.Values.Slice(r, c, 1, 1).WriteValues(cell);
                    object now = cell.HasFormula;
                    // A cell that raises no error but still holds a formula counts as failed, the
                    // same as one that throws.
                    if (now is bool bb && !bb) { cells++; } else failed++; // it did not take the value
                } catch { failed++; }
                // Range.Cells on a single block runs row by row, so c wraps at the width and r
                // steps down. With w = 3, the fourth cell gets Values[1,0].
                if (++c == w) { c = 0; r++; }
            }
            // Cells that took a value stay written; only the ones that refused are added to stuck
            // and reported once for the block.
            if (failed > 0) { stuck += failed; left.Add(string.Format("{0:N0} formula(s) in {1} would not take a value", failed, TypedCells.SafeAddr(u.Range))); }
        }

        // A name is frozen to the literal value of the place it refers to, where the plan accepts the
        // shape of that place; otherwise why says what stood in the way.
        static bool FreezeName(string full, Excel.Name nm, string refersTo, HashSet<string> doomed, out NameRec rec, out string why) {
            rec = null;
            Excel.Range at = null;
            // A name that refers to a formula or constant has no range, and reading RefersToRange
            // throws. It is left null so the plan can name that shape.
            try { at = nm.RefersToRange; } catch { }
            try {
                int parts = at == null ? 0 : at.Areas.Count;
                // The sheet is only looked up for a single-area reference; a multi-area one leaves
                // it null for the plan to judge.
                string on = at != null && parts == 1 ? ((Excel._Worksheet)at.Worksheet).Name : null;
                string shape = SafeDeletePlan.NameShape(at != null, parts, on, doomed);
                // A non-null shape is the plan's reason for refusing. at is only dereferenced
                // below once the plan has accepted that it exists.
                if (shape != null) { why = shape; return false; }
                if (!TryLiteral(at.Value2, out string value, out why)) return false;
                // Visibility defaults to shown when it cannot be read, so the undo does not hide a
                // name by mistake.
                bool vis = true; try { vis = nm.Visible; } catch { }
                // Both the A1 and R1C1 texts are kept so the undo can restore the definition
                // whichever way it is read back.
                rec = new NameRec { Full = full, Before = refersTo, BeforeR1C1 = R1C1Of(nm), After = value, Visible = vis };
                return true;
            } catch (Exception e) { why = NameDelete.FirstLine(e.Message); return false; }
        }

        // One transaction for every name a step rewrites, so the frozen values go in undoable.
        // The outcome stays per name: one name refused must not turn every other into something left wrong.
        static Dictionary<string, NameCapture> SetNames(Excel.Application app, Excel.Workbook wb,
            List<(string, Excel.Name, string, bool)> todo, List<string> problems, ISet<string> failed = null) {
            var made = new Dictionary<string, NameCapture>(StringComparer.Ordinal);
            // A step with no names opens no transaction, so there is no empty undo entry.
            if (todo.Count == 0) return made; // no freeze: no transaction
            var cursed = todo.ConvertAll(t => (NameCapture.Of(wb, t.Item2, t.Item1,
                "", true, false), t.Item3, t.Item4));
            // _makingSheet is raised around the define and always lowered in finally. If
            // DefineExact throws, the counter cannot stay raised and leave later events ignored.
            _makingSheet++; NameRestoreRun run;
            try { run = NameCapture.DefineExact(app, wb, cursed, new NameRestore("Safe Delete")); }
            finally { _makingSheet--; }
            foreach (var (c, r, why) in run.Results) {
                // Only names restored exactly go into the result. Any other outcome is a problem
                // and, when asked, is also recorded in failed, so callers can tell written names
                // from refused ones.
                if (r == Restored.Exact) { made[c.Full] = c; continue; }
                problems.Add("name '" + c.Full + "': " + why);
                if (failed != null) failed.Add(c.Full);
            }
            return made;
        }

        /// <summary>Fill in what a name reads as after the delete, whether the freeze made it.</summary>
        static void SealName(NameRec n, NameCapture written) {
            string literal;
            string gone = written.AfterR1C1(out literal);
            // An unread text replaces After with the reason; After is only overwritten when the
            // read succeeded.
            if (gone != null) n.AfterUnread = "its text after the delete could not be read: " + gone; else { n.After = literal; n.AfterUnread = null; }
        }
        static void SealName(NameRec n, Excel.Name nm) {
            string literal;
            string gone = NameDefinition.ReadR1C1(nm, out literal);
            // A text that could not be read and holds nothing is named as unread, kept apart from a
            // name that genuinely reads empty.
            if (gone != null && literal.Length == 0) { n.AfterUnread = "its text after the delete could not be read: " + gone; return; }
            n.After = literal; n.AfterUnread = null;
        }
        static string ReadLiteral(Excel.Name nm, out string literal) { literal = ""; try { return TryLiteral(nm.RefersToRange.Value2, out literal, out string why) ? null : why; } catch (Exception e) { return NameDelete.FirstLine(e.Message); } }

        // Capture one series whose formula reads a doomed sheet, so it can be restated as constants.
        // A series whose formula cannot be read is named as lost, and so is one whose parts cannot be read.
        static void CaptureSeries(Excel.Series s, string at, string f, List<string> args,
                                              Func<string, bool> reads, List<SeriesRec> found, SafeDeletePlan.Left left) {
            var rebuilt = SafeDeletePlan.Series(f, args, reads);
            if (rebuilt == null) return;
            try {
                if (rebuilt.Unread) { left.Lost("chart " + at + " (its formula could not be read: " + f + ")", 1, "chart " + at); return; }
                var rec = new SeriesRec { Series = s, Where = at, Before = f };
                if (rebuilt.Title) rec.Title = s.Name;
                if (rebuilt.XValues) rec.XValues = s.XValues;
                if (rebuilt.Values) rec.Values = s.Values;
                if (rebuilt.BubblesLeft) left.Add("chart " + at + ": its bubble sizes");
                found.Add(rec);
            } catch (Exception e) { left.Lost("chart " + at + " (" + NameDelete.FirstLine(e.Message) + ")", 1, "chart " + at); }
        }

        static bool Freeze(SeriesRec s, List<string> problems) {
            bool ok = true;
            try {
                // Values are set before XValues and Name. If a later set throws, the earlier ones
                // stay frozen, and ok reports only that not all of it took.
                if (s.Values != null) s.Series.Values = s.Values;
                if (s.XValues != null) s.Series.XValues = s.XValues;
                // The title becomes a formula string literal with its quotes doubled. For example,
                // Q"1 becomes ="Q""1".
                if (s.Title != null) s.Series.Name = "=\"" + s.Title.Replace("\"", "\"\"") + "\"";
            } catch (Exception e) {
                ok = false;
                problems.Add("chart " + s.Where + ": " + NameDelete.FirstLine(e.Message)
                    + " - its data is likely past what a literal series holds");
            }
            // After is read back even when the freeze failed, so the undo and report see what the
            // series really holds.
            s.After = SeriesText(s.Series);
            return ok;
        }

        // The text a series holds now. A series whose source is gone answers its formula read with
        // 0x800A07E7, which is named by SeriesSourceGone. Any other failure is null, kept apart from
        // a read that holds no text ("").
        static string SeriesText(Excel.Series s) { try { return s.Formula ?? ""; } catch (System.Runtime.InteropServices.COMException x) when (x.HResult == unchecked((int)0x800A07E7)) { return SeriesSourceGone; } catch { return null; } }

        // A name's text in R1C1; where it cannot be read, why says so and the text is null.
        static string NameText(Excel.Name nm, out string why) {
            string f;
            string gone = NameDefinition.ReadR1C1(nm, out f);
            if (gone != null) { why = gone; return null; }
            why = "";
            return f;
        }

        /// <summary>The text a name holds in R1C1, or null where it cannot be read.</summary>
        static string R1C1Of(Excel.Name nm) { string f; return NameDefinition.ReadR1C1(nm, out f) == null ? f : null; }

        /// <summary>
        /// Null means the rule could not be read; an empty string is a rule with no Formula1.
        /// </summary>
        static string ListText(ListRec l) { try { return l.Cells.Validation.Formula1 ?? ""; } catch { return null; } }

        // Whether a part of a reference that must be cut reads one of the doomed sheets whole. Where
        // the engine's answer cannot be used, the part is named as not checked.
        static bool CutTextReads(string part, ISet<string> doomedNames) {
            try {
                // An empty book is passed so the engine judges the text on its own, against no
                // workbook.
                using var ans = EngineAsk.Ask(null, "partial_refs", new { formula = part, sheet = "" }, true);
                Answer<PartialRefsReply> ar = PartialRefsReply.Read(ans.Root);
                if (!ar.Is(out PartialRefsReply parsed)) {
                    Log.Info("Safe Delete: the engine's answer about a cut name could not be read - it is named as not checked (" + ar.Why + ")");
                    // Every path that cannot prove a read returns false. The caller names the part
                    // as not checked rather than treating it as safe to cut.
                    return false;
                }
                if (!parsed.Ok) { Log.Info("Safe Delete: partial_refs refused a cut name - it is named as not checked (" + (parsed.Why ?? ans.Text) + ")"); return false; }
                // Only a full reference to a doomed sheet counts. Partial references and null
                // entries never make this true.
                if (parsed.Refs.Any(r => r != null && !r.Partial && doomedNames.Contains(r.Sheet))) return true;
                // caps and unread items are named, not counted as parts that read no doomed sheet
                if (parsed.Truncated || parsed.RefsUnread.Count > 0) Log.Info("Safe Delete: a cut name's readable part was not read in full ("
                    + (parsed.Truncated ? "past the engine's 2,048-reference cap" : $"{parsed.RefsUnread.Count:N0} reference(s) unread, the first: {parsed.RefsUnread[0]}")
                    + ") - it is named as not checked");
                // Reaching here means no full reference to a doomed sheet was found. A truncated
                // or partly unread answer is logged but still returns false.
                return false;
            } catch (Exception e) { Log.Error("Safe Delete: a cut name could not be read by the engine - it is named as not checked", e); return false; }
        }

        /// <returns>The arguments of each asked series formula, by text; null for a formula the engine
        /// did not read. An unread count of 1 where the answer as a whole could not be used, and then
        /// none of the answers are.</returns>
        static Dictionary<string, List<string>> SeriesArgsOf(IEnumerable<string> seriesFormulas, out int unread) {
            unread = 0;
            // Empty formulas are never asked, and duplicates are asked once. The answers are
            // matched to asked by index, so this list fixes the order.
            var asked = seriesFormulas.Where(f => { return !string.IsNullOrEmpty(f); }).Distinct(StringComparer.Ordinal).ToList();
            // Every asked formula starts as null, so any early return hands back a map where
            // nothing is read.
            var none = asked.ToDictionary(f => { return f; }, _ => { return (List<string>)null; }, StringComparer.Ordinal);
            if (asked.Count == 0) return none;
            try {
                using var ans = EngineAsk.Ask(null, "series_args", new { formulas = asked }, true);
                Answer<SeriesArgsReply> a = SeriesArgsReply.Read(ans.Root);
                if (!a.Is(out SeriesArgsReply r)) { unread = 1; Log.Info("Safe Delete: the engine's answer about the chart formulas could not be read - " + a.Why); return none; }
                if (!r.Ok) { Log.Info("Safe Delete: series_args refused - " + (r.Why ?? ans.Text)); return none; }
                // A count that differs from the number asked means the answers cannot be paired by
                // index, so none of them is trusted.
                if (r.Answers.Count != asked.Count) { unread = 1; Log.Info("Safe Delete: the engine answered " + $"{r.Answers.Count:N0}" + " chart formula(s) for " + $"{asked.Count:N0}" + " asked - none is used"); return none; }
                if (r.Unread.Count > 0) Log.Info("Safe Delete: " + $"{r.Unread.Count:N0}" + " item(s) of the engine's answer about the chart formulas could not be read - the first: " + r.Unread[0]);
                // From here, unread holds the engine's own count of items it could not read, not
                // the flag of 1 used above.
                unread = r.Unread.Count;
                // An entry the engine refused stays null; how many were refused is said once for the whole answer.
                int notCovered = 0; string firstNoCoverage = null;
                for (int i = 0; i < asked.Count; i++) {
                    var each = r.Answers[i];
                    // A null entry stays null in the map and is not counted as refused.
                    if (each == null) continue;
                    if (each.Ok) none[asked[i]] = each.Args;
                    else { notCovered++; firstNoCoverage ??= (each.Reason ?? "the engine gave no reason") + ": " + asked[i]; }
                }
                if (notCovered > 0) Log.Info("Safe Delete: " + $"{notCovered:N0}" + " chart formula(s) were not read by the engine - the first: " + firstNoCoverage);
            } catch (Exception e) { Log.Error("Safe Delete: chart formulas could not be read by the engine", e); }
            return none;
        }

        /// <summary>The dropdowns of one sheet whose source the delete would break: each is captured
        /// with the literal list its source evaluates to now, or named where that cannot be done.</summary>
        static void CaptureLists(Excel.Worksheet ws, Func<string, bool> reads, HashSet<string> frozenNames,
            ICollection<string> allNames, List<ListRec> found, SafeDeletePlan.Left left, Readers readers,
            List<LiveFormulas.Rule> rulesHere, bool complete) {
            // Protection is read once per sheet and passed to the plan for every rule on it.
            bool wasProtected = Protection.Contents(ws) != ProtectionAnswer.Allowed;
            // An incomplete read is reported once per sheet as one unread item; the rules that
            // were read are still handled.
            if (!complete) left.Unread("the dropdowns on '" + ws.Name + "' could not all be read", 1);
            foreach (var cond in rulesHere) {
                var rg = cond.Cells;
                var type = cond.Type; var alert = cond.Alert; var f1 = cond.Formula1; var f2 = cond.Formula2;
                // lead is the source without its leading '=', so it can be compared with the
                // single name reference found in it.
                string lead = f1.StartsWith("=", StringComparison.Ordinal) ? f1.Substring(1).Trim() : f1;
                var asRef = RefTokens.Read(f1, null, null);
                // The source counts as a name only when it is exactly one name reference with no
                // functions and that name is one being frozen. A name inside a larger expression
                // does not qualify.
                bool asName = asRef.Ok && asRef.Functions.Count == 0 && asRef.Refs.Count == 1
                    && asRef.Refs[0].Kind == "name" && string.Equals(asRef.Refs[0].Text.Trim(), lead, StringComparison.OrdinalIgnoreCase)
                    && frozenNames.Any(frozenSpelling => { return string.Equals(frozenSpelling, asRef.Refs[0].Text.Trim(), StringComparison.OrdinalIgnoreCase); });
                string whereText = null;
                // The address is built lazily, only for rules the plan acts on, and then at most
                // once.
                string Where() => whereText ??= "'" + ws.Name + "'!" + TypedCells.SafeAddr(rg);
                void NotKept(string why) => left.Add(why);
                var step = SafeDeletePlan.List(type, f1, f2, wasProtected, asName, asRef.Relative, Where, reads);
                if (step.Kind == SafeDeletePlan.ListKind.Skip) continue;
                string where = Where();
                // Keep means the dropdown stays as it is; its reason is reported as not kept.
                if (step.Kind == SafeDeletePlan.ListKind.Keep) { NotKept(step.Why); continue; }
                string error = ListLiteral(ws, step.Source, f1, where, out string literal);
                if (error != null) NotKept(error);
                else found.Add(new ListRec { Cells = rg, Where = where, Before = f1, After = literal, Alert = alert });
            }
        }

        // The literal list a dropdown's source evaluates to now, or why it cannot be had.
        static string ListLiteral(Excel.Worksheet ws, string source, string f1, string where, out string literal) {
            literal = "";
            try {
                // The source is evaluated on the dropdown's own sheet, so unqualified and
                // sheet-level references resolve as they do for the dropdown.
                var src = ws.Evaluate(source) as Excel.Range;
                if (src == null) return "dropdown " + where + " (its source " + f1 + " is not a range)";
                string sep = ListSeparator(ws.Application);
                string made = SafeDeletePlan.ListLiteral(ListItems(src, sep, out bool comma), comma, sep, where, out string why);
                if (made == null) return why;
                literal = made;
                return null;
            } catch (Exception e) { return "dropdown " + where + " (" + NameDelete.FirstLine(e.Message) + ")"; }
        }

        static string ListLiteralNow(ListRec l, out string literal) {
            literal = "";
            try {
                Excel.Worksheet ws = l.Cells.Worksheet;
                // The stored Before text still has its '=', so it is stripped the same way as when
                // it was first captured.
                string source = l.Before.StartsWith("=", StringComparison.Ordinal) ? l.Before.Substring(1).Trim() : l.Before;
                return ListLiteral(ws, source, l.Before, l.Where, out literal);
            } catch (Exception e) { return "dropdown " + l.Where + " (" + NameDelete.FirstLine(e.Message) + ")"; }
        }

        // The list separator of the running Excel, a comma where it cannot be read.
        static string ListSeparator(Excel.Application app) {
            try {
                string sep = app.International[Excel.XlApplicationInternational.xlListSeparator] as string;
                if (sep != null && sep.Length > 0) return sep;
            } catch { }
            // A missing or empty separator falls back to a comma.
            return ",";
        }

        // The shown texts of a source's used cells, in order. Stops at an item holding the separator
        // (comma is then set) or once the list runs past what a literal source holds.
        static List<string> ListItems(Excel.Range src, string sep, out bool comma) {
            comma = false;
            var items = new List<string>();
            Excel.Range used = null;
            // Intersecting with UsedRange keeps a whole-column source from walking a million blank
            // rows. A failed or empty intersection gives an empty list.
            try { used = src.Application.Intersect(src, src.Worksheet.UsedRange); } catch { }
            if (used == null) return items;
            foreach (Excel.Range area in used.Areas) {
                object values = area.Value2;
                int rows = area.Rows.Count, cols = area.Columns.Count, length = 0;
                for (int i = 0; i < rows; i++) {
                    for (int j = 0; j < cols; j++) {
                        object v = CellValues.At(values, i, j);
                        if (v == null) continue;
                        if (v is string s && s.Length == 0) continue;
                        // The shown text is used, not Value2, so numbers and dates appear in the
                        // list as formatted.
                        string text = (((Excel.Range)area.Cells[i + 1, j + 1]).Text?.ToString() ?? "").Trim();
                        if (text.Length == 0) continue;
                        // An item that contains the separator would split into two items in a
                        // literal list. The walk stops, and comma tells the plan why.
                        if (text.IndexOf(sep, StringComparison.Ordinal) >= 0) { comma = true; return items; }
                        items.Add(text);
                        // Each item adds its length plus one separator. Because the joined list
                        // has one separator fewer, this stops once the joined text passes 255.
                        // With "," a sum of 257 is a 256-character list. The item that crosses the
                        // limit is still returned, so the plan can see the overflow.
                        if ((length += text.Length + sep.Length) > 255 + sep.Length) return items;
                    }
                }
            }
            return items;
        }

        // Keep the formulas of each block for the undo while the budget lasts; a block past it or
        // unreadable is lost where it is known to read the sheet, else counted as not checked.
        static void KeepCells(Excel.Worksheet ws, IEnumerable<(int, int, int, int)> rects, Readers readers, ref int budget, bool known) {
            // Blocks are taken in row-then-column order, so the budget always goes to the same
            // blocks first.
            foreach (var (r1, c1, r2, c2) in rects.OrderBy(q => q)) {
                int n = (r2 - r1 + 1) * (c2 - c1 + 1);
                void NotKept() {
                    if (known) { readers.Lose(string.Format("{0:N0} formula(s) on '{1}' R{2}C{3}:R{4}C{5}", n, ws.Name, r1, c1, r2, c2), n); return; }
                    readers.NotChecked += n;
                }
                // The budget only falls when a block is actually kept; one too large is skipped,
                // and smaller ones after it may still fit.
                if (n > budget) { NotKept(); continue; }
                try {
                    Excel.Range rng = r1 == r2 && c1 == c2 ? (Excel.Range)ws.Cells[r1, c1]
                        : ws.Range[(Excel.Range)ws.Cells[r1, c1], (Excel.Range)ws.Cells[r2, c2]];
                    // Before is read first; if the read throws, nothing is added and the budget
                    // stays.
                    readers.Cells.Add(new CellsRec { Sheet = ws, R1 = r1, C1 = c1, R2 = r2, C2 = c2, Before = FormulaAccessor.Read(rng), Where = "'" + ws.Name + "'!" + TypedCells.SafeAddr(rng) });
                    budget -= n;
                } catch (Exception e) {
                    NotKept();
                    Log.Info($"Safe Delete: the formulas in '{ws.Name}' R{r1}C{c1}:R{r2}C{c2} could not be kept for the undo - {NameDelete.FirstLine(e.Message)}");
                }
            }
        }

        // Keep the formulas on doomed sheets that read another doomed sheet, while the budget lasts.
        static void KeepLinks(List<Excel.Worksheet> doomed, SafeDeletePlan.Reach reach, Readers readers, ref int budget) {
            readers.LinkNames = reach.LinkNames.Count;
            foreach (Excel.Worksheet sheet in doomed) {
                string name = ActionScope.NameOf(sheet, "");
                if (!reach.Links.TryGetValue(name, out var rects)) continue;
                // A sheet with link blocks always gets an entry, even if none of its blocks fit
                // the budget.
                var kept = readers.Links[name] = new List<CellsRec>();
                foreach (var (r1, c1, r2, c2) in rects.OrderBy(q => q)) {
                    // The count is taken as long so a large rectangle cannot overflow; only one
                    // that fits the budget is later narrowed back to int.
                    long n = (long)(r2 - r1 + 1) * (c2 - c1 + 1);
                    // Cells not kept are clamped to int.MaxValue before they are added.
                    if (n > budget) { readers.LinksNotKept += (int)Math.Min(n, int.MaxValue); continue; }
                    try {
                        var rec = new CellsRec { Sheet = sheet, R1 = r1, C1 = c1, R2 = r2, C2 = c2 };
                        Excel.Range rng = CellsRange(rec);
                        rec.Before = FormulaAccessor.Read(rng);
                        rec.Where = "'" + name + "'!" + TypedCells.SafeAddr(rng);
                        kept.Add(rec);
                        budget -= (int)n;
                    } catch (Exception e) {
                        readers.LinksNotKept += (int)n;
                        Log.Info($"Safe Delete: the formulas in '{name}' R{r1}C{c1}:R{r2}C{c2}, which read another deleted sheet, could not be kept - {NameDelete.FirstLine(e.Message)}");
                    }
                }
            }
        }

        // The kept link blocks of every stash that has its sheet back, pointed at that sheet.
        static IEnumerable<CellsRec> LinksOn(IEnumerable<Stash> stashes, Readers readers) {
            foreach (var s in stashes) {
                if (s.Sheet == null || !readers.Links.TryGetValue(s.Name, out var recs)) continue;
                foreach (var rec in recs) {
                    // The stashed block is pointed at the sheet brought back, since the deleted
                    // sheet's object no longer reaches any cells.
                    rec.Sheet = s.Sheet;
                    yield return rec;
                }
            }
        }

        static void SealLinks(IEnumerable<Stash> stashes, Readers readers) {
            foreach (var rec in LinksOn(stashes, readers)) {
                // A block that cannot be read gets a null Seal, not the value left from an earlier
                // read.
                try { rec.Seal = FormulaAccessor.Read(CellsRange(rec)); } catch { rec.Seal = null; }
            }
        }

        static void RecaptureLinks(IEnumerable<Stash> stashes, Readers readers) {
            foreach (var rec in LinksOn(stashes, readers)) {
                try {
                    rec.Before = FormulaAccessor.Read(CellsRange(rec));
                    // Unread is cleared on a good read, so a block that failed once can recover on
                    // a later redo.
                    rec.Unread = false;
                } catch (Exception e) {
                    rec.Unread = true;
                    Log.Info($"Safe Delete redo: the formulas in {rec.Where} could not be read again ({NameDelete.FirstLine(e.Message)}) - the next Ctrl+Z leaves them, counted as not checked");
                }
            }
        }

        // Capture the conditional formats of a sheet that read a doomed sheet; returns how many do.
        static int CaptureRules(Excel.Application app, Excel.Worksheet ws, Func<string, bool> reads, Readers readers,
            CfRules.SheetRules read, List<(string, int)> unread, List<string> reading, List<string> notKept) {
            int count = 0;
            // Rules that could not be read at all are passed on as unread before the readable ones
            // are checked.
            unread.AddRange(read.Missed);
            var keys = new CfRules.Keys(read.Rules);
            for (int i = 0; i < read.Rules.Count; i++) {
                CfRuleParts.Parts parts = read.Rules[i].Parts;
                string f1 = parts.F1 ?? "", f2 = parts.F2 ?? "";
                // A rule reads the sheet through either formula or any threshold. A rule that does
                // not, but had parts it could not read, is reported as unread instead of passing
                // as clean.
                if (!SafeDeletePlan.ReadsSheet(f1, f2, reads) && !parts.Thresholds.Any(reads)) {
                    if (parts.Unread) unread.Add((CfRules.Where(ws, keys, i) + " (" + parts.Why + ")", 1));
                    continue;
                }
                // count includes rules that could not be captured, since they still read the
                // doomed sheet.
                count++;
                reading.Add("'" + ws.Name + "': " + string.Join(" ", new[] { f1, f2 }.Concat(parts.Thresholds)).Trim());
                CfRules.Rule rule = CfRules.Capture(app, ws, read.Rules, keys, i, out string why);
                if (rule != null) readers.Rules.Add(rule);
                else {
                    // A rule that reads the sheet but cannot be captured is lost from the undo and
                    // reported with its reason.
                    readers.Lose("conditional format " + CfRules.Where(ws, keys, i), 1);
                    notKept.Add(CfRules.Where(ws, keys, i) + " (" + why + ")");
                }
            }
            return count;
        }
    }
}
