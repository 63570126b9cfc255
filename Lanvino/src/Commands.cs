/*
 * Holds the add-in's Excel command entry points and the trace session state they share. Most
 * commands just pass a token to CommandRegistry. Colour removal, the undo keys and the trace paths
 * do their work here. TraceFromSelection, Retrace, GoBack, DrillIn, DrillOut and CrumbTo each
 * build a TraceTarget and call Run. Run and ShowFollowed first plan a navigation step, then
 * confirm the result is still current, and only then commit the step, the traced book, its accent
 * and the pane notices together. ForgetBooks is handed to Books.Hold and clears every held
 * workbook reference at once.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Everything here is static, so the fields below form one trace session that every command and
    /// pane callback reads and writes.
    /// </summary>
    public static class Commands
    {
        /// <summary>The back/forward/drill-path navigation. A step is alive only while its
        /// workbook still has a live name.</summary>
        static TraceNavigation<TraceTarget> _nav;
        /// <summary>
        /// The Accent1 colour of the last shown trace's workbook, or null when it could not be
        /// read. It is set only in the same commit step as TracedBook and Nav.Commit.
        /// </summary>
        internal static string WorkbookAccent;
        /// <summary>
        /// The workbook of the last shown trace, held as a live reference. TracedWorkbook resolves
        /// its name through LiveName, DrillIn falls back to it, and ForgetBooks nulls it.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.Workbook TracedBook;
        /// <summary>
        /// The target last shown by ShowFollowed. ShowFollowed compares it by reference with the
        /// current target to decide whether to push history. Run does not reset it; ForgetBooks
        /// does.
        /// </summary>
        static TraceTarget _followed;
        /// <summary>
        /// The notices of the last shown trace, waiting for TakeNotices to hand them out once.
        /// </summary>
        static string[] _paneNotices;
        /// <summary>
        /// Built lazily. A step counts as alive while LiveName of its book is non-null. A step with
        /// no book, or whose book Excel reports gone, is dead. A book whose presence is uncertain
        /// still yields a last-seen name or "", so it stays alive.
        /// </summary>
        static TraceNavigation<TraceTarget> Nav => _nav ??= new TraceNavigation<TraceTarget>(
            t => LiveName(t.Book) != null);
        /// <summary>The live trace, or null.</summary>
        static TraceTarget _current => Nav.Current;
        /// <summary>The name of the workbook the last trace belongs to, resolved live; null when it is gone.</summary>
        internal static string TracedWorkbook => LiveName(TracedBook);

        /// <summary>The name a workbook is currently known by: live from Excel, null when Excel
        /// confirms the object gone, else the last name seen (or "").</summary>
        internal static string LiveName(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // A null book gives the same null as a confirmed-gone book, so callers cannot tell the
            // two apart.
            if (wb == null) return null;
            string name = null;
            // HeldRefs.Of runs the read and classifies the outcome. The lambda captures the name,
            // and it is only meaningful in the Here case.
            switch (HeldRefs.Of("a held workbook's name", () => name = wb.Name))
            {
                case HeldRefs.Presence.Here: return name;
                case HeldRefs.Presence.Gone: return null;
                // Neither present nor confirmed gone: fall back to the name XBook last recorded,
                // then to "". The result stays non-null, so callers such as the Nav predicate
                // treat the book as still open.
                default: return XBook.SeenNameOf(wb) ?? "";
            }
        }

        /// <summary>Called after a workbook is saved: when the saved book is the traced one, the
        /// current target and the drill path entries of that book take its current name.</summary>
        internal static void OnWorkbookSaved(Microsoft.Office.Interop.Excel.Workbook saved)
        {
            // This name is read live, after the save, so it already equals the saved book's new
            // name when that book is the traced one.
            var traced = TracedWorkbook;  // null = the target was already gone
            if (traced == null) return;
            string savedName;
            // Reading the saved book's name can fail over COM; any failure abandons the rename
            // without touching navigation.
            try { savedName = saved.Name; }
            catch { return; }
            // The names are compared ordinally, ignoring case, as a cheap first filter before the
            // id check below.
            if (!string.Equals(traced, savedName, StringComparison.OrdinalIgnoreCase)) return;
            // The stored Workbook strings still carry the old name, so entries are matched by the
            // book's id rather than by name.
            string savedId = XBook.IdOf(saved);
            // An entry with no book, or whose id cannot be read, counts as not belonging to the
            // saved book and keeps its old name.
            bool mine(TraceTarget t) { try { return t.Book != null && XBook.IdOf(t.Book) == savedId; } catch { return false; } }
            // Only the current target and the drill path entries are renamed here; Nav.History
            // entries are left as they are.
            if (_current != null && mine(_current)) _current.Workbook = traced;
            foreach (var e in Nav.DrillPath) if (mine(e)) e.Workbook = traced;
            // The explorer session receives the new name as well, so later traces and publications
            // use it.
            ExplorerSession.RenameWorkbook(traced);
        }

        /// <summary>The root cell's number format. Null when there is no live trace or the root
        /// cell cannot be read.</summary>
        internal static string RootNumberFormat()
        {
            // Any COM failure while reading the sheet or cell returns null, the same result as
            // having no trace.
            try
            {
                var current = _current;
                if (current == null) return null;
                // The sheet is looked up by name through the application, not through
                // current.Book.
                Microsoft.Office.Interop.Excel.Worksheet ws = Evaluator.FindSheet(ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application, current.Sheet);
                if (ws == null) return null;
                // Row and Col are 1-based, matching Cells. The `as string` cast turns any
                // non-string NumberFormat value into null.
                return ((Microsoft.Office.Interop.Excel.Range)ws.Cells[current.Row, current.Col]).NumberFormat as string;
            }
            catch { return null; }
        }

        // ---- ribbon triggers: each forwards its token to the command registry ----------------

        /// <summary>Walk the active cell's precedent graph.</summary>
        [ExcelCommand(Name = "LanvinoTracePrecedents")]
        public static void TracePrecedents() => CommandRegistry.Invoke("trace_precedents");

        /// <summary>
        /// The Excel-visible command name in each attribute is what the ribbon or a shortcut calls.
        /// The string passed to Invoke is the registry key. The two need not match, as
        /// LanvinoPasteCopied with copy_special_paste and LanvinoVisualiseHardcoded with
        /// vis_hardcoded show.
        /// </summary>
        [ExcelCommand(Name = "LanvinoTraceDependents")]
        public static void TraceDependents() => CommandRegistry.Invoke("trace_dependents");

        [ExcelCommand(Name = "LanvinoFormulaMap")]
        public static void FormulaMap() => CommandRegistry.Invoke("formula_map");

        [ExcelCommand(Name = "LanvinoTypeMap")]
        public static void TypeMap() => CommandRegistry.Invoke("type_map");

        [ExcelCommand(Name = "LanvinoToggleIteration")]
        public static void ToggleIteration() => CommandRegistry.Invoke("toggle_iteration");

        [ExcelCommand(Name = "LanvinoToggleGridlines")]
        public static void ToggleGridlines() => CommandRegistry.Invoke("toggle_gridlines");

        [ExcelCommand(Name = "LanvinoGridlinesHideWorkbook")]
        public static void GridlinesHideWorkbook() => CommandRegistry.Invoke("gridlines_hide_workbook");

        [ExcelCommand(Name = "LanvinoGridlinesShowWorkbook")]
        public static void GridlinesShowWorkbook() => CommandRegistry.Invoke("gridlines_show_workbook");

        [ExcelCommand(Name = "LanvinoVisualiseFormulas")]
        public static void VisualiseFormulas() => CommandRegistry.Invoke("visualise_formulas");

        [ExcelCommand(Name = "LanvinoVisualiseHardcoded")]
        public static void VisualiseHardcoded() => CommandRegistry.Invoke("vis_hardcoded");

        [ExcelCommand(Name = "LanvinoVisualiseThousands")]
        public static void VisualiseThousands() => CommandRegistry.Invoke("vis_thousands");

        [ExcelCommand(Name = "LanvinoVisualiseTotal")]
        public static void VisualiseTotal() => CommandRegistry.Invoke("vis_total");

        [ExcelCommand(Name = "LanvinoVisualisePlugged")]
        public static void VisualisePlugged() => CommandRegistry.Invoke("vis_plugged");

        [ExcelCommand(Name = "LanvinoVisualiseSign")]
        public static void VisualiseSign() => CommandRegistry.Invoke("vis_sign");

        [ExcelCommand(Name = "LanvinoVisualiseSubtotal")]
        public static void VisualiseSubtotal() => CommandRegistry.Invoke("vis_subtotal");

        [ExcelCommand(Name = "LanvinoVisualiseFallback")]
        public static void VisualiseFallback() => CommandRegistry.Invoke("vis_fallback");

        [ExcelCommand(Name = "LanvinoVisualiseTextNumber")]
        public static void VisualiseTextNumber() => CommandRegistry.Invoke("vis_text_number");

        [ExcelCommand(Name = "LanvinoVisualiseSummed")]
        public static void VisualiseSummed() => CommandRegistry.Invoke("vis_summed");

        /// <summary>
        /// The three group visualise commands use the visg_ token prefix; the single-kind ones
        /// above use vis_.
        /// </summary>
        [ExcelCommand(Name = "LanvinoVisualiseGroupTotals")]
        public static void VisualiseGroupTotalsCmd() => CommandRegistry.Invoke("visg_totals");

        [ExcelCommand(Name = "LanvinoVisualiseGroupHardcodes")]
        public static void VisualiseGroupHardcodesCmd() => CommandRegistry.Invoke("visg_hardcodes");

        [ExcelCommand(Name = "LanvinoVisualiseGroupAdjustments")]
        public static void VisualiseGroupAdjustmentsCmd() => CommandRegistry.Invoke("visg_adjustments");

        [ExcelCommand(Name = "LanvinoTotalsCoverage")]
        public static void TotalsCoverage() => CommandRegistry.Invoke("totals_coverage");

        [ExcelCommand(Name = "LanvinoFindings")]
        public static void Findings() => CommandRegistry.Invoke("findings");

        [ExcelCommand(Name = "LanvinoSendReady")]
        public static void SendReadyTray() => CommandRegistry.Invoke("send_ready");

        [ExcelCommand(Name = "LanvinoScaleSignMap")]
        public static void ScaleSignMap() => CommandRegistry.Invoke("scale_sign_map");

        [ExcelCommand(Name = "LanvinoReachMap")]
        public static void ReachMap() => CommandRegistry.Invoke("reach_map");

        [ExcelCommand(Name = "LanvinoReachMapPrecedents")]
        public static void ReachMapPrecedents() => CommandRegistry.Invoke("reach_map_precedents");

        /// <summary>
        /// Registry token only; what jumping back on the grid means is decided by the handler
        /// registered under grid_jump_back.
        /// </summary>
        [ExcelCommand(Name = "LanvinoGridJumpBack")]
        public static void GridJumpBack() => CommandRegistry.Invoke("grid_jump_back");

        [ExcelCommand(Name = "LanvinoFlipSign")]
        public static void FlipSignCmd() => CommandRegistry.Invoke("flip_sign");

        [ExcelCommand(Name = "LanvinoRescale")]
        public static void RescaleCmd() => CommandRegistry.Invoke("rescale");

        [ExcelCommand(Name = "LanvinoRescaleInverse")]
        public static void RescaleInverseCmd() => CommandRegistry.Invoke("rescale_inverse");

        [ExcelCommand(Name = "LanvinoStripScalersSelection")]
        public static void StripScalersSelectionCmd() => CommandRegistry.Invoke("strip_scalers_selection");

        [ExcelCommand(Name = "LanvinoStripScalers")]
        public static void StripScalersCmd() => CommandRegistry.Invoke("strip_scalers");

        [ExcelCommand(Name = "LanvinoStripScalersWorkbook")]
        public static void StripScalersWorkbookCmd() => CommandRegistry.Invoke("strip_scalers_workbook");

        [ExcelCommand(Name = "LanvinoCopyExact")]
        public static void CopyExactCmd() => CommandRegistry.Invoke("copy_exact");

        [ExcelCommand(Name = "LanvinoCopyLink")]
        public static void CopyLinkCmd() => CommandRegistry.Invoke("copy_link");

        [ExcelCommand(Name = "LanvinoCopyOneDriveLink")]
        public static void CopyOneDriveLinkCmd() => CommandRegistry.Invoke("copy_onedrive_link");

        [ExcelCommand(Name = "LanvinoPasteCopied")]
        public static void PasteCopiedCmd() => CommandRegistry.Invoke("copy_special_paste");

        [ExcelCommand(Name = "LanvinoUnfold")]
        public static void UnfoldCmd() => CommandRegistry.Invoke("unfold_helper_row");

        [ExcelCommand(Name = "LanvinoSmartAnchor")]
        public static void SmartAnchorCmd() => CommandRegistry.Invoke("smart_anchor");

        [ExcelCommand(Name = "LanvinoSmartAnchorNow")]
        public static void SmartAnchorNowCmd() => CommandRegistry.Invoke("smart_anchor_now");

        [ExcelCommand(Name = "LanvinoSmartAnchorAccept")]
        public static void SmartAnchorAcceptCmd() => CommandRegistry.Invoke("smart_anchor_accept");

        [ExcelCommand(Name = "LanvinoSameEdit")]
        public static void SameEditCmd() => CommandRegistry.Invoke("same_edit");

        [ExcelCommand(Name = "LanvinoSameEditAccept")]
        public static void SameEditAcceptCmd() => CommandRegistry.Invoke("same_edit_accept");

        [ExcelCommand(Name = "LanvinoHardcodePage")]
        public static void HardcodePage() => CommandRegistry.Invoke("hardcode_page");

        [ExcelCommand(Name = "LanvinoHardcodeModel")]
        public static void HardcodeModel() => CommandRegistry.Invoke("hardcode_model");

        [ExcelCommand(Name = "LanvinoClearDeadspace")]
        public static void ClearDeadspace() => CommandRegistry.Invoke("clear_deadspace");

        [ExcelCommand(Name = "LanvinoCleanNumbers")]
        public static void CleanNumbers() => CommandRegistry.Invoke("clean_numbers");

        [ExcelCommand(Name = "LanvinoLockFormulas")]
        public static void LockFormulasSheet() => CommandRegistry.Invoke("lock_formulas");

        [ExcelCommand(Name = "LanvinoLockFormulasWorkbook")]
        public static void LockFormulasWorkbook() => CommandRegistry.Invoke("lock_formulas_workbook");

        [ExcelCommand(Name = "LanvinoInsertChecks")]
        public static void InsertChecksTable() => CommandRegistry.Invoke("insert_checks");

        [ExcelCommand(Name = "LanvinoMoveToInputs")]
        public static void MoveToInputsCmd() => CommandRegistry.Invoke("move_to_inputs");

        [ExcelCommand(Name = "LanvinoMoveToInputsPick")]
        public static void MoveToInputsPickCmd() => CommandRegistry.Invoke("move_to_inputs_pick");

        [ExcelCommand(Name = "LanvinoInputsAreaMark")]
        public static void InputsAreaMark() => CommandRegistry.Invoke("inputs_area_mark");

        [ExcelCommand(Name = "LanvinoInputsAreaShow")]
        public static void InputsAreaShow() => CommandRegistry.Invoke("inputs_area_show");

        [ExcelCommand(Name = "LanvinoInputsAreaClear")]
        public static void InputsAreaClear() => CommandRegistry.Invoke("inputs_area_clear");

        [ExcelCommand(Name = "LanvinoManageLinks")]
        public static void ManageLinks() => CommandRegistry.Invoke("manage_links");

        [ExcelCommand(Name = "LanvinoNameDoctor")]
        public static void NameDoctorCmd() => CommandRegistry.Invoke("name_doctor");

        [ExcelCommand(Name = "LanvinoNameDoctorSheet")]
        public static void NameDoctorSheetCmd() => CommandRegistry.Invoke("name_doctor_sheet");

        [ExcelCommand(Name = "LanvinoBreakLinked")]
        public static void BreakLinkedCmd() => CommandRegistry.Invoke("break_linked");

        [ExcelCommand(Name = "LanvinoBreakLinkedWorkbook")]
        public static void BreakLinkedWorkbookCmd() => CommandRegistry.Invoke("break_linked_workbook");

        [ExcelCommand(Name = "LanvinoNameManager")]
        public static void NameManagerCmd() => CommandRegistry.Invoke("name_manager");

        [ExcelCommand(Name = "LanvinoTrim")]
        public static void TrimCmd() => CommandRegistry.Invoke("trim");

        [ExcelCommand(Name = "LanvinoTrimDown")]
        public static void TrimDownCmd() => CommandRegistry.Invoke("trim_down");

        [ExcelCommand(Name = "LanvinoTrimRight")]
        public static void TrimRightCmd() => CommandRegistry.Invoke("trim_right");

        [ExcelCommand(Name = "LanvinoScrubComments")]
        public static void ScrubCommentsCmd() => CommandRegistry.Invoke("scrub_comments");

        [ExcelCommand(Name = "LanvinoScrubCommentsWorkbook")]
        public static void ScrubCommentsWorkbookCmd() => CommandRegistry.Invoke("scrub_comments_workbook");

        [ExcelCommand(Name = "LanvinoUnhideAll")]
        public static void UnhideAllCmd() => CommandRegistry.Invoke("unhide_all");

        [ExcelCommand(Name = "LanvinoUnhideAllWorkbook")]
        public static void UnhideAllWorkbookCmd() => CommandRegistry.Invoke("unhide_all_workbook");

        [ExcelCommand(Name = "LanvinoFeedback")]
        public static void FeedbackCmd() => CommandRegistry.Invoke("feedback");

        [ExcelCommand(Name = "LanvinoGroupsToggle")]
        public static void GroupsToggleCmd() => CommandRegistry.Invoke("groups_toggle");

        [ExcelCommand(Name = "LanvinoGroupsExpandWorkbook")]
        public static void GroupsExpandWorkbookCmd() => CommandRegistry.Invoke("groups_expand_workbook");

        [ExcelCommand(Name = "LanvinoGroupsCollapseWorkbook")]
        public static void GroupsCollapseWorkbookCmd() => CommandRegistry.Invoke("groups_collapse_workbook");

        [ExcelCommand(Name = "LanvinoBreakNames")]
        public static void BreakNamesCmd() => CommandRegistry.Invoke("break_names");

        [ExcelCommand(Name = "LanvinoBreakNamesWorkbook")]
        public static void BreakNamesWorkbookCmd() => CommandRegistry.Invoke("break_names_workbook");

        [ExcelCommand(Name = "LanvinoSafeDelete")]
        public static void SafeDeleteCmd() => CommandRegistry.Invoke("safe_delete");

        [ExcelCommand(Name = "LanvinoClientReadyView")]
        public static void ClientReadyViewCmd() => CommandRegistry.Invoke("client_ready_view");

        [ExcelCommand(Name = "LanvinoSmartStylesInstall")]
        public static void SmartStylesInstall() => CommandRegistry.Invoke("smart_styles_install");

        [ExcelCommand(Name = "LanvinoSmartStyleApply")]
        public static void SmartStyleApply() => CommandRegistry.Invoke("smart_style_apply");

        [ExcelCommand(Name = "LanvinoPageFormat")]
        public static void PageFormatCmd() => CommandRegistry.Invoke("page_format");

        [ExcelCommand(Name = "LanvinoPageHeading")]
        public static void PageHeadingCmd() => CommandRegistry.Invoke("page_heading");

        [ExcelCommand(Name = "LanvinoHeaderSync")]
        public static void HeaderSyncCmd() => CommandRegistry.Invoke("header_sync");

        [ExcelCommand(Name = "LanvinoFooterSync")]
        public static void FooterSyncCmd() => CommandRegistry.Invoke("footer_sync");

        [ExcelCommand(Name = "LanvinoExportClientView")]
        public static void ExportClientViewCmd() => CommandRegistry.Invoke("export_client_view");

        [ExcelCommand(Name = "LanvinoUnfreezePanes")]
        public static void UnfreezePanesCmd() => CommandRegistry.Invoke("unfreeze_panes");

        [ExcelCommand(Name = "LanvinoAutoFreeze")]
        public static void AutoFreezeCmd() => CommandRegistry.Invoke("auto_freeze");

        [ExcelCommand(Name = "LanvinoHidePrintLines")]
        public static void HidePrintLinesCmd() => CommandRegistry.Invoke("hide_print_lines");

        [ExcelCommand(Name = "LanvinoNumberFormatCycle")]
        public static void NumberFormatCycleCmd() => CommandRegistry.Invoke("number_format_cycle");

        [ExcelCommand(Name = "LanvinoPercentFormatCycle")]
        public static void PercentFormatCycleCmd() => CommandRegistry.Invoke("percent_format_cycle");

        [ExcelCommand(Name = "LanvinoFontColorCycle")]
        public static void FontColorCycleCmd() => CommandRegistry.Invoke("font_color_cycle");

        [ExcelCommand(Name = "LanvinoColourAuto")]
        public static void ColourAutoCmd() => CommandRegistry.Invoke("colour_auto");

        [ExcelCommand(Name = "LanvinoExplorerPark")]
        public static void ExplorerParkCmd() => CommandRegistry.Invoke("explorer_park");

        [ExcelCommand(Name = "LanvinoFollowExplorer")]
        public static void FollowExplorerCmd() => CommandRegistry.Invoke("follow_explorer");

        [ExcelCommand(Name = "LanvinoTraceAutoPaint")]
        public static void TraceAutoPaintCmd() => CommandRegistry.Invoke("trace_autopaint");

        [ExcelCommand(Name = "LanvinoTraceLines")]
        public static void TraceLinesCmd() => CommandRegistry.Invoke("trace_lines");

        [ExcelCommand(Name = "LanvinoTraceShowPrecedents")]
        public static void TraceShowPrecedentsCmd() => CommandRegistry.Invoke("trace_show_precedents");

        [ExcelCommand(Name = "LanvinoTraceShowDependents")]
        public static void TraceShowDependentsCmd() => CommandRegistry.Invoke("trace_show_dependents");

        [ExcelCommand(Name = "LanvinoTraceShowConditions")]
        public static void TraceShowConditionsCmd() => CommandRegistry.Invoke("trace_show_conditions");

        [ExcelCommand(Name = "LanvinoTraceHoverCard")]
        public static void TraceHoverCardCmd() => CommandRegistry.Invoke("trace_hover_card");

        [ExcelCommand(Name = "LanvinoTraceSharedRef")]
        public static void TraceSharedRefCmd() => CommandRegistry.Invoke("trace_shared_ref");

        [ExcelCommand(Name = "LanvinoTraceAnchorMarks")]
        public static void TraceAnchorMarksCmd() => CommandRegistry.Invoke("trace_anchor_marks");

        [ExcelCommand(Name = "LanvinoColourAutoWorkbook")]
        public static void ColourAutoWorkbookCmd() => CommandRegistry.Invoke("colour_auto_workbook");

        [ExcelCommand(Name = "LanvinoColourMakeReal")]
        public static void ColourMakeRealCmd() => CommandRegistry.Invoke("colour_make_real");

        [ExcelCommand(Name = "LanvinoColourMakeRealWorkbook")]
        public static void ColourMakeRealWorkbookCmd() => CommandRegistry.Invoke("colour_make_real_workbook");

        [ExcelCommand(Name = "LanvinoColourRemove")]
        public static void ColourRemoveCmd() => CommandRegistry.Invoke("colour_remove");

        [ExcelCommand(Name = "LanvinoColourRemoveWorkbook")]
        public static void ColourRemoveWorkbookCmd() => CommandRegistry.Invoke("colour_remove_workbook");

        [ExcelCommand(Name = "LanvinoColourHardcode")]
        public static void ColourHardcodeCmd() => CommandRegistry.Invoke("colour_hardcode");

        [ExcelCommand(Name = "LanvinoColourFormula")]
        public static void ColourFormulaCmd() => CommandRegistry.Invoke("colour_formula");

        [ExcelCommand(Name = "LanvinoColourLink")]
        public static void ColourLinkCmd() => CommandRegistry.Invoke("colour_link");

        [ExcelCommand(Name = "LanvinoColourLinkBook")]
        public static void ColourLinkBookCmd() => CommandRegistry.Invoke("colour_link_book");

        [ExcelCommand(Name = "LanvinoColourLegend")]
        public static void ColourLegendCmd() => CommandRegistry.Invoke("colour_legend");

        [ExcelCommand(Name = "LanvinoDateFormatCycle")]
        public static void DateFormatCycleCmd() => CommandRegistry.Invoke("date_format_cycle");

        [ExcelCommand(Name = "LanvinoPrevSheet")]
        public static void PrevSheetCmd() => CommandRegistry.Invoke("prev_sheet");

        [ExcelCommand(Name = "LanvinoNextSheet")]
        public static void NextSheetCmd() => CommandRegistry.Invoke("next_sheet");

        [ExcelCommand(Name = "LanvinoHideSheet")]
        public static void HideSheetCmd() => CommandRegistry.Invoke("hide_sheet");

        [ExcelCommand(Name = "LanvinoNewSheet")]
        public static void NewSheetCmd() => CommandRegistry.Invoke("new_sheet");

        /// <summary>
        /// The token here, goto_lanvino_tab, differs in form from the command name, so a search for
        /// one will not find the other.
        /// </summary>
        [ExcelCommand(Name = "LanvinoGotoTab")]
        public static void GotoTabCmd() => CommandRegistry.Invoke("goto_lanvino_tab");

        [ExcelCommand(Name = "LanvinoTrueFalse")]
        public static void TrueFalseCmd() => CommandRegistry.Invoke("true_false");

        [ExcelCommand(Name = "LanvinoAlignLeft")]
        public static void AlignLeftCmd() => CommandRegistry.Invoke("align_step_left");

        [ExcelCommand(Name = "LanvinoAlignRight")]
        public static void AlignRightCmd() => CommandRegistry.Invoke("align_step_right");

        [ExcelCommand(Name = "LanvinoAlignUp")]
        public static void AlignUpCmd() => CommandRegistry.Invoke("align_step_up");

        [ExcelCommand(Name = "LanvinoAlignDown")]
        public static void AlignDownCmd() => CommandRegistry.Invoke("align_step_down");

        [ExcelCommand(Name = "LanvinoCentreAcross")]
        public static void CentreAcrossCmd() => CommandRegistry.Invoke("centre_across");

        [ExcelCommand(Name = "LanvinoDecimalsMore")]
        public static void DecimalsMore() => CommandRegistry.Invoke("decimals_more");

        [ExcelCommand(Name = "LanvinoDecimalsLess")]
        public static void DecimalsLess() => CommandRegistry.Invoke("decimals_less");

        /// <summary>
        /// Two separate tokens cover the colour-removal commands: remove_colors and
        /// remove_colors_sheet. The sheet and workbook implementations follow below as internal
        /// methods.
        /// </summary>
        [ExcelCommand(Name = "LanvinoRemoveColors")]
        public static void RemoveColors() => CommandRegistry.Invoke("remove_colors");

        [ExcelCommand(Name = "LanvinoRemoveColorsSheet")]
        public static void RemoveColorsSheet() => CommandRegistry.Invoke("remove_colors_sheet");

        /// <summary>Remove Colours - this sheet: scrubs the active sheet and sweeps its marks,
        /// recorded as one undoable step.</summary>
        internal static void RemoveColorsSheetImpl()
        {
            // The active sheet can be a chart sheet. The `as Worksheet` cast then yields null, and
            // the no-worksheet message is shown.
            var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            var sheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            var book = sheet?.Parent as Microsoft.Office.Interop.Excel.Workbook;
            if (sheet == null || book == null) { StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet"); return; }
            // Trace Paint is switched off before the undo step opens. Otherwise the colours
            // removed below could be painted straight back; the report then says it was switched
            // off.
            bool switchedOff = SwitchOffAutoPaint();
            // Everything inside the using block becomes one undoable step named by this label.
            // Disposing tx at the end of the block closes it.
            using (var tx = ActionHistory.Begin(app, "Remove All Colours (this sheet)"))
            {
                // ScrubSheet returns false on failure. recorded tells whether there was recorded
                // paint to remove.
                bool scrubbed = Painting.ScrubSheet(book, sheet, out bool recorded);
                // swept is the number of marks or rules removed, runs the number left in place
                // because they could not be read, and partial a sweep that did not finish.
                int swept = Painting.SweepSheet(sheet, out int runs, out bool partial);
                // Attempting is signalled only when something was removed or something failed. A
                // run that found nothing and hit no error skips it.
                if (recorded || swept > 0 || !scrubbed || partial) tx.Attempting();
                // The single sheet is mapped onto the shared report. For example, scrubbed and
                // recorded, 3 swept, 1 unreadable and no partial give paintedSheets 1, rules 3,
                // ruleSheets 1, failures 0, unreadable 1. Failures count scrub failure and partial
                // sweep separately, so the value ranges from 0 to 2.
                StatusBarSafe.SetAndLog(app,
                    SweepReport(recorded && scrubbed ? 1 : 0, swept, swept > 0 ? 1 : 0,
                                (scrubbed ? 0 : 1) + (partial ? 1 : 0), runs) + AutoPaintOffNote(switchedOff));
            }
        }

        /// <summary>Remove Colours - the workbook: the same scrub and sweep over every model
        /// sheet, recorded as one undoable step.</summary>
        internal static void RemoveColorsBookImpl(Microsoft.Office.Interop.Excel.Workbook target = null)
        {
            var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            // An explicit target workbook wins; otherwise the active workbook is cleaned.
            var book = target ?? app.ActiveWorkbook;
            if (book == null) { StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet"); return; }
            bool switchedOff = SwitchOffAutoPaint();
            using (var tx = ActionHistory.Begin(app, "Remove All Colours (this workbook)"))
            {
                // painted counts sheets whose recorded paint was scrubbed. rules totals the marks
                // swept, and ruleSheets counts sheets with at least one swept. failures and
                // unreadable sum every sheet's problems.
                int painted = 0, rules = 0, ruleSheets = 0, failures = 0, unreadable = 0;
                System.Collections.Generic.IReadOnlyList<Microsoft.Office.Interop.Excel.Worksheet> sheets;
                // If the sheet list cannot be built, the loop runs over nothing. One failure is
                // still counted, so the report tells the user that something could not be cleaned.
                try { sheets = ModelSheets.Of(book, false); }
                catch { sheets = System.Array.Empty<Microsoft.Office.Interop.Excel.Worksheet>(); failures++; }
                foreach (var sheet in sheets)
                {
                    bool scrubbed = Painting.ScrubSheet(book, sheet, out bool recorded);
                    int swept = Painting.SweepSheet(sheet, out int runs, out bool partial);
                    unreadable += runs;
                    if (recorded && scrubbed) painted++;
                    if (swept > 0) { rules += swept; ruleSheets++; }
                    // Each sheet can add up to two failures: a failed scrub and a partial sweep.
                    failures += (scrubbed ? 0 : 1) + (partial ? 1 : 0);
                }
                // The same rule as the sheet scope: a clean no-op skips Attempting.
                if (painted > 0 || rules > 0 || failures > 0) tx.Attempting();
                // The fallback text "the workbook" is handed in for ActionScope.NameOf to use. The
                // result ends up inside the report's "(in … only)" tail.
                string scopeTail = ActionScope.NameOf(book, "the workbook");
                StatusBarSafe.SetAndLog(app, SweepReport(painted, rules, ruleSheets, failures, unreadable) + " (in " + scopeTail + " only)" + AutoPaintOffNote(switchedOff));
            }
        }

        /// <summary>Switches Trace Paint off so removed colours are not painted back. Returns
        /// whether this call switched it off.</summary>
        static bool SwitchOffAutoPaint()
        {
            try
            {
                // When it is already off, false is returned, so no switched-off note is appended
                // to the report.
                if (!TraceFollow.IsOn(TraceWay.AutoPaint)) return false;
                TraceFollow.Toggle(TraceWay.AutoPaint);
                // The state is re-read after toggling rather than assumed. True means this call
                // really left it off.
                return !TraceFollow.IsOn(TraceWay.AutoPaint);
            }
            catch (Exception e)
            {
                // A failure is only logged. The caller still goes on removing colours and shows no
                // switched-off note.
                Log.Error("Remove All: Trace Paint could not be switched off", e);
                return false;
            }
        }

        /// <summary>
        /// The note starts with its own separator so it can be appended straight onto a report.
        /// </summary>
        static string AutoPaintOffNote(bool switchedOff) => switchedOff
            ? " · Trace Paint switched off so the colours do not come back (switch it on again to resume)"
            : "";

        /// <summary>One report shape for the sheet and workbook scopes.</summary>
        static string SweepReport(int paintedSheets, int rules, int ruleSheets, int failures, int unreadable = 0)
        {
            string composite;
            // The head depends only on paintedSheets and rules. For example, 2 and 5 with
            // ruleSheets 3 read "colours removed from 2 sheet(s), 5 mark/rule(s) removed from 3
            // sheet(s)". With both zero, the head says nothing was found, even when failures
            // follow.
            if (paintedSheets == 0 && rules == 0) composite = "cymelor: no cymelor colours or marks to remove";
            else if (paintedSheets > 0 && rules > 0)
                composite = string.Format("cymelor: colours removed from {0} sheet(s), ", paintedSheets) + string.Format("{0} mark/rule(s) removed from {1} sheet(s)", rules, ruleSheets);
            else if (paintedSheets > 0) composite = string.Format("cymelor: colours removed from {0} sheet(s)", paintedSheets);
            else composite = string.Format("cymelor: {0} mark/rule(s) removed from {1} sheet(s)", rules, ruleSheets);
            // The failure tail and then the unreadable tail are appended after whichever head was
            // chosen.
            if (failures > 0) composite += " — some could not be cleaned (the log says why) — fix and run again";
            if (unreadable > 0) composite += string.Format(" · {0} rule(s) could not be read and were left in place", unreadable);
            return composite;
        }

        /// <summary>
        /// The ribbon Undo goes through the registry with undo_paint. The two key-bound commands
        /// below reach the same token through UndoKeyPress.
        /// </summary>
        [ExcelCommand(Name = "LanvinoUndo")]
        public static void Undo() => CommandRegistry.Invoke("undo_paint");

        /// <summary>
        /// Two Excel command names share one handler. Each passes its own name, so ActionHistory
        /// can tell which binding fired.
        /// </summary>
        [ExcelCommand(Name = "LanvinoUndoKey")]
        public static void UndoKey() => UndoKeyPress("LanvinoUndoKey");

        [ExcelCommand(Name = "LanvinoUndoKeyB")]
        public static void UndoKeyAlt() => UndoKeyPress("LanvinoUndoKeyB");

        static void UndoKeyPress(string ranAs)
        {
            // UndoKeyRan is asked first, at key-press time. Its answer is captured in repeat and
            // carried into the deferred undo action.
            bool repeat = ActionHistory.UndoKeyRan(ranAs);
            // Dispatch gets the undo_paint token, a label and the action that performs the undo
            // from Excel's side.
            CommandRegistry.Dispatch("undo_paint", "Undo cymelor Paint", () => ActionHistory.UndoFromExcel(ranAs, repeat), null);
        }

        [ExcelCommand(Name = "LanvinoRedo")]
        public static void Redo() => CommandRegistry.Invoke("redo_paint");

        [ExcelCommand(Name = "LanvinoShadowCoverage")]
        public static void ShadowCoverage() => CommandRegistry.Invoke("shadow_coverage");

        [ExcelCommand(Name = "LanvinoLegend")]
        public static void ShowLegend() => CommandRegistry.Invoke("legend");

        [ExcelCommand(Name = "LanvinoSettings")]
        public static void ShowSettings() => CommandRegistry.Invoke("settings");

        [ExcelCommand(Name = "LanvinoRequestLicence")]
        public static void RequestLicence() => CommandRegistry.Invoke("request_licence");

        [ExcelCommand(Name = "LanvinoRoute")]
        public static void RouteCmd() => CommandRegistry.Invoke("route");

        // ---- trace navigation ------------------------------------------------------------

        /// <summary>Redo the current trace in the given direction, keeping the drill path.</summary>
        internal static void Retrace(string direction)
        {
            // Without a current trace there is nothing to redo in another direction.
            if (_current == null) return;
            try
            {
                // A fresh target is built rather than editing _current, because Run overwrites
                // Book and Workbook on the object it is given. push false and PathMode.Keep leave
                // history and drill path as they are.
                Run(new TraceTarget
                {
                    Workbook = _current.Workbook,
                    Book = _current.Book,
                    Sheet = _current.Sheet, Row = _current.Row, Col = _current.Col,
                    R2 = _current.R2, C2 = _current.C2,
                    Direction = direction
                }, false, PathMode.Keep);
            }
            catch (Exception e) { Log.Error("Retrace failed", e); }
        }

        /// <summary>The pane's Back button: pop this session's history and re-trace the trace that
        /// came before, in its own direction.</summary>
        internal static void GoBack()
        {
            // TryBack hands back the earlier target and a history position. n reaches Run as
            // popHistoryFrom, so the pop happens only when the retrace commits.
            if (!Nav.TryBack(out var t, out int n)) return;
            // GoBack catches nothing itself, so a failing Run reaches its caller; DrillOut's own
            // catch covers its call.
            Run(t, false, PathMode.Reset, null, n);
        }

        /// <summary>Drill into a cell or range named by the pane, optionally in a named workbook.
        /// A named workbook that is no longer open, or a missing sheet, is refused in the pane.</summary>
        internal static void DrillIn(string sheet, string a1, string bookId = null)
        {
            // An empty sheet or address is ignored without any notice in the pane.
            if (string.IsNullOrEmpty(sheet) || string.IsNullOrEmpty(a1)) return;
            try
            {
                var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                // A non-empty bookId selects that workbook. Null or "" means the sheet is looked
                // up through the application instead.
                var drillBook = bookId != null && bookId.Length > 0 ? XBook.BookOf(bookId) : null;
                // An id that was given but no longer resolves is refused in the pane, not traced
                // elsewhere.
                if (bookId != null && bookId.Length > 0 && drillBook == null)
                { Log.Info($"Drill in: workbook {bookId} is no longer open"); DrillRefused("The workbook that row names is no longer open"); return; }
                // With a named book, only that book's sheets are searched; otherwise the lookup
                // goes through the application.
                var ws = drillBook != null ? Evaluator.FindSheetIn(drillBook, sheet) : Evaluator.FindSheet(app, sheet);
                if (ws == null)
                { Log.Info($"Drill in: sheet '{sheet}' not found in the {(drillBook == null ? "traced" : "named")} workbook"); DrillRefused("Sheet '" + sheet + "' is not in the " + (drillBook == null ? "traced" : "named") + " workbook any more (closed, renamed or deleted)"); return; }
                // An unparseable address throws here. The catch below turns it into a pane refusal
                // carrying the exception message.
                var range = ws.get_Range(a1);
                // The book is chosen in this order: the named book, then the traced book, then the
                // sheet's own parent. `as` binds tighter than `??`, so only the parent is cast.
                var drillTarget = drillBook ?? TracedBook ?? ws.Parent as Microsoft.Office.Interop.Excel.Workbook;
                // The drill keeps the current trace's direction, or precedents when there is none.
                var t = new TraceTarget
                {
                    Workbook = LiveName(drillTarget) ?? "",
                    Book = drillTarget,
                    Sheet = ws.Name,
                    Row = range.Row, Col = range.Column, Direction = _current?.Direction ?? "precedents"
                };
                // For a multi-cell range the end is inclusive. For example, B2:D5 gives Row 2, Col
                // 2, R2 = 2 + 4 - 1 = 5 and C2 = 2 + 3 - 1 = 4.
                if (range.Rows.Count > 1 || range.Columns.Count > 1)
                {
                    t.R2 = range.Row + range.Rows.Count - 1;
                    t.C2 = range.Column + range.Columns.Count - 1;
                }
                // Push adds a level to the drill path. push false leaves the Back history alone.
                Run(t, false, PathMode.Push);
            }
            catch (Exception e)
            {
                Log.Error($"Drill in {sheet}!{a1} failed", e);
                DrillRefused("Drill in to " + sheet + "!" + a1 + " failed: " + e.Message);
            }
        }

        /// <summary>A refused drill, shown through the pane's own notice.</summary>
        static void DrillRefused(string why)
        {
            // The refusal reuses ShowTrace with an ok=false payload, the same shape the selection
            // trace uses. If even that fails, only the log records it.
            try { PaneManager.Show().ShowTrace(JsonSerializer.Serialize(new { ok = false, error = why }), "cymelor", _current?.Direction ?? "precedents"); }
            catch (Exception e) { Log.Error("Drill in: the refusal could not reach the pane", e); }
        }

        /// <summary>Drill out: re-trace the level above on the drill path, truncating the path to
        /// it; with no level above, fall back to Back.</summary>
        internal static void DrillOut()
        {
            try
            {
                var path = Nav.DrillPath;
                // The last path entry is the current level. For example, a path A, B, C has Count
                // 3, so i = 1 re-traces B and truncates the path to it, dropping C.
                if (path.Count > 1)
                {
                    int i = path.Count - 2;                       // target entry: one level up...
                    Run(path[i], false, PathMode.Keep, i);        // ...which truncates the trail
                    return;
                }
                // At the top level, with one entry or none, Drill out behaves exactly like Back.
                GoBack();
            }
            catch (Exception e) { Log.Error("Drill out failed", e); }
        }

        /// <summary>A breadcrumb pressed in the trace pane: jump to level <paramref name="index"/>
        /// of the drill path. The current level and out-of-range indexes are ignored.</summary>
        internal static void CrumbTo(int index)
        {
            try
            {
                var path = Nav.DrillPath;
                // The last index is the current level and is excluded. With Count 3, only indexes
                // 0 and 1 navigate.
                if (index < 0 || index >= path.Count - 1) return;   // out of range or the current level
                // The jump truncates the drill path to index, so every deeper level disappears
                // once the trace commits.
                Run(path[index], false, PathMode.Keep, index);
            }
            catch (Exception e) { Log.Error("Breadcrumb navigation failed", e); }
        }

        /// <summary>The drill path's breadcrumb chips: one {name, sheet, where} per level, the
        /// name qualified with the sheet when the chip changes sheet.</summary>
        internal static string CrumbsJson()
        {
            try
            {
                var path = Nav.DrillPath;
                // One chip per path level, in path order, serialised as {name, sheet, where}.
                var chips = new List<object>(path.Count);
                string lastSheet = null;
                foreach (var t in path)
                {
                    // where is always the plain address; name adds the sheet only when the chip
                    // changes sheet.
                    string where = A1(t);
                    // The first chip is always qualified, because lastSheet starts null. For
                    // example, Sheet1!B2, Sheet1!C3, Sheet2!A1 give a qualified name, then plain
                    // C3, then a qualified name. A missing range end is passed to Qualify as 0,
                    // and a null result falls back to "where on sheet".
                    string name = lastSheet != null && string.Equals(lastSheet, t.Sheet, StringComparison.OrdinalIgnoreCase)
                        ? where
                        : (NativeCore.Qualify(t.Sheet, t.Row, t.Col, t.R2 ?? 0, t.C2 ?? 0) ?? where + " on " + t.Sheet);
                    chips.Add(new { name, sheet = t.Sheet, where });
                    lastSheet = t.Sheet;
                }
                return JsonSerializer.Serialize(chips);
            }
            catch (Exception e)
            {
                Log.Error("Breadcrumb build failed", e);
                // "[]" keeps the pane's input valid JSON when building fails.
                return "[]";
            }
        }

        /// <summary>A1 address of a target: a range for multi-cell targets.</summary>
        static string A1(TraceTarget t)
        {
            // If either end is missing, the target is treated as a single cell; otherwise start
            // and end are joined with a colon.
            if (t.R2 == null || t.C2 == null) return CellGeometry.A1(t.Row, t.Col);
            return CellGeometry.A1(t.Row, t.Col) + ":" + CellGeometry.A1(t.R2.Value, t.C2.Value);
        }

        /// <summary>The current trace's sheet, or null when there is no trace.</summary>
        internal static string CurrentSheet => _current?.Sheet;

        /// <summary>Where the root cell of a single-cell trace lives; null when there is no trace
        /// or the trace is a range.</summary>
        internal static (string sheet, int row, int col)? RootHome()
        {
            // _current is read once so both checks and the returned tuple describe the same
            // target.
            var t = _current;
            // A range trace has a non-null R2 and no single root cell.
            if (t == null || t.R2 != null) return null;
            return (t.Sheet, t.Row, t.Col);
        }

        // ---- the trace -------------------------------------------------------------------

        /// <summary>Trace the current selection. A multi-area selection traces its first area;
        /// a single merged cell traces its anchor; a range traces its part inside the used range.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void TraceFromSelection(string direction)
        {
            try
            {
                var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                // Protected View is checked first; such a book is refused with a notice in the
                // pane, not traced.
                string pv = XBook.ActiveProtectedView(app);
                if (pv != null)
                {
                    Log.Info($"Trace refused: {pv} is in Protected View");
                    string notice = pv + " is open in Protected View — enable editing to trace it.";
                    PaneManager.Show().ShowTrace(JsonSerializer.Serialize(new { ok = false, error = notice }), "cymelor", direction);
                    return;
                }
                // When the selection is not a range, such as a shape or chart, the cast gives null
                // and the user is asked to select a cell.
                var sel = app.Selection as Microsoft.Office.Interop.Excel.Range;
                var selSheet = sel?.Worksheet;
                var selBook = selSheet?.Parent as Microsoft.Office.Interop.Excel.Workbook;
                if (sel == null || selSheet == null || selBook == null)
                {
                    Log.Info("No worksheet selection — nothing to trace");
                    PaneManager.Show().ShowTrace("{\"ok\":false,\"error\":\"Select a cell in a worksheet first\"}", "cymelor", direction);
                    return;
                }
                // The name is captured now, at trace time. Row and Col are filled in by the cases
                // below.
                var t = new TraceTarget { Workbook = selBook.Name, Book = selBook, Sheet = selSheet.Name, Direction = direction };
                int areaCount = 1;
                // If Areas cannot be read, the selection is assumed to have one area.
                try { areaCount = sel.Areas.Count; } catch { }
                // Areas is 1-based, so Areas[1] is the first area. A multi-area selection adds a
                // note to the status saying how many areas were skipped.
                var basis = areaCount > 1 ? sel.Areas[1] : sel;
                string retraceNote = areaCount > 1 ? string.Format("traced the first of {0} areas", areaCount) : null;
                // A selection that is exactly one merged cell traces the merge's anchor as a
                // single cell, even though it spans several cells.
                var merged = IsOneMergedCell(basis);
                if (merged != null) { t.Row = merged.Row; t.Col = merged.Column; }
                else if (Convert.ToInt64(basis.CountLarge, CultureInfo.InvariantCulture) > 1)
                {
                    // A multi-cell range is clipped to the used range. For example, selecting all
                    // of column C with used range A1:F20 traces C1:C20: Row 1, Col 3, R2 20, C2 3.
                    // If Intersect gives null because there is no overlap, the unclipped area is
                    // used.
                    var active = app.Intersect(basis, selSheet.UsedRange) ?? basis;
                    t.Row = active.Row; t.Col = active.Column;
                    t.R2 = t.Row + active.Rows.Count - 1; t.C2 = t.Col + active.Columns.Count - 1;
                    // A clip that leaves one cell becomes a single-cell trace, so RootHome and A1
                    // treat it as a cell.
                    if (t.R2 == t.Row && t.C2 == t.Col) { t.R2 = null; t.C2 = null; }
                }
                else { t.Row = sel.Row; t.Col = sel.Column; }
                // A trace started from the grid is pushed onto history and resets the drill path,
                // the default PathMode.
                Run(t, push: true, note: retraceNote);
            }
            catch (Exception e)
            {
                // Errors are shown in the pane under a "Trace error" title. A failure to show them
                // is swallowed, as the log already has the error.
                Log.Error("Trace failed", e);
                try { PaneManager.Show().ShowTrace(JsonSerializer.Serialize(new { ok = false, error = e.Message }), "Trace error", direction); }
                catch { }
            }
        }

        /// <summary>The merge's anchor cell when `area` is exactly one merged cell, else null.</summary>
        static Range IsOneMergedCell(Range area)
        {
            try
            {
                // MergeCells is true only when the whole area is merged. A partly merged area
                // gives a non-bool value, and an unmerged one gives false.
                if (!(area.MergeCells is bool merged && merged)) return null;       // null = not a merge
                var anchor = area.Cells[1, 1] as Range;
                var m = anchor.MergeArea;
                // The area must coincide exactly with the anchor's MergeArea in position and size;
                // otherwise the area is not treated as one merged cell.
                return m.Row == area.Row && m.Column == area.Column
                    && m.Rows.Count == area.Rows.Count && m.Columns.Count == area.Columns.Count ? anchor : null;
            }
            catch { return null; }
        }

        /// <summary>Where a trace acts on, stored as coordinates.</summary>
        internal sealed class TraceTarget
        {
            /// <summary>
            /// Run overwrites this with the book actually traced. ForgetBooks nulls it, after which
            /// LiveName treats the step as dead.
            /// </summary>
            public Microsoft.Office.Interop.Excel.Workbook Book;   // the traced workbook, held directly
            /// <summary>
            /// Shown in messages when the book is gone. OnWorkbookSaved renames it after a save.
            /// </summary>
            public string Workbook = "";        // the workbook's name at trace time
            public int Row, Col;                // 1-based
            /// <summary>
            /// A1 treats either one being null as a single cell, and RootHome checks only R2.
            /// </summary>
            public int? R2, C2;                 // inclusive end, for a range trace
            public string Sheet = "";

            /// <summary>precedents | dependents | conditions, or another direction label.</summary>
            public string Direction = "precedents";
        }

        /// <summary>Trace and present one target; push=true records the step in the history.
        /// The navigation plan is committed only after the trace has been shown to be current.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(TraceTarget t, bool push,
                                PathMode path = PathMode.Reset, int? truncateDrillTo = null, int? popHistoryFrom = null,
                                string note = null)
        {
            var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            // The captured workbook first; the active workbook only when no workbook is held.
            Workbook book = null;
            string heldName = null;
            Workbook held = t.Book;
            // A held book is checked before use, so a closed workbook is refused instead of being
            // silently replaced by the active one.
            if (held != null)
            {
                string gone = null;
                switch (HeldRefs.Of("the traced workbook's name", () => heldName = held.Name))
                {
                    case HeldRefs.Presence.Here: break;
                    // The gone case names the stored workbook. The uncertain case asks for a
                    // retry. Both are logged, shown on the status bar and shown in the pane, and
                    // navigation is untouched.
                    case HeldRefs.Presence.Gone: gone = "Workbook '" + t.Workbook + "' is no longer open"; break;
                    default: gone = "Retrace could not read the workbook's name; try again"; break;
                }
                if (gone != null)
                {
                    Log.Info($"Trace target workbook '{t.Workbook}': {gone}");
                    StatusBarSafe.Set(app, "cymelor: " + gone);
                    PaneManager.Show().ShowTrace(JsonSerializer.Serialize(new { ok = false, error = gone }), "cymelor", t.Direction);
                    return;
                }
                book = held;
            }
            // Only when no book is held does the active workbook stand in.
            book ??= app.ActiveWorkbook;
            // With no book at all, a Protected View book is reported on the status bar; otherwise
            // the event is only logged. The pane is not updated in either case.
            if (book == null) { string pv = XBook.ActiveProtectedView(app); if (pv != null) { Log.Info($"Trace refused: {pv} is in Protected View"); StatusBarSafe.Set(app, "cymelor: " + pv + " is open in Protected View — enable editing to trace it."); } else Log.Info("No active workbook"); return; }
            // Writing back onto t means the committed step, and any later Retrace or Back from it,
            // finds this same book.
            t.Book = book;                       // captured: later steps find it again
            t.Workbook = heldName ?? book.Name;  // identity at trace time

            // One stopwatch times the whole run. syncMs, computeMs and the final elapsed time
            // split it into sync, engine and enrich/paint phases.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            ExplorerActivation.BeginTrace();
            var bookId = XBook.IdOf(book);
            // The session is started and its stamp captured. The first callback passed to Trace
            // restarts the session and replaces traceStamp, so the staleness checks below use
            // whichever stamp it set last.
            ExplorerSession.BeginTrace(t.Workbook, bookId);
            var traceStamp = ExplorerSession.Current;
            long syncMs = 0;
            var qCell = EngineAsk.TraceQuery.Cell(t.Sheet, t.Row, t.Col, t.R2, t.C2, t.Direction);
            qCell.Narrow = true;
            // The second callback records the elapsed time into syncMs and returns true; if it is
            // never called, syncMs stays 0.
            var answer = EngineAsk.Trace(book, qCell, true,
                () => { ExplorerSession.BeginTrace(t.Workbook, bookId); traceStamp = ExplorerSession.Current; },
                () => { syncMs = sw.ElapsedMilliseconds; return true; });
            string statsJson = answer.Stats;
            // computeMs includes sync time. For example, syncMs 120, computeMs 450 and a final 600
            // log engine_ms 330 and enrich_paint_ms 150.
            long computeMs = sw.ElapsedMilliseconds;
            // The accent is re-read only for a fresh trace, PathMode.Reset. Keep and Push reuse
            // the cache when the book is the same.
            string accent = ThemeAccentHex(book, reread: path == PathMode.Reset);
            // Plan works out the navigation change without applying it. Any exception before
            // Commit leaves history, drill path and current target as they were.
            var pend = Nav.Plan(t, push, path, truncateDrillTo, popHistoryFrom);   // committed once the trace is known to be current
            TracePayload.EnrichNode(answer.Node, t.Sheet, book, t.Direction);
            string json = answer.Text();
            // The first staleness check comes before painting, so a stale trace paints nothing on
            // the grid.
            if (!traceStamp.IsCurrent)
                throw new InvalidOperationException("Workbook changed while preparing the trace; trace again.");
            // The painter's returned text becomes a notice; null adds nothing.
            string treeReason = TracePainter.PaintFromTrace(app, book, answer.Node, t.Direction, t.Sheet);
            sw.Stop();
            Log.Info($"[trace-timing] sync_ms={syncMs} engine_ms={computeMs - syncMs} enrich_paint_ms={sw.ElapsedMilliseconds - computeMs} host_ms={sw.ElapsedMilliseconds}");
            var notices = new List<string>();
            var skipped = answer.Baseline.Omissions;
            // BuildStatus returns the metrics text, "" on a snapshot error, or a bare label when
            // the stats cannot be read. It may also append notices.
            string status = BuildStatus(statsJson, syncMs, sw.ElapsedMilliseconds, skipped, notices);
            // The notice order is: stats notices, then pending calculation, engine note, caller
            // note and painter reason. Each is split on '·' into separate pieces.
            AddNotices(notices, PendingCalculationNote(app));
            AddNotices(notices, answer.Note);
            AddNotices(notices, note);
            AddNotices(notices, treeReason);
            string fullStatus = StatusLine(status, notices);
            var tracePane = PaneManager.Show();
            // The second check sits right before any shared state changes, because painting and
            // status building ran after the first.
            if (!traceStamp.IsCurrent)
                throw new InvalidOperationException("Workbook changed before displaying the trace; trace again.");
            // TracedBook, accent, navigation and notices are committed together, and the pane is
            // shown only after that.
            TracedBook = book;
            WorkbookAccent = accent;
            Nav.Commit(pend);
            // Notices are stored before ShowTrace, so the pane can fetch them through TakeNotices
            // while showing.
            _paneNotices = notices.ToArray();
            tracePane.ShowTrace(json, fullStatus, t.Direction);
            ExplorerActivation.LogTrace();
            // The log uses row/column numbers, for example R3C2:R5C4 for a range trace.
            string where = t.R2 != null ? $"R{t.Row}C{t.Col}:R{t.R2}C{t.C2}" : $"R{t.Row}C{t.Col}";
            Log.Info($"Trace {t.Direction} {t.Sheet}!{where} — {fullStatus}");
        }

        /// <summary>
        /// Falls back to precedents, the same default TraceTarget and DrillIn use.
        /// </summary>
        internal static string CurrentDirection => _current?.Direction ?? "precedents";

        /// <summary>Show a followed trace computed elsewhere. Returns false, changing nothing, when
        /// the caller's request is no longer current or the session refuses the publication.</summary>
        internal static bool ShowFollowed(Workbook wb, string sheet, int row, int col, string direction,
                                          EngineAsk.Answer answer, string note, Func<bool> stillCurrent, Action<string, string, string> show)
        {
            var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            var t = new TraceTarget { Workbook = ((Microsoft.Office.Interop.Excel._Workbook)wb).Name, Book = wb, Sheet = sheet, Row = row, Col = col, Direction = direction };
            // ReferenceEquals compares identity, so only the exact object stored in _followed
            // counts as a followed target.
            bool push = _current != null && !ReferenceEquals(_current, _followed);   // leaving a navigated target pushes a return leg; following a followed one doesn't

            // A followed trace always resets the drill path.
            var pend = Nav.Plan(t, push, PathMode.Reset);
            // The accent is never re-read here; a cached value for the same book is reused.
            string accent = ThemeAccentHex(wb, reread: false);
            string json = TracePayload.EnrichIn(answer.Json, sheet, wb, direction);
            string bookName = ((Microsoft.Office.Interop.Excel._Workbook)wb).Name;
            string pending = PendingCalculationNote(app);
            // The checks short-circuit: PublishTrace runs only while stillCurrent holds. Either
            // refusal returns false before anything is committed, and the planned step is dropped.
            if (!stillCurrent() || !ExplorerSession.PublishTrace(bookName, answer.Baseline, SnapshotBuilder.Instance.TokenOf))
                return false;
            var notices = new List<string>();
            AddNotices(notices, pending);
            AddNotices(notices, note);
            AddNotices(notices, answer.Baseline.OmissionNote);
            string status = StatusLine("cymelor", notices);
            // The commit order matches Run's. The caller's show delegate receives the JSON, the
            // status and the direction.
            TracedBook = wb;
            WorkbookAccent = accent;
            Nav.Commit(pend);
            _followed = t;
            _paneNotices = notices.ToArray();
            show(json, status, direction);
            return true;
        }

        /// <summary>Forget every held workbook reference: the traced book, the cached accent's
        /// book, and the book held by every history, drill path, current and followed entry.</summary>
        internal static void ForgetBooks()
        {
            // Clearing every held workbook reference also kills every navigation step, because
            // LiveName(null) is null and Nav's predicate then fails for all of them.
            TracedBook = null; _accentBook = null;
            foreach (var t in Nav.History) t.Book = null;
            foreach (var t in Nav.DrillPath) t.Book = null;
            if (Nav.Current is { } cur) cur.Book = null;
            if (_followed is { } fol) fol.Book = null;
            // With _followed null, the next ShowFollowed pushes history whenever a current target
            // exists.
            _followed = null;
        }

        /// <summary>
        /// The accent cache is keyed by workbook reference identity, not by name.
        /// </summary>
        static Microsoft.Office.Interop.Excel.Workbook _accentBook; static string _accentHex;
        /// <summary>The workbook's accent (Accent1) for the pane - read once per workbook unless
        /// a re-read is asked for.</summary>
        static string ThemeAccentHex(Microsoft.Office.Interop.Excel.Workbook wb, bool reread)
        {
            bool sameBook = ReferenceEquals(_accentBook, wb);
            // The same book without a re-read returns the cached value, even a cached null.
            if (sameBook && !reread) return _accentHex;
            // A failure is logged only when the book changes, so repeated re-reads of one book do
            // not repeat the log line.
            var hex = ReadThemeAccentHex(wb, logFailure: !sameBook);
            _accentBook = wb; _accentHex = hex;
            return hex;
        }

        /// <summary>The workbook's own #RRGGBB accent, or null when it cannot be read.</summary>
        static string ReadThemeAccentHex(Microsoft.Office.Interop.Excel.Workbook wb, bool logFailure)
        {
            try
            {
                // The Accent1 style's interior colour is converted to an int and then to hex. Any
                // failure along the way yields null.
                return ExcelColor.ToHex(Convert.ToInt32(wb.Styles["Accent1"].Interior.Color, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                if (logFailure) Log.Info("Workbook theme accent unavailable — the Explorer keeps its own accent (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>A notice when Excel's calculation is not done, else "".</summary>
        internal static string PendingCalculationNote(Microsoft.Office.Interop.Excel.Application app)
        {
            // Any state other than done yields the notice. It starts with a separator, which
            // AddNotices strips when splitting.
            return app.CalculationState != XlCalculationState.xlDone ? " · Excel calculation is pending; these are the current cached values" : "";
        }

        /// <summary>The notices of the last shown trace, once; empty when there are none.</summary>
        internal static string[] TakeNotices()
        {
            // Read-once: a second call right after returns an empty array.
            var notices = _paneNotices ?? System.Array.Empty<string>();
            _paneNotices = null;
            return notices;
        }

        static void AddNotices(List<string> into, string part)
        {
            if (part == null) return;
            // Splitting on the middle dot and trimming drops empty pieces. For example, " · a · b"
            // adds "a" and "b".
            foreach (var raw in part.Split('·'))
            {
                string piece = raw.Trim();
                if (piece.Length > 0) into.Add(piece);
            }
        }

        static string StatusLine(string metrics, List<string> notices)
        {
            // Metrics come first, and empty parts are removed. With metrics "" and one notice
            // "Snapshot error: x", the line is just "Snapshot error: x".
            return string.Join(" · ", new[] { metrics }.Concat(notices).Where(s => s.Length > 0));
        }

        static string BuildStatus(string statsJson, long syncMs, long totalMs, IReadOnlyList<string> omissions, List<string> notices)
        {
            // Stats that cannot be read give a bare label and no notices; the reason goes only to
            // the log.
            var answer = UpdateAnswer.Read(statsJson);
            if (!answer.Is(out var u))
            {
                Log.Warn($"Trace status: the stats could not be read ({answer.Why})");
                return "cymelor";
            }
            // A failed snapshot gives empty metrics, so the status line consists of its notices.
            if (!u.Ok) { notices.Add("Snapshot error: " + (u.Why ?? "no reason given")); return ""; }
            // N0 groups thousands by the current culture, so 1234567 cells may show as
            // "1,234,567".
            string metrics = $"{u.SheetsTotal} sheets · " +
                             $"{u.Cells:N0} cells · " +
                             $"sent {u.SheetsUpdated} · " +
                             $"resolved {u.SheetsResolved} · " +
                             $"sync {syncMs} ms · " +
                             $"total {totalMs} ms";
            // Omitted items become one SKIPPED notice listing them, comma-separated.
            if (omissions.Count > 0) notices.Add("SKIPPED: " + string.Join(", ", omissions));
            if (u.ParseErrors > 0) notices.Add(string.Format("{0} unparsed formulas", u.ParseErrors));
            return metrics;
        }

        [ExcelCommand(Name = "LanvinoPredictConnections")]
        public static void PredictConnectionsCmd() => CommandRegistry.Invoke("predict_connections");

        /// <summary>
        /// The initialiser runs when the type is initialised. It hands ForgetBooks to Books.Hold,
        /// together with a callback that drops the cached accent book once HeldRefs says it is
        /// gone, so the next ThemeAccentHex call reads afresh.
        /// </summary>
        static readonly bool HeldByBook = Books.Hold("Commands", ForgetBooks, () =>
        {
            var book = _accentBook;
            if (book != null && HeldRefs.Gone(book)) _accentBook = null;
        });
    }
}
