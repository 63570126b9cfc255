/*
 * Turns a number written into formulas into one typed input cell with a text label to its left,
 * and rewires every selected formula to point at that cell. Stage copies each engine make_input
 * instruction onto the first fix of its finding, and SetDraft stores the destination and label the
 * user chose; Apply consumes both. Apply checks every case, settles the destination (a picked
 * cell, a slot from MoveToInputs, or a new Inputs sheet), records prior states for one undo, and
 * writes the value, label, style, number format and optional name. It then writes each
 * engine-rewritten formula, puts back any case whose value moved, and uses RollBack to undo the
 * whole write when a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>The value-input fix: a number written into formulas becomes a typed input cell next to its label, and
/// every case's formula is rewired to that cell by the engine. The input, its label, the formulas and the input
/// style join one undo; a case whose values move is put back.</summary>
internal static class MakeInput
{
    /// <summary>
    /// Case-insensitive matching lets the engine's lower-case keys such as "group" or "tokens" fill
    /// the PascalCase properties below.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The engine's description of one plug group. Apply requires every case to share the first
    /// case's Group and Value, and uses Template and Tokens to build each rewritten formula.
    /// </summary>
    internal sealed class Instruction
    {
        public string Group { get; set; } = "";
        public double Value { get; set; }
        public string Label { get; set; } = "";
        /// <summary>
        /// When set, each literal is replaced by "-" followed by the link rather than the bare
        /// link.
        /// </summary>
        public bool Negative { get; set; }
        public string Template { get; set; } = "";
        /// <summary>
        /// Literal texts replaced one at a time, in list order, by Formula.
        /// </summary>
        public List<string> Tokens { get; set; } = new();
        /// <summary>
        /// The formula text the case held when it was checked. Apply compares it ordinally with the
        /// cell before and after the destination is chosen, and refuses stale cases.
        /// </summary>
        public string Before { get; set; } = "";
    }

    /// <summary>The engine instruction rides along as FindingFix.Input; pull it out of the proposed fix.</summary>
    internal static Instruction? Read(JsonElement fix) =>
        fix.TryGetProperty("input", out var i) ? i.Deserialize<Instruction>(Json) : null;

    /// <summary>
    /// Shared between SetDraft and Apply. Apply reads it and clears it on entry, so each staged
    /// choice serves one Apply call, and a later call without a new SetDraft refuses every case.
    /// </summary>
    static FixDraft? _draft;

    /// <summary>The staged destination and label for the next Make input fix.</summary>
    internal static void SetDraft(FixDraft draft) => _draft = draft;

    /// <summary>Each make_input ask carries its instruction as text; attach it to the first fix of the finding it
    /// names and drop the asks.</summary>
    internal static string Stage(Excel.Application app, Excel.Workbook wb, string answer)
    {
        // Any failure, including a root that is not a JSON object (the cast throws) or a
        // non-integer finding index, is logged and the answer is returned unchanged, asks
        // included.
        try
        {
            var root = (JsonObject)JsonNode.Parse(answer)!;
            // Without both arrays there is nothing to attach, so the text is returned as it came
            // in.
            if (root["findings"] is not JsonArray findings || root["asks"] is not JsonArray asks) return answer;
            foreach (var ask in asks)
            {
                if ((string?)ask?["ask"] != "make_input") continue;
                // A missing finding index becomes -1 and is skipped by the range check on the next
                // line.
                var target = ask?["finding"]?.GetValue<int>() ?? -1;
                if (target < 0 || target >= findings.Count) continue;
                // Only the first fix of the finding receives the instruction, and a finding with
                // no fixes is skipped. When two asks name the same finding, the later one
                // overwrites the earlier.
                if (findings[target]?["fixes"] is not JsonArray affirmations || affirmations.Count == 0) continue;
                // The ask's text is itself JSON and is parsed into a node, so Read can later
                // deserialize it as an Instruction.
                affirmations[0]!["input"] = JsonNode.Parse(ask!["text"]!.GetValue<string>());
            }
            // Every ask is dropped here, not only make_input ones, and only once all of them have
            // been handled.
            root.Remove("asks");
            return root.ToJsonString();
        }
        catch (Exception e) { Log.Error("Make input: engine instructions could not be staged", e); return answer; }
    }

    /// <summary>The case's formula with every literal token replaced by the link, one engine rewrite per token.</summary>
    static string Formula(FindingFix fix, Instruction input, string link)
    {
        // Starts from the engine's template, not the cell's live formula. Apply has already proved
        // that the two match by comparing the live formula with Before.
        var formula = input.Template;
        foreach (var token in input.Tokens)
        {
            // Each token needs its own engine round trip, and each reply's formula feeds the next
            // ask. With tokens ["3", "4"], "3" is replaced first and "4" is replaced in that
            // result. A token is replaced by "-'Inputs'!$B$1" when Negative is set.
            using var reply = EngineAsk.Ask((Excel.Workbook?)null, "rewrite",
                new
                {
                    formula = formula,
                    sheet = fix.Sheet,
                    cell = fix.Cell,
                    edit = new { op = "replace_literal", literal = token, replacement = input.Negative ? "-" + link : link }
                }, true);
            var read = RewriteItem.ReadOne(reply.Root);
            // A reply that cannot be read, or an engine refusal, throws. Apply calls this inside
            // its write block, so one refusal fails every case before any formula is written.
            if (!read.Is(out var item)) throw new InvalidOperationException(read.Why);
            if (!item.Ok) throw new InvalidOperationException(item.Reason.Length > 0 ? item.Reason : "the engine refused the input link");
            formula = item.Formula;
        }
        return formula;
    }

    /// <summary>Do every fix proposed on the same driver: validate all cases, write the number and its label once,
    /// rewire each case through the engine and let every written case join the same undo.</summary>
    internal static FindingsFixOutcome Apply(Excel.Application app, Excel.Workbook wb, IReadOnlyList<FindingFix> fixes)
    {
        var outcome = new FindingsFixOutcome();
        // The draft is taken and cleared before any check, so even a refused call leaves no stale
        // choice behind.
        var destinationDraft = _draft;
        _draft = null;
        var instruction = fixes.FirstOrDefault()?.Input;
        if (instruction == null)
        {
            foreach (var fix in fixes) outcome.Refused.Add($"'{fix.Sheet}'!{fix.Cell}: no engine input instruction");
            return outcome;
        }
        // A draft staged for a different group is refused rather than applied to this one.
        if (destinationDraft is null || destinationDraft.Group != instruction.Group)
        {
            foreach (var fix in fixes) outcome.Refused.Add($"'{fix.Sheet}'!{fix.Cell}: choose the input destination and label again");
            return outcome;
        }
        var label = destinationDraft.Label.Trim();
        // A blank or whitespace-only label falls back to the engine's suggested label.
        if (label.Length == 0) label = instruction.Label;
        var destinationMode = destinationDraft.Destination;
        // The third element stays empty until every case is checked and the destination is
        // settled. The rewritten formulas are filled in inside the write block.
        var targets = new List<(FindingFix fix, Excel.Range cell, string formula)>();
        // Keyed by the quoted sheet!cell text, compared case-insensitively, so two fixes on one
        // cell are caught. The second one is refused.
        var requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fix in fixes)
        {
            var id = $"'{fix.Sheet}'!{fix.Cell}";
            var it = fix.Input;
            if (it == null || it.Group != instruction.Group || it.Value != instruction.Value) { outcome.Refused.Add(id + ": choose cases from one plug group"); continue; }
            try
            {
                // Resolve returns null with its reason in where, and that reason becomes the
                // refusal text.
                var cell = FindingsRun.Resolve(wb, fix.Sheet, fix.Cell, out var where) ?? throw new InvalidOperationException(where);
                if (!requested.Add(id)) throw new InvalidOperationException("another case already rewrites this formula");
                // Rejects a case that is not a single plain formula cell on open content before
                // anything is staged.
                Ordinary(cell, true);
                if (!string.Equals(FormulaAccessor.Read(cell) as string, it.Before, StringComparison.Ordinal))
                    throw new InvalidOperationException("the formula changed since the check; refresh Findings");
                targets.Add((fix, cell, ""));
            }
            catch (Exception e) { outcome.Refused.Add($"{id}: {NameDelete.FirstLine(e.Message)}"); }
        }
        // When every case was refused, nothing is written and no undo transaction is begun.
        if (targets.Count == 0) return outcome;
        // created ends up as the sheet that holds the input. createdNow is true only when this
        // call adds a new Inputs sheet.
        Excel.Worksheet? created = null; var createdNow = false; Excel.Range? inputCell = null;
        try
        {
            if (destinationMode == "pick")
            {
                // Cancelling the picker, picking several cells or picking in another workbook
                // throws, and every case is refused.
                inputCell = PickCell(app, wb, "Select one existing input cell (blank or holding this value).", "Make Input");
                created = inputCell.Worksheet;
            }
            else
            {
                // A non-null why is a refusal. A null slot with no why means no existing input
                // block, so a new Inputs sheet is made once the transaction starts.
                var slot = MoveToInputs.Choose(wb, out var why);
                if (why != null) throw new InvalidOperationException(why);
                if (slot != null)
                {
                    created = slot.Sheet;
                    inputCell = slot.Value;
                    Log.Info($"Make input: the input goes to {slot.Rule}");
                }
                else
                {
                    if (wb.ProtectStructure) throw new InvalidOperationException("the workbook structure is protected; use a cell you pick");
                    // wb.Sheets also lists chart sheets, so any sheet already called Inputs blocks
                    // the later rename before anything is written.
                    foreach (object sheet in wb.Sheets)
                        if (Late.TryGet(sheet, "Name", out var n) == LateOutcome.Ok
                            && string.Equals(n as string, "Inputs", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Inputs is already the name of a chart sheet; use a cell you pick");
                }
            }
            if (inputCell != null)
                ValidateDestination(inputCell, instruction.Value, targets.Select(t => t.cell));
            // Picking a cell is interactive and the user may edit formulas meanwhile, so each case
            // is compared with Before again.
            foreach (var target in targets)
                if (!string.Equals(FormulaAccessor.Read(target.cell) as string, target.fix.Input!.Before, StringComparison.Ordinal))
                    throw new InvalidOperationException($"'{target.fix.Sheet}'!{target.fix.Cell} changed while the destination was picked; refresh Findings");
        }
        catch (Exception e)
        {
            // Any destination problem refuses every case. Nothing has been written at this point.
            foreach (var target in targets) outcome.Refused.Add($"'{target.fix.Sheet}'!{target.fix.Cell}: {NameDelete.FirstLine(e.Message)}");
            return outcome;
        }
        ValueProof proof;
        // The proof records each case's current value, so that after rewiring it can tell which
        // cases changed.
        try { proof = ValueProof.Begin(app, targets.Select(t => t.cell)); }
        catch (Exception e)
        { foreach (var target in targets) outcome.Refused.Add($"'{target.fix.Sheet}'!{target.fix.Cell}: value proof could not capture the original ({NameDelete.FirstLine(e.Message)})"); return outcome; }
        using var tx = ActionHistory.Begin(app, "Make input");
        using var quiet = new ExcelQuiet(app, true, true, false, true, "Make input", true);
        CompositeAction? journal = null;
        var clause = "";
        var tail = "";
        var attempted = new HashSet<int>();
        var written = new HashSet<int>();
        var writeErrors = new Dictionary<int, string>();
        try
        {
            // The proof needs calculation held manual. If Excel did not switch, the throw reaches
            // the catch before anything is written.
            if (!quiet.CalcManual) throw new InvalidOperationException("Excel could not hold calculation for the value proof");
            // A new sheet goes after the last sheet and is named Inputs, with the input at B1 so
            // A1 is free for the label. Each write is preceded by tx.Attempting.
            if (created is null) { tx.Attempting(); created = (Excel.Worksheet)wb.Worksheets.Add(After: wb.Sheets[wb.Sheets.Count]); createdNow = true; tx.Attempting(); created.Name = "Inputs"; inputCell = (Excel.Range)created.Cells[1, 2]; }
            var input = inputCell!;
            // The label always sits directly left of the input. ValidateDestination refuses column
            // A, so this column is at least 1.
            var labelCell = (Excel.Range)created.Cells[input.Row, input.Column - 1];
            ValidateDestination(input, instruction.Value, targets.Select(t => t.cell));
            // The label counts as empty only when HasFormula reads exactly false and there is no
            // value. Otherwise the existing label is kept, and tail tells the user so.
            var labelWasEmpty = labelCell.HasFormula is bool f && !f && labelCell.Value2 == null;
            if (!labelWasEmpty) tail = $"; '{created.Name}'!{TypedCells.SafeAddr(labelCell)} kept; new label not written";
            // Single quotes in the sheet name are doubled inside the quoted reference, for example
            // 'O''Neil'!$B$1 with an absolute A1 address.
            var address = $"'{created.Name.Replace("'", "''")}'!{input.get_Address(true, true, Excel.XlReferenceStyle.xlA1)}";
            // A workbook name is used as the link only when the setting is on and
            // DevAccess.IsOwner holds. Otherwise formulas link to the absolute address.
            var createdName = Settings.UiBool("makeInputByName", false) && DevAccess.IsOwner ? UniqueName(wb, label) : null;
            var link = createdName ?? address;
            // Every formula is built before any cell changes, so an engine refusal aborts with no
            // write attempted.
            for (var i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                targets[i] = (t.fix, t.cell, Formula(t.fix, t.fix.Input!, link));
            }

            var prepare = new CaptureSet("Make input", true);
            // The main capture is sized for every case plus two cells: the input and the label.
            prepare.Fits(JournalCaps.Formulas, targets.Count + 2, targets.Count + 2);
            var inputBefore = CellsCapture.Of(input); prepare.Take(inputBefore.What, () => inputBefore);
            // The label's prior state is captured only when the label will actually be written.
            if (labelWasEmpty) prepare.Take(TypedCells.SafeAddr(labelCell), () => CellsCapture.Of(labelCell));
            EnsureInputStyle(wb, tx);
            var blockFormats = new CaptureSet("Make input style", true);
            FormatsCapture.Styles(blockFormats, wb, created, input, "Make input", "Smart Highlight");
            if (blockFormats.Outcome == CaptureOutcome.Refused) throw new InvalidOperationException(blockFormats.Why);
            // When the style capture cannot be journalled, its reason is passed to the main
            // capture through Lose.
            if (!blockFormats.Journalled) prepare.Lose(blockFormats.Why ?? "the input style could not be captured");
            var formattingCapture = blockFormats.Entry("Make input style", ActionScope.NameOf(wb, "workbook"));
            // Records that the name did not exist yet, so undoing it can remove the name.
            if (createdName != null) prepare.Take("created input name", () => NameCapture.Absent(wb, createdName));
            foreach (var target in targets) { var c = target; prepare.Take(TypedCells.SafeAddr(c.cell), () => CellsCapture.Of(c.cell)); }
            var actions = new List<IAction>();
            var direct = prepare.Entry("Make input", ActionScope.NameOf(wb, "workbook"));
            if (direct != null && formattingCapture != null)
            {
                actions.Add(direct); actions.Add(formattingCapture);
                journal = new CompositeAction("Make input", ActionScope.NameOf(wb, "workbook"), actions, true, false);
                tx.Journal(journal);
            }

            tx.Attempting(); input.Value2 = instruction.Value; // typed input, not a formula
            // The write is confirmed only when the cell reads back as a double equal to the value
            // and holds no formula.
            if (input.HasFormula is not (false) || input.Value2 is not double set || set != instruction.Value)
                throw new InvalidOperationException("Excel did not retain the typed input value");
            if (labelWasEmpty)
            {
                // The leading apostrophe makes Excel keep a label such as 100 or =Rate as text.
                // Value2 reads back without the apostrophe, so it is compared with the bare label.
                tx.Attempting(); labelCell.Value2 = "'" + label;
                if (labelCell.HasFormula is not (false) || labelCell.Value2 is not string savedLabel || savedLabel != label)
                    throw new InvalidOperationException("Excel did not retain the label as text");
            }
            tx.Attempting(); input.Style = "Smart Highlight";
            // StyleName returns null when the style cannot be read, and that also fails this
            // check.
            if (!string.Equals(StyleName(input), "Smart Highlight", StringComparison.Ordinal))
                throw new InvalidOperationException("Excel did not retain the input style");
            formattingCapture?.SealAfter();
            // The number-format change is added to the journal's actions only while the
            // transaction is journalled. If no entry can be built, the transaction is unjournalled
            // rather than claiming the change is covered by undo.
            if (tx.Journalled)
            {
                var numberFormats = new CaptureSet("Make input number format", true);
                FormatsCapture.NumberFormats(numberFormats, wb, created, input, FormatEdit.Kind.NumberFormat);
                if (numberFormats.Outcome == CaptureOutcome.Refused) throw new InvalidOperationException(numberFormats.Why);
                var entry = numberFormats.Entry("Make input number format", ActionScope.NameOf(wb, "workbook"));
                if (entry != null) actions.Add(entry); else { Log.Info("Make input: " + numberFormats.Why); tx.Unjournal(); }
            }
            tx.Attempting(); input.NumberFormat = "General"; // a bare typed number reads as a number everywhere
            if (!string.Equals(Convert.ToString(input.NumberFormat, System.Globalization.CultureInfo.InvariantCulture), "General", StringComparison.Ordinal))
                throw new InvalidOperationException("Excel did not retain the input number format");
            if (createdName != null) { tx.Attempting(); wb.Names.Add(createdName, "=" + address); }
            // The name must exist, be workbook-scoped (its Parent is not a worksheet) and refer to
            // exactly the input cell on the input's sheet.
            if (createdName != null && (!NameDelete.LiveByName(wb).TryGetValue(createdName, out var savedName)
                || savedName.Parent is Excel.Worksheet || savedName.RefersToRange.Row != input.Row || savedName.RefersToRange.Column != input.Column
                || ((Excel.Worksheet)savedName.RefersToRange.Worksheet).Name != created.Name))
                throw new InvalidOperationException("Excel did not retain the workbook-scoped input name");
            for (var i = 0; i < targets.Count; i++)
            {
                var rewrite = targets[i];
                // Each case is written on its own. A failure is recorded in writeErrors and the
                // loop goes on to the next case.
                try
                {
                    attempted.Add(i);
                    tx.Attempting(); FormulaAccessor.Write(rewrite.cell, rewrite.formula);
                    if (!string.Equals(FormulaAccessor.Read(rewrite.cell) as string, rewrite.formula, StringComparison.Ordinal))
                        throw new InvalidOperationException("Excel did not retain the engine's formula");
                    // Calculation is manual, so each rewritten cell is calculated here before the
                    // proof compares values.
                    rewrite.cell.Calculate();
                    written.Add(i);
                }
                catch (Exception e) { writeErrors[i] = NameDelete.FirstLine(e.Message); }
            }
            // Returns an entry for each case whose value changed. Its Area is the case's index in
            // targets.
            var moved = proof.Check(ProofRule.Unchanged);
            // Cases that were attempted but not written are added as moved entries, so their
            // formulas are put back too.
            var movedTargets = moved.Concat(attempted.Where(i => !written.Contains(i)).Select(i => new ValueProof.Moved(
                i, targets[i].fix.Sheet, targets[i].fix.Cell, "formula write failed"))).ToList();
            if (movedTargets.Count > 0)
            {
                tx.Attempting();
                // Grouping by Area restores each case once. If case 2 both moved and failed to
                // write, the proof's entry is kept and the added one is dropped.
                foreach (var restore in movedTargets.GroupBy(m => m.Area).Select(g => g.First()))
                {
                    var restored = proof.RestoreMoved(new[] { restore }, out var restoreLog) == 1;
                    foreach (var event_ in restoreLog) Log.Info("Make input: " + event_);
                    var id = $"'{targets[restore.Area].fix.Sheet}'!{targets[restore.Area].fix.Cell}";
                    // A failed write is reported as Failed. A moved case that was put back is
                    // Refused, and one that could not be restored is Failed with the restore log
                    // after its first line.
                    if (writeErrors.TryGetValue(restore.Area, out var original))
                        outcome.Failed.Add($"{id}: {original}; {(restored ? "original formula restored" : "original formula could not be restored")}");
                    else if (restored) outcome.Refused.Add(restore + "; original formula restored");
                    else outcome.Failed.Add($"{restore}; original formula could not be restored ({string.Join("; ", restoreLog.Skip(1))})");
                }
            }
            // Counts written cases the proof did not flag. With 3 written and 1 moved, Applied is
            // 2.
            outcome.Applied = written.Count(i => moved.All(m => m.Area != i));
            Log.Info($"Make input: {label} = {instruction.Value:R} at {address}{(createdName == null ? "" : $" ({createdName})")}; {outcome.Applied} rewired");
        }
        catch (Exception e)
        {
            // A full rollback also deletes a sheet made by this call, so createdNow is cleared and
            // the undo clause does not mention a retained sheet.
            if (journal != null && RollBack(app, tx, journal, createdNow ? created : null, out clause))
            {
                createdNow = false;
                foreach (var target in targets) outcome.Failed.Add($"'{target.fix.Sheet}'!{target.fix.Cell}: {NameDelete.FirstLine(e.Message)}");
                Log.Error("Make input failed - rolled back", e);
                return outcome;
            }
            // If the remembered undo did not complete, never presume a created block was removed: restore recognized
            // prior values and report every possible retained change.
            var restoreNotes = new Dictionary<int, string>();
            // Without a full rollback, every attempted case is put back from the proof whether or
            // not its value moved.
            try
            {
                proof.Check(ProofRule.Unchanged);
                foreach (var i in attempted)
                {
                    tx.Attempting();
                    var restore = new[] { new ValueProof.Moved(i, targets[i].fix.Sheet, targets[i].fix.Cell, "part-written fix restored") };
                    var ok = proof.RestoreMoved(restore, out var log) == 1;
                    restoreNotes[i] = ok ? "; original formula restored" : $"; original formula could not be restored ({string.Join("; ", log.Skip(1))})";
                    foreach (var event_ in log) Log.Info("Make input: " + event_);
                }
            }
            catch (Exception restore) { foreach (var i in attempted.Where(i => !restoreNotes.ContainsKey(i))) restoreNotes[i] = "; formula restore failed: " + NameDelete.FirstLine(restore.Message); Log.Error("Make input formula restore failed", restore); }
            // Every case is reported as Failed, with its restore note appended when it was
            // attempted.
            for (var i = 0; i < targets.Count; i++)
            {
                restoreNotes.TryGetValue(i, out var restore);
                outcome.Failed.Add($"'{targets[i].fix.Sheet}'!{targets[i].fix.Cell}: {NameDelete.FirstLine(e.Message)}{restore}");
            }
            Log.Error("Make input failed", e);
        }
        finally
        {
            // After a successful rollback, RollBack's putBack text becomes the undo clause. The
            // status bar shows the note with that clause split off as its tail.
            if (tx.Attempted && clause.Length > 0)
            {
                outcome.UndoClause = clause;
                var note = outcome.Note("Make input");
                StatusBarSafe.SetWithTail(app, note.Substring(0, note.Length - outcome.UndoClause.Length), outcome.UndoClause);
            }
            else if (tx.Attempted)
            {
                // Otherwise the transaction's own clause is used, mentioning the created sheet
                // when one was made, followed by the kept-label tail.
                outcome.UndoClause = tx.UndoClause(createdNow ? " · Ctrl+Z restores the formulas, input and name but not the created sheet" : " · Ctrl+Z restores the formulas, input and name");
                if (!tx.Journalled && createdNow) outcome.UndoClause += "; created sheet retained";
                outcome.UndoClause += tail;
                var note = outcome.Note("Make input");
                StatusBarSafe.SetWithTail(app, note.Substring(0, note.Length - outcome.UndoClause.Length), outcome.UndoClause);
            }
        }
        return outcome;
    }

    /// <summary>Undo a part-applied action to its prior state within the same undo manager context. A remainder the
    /// undo could not restore stays journalled instead of being dropped.</summary>
    internal static bool RollBack(Excel.Application app, WriteTx tx, CompositeAction journal, Excel.Worksheet? created, out string clause, string label = "Make input",
        string putBack = " · the input, label and formulas were put back (a Smart Highlight style it installed stays in the workbook)")
    {
        // Returns true only when the whole journal was undone. The clause is set only in that
        // case.
        clause = "";
        try
        {
            // Each sealable part is sealed before the undo starts.
            foreach (var action in journal.Parts) (action as ISealableAction)?.SealAfter();
            tx.Attempting();
            var result = journal.Undo(app, out var why);
            // Whatever part could not be undone is split off and journalled again below, so Ctrl+Z
            // can still reach it.
            var remainder = journal.SplitOffFailedRemainder();
            if (result == ActionResult.Failed || remainder != null)
            {
                if (remainder != null) tx.Journal(remainder);
                Log.Info(label + ": the rollback left part of the write in place - " + why);
                return false;
            }
            // The created sheet is deleted only after the rest was fully undone. Nothing is left
            // to undo, so the transaction is unjournalled.
            if (created != null) { tx.Attempting(); created.Delete(); }
            tx.Unjournal();
            tx.UndoClause(" · Ctrl+Z undoes it");
            clause = putBack;
            return true;
        }
        catch (Exception e) { Log.Error(label + ": the rollback failed - Ctrl+Z keeps what it can", e); return false; }
    }

    /// <summary>Reject a cell this path cannot safely write: more than one cell, merged or array/data-table cells, a
    /// spill anchor or unreadable spill state, a case that no longer holds a formula, or protected content.</summary>
    internal static void Ordinary(Excel.Range cell, bool formula)
    {
        // not one cell, or touching merged or array/data-table formula cells
        if (Convert.ToDouble(cell.CountLarge, System.Globalization.CultureInfo.InvariantCulture) != 1
            || cell.MergeCells is not (false) || cell.HasArray is not (false))
            throw new InvalidOperationException("merged cells and array/data-table formulas cannot be rewritten individually");
        // a spill anchor would spill the written formula into neighbouring cells
        var spillRead = Late.TryGet(cell, "HasSpill", out var spill);
        // An unreadable spill state refuses the cell. A result that is neither Ok nor Failed lets
        // the check pass.
        if (spillRead == LateOutcome.Failed || (spillRead == LateOutcome.Ok && spill is not (false)))
            throw new InvalidOperationException("spill state is not safely writable");
        // formula-only checks protect rewrites; destination setup also uses this for literal inputs and labels.
        if (formula && cell.HasFormula is not (true)) throw new InvalidOperationException("the case no longer holds a formula");
        var worksheet = cell.Worksheet;
        var protection = Protection.ContentsAt(worksheet, cell);
        // Any answer other than Open refuses the cell, with the reason Protection.WhyLocked gives.
        if (protection != ProtectionAnswer.Open) throw new InvalidOperationException(Protection.WhyLocked(worksheet, protection)); // content protection is not overridden
    }

    /// <summary>Accept an ordinary input slot that is blank or already holds the group's value, with room for its
    /// label, and that overlaps none of the formulas being rewired.</summary>
    static void ValidateDestination(Excel.Range cell, double value, IEnumerable<Excel.Range> targets)
    {
        Ordinary(cell, false);
        // Column A leaves no room for the label to the left of the input.
        if (cell.Column == 1) throw new InvalidOperationException("pick a cell with room for its label to the left");
        // An input that holds a formula, a non-number or a different double is refused. A blank
        // cell or the exact group value passes.
        if (cell.HasFormula is not (false) || cell.Value2 != null && (cell.Value2 is not double held || held != value))
            throw new InvalidOperationException("the input cell must be blank or already hold the group's typed value");
        var ws = cell.Worksheet; var labels = (Excel.Range)ws.Cells[cell.Row, cell.Column - 1];
        // The label cell is checked only when empty, since a non-empty label is kept and never
        // written.
        if (labels.HasFormula is false && labels.Value2 == null) Ordinary(labels, false);
        // Refuses a case on the input's sheet and row that sits in the input or label column.
        foreach (var target in targets) if (target.Worksheet.Name == ws.Name && target.Row == cell.Row && (target.Column == cell.Column || target.Column == labels.Column))
            throw new InvalidOperationException("the input or label overlaps a formula being rewired");
    }

    /// <summary>
    /// Returns the first worksheet, in workbook order, named Inputs or Assumptions (case ignored),
    /// or null when there is none.
    /// </summary>
    internal static Excel.Worksheet? InputsSheet(Excel.Workbook wb)
    {
        foreach (Excel.Worksheet ws in wb.Worksheets)
            if (ws.Name.Equals("Inputs", StringComparison.OrdinalIgnoreCase)
                || ws.Name.Equals("Assumptions", StringComparison.OrdinalIgnoreCase)) return ws;
        return null;
    }

    /// <summary>The block's next value cell: to the right of its first labelled number, in the first empty row below
    /// it; or one row below the used range. Refused when either leaves Excel's grid.</summary>
    internal static Excel.Range NextInput(Excel.Worksheet ws)
    {
        var used = ws.UsedRange;
        var app = ws.Application;
        // A single-cell used range does not read as a 2-D array, so it goes to the below-the-range
        // path.
        if (used.Value2 is System.Array values && values.Rank == 2)
        {
            // COM arrays may not start at index 0, so reads are offset by the lower bounds.
            int r0 = values.GetLowerBound(0), c0 = values.GetLowerBound(1);
            // Scans row by row for the first text cell followed directly by a number. If the used
            // range starts at A3 with "Rate" at A3 and 0.05 at B3, the new input goes in column B
            // of the first all-empty row from row 4 down.
            for (var r = 0; r < values.GetLength(0); r++)
                for (var c = 0; c + 1 < values.GetLength(1); c++)
                    if (values.GetValue(r0 + r, c0 + c) is string text && !string.IsNullOrWhiteSpace(text) && values.GetValue(r0 + r, c0 + c + 1) is double)
                    {
                        // first all-empty row below the header
                        var row = used.Row + r + 1;
                        while (row <= SheetSizes.LastRow && app.WorksheetFunction.CountA(ws.Rows[row]) > 0) row++; // bounded by the real grid
                        if (row > SheetSizes.LastRow) throw new InvalidOperationException("the input block reaches the last worksheet row");
                        return (Excel.Range)ws.Cells[row, used.Column + c + 1];
                    }
        }
        // Otherwise the input goes in the first row under the used range. For a used range of
        // A1:C10 that is B11.
        var down = used.Row + used.Rows.Count;
        // An empty sheet still reports A1 as its used range, so the input goes to row 1 at B1.
        if (app.WorksheetFunction.CountA(used) == 0) down = used.Row; // an empty sheet's placeholder range
        if (down > SheetSizes.LastRow)
            throw new InvalidOperationException("no row below the used range");
        return (Excel.Range)ws.Cells[down, Math.Min(used.Column + 1, SheetSizes.LastCol)];
    }

    /// <summary>An Excel name from the driver label: "Inflation" becomes Input_Inflation.</summary>
    static string UniqueName(Excel.Workbook wb, string label)
    {
        // Only ASCII letters, digits and underscores are kept, and every other character becomes
        // an underscore. "Net margin %" gives Input_Net_margin__.
        var baseName = "Input_" + new string(label.Select(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' ? c : '_').ToArray());
        if (baseName.Length > 220) baseName = baseName.Substring(0, 220);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each live name key is split by LinkedNames.Split, and only its last out part is compared
        // against candidates.
        foreach (var key in NameDelete.LiveByName(wb).Keys) { LinkedNames.Split(key, out _, out var h); used.Add(h); }
        var name = baseName;
        var n = 2;
        // Taken names get _2, _3 and so on appended until a free name is found, compared
        // case-insensitively.
        while (used.Contains(name))
            name = baseName + "_" + n++;
        return name;
    }

    /// <summary>"Smart Highlight", created once in the workbook so the input's style is there wherever it opens.</summary>
    internal static void EnsureInputStyle(Excel.Workbook wb, WriteTx tx) => SmartStyles.EnsureStyle(wb, "Smart Highlight", tx);

    /// <summary>The cell's named cell style, or null when it cannot be read.</summary>
    internal static string? StyleName(Excel.Range cell)
    {
        try
        {
            // Any COM failure while reading the style returns null instead of throwing.
            return Late.TryGet(cell.Style, "Name", out var v) == LateOutcome.Ok ? v as string : null;
        }
        catch { return null; }
    }

    /// <summary>One cell the user picks on a worksheet of the given workbook.</summary>
    internal static Excel.Range PickCell(Excel.Application app, Excel.Workbook wb, string prompt, string title, string book = "the checked workbook")
    {
        // Type 8 makes the input box return a Range. A cancel returns a non-Range value and
        // throws.
        if (app.InputBox(prompt, title, Type: 8) is not Excel.Range range) throw new InvalidOperationException("no input cell picked"); // cell picker
        var count = range.CountLarge;
        // CountLarge reads as a double or an int. Anything else is refused before the count is
        // compared.
        if (count is not double && count is not int) throw new InvalidOperationException("the picked range could not be measured");
        if (Convert.ToDouble(range.CountLarge, System.Globalization.CultureInfo.InvariantCulture) != 1) throw new InvalidOperationException("pick one cell");
        // The range's worksheet parent is compared with wb through XBook.SameBook, so a cell in
        // another open workbook is refused.
        if (!XBook.SameBook((Excel.Workbook)range.Worksheet.Parent, wb)) throw new InvalidOperationException("pick a cell in " + book);
        return range;
    }
}
