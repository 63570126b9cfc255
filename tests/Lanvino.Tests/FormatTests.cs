/*
 * Drives the format commands through the shared host and checks what each run leaves on one cell:
 * the number format, the font colour or the alignment. Several tests then run undo_paint to show
 * that it takes back only the last run. Every test shares X, so each one first builds its own book
 * and selects its cell before running a command.
 */
using Xunit;

namespace Lanvino.Tests
{
    public class FormatTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        [Fact]
        public void NumberFormatCycleStepsThroughTheHouseFormatsAndUndoes()
        {
            X.Book(("Fmt!B2", 2500000.0));
            X.Select("Fmt!B2");
            // The first cycle step from a General cell gives a thousands separator, negatives in
            // brackets and zero as a dash. The second step scales by a thousand and adds a k
            // suffix, so 2500000 shows as 2,500k.
            X.Run("number_format_cycle");
            Assert.Equal("#,##0;(#,##0);-", X.Cell("Fmt!B2").NumberFormat);
            X.Run("number_format_cycle");
            Assert.Equal("#,##0,\"k\";(#,##0,\"k\");-", X.Cell("Fmt!B2").NumberFormat);
            // Undo takes back only the last cycle step, so the cell returns to the first house
            // format rather than to General.
            X.Run("undo_paint");
            Assert.Equal("#,##0;(#,##0);-", X.Cell("Fmt!B2").NumberFormat);
        }

        [Fact]
        public void PercentAndDateCyclesWriteTheirFormats()
        {
            X.Book(("Fmt!B2", 0.25), ("Fmt!C2", 45000.0));
            X.Select("Fmt!B2");
            X.Run("percent_format_cycle");
            Assert.Equal("0.0%;(0.0%);-", X.Cell("Fmt!B2").NumberFormat);
            X.Select("Fmt!C2");
            X.Run("date_format_cycle");
            Assert.Equal("dd/mm/yyyy", X.Cell("Fmt!C2").NumberFormat);
        }

        [Fact]
        public void DecimalsMoreAndLessChangeThePlaces()
        {
            X.Book(("Fmt!B2", 1.5));
            // The format is set directly so that decimals_more starts from one place. One run
            // gives 0.00, and two runs of decimals_less take it back down to 0.
            X.Cell("Fmt!B2").NumberFormat = "0.0";
            X.Select("Fmt!B2");
            X.Run("decimals_more");
            Assert.Equal("0.00", X.Cell("Fmt!B2").NumberFormat);
            X.Run("decimals_less");
            X.Run("decimals_less");
            Assert.Equal("0", X.Cell("Fmt!B2").NumberFormat);
        }

        [Fact]
        public void FontColourCycleGoesBlueBlackGreenAndUndoes()
        {
            X.Book(("Fmt!B2", 7.0));
            X.Select("Fmt!B2");
            // Color is read in Excel's BGR order, so 0xFF0000 is pure blue and 0x008000 further
            // down is green. The black step is checked through ColorIndex because it is Excel's
            // automatic index, -4105, rather than an RGB value.
            X.Run("font_color_cycle");
            Assert.Equal(0xFF0000, System.Convert.ToInt32(X.Cell("Fmt!B2").Font.Color));
            X.Run("font_color_cycle");
            Assert.Equal(-4105, System.Convert.ToInt32(X.Cell("Fmt!B2").Font.ColorIndex));
            X.Run("font_color_cycle");
            Assert.Equal(0x008000, System.Convert.ToInt32(X.Cell("Fmt!B2").Font.Color));
            // Undo goes back one step, from green to automatic black.
            X.Run("undo_paint");
            Assert.Equal(-4105, System.Convert.ToInt32(X.Cell("Fmt!B2").Font.ColorIndex));
        }

        [Fact]
        public void FontColourCycleAndModelColoursPermanentAreCtrlZSteps()
        {
            X.Book(("Fmt!B2", 7.0));
            X.Select("Fmt!B2");
            X.Run("font_color_cycle");
            // Both the cycle and colour_make_real must say in the status that Ctrl+Z undoes them.
            // The undo of make-real puts A1's font back to Color 0, which is black.
            Assert.Contains("Ctrl+Z undoes", X.Status);
            X.Book(("S!A1", 5.0), ("S!B1", "=A1*2"));
            X.Select("S!A1");
            X.Run("colour_auto");
            X.Run("colour_make_real");
            Assert.Contains("Ctrl+Z undoes it", X.Status);
            X.Run("undo_paint");
            Assert.Equal(0, System.Convert.ToInt32(X.Cell("S!A1").Font.Color));
        }

        [Fact]
        public void FontColourCycleFromAutomaticUndoesToAutomaticBlack()
        {
            X.Book(("Fmt!B2", 7.0));
            // A cell that starts on the automatic colour jumps straight to green. Undo must then
            // restore both the automatic index and a Color of 0.
            X.Cell("Fmt!B2").Font.ColorIndex = -4105;
            X.Select("Fmt!B2");
            X.Run("font_color_cycle");
            Assert.Equal(0x008000, System.Convert.ToInt32(X.Cell("Fmt!B2").Font.Color));
            X.Run("undo_paint");
            Assert.Equal(-4105, System.Convert.ToInt32(X.Cell("Fmt!B2").Font.ColorIndex));
            Assert.Equal(0, System.Convert.ToInt32(X.Cell("Fmt!B2").Font.Color));
        }

        [Fact]
        public void AlignStepsFromGeneralNumberAndUndoes()
        {
            X.Book(("Fmt!B2", 3.0));
            X.Select("Fmt!B2");
            X.Run("align_step_left");
            // These are Excel's alignment constants: -4108 is centre, -4160 is top and -4107 is
            // bottom, the vertical default that undo restores.
            Assert.Equal(-4108, System.Convert.ToInt32(X.Cell("Fmt!B2").HorizontalAlignment));
            X.Run("align_step_down");
            Assert.Equal(-4160, System.Convert.ToInt32(X.Cell("Fmt!B2").VerticalAlignment));
            X.Run("undo_paint");
            Assert.Equal(-4107, System.Convert.ToInt32(X.Cell("Fmt!B2").VerticalAlignment));
        }
    }
}
