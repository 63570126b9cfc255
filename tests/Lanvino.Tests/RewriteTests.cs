/*
 * Drives the add-in's rewrite commands through one shared AddInHost. Each test builds its own book
 * with X.Book and sets a selection. It then runs a command by name with X.Run and reads formulas,
 * values and the status line back through X.Cell and X.Status. Commands that ask a question get
 * their answer queued first, with Browser.QueueReply for prompt.html or in X.App.InputBoxAnswers
 * for an Excel input box. Most tests end by running undo_paint to check that one undo step takes
 * the change back.
 */
using Xunit;
using Microsoft.Web.WebView2.Core;

namespace Lanvino.Tests
{
    public class RewriteTests
    {
        /// <summary>
        /// Static and shared, so every test in the class drives the same host, and a live mode one
        /// test leaves switched on would carry into the next.
        /// </summary>
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>
        /// Lays out a two-by-two table with totals: North 10 and 20, South 5 and 7, row totals D2 =
        /// 30 and D3 = 12, and a Total row B4 = 15, C4 = 27, D4 = 42. The checks in the next test
        /// are worked against these sums.
        /// </summary>
        static void Table()
        {
            X.Book(("S!B1", "Q1"), ("S!C1", "Q2"), ("S!D1", "Total"), ("S!A2", "North"), ("S!B2", 10), ("S!C2", 20), ("S!D2", "=SUM(B2:C2)"),
                ("S!A3", "South"), ("S!B3", 5), ("S!C3", 7), ("S!D3", "=SUM(B3:C3)"), ("S!A4", "Total"), ("S!B4", "=SUM(B2:B3)"), ("S!C4", "=SUM(C2:C3)"), ("S!D4", "=SUM(D2:D3)"));
        }

        [Fact]
        public void InsertChecksWritesCastAndCrossCastBesideTheTable()
        {
            Table();
            // The selection covers the headings and totals as well, and the checks land one column
            // to the right (E) and one row below (row 5).
            X.Cell("S!A1:D4").Select();
            X.Run("insert_checks");
            // Row check: the total's own sum minus the total, 30 - 30 = 0.
            Assert.Equal("=SUM(B2:C2)-D2", X.Cell("S!E2").Formula);
            // Column check in row 5: C2 + C3 = 27 minus C4 = 27.
            Assert.Equal("=SUM(C2:C3)-C4", X.Cell("S!C5").Formula);
            // Cross-cast in the corner: the sum of the row totals, 30 + 12 = 42, less the sum of
            // the column totals, 15 + 27 = 42, which gives 0.
            Assert.Equal("=SUM(D2:D3)-SUM(B4:C4)", X.Cell("S!E5").Formula);
            Assert.Equal(0.0, X.Cell("S!E5").Value2);
            // One undo removes every check that was written, so E2 is empty again.
            X.Run("undo_paint");
            Assert.Null(X.Cell("S!E2").Value2);
        }

        [Fact]
        public void InsertChecksRefusesWhenACheckCellIsTaken()
        {
            Table();
            // E3 is one of the row-check cells, so the command has a taken cell to refuse on.
            X.Cell("S!E3").Value2 = "note";
            X.Cell("S!A1:D4").Select();
            X.Run("insert_checks");
            Assert.Contains("must be empty", X.Status);
            // Neither the free row-check cell E2 nor the column-check cell B5 was written, so the
            // refusal covers the whole insert.
            Assert.Null(X.Cell("S!E2").Value2);
            Assert.Null(X.Cell("S!B5").Value2);
        }

        [Fact]
        public void FlipSignNegatesWrapsUnwrapsAndUndoes()
        {
            X.Book(("S!A1", 5), ("S!A2", "=B1*2"), ("S!B1", 3));
            // A constant and a formula are selected together, which shows both ways a sign is
            // flipped.
            X.Cell("S!A1:A2").Select();
            X.Run("flip_sign");
            // A typed number is negated in place: 5 becomes -5.
            Assert.Equal(-5.0, X.Cell("S!A1").Value2);
            // A formula is wrapped as =-(...) rather than edited inside, and with B1 = 3 that is
            // -(3*2) = -6.
            Assert.Equal("=-(B1*2)", X.Cell("S!A2").Formula);
            Assert.Equal(-6.0, X.Cell("S!A2").Value2);
            X.Run("flip_sign");
            // Flipping an already wrapped formula unwraps it instead of wrapping it a second time.
            Assert.Equal("=B1*2", X.Cell("S!A2").Formula);
            // Undo takes back only the second flip, so the state after the first returns: A2
            // wrapped and A1 still -5.
            X.Run("undo_paint");
            Assert.Equal("=-(B1*2)", X.Cell("S!A2").Formula);
            Assert.Equal(-5.0, X.Cell("S!A1").Value2);
        }

        [Fact]
        public void FlipSignPutsBackACellWhoseValueIsNotExactlyNegated()
        {
            // A2 reads A1, which flips too: -(−5*2) is 10 again, not -10, so A2 is put back.
            X.Book(("S!A1", 5), ("S!A2", "=A1*2"));
            X.Cell("S!A1:A2").Select();
            X.Run("flip_sign");
            // The flip is partial: A1 stays negated even though A2 is put back.
            Assert.Equal(-5.0, X.Cell("S!A1").Value2);
            Assert.Equal("=A1*2", X.Cell("S!A2").Formula);
            Assert.Contains("put back", X.Status);
        }

        [Fact]
        public void RescaleWritesThePowerOfTenAndStripScalersTakesItOff()
        {
            // A3 divides by 1000 by hand and lies outside every selection used below, yet
            // strip_scalers still changes it.
            X.Book(("S!A1", 5000), ("S!A2", "=B1*2"), ("S!B1", 3), ("S!A3", "=B1/1000"));
            X.Cell("S!A1:A2").Select();
            X.Run("rescale");
            // A typed 5000 becomes a formula dividing by 10^3, which shows 5000 / 1000 = 5.
            Assert.Equal("=5000/10^3", X.Cell("S!A1").Formula);
            Assert.Equal(5.0, X.Cell("S!A1").Value2);
            // An existing formula is put in parentheses before the divisor is appended, so B1*2 is
            // divided as a whole: (3*2)/1000.
            Assert.Equal("=(B1*2)/10^3", X.Cell("S!A2").Formula);
            // The inverse takes the /10^3 back off the same selection, and a cell that was a typed
            // number returns as that number rather than as =5000.
            X.Run("rescale_inverse");
            Assert.Equal("=B1*2", X.Cell("S!A2").Formula);
            Assert.False((bool)X.Cell("S!A1").HasFormula);
            Assert.Equal(5000.0, X.Cell("S!A1").Value2);
            // Undo restores the rescaled state, giving strip_scalers a /10^3 formula in A1 to work
            // on.
            X.Run("undo_paint");
            Assert.Equal("=5000/10^3", X.Cell("S!A1").Formula);
            // Strip Scalers gives the typed 5000 back too.
            X.Select("S!A1");
            X.Run("strip_scalers");
            Assert.False((bool)X.Cell("S!A1").HasFormula);
            Assert.Equal(5000.0, X.Cell("S!A1").Value2);
            // A3 was outside the one-cell selection, yet its /1000 is stripped too, leaving =B1,
            // worth 3.
            Assert.Equal("=B1", X.Cell("S!A3").Formula);
            Assert.Equal(3.0, X.Cell("S!A3").Value2);
            // One undo restores both cells the strip changed.
            X.Run("undo_paint");
            Assert.Equal("=B1/1000", X.Cell("S!A3").Formula);
            Assert.Equal("=5000/10^3", X.Cell("S!A1").Formula);
        }

        [Fact]
        public void CopyExactPastesFormulasUnshiftedAndCopyLinkPastesLinks()
        {
            X.Book(("S!A1", 4), ("S!B1", "=A1*2"));
            // A1 is a constant and B1 a relative formula, so the paste shows whether references
            // shift.
            X.Cell("S!A1:B1").Select();
            X.Run("copy_exact");
            X.Select("S!A3");
            X.Run("copy_special_paste");
            Assert.Equal(4.0, X.Cell("S!A3").Value2);
            // Pasted two rows down, an ordinary paste would give =A3*2, but the exact paste keeps
            // =A1*2.
            Assert.Equal("=A1*2", X.Cell("S!B3").Formula);
            // Undo removes the pasted cells.
            X.Run("undo_paint");
            Assert.Null(X.Cell("S!B3").Value2);
            X.Select("S!B1");
            X.Run("copy_link");
            X.Select("S!D4");
            X.Run("copy_special_paste");
            // The pattern accepts the link with or without the sheet prefix and $ signs, so it
            // only checks that D4 points at B1. Its value is 4 * 2 = 8.
            Assert.Matches("^=(S!)?\\$?B\\$?1$", (string)X.Cell("S!D4").Formula);
            Assert.Equal(8.0, X.Cell("S!D4").Value2);
            // Into another book the link names the book it reads.
            var src = X.Source();
            // src is taken before X.Book opens the new book, so its Name is the book the link must
            // carry in brackets.
            X.Select("Data!B3");
            X.Run("copy_link");
            X.Book(("T!A1", 1));
            X.Select("T!C2");
            X.Run("copy_special_paste");
            // Regex.Escape keeps any dots or brackets in the book's name from being read as
            // pattern syntax.
            Assert.Matches("^=\\[" + System.Text.RegularExpressions.Regex.Escape(src.Name) + "\\]Data!\\$?B\\$?3$", (string)X.Cell("T!C2").Formula);
            Assert.Equal(4.0, X.Cell("T!C2").Value2);
        }

        [Fact]
        public void OneDriveLinkOnAnUnsavedBookSaysWhyAndCopiesNothing()
        {
            // The book is built and never saved, which is the case the status has to explain.
            X.Book(("S!A1", 4));
            // A yes is queued for the prompt the command opens, and the log assertion below
            // confirms that prompt was answered.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":true}");
            X.Run("copy_onedrive_link");
            Assert.Contains("has not been saved yet", X.Status);
            Assert.Contains("OneDrive Link: prompt (message) answered", X.Log);
        }

        [Fact]
        public void UnfoldMovesThePickedPartIntoAHelperRowAndUndoes()
        {
            X.Book(("S!A1", "Sales"), ("S!B1", 10), ("S!C1", 20), ("S!B2", 3), ("S!C2", 4), ("S!A3", "Result"),
                ("S!B3", "=ROUND(B1*B2,0)+MAX(B1,B2)"), ("S!C3", "=ROUND(C1*C2,0)+MAX(C1,C2)"));
            X.Select("S!B3");
            // The answer 0 picks ROUND(B1*B2,0), as the assertions below show, and leaves
            // MAX(B1,B2) in the result.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":0}");
            X.Run("unfold_helper_row");
            // Afterwards the helper sits in row 3 holding the picked part, and the result has
            // moved to row 4, which reads it. C3 shows the edit on B3 was carried across the row
            // to column C.
            Assert.Equal("=ROUND(C1*C2,0)", X.Cell("S!C3").Formula);
            Assert.Equal("=B3+MAX(B1,B2)", X.Cell("S!B4").Formula);
            // Worked: C4 = ROUND(20*4,0) + MAX(20,4) = 80 + 20 = 100, the same value the original
            // formula gave.
            Assert.Equal(100.0, X.Cell("S!C4").Value2);
            // The helper row's label in A3 names the part it holds.
            Assert.Contains("ROUND(B1*B2,0)", (string)X.Cell("S!A3").Value2);
            // One undo removes the helper row and puts the original formula back in B3.
            X.Run("undo_paint");
            Assert.Equal("=ROUND(B1*B2,0)+MAX(B1,B2)", X.Cell("S!B3").Formula);
            Assert.Null(X.Cell("S!B4").Value2);
        }

        [Fact]
        public void SmartAnchorLocksATypedNumberOffTheRowAndColumn()
        {
            // The rate in D1 is on a different row and column from B2, so both parts of its
            // reference must be locked to survive a copy either way.
            X.Book(("S!D1", 0.1), ("S!A2", 1), ("S!B2", "=A2*D1"));
            X.Select("S!B2");
            X.Run("smart_anchor_now");
            Assert.Equal("=A2*$D$1", X.Cell("S!B2").Formula);
            X.Run("undo_paint");
            Assert.Equal("=A2*D1", X.Cell("S!B2").Formula);
        }

        [Fact]
        public void SmartAnchorReadsTheWayTheDataRunsAndCountsTheCellsItLocks()
        {
            // B3 reads the rate above it beside amounts running down; E3 is a table's corner under number headers;
            // nothing beside J3 shows a way, so both are offered and the press takes across.
            X.Book(("S!B1", 0.1), ("S!A3", 100), ("S!A4", 200), ("S!B3", "=A3*B1"),
                ("S!E2", 1), ("S!F2", 2), ("S!D3", 10), ("S!D4", 20), ("S!E3", "=D3*E2"),
                ("S!J1", 2), ("S!H3", 5), ("S!J3", "=H3*J1"));
            // The selection spans the three formulas and the empty cells between them, and only
            // the three formulas show in the lock count.
            X.Cell("S!B3:J3").Select();
            X.Run("smart_anchor_now");
            // B3 locks only the row of its rate, B$1, and leaves A3 free so it can follow the
            // amounts down.
            Assert.Equal("=A3*B$1", X.Cell("S!B3").Formula);
            // E3 gets opposite mixed locks, $D3 and E$2, so it can be filled across the headers
            // and down the amounts.
            Assert.Equal("=$D3*E$2", X.Cell("S!E3").Formula);
            // J3 takes the across reading: $H3 stays fixed and J1 stays relative.
            Assert.Equal("=$H3*J1", X.Cell("S!J3").Formula);
            // All three edited formulas are counted, and the status separately says how many had
            // no single direction.
            Assert.Contains("3 cell(s) locked", X.Status);
            Assert.Contains("1 could be copied either way", X.Status);
        }

        [Fact]
        public void SmartAnchorReadsCalculatedAmountsAsLayout()
        {
            // The amounts are formulas, the rates typed: B3 copies both ways like a table of typed amounts.
            X.Book(("S!B1", 0.1), ("S!C1", 0.2), ("Inputs!A1", 100), ("S!A3", "=Inputs!A1"), ("S!A4", "=A3+100"), ("S!B3", "=A3*B1"));
            // Worked: the rates in B1 and C1 run across and the amounts in A3 and A4 run down, so
            // both sides get a mixed lock.
            X.Select("S!B3");
            X.Run("smart_anchor_now");
            Assert.Equal("=$A3*B$1", X.Cell("S!B3").Formula);
        }

        // Live Smart Anchor and Same Edit offer after an entry, but Tab is only taken while their outline shows,
        // and the Windows stand-in refuses DirectComposition: the offer is computed and told, nothing is written.
        [Fact]
        public void LiveSmartAnchorAndSameEditComputeTheirOffersAfterAnEntry()
        {
            X.Book(("S!D1", 0.1), ("S!A1", 1), ("S!B1", 2), ("S!C1", 3), ("S!A2", "=A1*2"), ("S!B2", "=B1*2"), ("S!C2", "=C1*2"));
            // Switches the live mode on. The finally block runs the same command again to switch
            // it off, so a failed assertion cannot leave it on for later tests on the shared host.
            X.Run("smart_anchor");
            try
            {
                // The entry is made with E2 selected, and moving the selection to E3 afterwards is
                // what brings the offer into the status.
                X.Select("S!E2");
                X.Cell("S!E2").Formula = "=A2*D1";
                X.Select("S!E3");
                // The offer shows the fully locked $D$1 and names the cell it is for, with the
                // sheet name quoted.
                Assert.Contains("$D$1", X.Status);
                Assert.Contains("'S'!E2", X.Status);
            }
            finally { X.Run("smart_anchor"); }
            // Same on-then-off pairing for the second live mode.
            X.Run("same_edit");
            try
            {
                X.Select("S!B2");
                // B2 changes from *2 to *3, while A2 and C2 keep the old *2 pattern.
                X.Cell("S!B2").Formula = "=B1*3";
                X.Select("S!B3");
                // The status lists the other cells that share B2's old pattern, and B2 itself is
                // not among them.
                Assert.Contains("also in A2, C2", X.Status);
                X.Run("same_edit_accept");
                Assert.Equal("=C1*2", X.Cell("S!C2").Formula);
            }
            finally { X.Run("same_edit"); }
        }

        [Fact]
        public void HardcodePageTurnsFormulasIntoValuesAfterTheConfirm()
        {
            // T!A1 on another sheet reads S!A2, which shows that only the current sheet is
            // hardcoded.
            X.Book(("S!A1", 2), ("S!A2", "=A1*3"), ("T!A1", "=S!A2+1"));
            X.Select("S!A1");
            // Cancel first: the status says cancelled and the formula stays.
            Browser.QueueReply("prompt.html", "{\"type\":\"cancel\"}");
            X.Run("hardcode_page");
            Assert.Contains("cancelled", X.Status);
            Assert.Equal("=A1*3", X.Cell("S!A2").Formula);
            // A yes turns S!A2 into its value, 2 * 3 = 6.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":true}");
            X.Run("hardcode_page");
            Assert.Equal(6.0, X.Cell("S!A2").Value2);
            Assert.NotEqual(true, X.Cell("S!A2").HasFormula);
            // The other sheet's formula is left alone and still reads the now-fixed cell.
            Assert.Equal("=S!A2+1", X.Cell("T!A1").Formula);
            // One undo brings the formula back.
            X.Run("undo_paint");
            Assert.Equal("=A1*3", X.Cell("S!A2").Formula);
        }

        [Fact]
        public void MoveToInputsMovesTheInputWithItsLabelAndLinksTheOldCell()
        {
            X.Book(("Inputs!A1", "Assumptions"), ("Model!A2", "Growth"), ("Model!B2", 0.05), ("Model!B3", "=B2*2"));
            X.Select("Inputs!A1");
            // Marks Inputs!A1:B20 as the inputs area that the move below sends the input into.
            X.Cell("Inputs!A1:B20").Select();
            X.Run("inputs_area_mark");
            X.Select("Model!B2");
            // Moves the selected input Model!B2 together with the label beside it in A2.
            X.Run("move_to_inputs");
            // The old cell now links to the new place with a fully absolute reference. Replace
            // drops any quotes around the sheet name, so the assertion holds either way.
            Assert.Equal("=Inputs!$B$2", ((string)X.Cell("Model!B2").Formula).Replace("'", ""));
            // The input lands on row 2 of the area, under the heading in A1, with its label beside
            // it in column A.
            Assert.Equal("Growth", X.Cell("Inputs!A2").Value2);
            Assert.Equal(0.05, X.Cell("Inputs!B2").Value2);
            // B3 still works out to 0.05 * 2 = 0.1 through the link.
            Assert.Equal(0.1, X.Cell("Model!B3").Value2);
            // Undo puts the typed value back without the link and empties the new place.
            X.Run("undo_paint");
            Assert.Equal(0.05, X.Cell("Model!B2").Value2);
            Assert.NotEqual(true, X.Cell("Model!B2").HasFormula);
            Assert.Null(X.Cell("Inputs!B2").Value2);
        }

        [Fact]
        public void MoveToInputsPickMovesTheInputToTheCellPickedInExcelsInputBox()
        {
            X.Book(("Inputs!A1", "Assumptions"), ("Model!A2", "Growth"), ("Model!B2", 0.05), ("Model!B3", "=B2*2"));
            X.Select("Model!B2");
            // Queues the range that Excel's InputBox hands back, so the command receives Inputs!D5
            // as the picked target.
            X.App.InputBoxAnswers.Enqueue(X.Cell("Inputs!D5"));
            X.Run("move_to_inputs_pick");
            Assert.Equal("=Inputs!$D$5", ((string)X.Cell("Model!B2").Formula).Replace("'", ""));
            // The label goes one column to the left of the picked cell: C5 for D5.
            Assert.Equal("Growth", X.Cell("Inputs!C5").Value2);
            Assert.Equal(0.05, X.Cell("Inputs!D5").Value2);
        }

        [Fact]
        public void CleanTextCellsStripsSpacesAndTurnsNumberTextIntoNumbersButLeavesRichText()
        {
            X.Book(("S!A1", "  hello  "), ("S!A2", "'1234"), ("S!A3", " rich text "), ("S!B1", "'12"), ("S!B2", 3), ("S!B3", "=SUM(B1:B2)"));
            // Bolds the first three characters of A3, making it rich text, and the assertion below
            // shows that cell keeps its spaces.
            X.Cell("S!A3").get_Characters(1, 3).Font.Bold = true;
            // C9 is empty and away from the data, yet A1 and B1 change, so clear_deadspace reaches
            // cells outside the selection.
            X.Select("S!C9");
            X.Run("clear_deadspace");
            Assert.Equal("hello", X.Cell("S!A1").Value2);
            Assert.Equal(" rich text ", X.Cell("S!A3").Value2);
            // clear_deadspace also turns the apostrophe text '12 into the number 12.
            Assert.Equal(12.0, X.Cell("S!B1").Value2);
            // clean_numbers then runs on a selection that holds A2.
            X.Cell("S!A1:A3").Select();
            AddInHost.Settle();
            X.Run("clean_numbers");
            // '1234 becomes the number 1234.
            Assert.Equal(1234.0, X.Cell("S!A2").Value2);
        }
    }
}
