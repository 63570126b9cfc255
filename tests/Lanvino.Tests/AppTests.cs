using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino.Tests
{
    public class AppTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        /// <summary>
        /// HorizontalAlignment comes back as an object, so it is converted to the XlHAlign number:
        /// 7 is centre across selection and 1 is general.
        /// </summary>
        static int Align(string cell) => Convert.ToInt32(X.Cell(cell).HorizontalAlignment);

        [Fact]
        public void CentreAcrossCentresWithoutMergingAndASecondPressTakesItOff()
        {
            X.Book(("Sheet1!A1", "Revenue bridge"));
            X.Select("Sheet1!A1:D1");
            X.Run("centre_across");
            // The first and last cells of A1:D1 both carry 7, so the alignment spans the whole
            // selection, and the next check shows it is done without merging.
            Assert.Equal(7, Align("Sheet1!A1"));
            Assert.Equal(7, Align("Sheet1!D1"));
            Assert.False((bool)X.Cell("Sheet1!A1").MergeCells);
            // A second press on the same selection toggles the alignment off, back to 1.
            X.Run("centre_across");
            Assert.Equal(1, Align("Sheet1!A1"));
            Assert.Contains("taken off", X.Status);
        }

        [Fact]
        public void TrueFalsePaintsGoodAndBadRulesAndASecondPressRemovesThem()
        {
            // "=1=1" evaluates TRUE and "=1=2" FALSE, giving one cell for each rule.
            X.Book(("Sheet1!A1", "=1=1"), ("Sheet1!A2", "=1=2"));
            X.Select("Sheet1!A1:A2");
            X.Run("true_false");
            var fcs = X.Cell("Sheet1!A1:A2").FormatConditions;
            Assert.Equal(2, fcs.Count);
            var colours = Enumerable.Range(1, 2).Select(i => Convert.ToInt32(((Excel.FormatCondition)fcs[i]).Interior.Color)).ToList();
            // Format conditions are indexed from 1, and the good fill must come before the bad
            // one.
            Assert.Equal(new[] { TrueFalse.GoodFill, TrueFalse.BadFill }, colours);
            X.Run("true_false");
            Assert.Equal(0, X.Cell("Sheet1!A1:A2").FormatConditions.Count);
            Assert.Contains("taken off", X.Status);
        }

        [Fact]
        public void TrueFalseTakenOffPartOfARangeKeepsTheRestAndUndoPutsItBack()
        {
            X.Book(("Sheet1!A1", "=1=1"));
            // The rules are painted over A1:A4 although only A1 holds a value; pressing again on
            // A2 alone removes them from that cell only.
            X.Select("Sheet1!A1:A4");
            X.Run("true_false");
            X.Select("Sheet1!A2");
            X.Run("true_false");
            Assert.Equal(0, X.Cell("Sheet1!A2").FormatConditions.Count);
            var kept = (Excel.FormatCondition)X.Cell("Sheet1!A4").FormatConditions[1];
            // The kept condition's AppliesTo now skips A2 and reads $A$1,$A$3:$A$4; spaces are
            // dropped before comparing.
            Assert.Equal("$A$1,$A$3:$A$4", kept.AppliesTo.get_Address().Replace(" ", ""));
            X.Run("undo_paint");
            // undo_paint reverses the partial removal, so A2 has both conditions again.
            Assert.Equal(2, X.Cell("Sheet1!A2").FormatConditions.Count);
        }

        [Fact]
        public void QuickStylesInstallTheStylesAndTheStyleListAppliesOneThatTheKeyRepeats()
        {
            var wb = X.Book(("Sheet1!A1", 1200), ("Sheet1!A2", 300));
            X.Run("smart_styles_install");
            Assert.Equal("Smart Total", ((Excel.Style)wb.Styles["Smart Total"]).Name);
            Assert.Contains("12 of 12 styles created", X.Status);
            X.Select("Sheet1!A1");
            // The prompt's answer is queued before Pick opens prompt.html; Pick turns the value 10
            // into a style name, here Smart Total.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":10}");
            var picked = SmartStyles.Pick("Style List", false, out var error);
            Assert.Null(error);
            Assert.Equal("Smart Total", picked);
            // Wrapped in SelfWrite, as AddInHost.Run wraps every command body.
            using (ShadowRecorder.SelfWrite()) SmartStyles.Apply(picked);
            X.Select("Sheet1!A2");
            // No prompt answer is queued here, so smart_style_apply repeats the style last
            // applied.
            X.Run("smart_style_apply");
            Assert.Equal("Smart Total", ((Excel.Style)X.Cell("Sheet1!A2").Style).Name);
            Assert.True((bool)X.Cell("Sheet1!A2").Font.Bold);
        }

        [Fact]
        public void PageFormatLaysOutTheSheetAndTabTitleWritesTheTabNameFormula()
        {
            X.Book(("Model!D4", 1));
            X.Select("Model!D4");
            X.Run("page_format");
            // The precision argument of 1 rounds both widths to one decimal place before
            // comparing.
            Assert.Equal(3.0, Convert.ToDouble(((Excel.Range)X.Cell("Model!A1").EntireColumn).ColumnWidth), 1);
            Assert.Contains("CELL(\"filename\"", (string)X.Cell("Model!C1").Formula);
            Assert.False(X.App.ActiveWindow.DisplayGridlines);
            X.Select("Model!F6");
            X.Run("page_heading");
            // The heading formula written into the selected F6 reads CELL("filename") of G6.
            Assert.Contains("TEXTAFTER(CELL(\"filename\",G6)", (string)X.Cell("Model!F6").Formula);
        }

        [Fact]
        public void HeadersPromptWritesTheTypedFieldsToEverySheet()
        {
            var wb = X.Book(("Inputs!A1", 1), ("Model!A1", 2));
            // The answer holds all three fields with overwrite true, so each sheet's left header
            // gets the client and the centre header the project.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":{\"values\":{\"Client\":\"Acme Ltd\",\"Project\":\"Falcon\",\"Revision\":\"R2\"},\"overwrite\":true}}");
            X.Run("header_sync");
            foreach (Excel.Worksheet ws in wb.Worksheets)
            {
                Assert.Contains("Acme Ltd", ws.PageSetup.LeftHeader);
                Assert.Contains("Falcon", ws.PageSetup.CenterHeader);
            }
        }

        [Fact]
        public void HeadersKeepANumberLikeFieldAsTypedInItsCell()
        {
            var wb = X.Book(("Inputs!A1", "Revision"), ("Model!A1", 2));
            // Revision is a named cell, so the header command writes the typed field into
            // Inputs!B1 as well as the headers.
            wb.Names.Add("Revision", "=Inputs!$B$1");
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":{\"values\":{\"Client\":\"Acme\",\"Project\":\"Kite\",\"Revision\":\"007\"},\"overwrite\":true}}");
            X.Run("header_sync");
            // Text reads "007", so the field was stored as typed and not turned into the number 7.
            Assert.Equal("007", X.Cell("Inputs!B1").Text);
            Assert.Contains("007", ((Excel.Worksheet)wb.Worksheets["Model"]).PageSetup.RightHeader);
        }

        [Fact]
        public void HeadersKeepAHandTypedHeaderUnlessToldAndAnIncompleteAnswerWritesNothing()
        {
            var wb = X.Book(("Inputs!A1", 1), ("Model!A1", 2));
            var model = (Excel.Worksheet)wb.Worksheets["Model"];
            var inputs = (Excel.Worksheet)wb.Worksheets["Inputs"];
            model.PageSetup.LeftHeader = "Draft - do not send";
            // This answer lacks Revision and is refused whole: the status says so and even the
            // blank Inputs header stays empty.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":{\"values\":{\"Client\":\"Acme\",\"Project\":\"Kite\"},\"overwrite\":true}}");
            X.Run("header_sync");
            Assert.Contains("answer could not be read", X.Status);
            Assert.Equal("", inputs.PageSetup.LeftHeader);
            // With overwrite false, Model's hand-typed left header is kept while Inputs, whose
            // header was empty, gets Acme.
            Browser.QueueReply("prompt.html", "{\"type\":\"ok\",\"value\":{\"values\":{\"Client\":\"Acme\",\"Project\":\"Kite\",\"Revision\":\"R1\"},\"overwrite\":false}}");
            X.Run("header_sync");
            Assert.Equal("Draft - do not send", model.PageSetup.LeftHeader);
            Assert.Equal("Acme", inputs.PageSetup.LeftHeader);
        }

        [Fact]
        public void UndoAndRedoReverseTheAddInsEditAndTheUsersTypedEdit()
        {
            X.Book(("Sheet1!A1", "Title"), ("Sheet1!B3", 10));
            X.Select("Sheet1!A1:C1");
            X.Run("centre_across");
            X.Run("undo_paint");
            Assert.Equal(1, Align("Sheet1!A1"));
            X.Run("redo_paint");
            Assert.Equal(7, Align("Sheet1!A1"));

            X.Select("Sheet1!B3");
            // The value is set directly rather than through Run, as a user's typed edit would be;
            // Settle lets the add-in record it before undo.
            X.Cell("Sheet1!B3").Value2 = 25;
            AddInHost.Settle();
            X.Run("undo_paint");
            // Excel returns numbers in Value2 as doubles, hence 10.0.
            Assert.Equal(10.0, X.Cell("Sheet1!B3").Value2);
            X.Run("redo_paint");
            Assert.Equal(25.0, X.Cell("Sheet1!B3").Value2);
            X.Run("shadow_coverage");
            Assert.Contains("can unwind", X.Status);
        }

        [Fact]
        public void ATypedEditAfterFormattingPastTheDataIsStillRecordedAndUndone()
        {
            X.Book(("Sheet1!A1", 1), ("Sheet1!B3", 10), ("Sheet1!C5", 2));
            X.Select("Sheet1!A1");
            // F9 lies beyond the data, which ends at C5; the typed edit in B3 after this
            // formatting must still be recorded.
            X.Cell("Sheet1!F9").Interior.Color = 255;
            X.Select("Sheet1!B3");
            X.Cell("Sheet1!B3").Value2 = 25;
            AddInHost.Settle();
            X.Run("undo_paint");
            Assert.Equal(10.0, X.Cell("Sheet1!B3").Value2);
        }

        [Fact]
        public void CtrlZIsArmedForAPaintAndUndoesIt()
        {
            var wb = X.Book(("S!A1", 5), ("S!B1", "=A1*2"));
            X.Select("S!A1");
            X.Run("formula_map");
            Assert.Equal("Formula Map", Painting.FeatureOn(wb, (Excel.Worksheet)wb.Worksheets["S"]));
            // After a paint, Excel's Ctrl+Z macro is set to the add-in's undo macro; StartsWith
            // allows more text after the macro name.
            Assert.StartsWith(ActionHistory.UndoKeyMacro, X.App.Undo.Macro);
            Assert.True(X.App.Press("^z"));
            AddInHost.Settle();
            Assert.Null(Painting.FeatureOn(wb, (Excel.Worksheet)wb.Worksheets["S"]));
        }

        /// <summary>
        /// ready is queued first, standing in for the page script that posts it on load. With close
        /// false the commit leaves the window open, so a cancel reply is queued to shut it.
        /// </summary>
        static void CommitSettings(string keysJson, bool close = true)
        {
            AddInHost.PageReady("settings.html");
            Browser.QueueReply("settings.html", "{\"type\":\"commit\",\"close\":" + (close ? "true" : "false") + ",\"keys\":" + keysJson + "}");
            if (!close) Browser.QueueReply("settings.html", "{\"type\":\"cancel\"}");
            X.Run("settings");
        }

        [Fact]
        public void SettingsCommitSavesTheFileAndRebindsTheKey()
        {
            CommitSettings("{\"centre_across\":\"^+q\"}");
            Assert.Contains("\"centre_across\"", File.ReadAllText(Settings.Path_));
            Assert.Equal("LanvinoCentreAcross", X.App.Keys["^+q"]);
            // An empty key removes centre_across from the settings file and unbinds ^+q, leaving
            // it absent or mapped to an empty macro name.
            CommitSettings("{\"centre_across\":\"\"}");
            Assert.DoesNotContain("\"centre_across\"", File.ReadAllText(Settings.Path_));
            Assert.False(X.App.Keys.TryGetValue("^+q", out var m) && m.Length > 0);
        }

        [Fact]
        public void SettingsRefusesCtrlZAndAClashWholesaleAndSavesNothing()
        {
            // An empty commit gives a baseline file to compare after the refused commits.
            CommitSettings("{}");
            var before = File.ReadAllText(Settings.Path_);
            CommitSettings("{\"centre_across\":\"^z\"}", close: false);
            Assert.Contains(X.Posted, p => p.Contains("\"refused\"") && p.Contains("stay Excel"));
            // ^+s is already bound to LanvinoSettings, so giving it to centre_across clashes. The
            // whole commit is refused, which is why ^+k for true_false is not bound either.
            CommitSettings("{\"centre_across\":\"^+s\",\"true_false\":\"^+k\"}", close: false);
            Assert.Contains(X.Posted, p => p.Contains("\"refused\"") && p.Contains("Centre Across"));
            Assert.Equal(before, File.ReadAllText(Settings.Path_));
            Assert.False(X.App.Keys.ContainsKey("^+k"));
            Assert.Equal("LanvinoSettings", X.App.Keys["^+s"]);
        }

        [Fact]
        public void GotoTabActivatesTheCymelorRibbonTab()
        {
            X.Run("goto_lanvino_tab");
            Assert.Equal("ActivateTab lanvinoTab", X.AddIn.Invalidations.Last());
        }

        [Fact]
        public void LicenceGateRefusesALicensedPressAndAnUnverifiedPasscodeIsNotSaved()
        {
            X.Book(("Sheet1!A1", "x"));
            X.Select("Sheet1!A1:B1");
            // A ribbon press goes through the licence gate; with no licence it is refused, so A1
            // keeps alignment 1.
            X.AddIn.Press("centreAcross");
            AddInHost.Settle();
            Assert.Equal(1, Align("Sheet1!A1"));
            Assert.Contains("not licensed", X.Status);
            // X.Run goes behind the gate and centres A1; the LanvinoUndo macro, run as Excel runs
            // a macro, still reverses that edit.
            X.Run("centre_across");
            X.AddIn.Run("LanvinoUndo");
            AddInHost.Settle();
            Assert.Equal(1, Align("Sheet1!A1"));

            // A passcode of the form payload.signature whose signature is not a real one; the log
            // must show it was not taken and no licence file may be written.
            string forged = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"email\":\"a@b.example\",\"exp\":\"2099-01-01\"}")) + "." + Convert.ToBase64String(new byte[64]);
            AddInHost.PageReady("about.html");
            Browser.QueueReply("about.html", "{\"type\":\"passcode\",\"text\":\"" + forged + "\"}");
            // close is queued after the passcode so the About window shuts and the press returns.
            Browser.QueueReply("about.html", "{\"type\":\"close\"}");
            X.AddIn.Press("requestLicenceBtn");
            AddInHost.Settle();
            Assert.Contains("a passcode was not taken - That passcode did not verify", X.Log);
            Assert.False(File.Exists(Licence.FilePath));
            var about = Licence.AboutForTest(null, "the WebView2 runtime is missing");
            Assert.Contains("not licensed", about[1]);
            Assert.Equal("Settings can't open here: the WebView2 runtime is missing.", about[3]);
        }

        [Fact]
        public void FeedbackBuildsAMailDraftWithTheBuild()
        {
            // FeedbackNoLaunch keeps the mail draft from being opened while the log still records
            // its mailto link; it is reset in finally so later tests see it off.
            Settings.Current.FeedbackNoLaunch = true;
            try { X.Run("feedback"); }
            finally { Settings.Current.FeedbackNoLaunch = false; }
            Assert.Contains("mailto:" + Feedback.Address, X.Log);
            Assert.Contains(Uri.EscapeDataString("cymelor: " + ProductVersion.Current), X.Log);
        }

        [Fact]
        public void AutoOpenMaterialisesThePayloadAndTeardownReleasesTheKeysOnce()
        {
            var cache = Environment.GetEnvironmentVariable("LANVINO_CACHE_ROOT");
            Assert.Single(Directory.GetFiles(cache, "lanvino_core.dll", SearchOption.AllDirectories));
            Assert.Single(Directory.GetFiles(cache, "settings.html", SearchOption.AllDirectories));
            Assert.Single(Directory.GetFiles(cache, "WebView2Loader.dll", SearchOption.AllDirectories));
            Assert.DoesNotContain("Payload carries no WebView2Loader.dll", X.Log);
            Assert.NotEqual("?", NativeCore.Version());
            Assert.Equal("LanvinoSettings", X.App.Keys["^+s"]);
            // Counts the teardown lines in the whole log, so the checks below compare against the
            // count taken before.
            int Teardowns() => Regex.Matches(X.Log, "Teardown: .* - hooks, timers and events off").Count;
            int from = Teardowns();
            try
            {
                X.AddIn.AutoClose();
                Assert.False(X.App.Keys.ContainsKey("^+s"));
                // AutoClose has already released the keys; the shutdown after it must add exactly
                // one teardown line, not a second.
                X.AddIn.BeginShutdown();
                Assert.Equal(from + 1, Teardowns());
                // A fresh AutoOpen followed by shutdown adds the second teardown, logged with the
                // Excel-is-exiting reason.
                new Lanvino.AddIn().AutoOpen();
                X.AddIn.BeginShutdown();
                Assert.Contains("Teardown: Excel is exiting (OnBeginShutdown)", X.Log);
                Assert.Equal(from + 2, Teardowns());
            }
            finally { new Lanvino.AddIn().AutoOpen(); AddInHost.Settle(); }
            Assert.Equal("LanvinoSettings", X.App.Keys["^+s"]);
        }

        [Fact]
        public void HiddenSnapshotProbeReportsTheSheetHashesAndTheTraces()
        {
            X.Book(("Sheet1!A1", 2), ("Sheet1!B1", "=A1*3"));
            var before = JsonDocument.Parse((string)X.AddIn.Run("LanvinoSnapshotProbe", "full", "Sheet1|1|2", ""));
            Assert.True(before.RootElement.GetProperty("sheets").TryGetProperty("Sheet1", out _));
            Assert.Contains("A1", before.RootElement.GetProperty("answers").ToString());
            // Changing B1's formula must change Sheet1's hash in the next sync probe.
            X.Cell("Sheet1!B1").Formula = "=A1*4";
            var after = JsonDocument.Parse((string)X.AddIn.Run("LanvinoSnapshotProbe", "sync", "", ""));
            Assert.NotEqual(before.RootElement.GetProperty("sheets").GetProperty("Sheet1").ToString(), after.RootElement.GetProperty("sheets").GetProperty("Sheet1").ToString());
        }

        [Fact]
        public void ACommandPressedDuringASnapshotSyncIsQueuedAndRunsAfterIt()
        {
            X.Book(("Sheet1!A1", "Title"), ("Sheet1!B2", "=A1"));
            X.Select("Sheet1!A1:C1");
            X.Run("centre_across");
            // The seam presses LanvinoUndo during a snapshot refresh; it reports that the press
            // was dispatched there, the refresh was accepted and no error was raised inside.
            var seam = JsonDocument.Parse((string)X.AddIn.Run("LanvinoRefreshReentrySeam", "LanvinoUndo")).RootElement;
            Assert.True(seam.GetProperty("dispatched_inside").GetBoolean());
            Assert.Equal("accepted", seam.GetProperty("refresh").GetString());
            Assert.Equal(JsonValueKind.Null, seam.GetProperty("inside_error").ValueKind);
            // Only after Settle has the queued undo run, returning A1 to alignment 1.
            AddInHost.Settle();
            Assert.Equal(1, Align("Sheet1!A1"));
        }
    }
}
