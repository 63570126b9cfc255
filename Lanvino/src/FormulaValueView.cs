/*
 * Builds a value view of one formula cell by asking the engine to split its formula into pieces
 * and replacing each cell piece with the text Excel shows for that cell. Before the engine request
 * it checks the traced workbook, the sheet, that the address is a single cell and that Excel is
 * not calculating, then syncs the snapshot. The current callback and the cell's formula text are
 * tested again after the reply, for each piece and once more at the end, so a workbook change
 * aborts the view. Reasons and read failures are gathered as facts. Every exception becomes an
 * ok=false "formulaValuesResult" carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class FormulaValueView
    {
        /// <summary>
        /// The current callback returns false once the trace no longer matches the workbook; it is
        /// tested after the sync, before each piece and at the end.
        /// </summary>
        internal static object Read(FormulaValuesMessage request, Func<bool> current)
        {
            int id = request.Id;
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                Excel.Workbook workbook = FocusHighlight.TracedWorkbook(app)
                    ?? throw new InvalidOperationException("The traced workbook is closed");
                string sheetName = request.HomeSheet;
                string a1 = request.HomeA1;
                Excel.Worksheet sheet = Evaluator.FindSheet(app, sheetName)
                    ?? throw new InvalidOperationException("The formula sheet is unavailable");
                Excel.Range cell = sheet.Range[a1];
                // CountLarge comes back as an object, so it is converted to double; an address
                // such as "A1:B2" counts 4 and is refused.
                if (Convert.ToDouble(cell.CountLarge, CultureInfo.InvariantCulture) != 1d)
                {
                    throw new InvalidOperationException("Choose a single formula cell");
                }
                if (app.CalculationState == Excel.XlCalculationState.xlCalculating)
                {
                    throw new InvalidOperationException("Excel is calculating; try value view again when calculation finishes");
                }
                // The sync runs before the engine request, and current() is tested only after it,
                // so a trace that went stale by then is refused before any engine work.
                SnapshotBuilder.Instance.Sync(workbook);
                if (!current())
                {
                    throw new InvalidOperationException("Workbook changed; refresh the trace");
                }

                string answerJson;
                using (var answer = EngineAsk.Ask(
                    workbook,
                    "formula_values",
                    new
                    {
                        sheet = sheetName,
                        row = cell.Row,
                        col = cell.Column,
                        token = request.Token
                    },
                    false
                ))
                {
                    answerJson = answer.Text;
                }
                Answer<FormulaValuesReply> reply = FormulaValuesReply.Read(answerJson);
                FormulaValuesReply values;
                // When the reply text cannot be parsed, Is yields no values and the parser's
                // reason is shown in the message.
                if (!reply.Is(out values))
                {
                    throw new InvalidOperationException(
                        "The engine's answer could not be read ("
                            + reply.Why + ")"
                    );
                }
                if (!values.Ok)
                {
                    throw new InvalidOperationException(
                        values.Why ?? "The engine gave no value view for this formula"
                    );
                }
                // The engine's formula must equal the cell's formula exactly (ordinal,
                // case-sensitive), so values are never laid against a formula edited since the
                // trace.
                string homeFormula = values.HomeFormula;
                if (!string.Equals(
                    FormulaAccessor.Read(cell) as string,
                    homeFormula,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The formula changed; refresh the trace before showing values"
                    );
                }

                var text = new StringBuilder();
                var facts = new List<string>();
                // Keyed by sheet, row and column, so a cell referenced twice, as in A1+A1, is read
                // from Excel once and shows the same text both times, even when that text is
                // [unreadable].
                var cached = new Dictionary<(string Sheet, int Row, int Col), string>();
                // Pieces the parser could not read are listed in Unread; only their count and the
                // first entry are logged.
                if (values.Unread.Count > 0)
                {
                    Log.Info(
                        $"Value view: {values.Unread.Count:N0} piece(s) of the engine's answer could not be read - "
                            + $"shown as unreadable; the first: {values.Unread[0]}"
                    );
                }
                foreach (ValuePiece piece in values.Pieces)
                {
                    if (!current())
                    {
                        throw new InvalidOperationException("Workbook changed while reading values; refresh the trace");
                    }
                    // A null piece shows as [unreadable] with one shared fact; Distinct at the end
                    // collapses repeats of that fact.
                    if (piece == null)
                    {
                        text.Append("[unreadable]");
                        facts.Add("a piece of the formula could not be read from the engine's answer");
                        continue;
                    }
                    string inline = piece.Text;
                    // Only a piece naming a sheet is treated as a cell reference, and its engine
                    // text is replaced by the cell's shown value; a sheet without both row and
                    // column cannot be located.
                    if (piece.Sheet is string pieceSheet)
                    {
                        if (piece.Row is not int pieceRow || piece.Col is not int pieceCol)
                        {
                            text.Append("[unreadable]");
                            facts.Add(
                                $"{inline}: the engine named its sheet but not its cell"
                            );
                            continue;
                        }
                        var key = (pieceSheet, pieceRow, pieceCol);
                        if (!cached.TryGetValue(key, out string shown))
                        {
                            try
                            {
                                Excel.Worksheet target = Evaluator.FindSheet(app, pieceSheet)
                                    ?? throw new InvalidOperationException("the sheet is unavailable");
                                shown = ReadCell(
                                    app,
                                    (Excel.Range)target.Cells[pieceRow, pieceCol]
                                );
                            }
                            catch (Exception inner)
                            {
                                // A failed cell read does not abort the view: the cell shows
                                // [unreadable] and the error's first line is added to the facts
                                // and logged, with the cell named as, for example, Sheet1!C5 for
                                // row 5, column 3.
                                shown = "[unreadable]";
                                facts.Add(
                                    $"{pieceSheet}!{CellGeometry.ColLetters(pieceCol)}{pieceRow}: {NameDelete.FirstLine(inner.Message)}"
                                );
                                Log.Info(
                                    $"Value view: {pieceSheet}!{CellGeometry.ColLetters(pieceCol)}{pieceRow} could not be read - {NameDelete.FirstLine(inner.Message)}"
                                );
                            }
                            cached[key] = shown;
                        }
                        inline = shown;
                    }
                    // The reason is attached to the shown text, so for a cell piece the fact
                    // begins with Excel's value rather than the engine's text.
                    if (piece.Reason is string pieceReason)
                    {
                        facts.Add($"{inline}: {pieceReason}");
                    }
                    text.Append(inline);
                }
                // The workbook, calculation state and formula can all change while cells are read,
                // so all three are tested again before a result is returned.
                if (!current()
                    || app.CalculationState == Excel.XlCalculationState.xlCalculating
                    || !string.Equals(
                        FormulaAccessor.Read(cell) as string,
                        homeFormula,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Workbook changed while reading values; refresh the trace");
                }

                // Leading spaces and middle dots are stripped from the note, so " · text" becomes
                // "text" before it joins the facts.
                string pendingNote = Commands.PendingCalculationNote(app)
                    .TrimStart(' ', '·')
                    .Trim();
                if (pendingNote.Length > 0)
                {
                    facts.Add(pendingNote);
                }
                // Facts are deduplicated and joined with "; ", so two identical failures appear
                // once.
                return new
                {
                    type = "formulaValuesResult",
                    id,
                    ok = true,
                    text = text.ToString(),
                    why = string.Join("; ", facts.Distinct())
                };
            }
            catch (Exception ex)
            {
                // Every exception, including the checks above, becomes ok=false with empty text
                // and the message as why, under the same id as the request.
                return new
                {
                    type = "formulaValuesResult",
                    id,
                    ok = false,
                    text = "",
                    why = ex.Message
                };
            }
        }

        // Text is quoted as in a formula. Numbers show what Excel displays;
        // a negative gains parentheses unless its display already starts
        // with one. A blank cell reads as [blank].
        private static string ReadCell(Excel.Application app, Excel.Range cell)
        {
            object value = cell.Value2;
            if (value == null)
            {
                return "[blank]";
            }
            if (value is string text)
            {
                // Embedded quotes are doubled, so He said "hi" reads as "He said ""hi""".
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            if (value is bool truth)
            {
                return truth ? "TRUE" : "FALSE";
            }
            // Value2 reports Excel errors as int codes; when CvErrName gives "#ERROR" the cell's
            // displayed text is used instead, if it starts with "#" and is not made only of "#"
            // characters.
            if (value is int error)
            {
                string name = Evaluator.CvErrName(error);
                if (name != "#ERROR")
                {
                    return name;
                }
                if (cell.Text is string shown
                    && shown.Length > 0
                    && shown.StartsWith("#")
                    && !shown.All(c => c == '#'))
                {
                    return shown;
                }
                throw new InvalidOperationException("Excel error text is unavailable");
            }
            if (value is not double number)
            {
                throw new InvalidOperationException("Value is unavailable");
            }
            string formatted = CellDisplay.Of(app, cell)
                ?? throw new InvalidOperationException("Formatted value is unavailable");
            // An empty display is reported as hidden rather than as blank, since the cell does
            // hold a number.
            if (formatted.Length == 0)
            {
                return "[hidden value]";
            }
            return BracketNegative(number, formatted);
        }

        /// <summary>
        /// The sign comes from the value, not the display: -5 shown as "-5" becomes "(-5)", while
        /// -5 shown as "(5)" stays unchanged.
        /// </summary>
        private static string BracketNegative(double d, string shown)
        {
            return d < 0 && !shown.StartsWith("(") ? "(" + shown + ")" : shown;
        }
    }

    internal sealed class FormulaValuesReply
    {
        internal string HomeFormula = "";
        internal List<ValuePiece> Pieces = new List<ValuePiece>();
        internal List<string> Unread = new List<string>();
        internal bool Ok;
        internal string Why;
        internal static Answer<FormulaValuesReply> Read(string json)
        { return ReplyRead.Parse("formula_values", json, Build); }
        internal static Answer<FormulaValuesReply> Read(
            System.Text.Json.JsonElement root
        )
        { return ReplyRead.Parse("formula_values", root, Build); }
        /// <summary>
        /// When the engine reports not ok, only Ok and Why are filled; the formula stays "" and the
        /// pieces list stays empty.
        /// </summary>
        private static FormulaValuesReply Build(System.Text.Json.JsonElement r)
        {
            var reply = new FormulaValuesReply { Ok = ReplyRead.Ok(r, out string why), Why = why };
            if (!reply.Ok) { return reply; }
            reply.HomeFormula = ReplyRead.Str(r, "formula", "");
            reply.Pieces = ReplyRead.Each(
                r, "pieces", "", ValuePiece.Read, reply.Unread);
            return reply;
        }
    }

    internal sealed class ValuePiece
    {
        internal ValuePiece(
            string text,
            string sheet,
            int? row,
            int? col,
            string reason
        )
        {
            Text = text;
            Sheet = sheet;
            Row = row;
            Col = col;
            Reason = reason;
        }
        internal string Text { get; }
        internal string Sheet { get; }
        internal int? Row { get; }
        internal int? Col { get; }
        internal string Reason { get; }
        /// <summary>
        /// Only text goes through Str; sheet, row, col and reason use the optional readers, so a
        /// plain text piece has them null.
        /// </summary>
        internal static ValuePiece Read(System.Text.Json.JsonElement p, string at)
        {
            return new ValuePiece(
                ReplyRead.Str(p, "text", at),
                ReplyRead.OptStr(p, "sheet", at),
                ReplyRead.OptInt(p, "row", at),
                ReplyRead.OptInt(p, "col", at),
                ReplyRead.OptStr(p, "reason", at)
            );
        }
    }
}
