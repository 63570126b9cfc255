/*
 * Holds one table of command definitions and runs any of them through a single gate, so a ribbon
 * press, a key binding or a call by id all meet the same checks. Invoke looks an id up in All and
 * passes its label, action and refusal clean-up to Dispatch. Dispatch waits out an in-flight
 * snapshot refresh by re-queuing itself, checks access, the engine and the licence, runs the
 * action inside a self-write scope, and then marks the snapshot stale. WritesWorkbook and
 * InvalidationOf read each entry's declared flags, with fallbacks for ids not in the table, while
 * BoundKeys, HolderOf and AllPossibleKeys answer key-binding questions from the same table.
 */
using System;

namespace Lanvino
{
    /// <summary>
    /// Every action, written once. The ribbon buttons (by id), the keyboard shortcuts
    /// (Settings → Commands) and any future feature all call through here, so a command
    /// behaves identically however it is reached.
    /// </summary>
    internal static class CommandRegistry
    {
        /// <summary>
        /// The command that stays open without a licence, so a passcode can still be
        /// entered. See Licence.RefusalReason.
        /// </summary>
        internal const string UnlicensedEscape = "request_licence";

        /// <summary>
        /// Both the licence gate and the expiry notice in DispatchWithWaits ask this method, so an
        /// id added here is freed from both at once. The four ids listed are the passcode entry,
        /// undo, redo and jump back, which stay usable while unlicensed.
        /// </summary>
        private static bool LicenceExempt(string id)
        {
            // Plain string equality is ordinal and case-sensitive, so an id that differs only in
            // case is not exempt.
            return id == UnlicensedEscape
                || id == "undo_paint" || id == "redo_paint" || id == "grid_jump_back";
        }

        /// <summary>
        /// Each entry gives, in order: the id used by Invoke and by key lookups, a second name, the
        /// label used in log lines and refusals, and a default key in Excel's OnKey notation (^
        /// Ctrl, + Shift, % Alt, braces for named keys, empty for none). Then come the action and a
        /// description. The named arguments mark writes (mutates), snapshot reach (invalidates), a
        /// refusal clean-up (onFailed) and a related id (partOf). ById returns the first entry with
        /// a given id, and HolderOf reports clashes in this same order.
        /// </summary>
        internal static readonly System.Collections.Generic.List<CommandDef> All =
            new System.Collections.Generic.List<CommandDef>
            {
                new CommandDef("trace_precedents", "LanvinoTracePrecedents", "Trace Precedents", "^w",
                    () => Commands.TraceFromSelection("precedents"), "What feeds the selected cell or range."),
                new CommandDef("trace_dependents", "LanvinoTraceDependents", "Trace Dependents", "^+w",
                    () => Commands.TraceFromSelection("dependents"), "What consumes the selected cell or range."),
                new CommandDef("explorer_park", "LanvinoExplorerPark", "Park Explorer", "", PaneManager.ParkExplorer,
                    "Move the Explorer to the right edge of the sheet grid, at its narrowest and the grid's full height."),
                new CommandDef("follow_explorer", "LanvinoFollowExplorer", "Follow Explorer", "",
                    () => TraceFollow.Toggle(TraceWay.FollowExplorer),
                    "The Explorer re-roots on each cell you land on (toggle). Never moves the selection."),
                new CommandDef("trace_autopaint", "LanvinoTraceAutoPaint", "Trace Paint", "",
                    () => TraceFollow.Toggle(TraceWay.AutoPaint),
                    "Colour the selected cell's precedents and dependents after each move (toggle)."),
                new CommandDef("trace_lines", "LanvinoTraceLines", "Trace Lines", "",
                    () => TraceFollow.Toggle(TraceWay.TraceLines),
                    "Draw lines with flowing dots from the selected cell's precedents into it, and out to its dependents, over the grid (toggle). Click an other-sheet badge to Peek at that cell; click an edge label to jump to the cell, Ctrl+Backspace jumps back."),
                new CommandDef("trace_show_precedents", "LanvinoTraceShowPrecedents", "Show Precedents", "",
                    () => TraceShow.Toggle(TraceShowKind.Precedents),
                    "Show or hide precedents in Trace Lines and Trace Paint (toggle)."),
                new CommandDef("trace_show_dependents", "LanvinoTraceShowDependents", "Show Dependents", "",
                    () => TraceShow.Toggle(TraceShowKind.Dependents),
                    "Show or hide dependents in Trace Lines and Trace Paint (toggle)."),
                new CommandDef("trace_show_conditions", "LanvinoTraceShowConditions", "Show Conditions", "",
                    () => TraceShow.Toggle(TraceShowKind.Conditions),
                    "Show or hide the conditions of a SUMIFS, XLOOKUP or similar in Trace Lines (toggle)."),
                new CommandDef("trace_hover_card", "LanvinoTraceHoverCard", "Hover Card", "",
                    () => TraceFollow.Toggle(TraceWay.HoverCard),
                    "Show a card beside the active cell with its formula and precedents (toggle)."),
                new CommandDef("trace_shared_ref", "LanvinoTraceSharedRef", "Shared Reference", "",
                    () => TraceFollow.Toggle(TraceWay.SharedRef),
                    "Mark every formula on screen that reads the same cell as the selected one with a corner wedge; a copy that reads a different cell gets a red wedge (toggle)."),
                new CommandDef("trace_anchor_marks", "LanvinoTraceAnchorMarks", "$ Anchor Marks", "",
                    () => TraceFollow.Toggle(TraceWay.AnchorMarks),
                    "Marks on each $-locked precedent of the selected cell: a vertical bar on the left edge = the row is locked, a horizontal bar on the top edge = the column is locked (toggle)."),
                new CommandDef("prev_sheet", "LanvinoPrevSheet", "Previous Sheet", "^%{LEFT}", () => SheetNav.Step(-1),
                    "Activate the previous visible sheet (same as Ctrl+PgUp)."),
                new CommandDef("next_sheet", "LanvinoNextSheet", "Next Sheet", "^%{RIGHT}", () => SheetNav.Step(1),
                    "Activate the next visible sheet (same as Ctrl+PgDn)."),
                new CommandDef("new_sheet", "LanvinoNewSheet", "New Sheet After", "", () => SheetManage.NewSheet(),
                    "Insert a new sheet after the active one. Ctrl+Z removes it while it is empty.", mutates: true),
                new CommandDef("hide_sheet", "LanvinoHideSheet", "Hide Sheet", "", () => SheetManage.HideSheet(),
                    "Hide the active sheet. Ctrl+Z unhides it.", mutates: true),
                new CommandDef("formula_map", "LanvinoFormulaMap", "Formula Map", "", MapPainter.Toggle,
                    "Colour every used cell by what it is (toggle)."),
                new CommandDef("type_map", "LanvinoTypeMap", "Formula Types", "", TypeMapPainter.Toggle,
                    "Colour every formula by the kind of function it uses (toggle)."),
                new CommandDef("totals_coverage", "LanvinoTotalsCoverage", "Totals Coverage", "", CoveragePainter.Toggle,
                    "Colour rows a column's totals miss, and rows they count twice (toggle)."),
                new CommandDef("findings", "LanvinoFindings", "Findings", "", () => FindingsRun.Open(),
                    "Open the Findings view: every check, stepped through and fixed in one place."),
                new CommandDef("send_ready", "LanvinoSendReady", "Share Checklist", "", SendReady.Open,
                    "Open the Share Checklist window: plugs, hidden sheets, links others can't reach, notes and comments, broken names and cymelor colours, each with the command that fixes it."),
                new CommandDef("scale_sign_map", "LanvinoScaleSignMap", "Scale and Sign", "", ScaleSignPainter.Toggle,
                    "Colour every formula on this sheet that rescales a number (/1000) or flips its sign (=-B5) (toggle)."),
                new CommandDef("visualise_formulas", "LanvinoVisualiseFormulas", "Visualise Formulas", "", VisualisePainter.Toggle,
                    "Colour this sheet by whichever of the Visualise rules are ticked (toggle)."),
                new CommandDef("vis_hardcoded", "LanvinoVisualiseHardcoded", "Visualise - Hardcode", "", () => VisualiseRules.Toggle("hardcoded"),
                    "Include typed numbers in Visualise Formulas (toggle)."),
                new CommandDef("vis_thousands", "LanvinoVisualiseThousands", "Visualise - '000s", "", () => VisualiseRules.Toggle("thousands"),
                    "Include formulas that rescale a number: /1000, *1000, /10^6, /1E3 and the like in Visualise Formulas (toggle)."),
                new CommandDef("vis_total", "LanvinoVisualiseTotal", "Visualise - Totals", "", () => VisualiseRules.Toggle("total"),
                    "Include a SUM or a + chain, including one another total adds, in Visualise Formulas (toggle)."),
                new CommandDef("vis_plugged", "LanvinoVisualisePlugged", "Visualise - Plug Value", "", () => VisualiseRules.Toggle("plugged"),
                    "Include numbers typed inside a formula in Visualise Formulas (toggle)."),
                new CommandDef("vis_sign", "LanvinoVisualiseSign", "Visualise - +/-", "", () => VisualiseRules.Toggle("sign"),
                    "Include formulas that flip a sign: =-B5, 0-B5, *-1, -1*, /-1 in Visualise Formulas (toggle)."),
                new CommandDef("vis_subtotal", "LanvinoVisualiseSubtotal", "Visualise - Subtotals", "", () => VisualiseRules.Toggle("subtotal"),
                    "Include a formula that calls SUBTOTAL, whatever its function number, in Visualise Formulas (toggle)."),
                new CommandDef("vis_fallback", "LanvinoVisualiseFallback", "Visualise - Fallback", "", () => VisualiseRules.Toggle("fallback"),
                    "Include IFERROR, IFNA, or an XLOOKUP with a not-found value in Visualise Formulas (toggle)."),
                new CommandDef("vis_text_number", "LanvinoVisualiseTextNumber", "Visualise - # as Text", "", () => VisualiseRules.Toggle("text_number"),
                    "Include text that reads as a number: a trailing space, a thousands comma, a currency sign in Visualise Formulas (toggle)."),
                new CommandDef("vis_summed", "LanvinoVisualiseSummed", "Visualise - Summed", "", () => VisualiseRules.Toggle("summed"),
                    "Include the cells a total adds in Visualise Formulas (toggle)."),
                new CommandDef("visg_totals", "LanvinoVisualiseGroupTotals", "Visualise - all Totals rules", "", () => VisualiseRules.ToggleGroup("totals"),
                    "Tick or untick Summed, Subtotals and Totals together in Visualise Formulas (toggle)."),
                new CommandDef("visg_hardcodes", "LanvinoVisualiseGroupHardcodes", "Visualise - all Hardcodes rules", "", () => VisualiseRules.ToggleGroup("hardcodes"),
                    "Tick or untick Hardcode, Plug Value and Fallback together in Visualise Formulas (toggle)."),
                new CommandDef("visg_adjustments", "LanvinoVisualiseGroupAdjustments", "Visualise - all Adjustments rules", "", () => VisualiseRules.ToggleGroup("adjustments"),
                    "Tick or untick +/-, '000s and # as Text together in Visualise Formulas (toggle)."),
                new CommandDef("reach_map", "LanvinoReachMap", "Reach Map", "", () => ReachPainter.Toggle(ReachPainter.Requested("reach_map")),
                    "Colour every cell the selected driver reaches, across sheets (toggle). Shift+click colours what it is built from instead; the other direction while a map shows flips it."),
                new CommandDef("reach_map_precedents", "LanvinoReachMapPrecedents", "Reach Map - Precedents", "", () => ReachPainter.Toggle("up"),
                    "Colour every cell the selected cell is built from, all the way back, across sheets (toggle; from the dependents map, flips to this one). Shift+click on Reach Map does the same.", partOf: "reach_map"),
                new CommandDef("flip_sign", "LanvinoFlipSign", "Flip Sign", "", () => FormulaRewrite.FlipSign(),
                    "Flip the sign of the selection: a typed number is negated, a formula is wrapped -( ... ) and flipping again unwraps it. A cell whose value would not come out exactly negated is put back. Ctrl+Z undoes it.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("rescale", "LanvinoRescale", "Downscale", "^+r", () => FormulaRewrite.Rescale(),
                    "Scale the selection down a thousand, written into the formula (=A1 becomes =A1/10^3, =A1*10^3 becomes =A1; a typed 5000 becomes =5000/10^3). A cell whose value would not scale by exactly the factor is put back. Ctrl+Z undoes it.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("rescale_inverse", "LanvinoRescaleInverse", "Upscale", "", () => FormulaRewrite.RescaleInverse(),
                    "Scale the selection up a thousand - Downscale's opposite, so each undoes the other's press - written into the formula. Ctrl+Z undoes it.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("strip_scalers_selection", "LanvinoStripScalersSelection", "Strip Scalers", "", () => FormulaRewrite.StripSelection(),
                    "Remove every outermost scale factor (/1000, *10^6, /1E3, POWER(10,3)) from the selected cells, even one. A cell whose value would not change by exactly the stripped factor is put back. Ctrl+Z undoes it.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("strip_scalers", "LanvinoStripScalers", "Strip Scalers - Whole Sheet", "", () => FormulaRewrite.StripSheet(),
                    "Remove every outermost scale factor (/1000, *10^6, /1E3, POWER(10,3)) from every formula on this sheet. A cell whose value would not change by exactly the stripped factor is put back. Ctrl+Z undoes it.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("strip_scalers_workbook", "LanvinoStripScalersWorkbook", "Strip Scalers - Whole Workbook", "", () => FormulaRewrite.StripWorkbook(),
                    "The same, in every sheet's formulas. One Ctrl+Z undoes it.", mutates: true),
                new CommandDef("copy_exact", "LanvinoCopyExact", "Copy Exact", "^+c", () => CopySpecial.CopyExact(),
                    "Copy the selection; the next Ctrl+V pastes every formula exactly as written (no references shift) and constants as values; Enter and right-click Paste stay Excel's own. Esc or a new copy cancels."),
                new CommandDef("copy_link", "LanvinoCopyLink", "Copy Link", "^%c", () => CopySpecial.CopyLink(),
                    "Copy the selection; the next Ctrl+V pastes a link to each copied cell (=Sheet!B4), or one spill reference (=Sheet!B4#) when you copied a spilling array; Enter and right-click Paste stay Excel's own. Esc or a new copy cancels."),
                new CommandDef("copy_onedrive_link", "LanvinoCopyOneDriveLink", "OneDrive Link", "", () => OneDriveLink.Copy(),
                    "Copy this workbook's OneDrive or SharePoint address, ready to paste into an email or chat. It is the file's address, not a sharing link: it opens for people who already have access."),
                new CommandDef("copy_special_paste", "LanvinoPasteCopied", "Paste Copied", "", () => CopySpecial.Paste(),
                    "Paste what Copy Exact or Copy Link copied (Ctrl+V does this while one is armed). Ctrl+Z undoes it.", mutates: true, invalidates: Invalidation.ActiveSheet, onFailed: () => CopySpecial.PasteRefused()),
                new CommandDef("unfold_helper_row", "LanvinoUnfold", "Unfold to Helper Row", "", () => Unfold.Run(),
                    "Pick a part of the selected formula (a call or a sub-sum) and move it into a labelled helper row inserted above, filled across every cell of the row with the same formula; the formulas then read the helper row. Every value is checked unchanged, else nothing is kept. One Ctrl+Z takes the row out.", mutates: true),
                new CommandDef("smart_anchor_now", "LanvinoSmartAnchorNow", "Smart Anchor", "",
                    () => SmartAnchor.AnchorSelection(),
                    "Lock the selected formulas' references that need a $, read from the sheet: a copied block is judged by its real copies, any other formula by the way its row or column is copied. One Ctrl+Z puts it back.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("smart_anchor", "LanvinoSmartAnchor", "Smart Anchor Live", "",
                    () => SmartAnchor.Toggle(),
                    "While on, typing a formula into a cell and pressing Enter (or clicking or arrowing away; not Tab) outlines the references that need a $ for the way the row or column is copied, read from the sheet's layout (both ways are offered when it is unclear: Tab across, Shift+Tab down); after a fill or paste it judges the real copies and offers to lock the whole fill. Tab locks in one Ctrl+Z-able rewrite (the fill itself is the next Ctrl+Z); the outline stays until Esc or Tab, or 3 s after you move off the cell, and survives scrolling; typing ends it."),
                new CommandDef("smart_anchor_accept", "LanvinoSmartAnchorAccept", "Smart Anchor - Lock", "",
                    () => SmartAnchor.Accept(),
                    "Lock the references Smart Anchor is showing (Tab does this while a recommendation shows). Ctrl+Z undoes it.", mutates: true, invalidates: Invalidation.ActiveSheet,
                    onFailed: () => SmartAnchor.AcceptRefused(), partOf: "smart_anchor"),
                new CommandDef("same_edit", "LanvinoSameEdit", "Same Edit", "", () => SameEdit.Toggle(),
                    "While on, typing a fix into one cell of a copied row and pressing Enter (or clicking or arrowing away; not Tab) previews the same fix on the cells of its row that still hold the old formula; Tab applies it to all of them in one Ctrl+Z-able write; the preview stays until Esc or Tab, or 3 s after you move off the cell; typing ends it."),
                new CommandDef("same_edit_accept", "LanvinoSameEditAccept", "Same Edit - Apply", "",
                    () => SameEdit.Accept(),
                    "Apply the fix Same Edit is previewing to the other cells of the row (Tab does this while a preview shows). Ctrl+Z undoes all of them at once.", mutates: true, invalidates: Invalidation.ActiveSheet,
                    onFailed: () => SameEdit.AcceptRefused(), partOf: "same_edit"),
                new CommandDef("grid_jump_back", "LanvinoGridJumpBack", "Jump Back", "", () => GridJump.Back(),
                    "Go back to where you were before the last jump from a Trace Lines edge label (Ctrl+Backspace does this while there is somewhere to go back to; 20 deep)."),
                new CommandDef("toggle_iteration", "LanvinoToggleIteration", "Iterative Calculation", "",
                    IterativeCalculation.Toggle, "Toggle iterative calculation for all open workbooks; preserve limits.", mutates: true),
                new CommandDef("toggle_gridlines", "LanvinoToggleGridlines", "Hide Gridlines", "",
                    Gridlines.Toggle, "Show or hide gridlines on the active sheet; Ctrl+Z restores them.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("gridlines_hide_workbook", "LanvinoGridlinesHideWorkbook", "Hide Gridlines - Whole Workbook", "", () => Gridlines.SetWorkbook(false),
                    "Hide gridlines on every sheet in every window of the workbook; Ctrl+Z restores them.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("gridlines_show_workbook", "LanvinoGridlinesShowWorkbook", "Show Gridlines - Whole Workbook", "", () => Gridlines.SetWorkbook(true),
                    "Show gridlines on every sheet in every window of the workbook; Ctrl+Z restores them.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("undo_paint", "LanvinoUndo", "Undo cymelor Paint", "", () => ActionHistory.Undo(),
                    "Reverse the newest cymelor action - paint or edit (also where Ctrl+Z lands).", invalidates: Invalidation.Workbook),
                new CommandDef("redo_paint", "LanvinoRedo", "Redo cymelor Paint", "", () => ActionHistory.Redo(),
                    "Put back what Undo just reversed.", invalidates: Invalidation.Workbook),
                new CommandDef("shadow_coverage", "LanvinoShadowCoverage", "Change Coverage", "", ShadowRecorder.ReportCoverage,
                    "What of your own edits cymelor can undo, and which kinds it cannot see."),
                new CommandDef("remove_colors", "LanvinoRemoveColors", "Remove cymelor Colours", "", () => Commands.RemoveColorsBookImpl(null),
                    "Remove every cymelor colour and mark from every tab of this workbook - paints, pinned marks, and anything a crashed session left behind.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("remove_colors_sheet", "LanvinoRemoveColorsSheet", "Remove Colours (This Sheet)", "", () => Commands.RemoveColorsSheetImpl(),
                    "Remove cymelor colours and marks from the active sheet only. No ribbon button; bind a key here.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("true_false", "LanvinoTrueFalse", "TRUE / FALSE", "", () => TrueFalse.Apply(),
                    "Two conditional formats over the selection: Excel's Good on TRUE, Bad on FALSE. The model keeps them - Erase cymelor leaves them alone. Press again on formatted cells to take them off.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("centre_across", "LanvinoCentreAcross", "Centre Across", "", () => CentreAcross.Apply(),
                    "Centre text across the selection WITHOUT merging the cells. Press again on centred cells to take it off.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("align_step_left", "LanvinoAlignLeft", "Align: Step Left", "^%+{LEFT}", () => AlignCycle.Step(true, -1),
                    "Step the selection one place left round left, centre, right (from left it wraps to right).", mutates: true, invalidates: Invalidation.None),
                new CommandDef("align_step_right", "LanvinoAlignRight", "Align: Step Right", "^%+{RIGHT}", () => AlignCycle.Step(true, 1),
                    "Step the selection one place right round left, centre, right (from right it wraps to left).", mutates: true, invalidates: Invalidation.None),
                new CommandDef("align_step_up", "LanvinoAlignUp", "Align: Step Up", "^%+{UP}", () => AlignCycle.Step(false, -1),
                    "Step the selection one place up round top, middle, bottom (from top it wraps to bottom).", mutates: true, invalidates: Invalidation.None),
                new CommandDef("align_step_down", "LanvinoAlignDown", "Align: Step Down", "^%+{DOWN}", () => AlignCycle.Step(false, 1),
                    "Step the selection one place down round top, middle, bottom (from bottom it wraps to top).", mutates: true, invalidates: Invalidation.None),
                new CommandDef("decimals_more", "LanvinoDecimalsMore", "More Decimals", "^%{UP}", () => NumberFormats.StepDecimals(1),
                    "Add one decimal place to the selection's number format.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("decimals_less", "LanvinoDecimalsLess", "Fewer Decimals", "^%{DOWN}", () => NumberFormats.StepDecimals(-1),
                    "Remove one decimal place from the selection's number format.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("legend", "LanvinoLegend", "Legend", "", () => Lanvino.SettingsWebDialog.Show(Lanvino.SettingsWebDialog.PageOfFeature(Legend.ActiveFeature())),
                    "Show what each colour means for the current paint, on its Settings page."),
                new CommandDef("settings", "LanvinoSettings", "Settings", "^+s", () => Lanvino.SettingsWebDialog.Show(null),
                    "Shortcuts, colours, format cycles and behaviour."),
                new CommandDef("goto_lanvino_tab", "LanvinoGotoTab", "Go to cymelor Tab", "%s", () => Ribbon.ActivateLanvinoTab(),
                    "Bring the cymelor ribbon tab to the front (the Alt+S chord)."),
                new CommandDef("hardcode_page", "LanvinoHardcodePage", "Hardcode Page", "", () => Hardcode.Page(),
                    "Turn every formula on this sheet into the value it shows.", mutates: true),
                new CommandDef("hardcode_model", "LanvinoHardcodeModel", "Hardcode Model", "", () => Hardcode.Model(),
                    "Turn every formula in the workbook into the value it shows.", mutates: true),
                new CommandDef("clear_deadspace", "LanvinoClearDeadspace", "Clear Spaces", "", () => TextClean.ClearDeadspace(),
                    "Strip leading and trailing spaces, non-breaking spaces, tabs and line breaks from text cells (selection, or the sheet when one cell is selected); a number stored as text is converted only where a total skips it.", mutates: true),
                new CommandDef("clean_numbers", "LanvinoCleanNumbers", "Clean Numbers", "", () => TextClean.CleanNumbers(),
                    "Turn pasted number text in the selection into numbers: (1,234) and 1,234- become -1234, a lone dash 0; currency symbols and codes, %, European marks, space or apostrophe thousands and k, m, bn, t are read ($10.2m becomes 10200000). Codes like 00123 stay text.", mutates: true),
                new CommandDef("lock_formulas", "LanvinoLockFormulas", "Lock Formulas", "", () => LockFormulas.Sheet(),
                    "Lock every formula, unlock every typed number, protect this sheet with no password, so a client can change inputs and not calculations.", mutates: true),
                new CommandDef("lock_formulas_workbook", "LanvinoLockFormulasWorkbook", "Lock Formulas - Whole Workbook", "", () => LockFormulas.Workbook(),
                    "Lock Formulas on every sheet of the workbook (sheets already protected are left as they are).", mutates: true),
                new CommandDef("insert_checks", "LanvinoInsertChecks", "Insert Checks", "", () => InsertChecks.Run(),
                    "Write a table's cast and cross-cast checks beside it as live formulas, only into empty cells; select the total row or column if it cannot find them.", mutates: true),
                new CommandDef("move_to_inputs", "LanvinoMoveToInputs", "Move to Inputs", "", () => MoveToInputs.Move(),
                    "Move the selected typed input to the next free row of the marked inputs area, with its label and number format, and turn the old cell into a link to it. No area marked: pick the cell. Values are proved unchanged. Ctrl+Z undoes it.", mutates: true),
                new CommandDef("move_to_inputs_pick", "LanvinoMoveToInputsPick", "Move to Inputs (Pick Cell)", "", () => MoveToInputs.MovePick(),
                    "Move the selected typed input to an empty cell you pick, label to its left; the old cell becomes a link to it. Ctrl+Z undoes it.", mutates: true),
                new CommandDef("inputs_area_mark", "LanvinoInputsAreaMark", "Mark Inputs Area", "", () => MoveToInputs.Mark(),
                    "Mark the selected columns as this workbook's inputs area (one column: values, labels on its left; two: labels then values). Re-marking replaces it. Ctrl+Z unmarks it.", mutates: true),
                new CommandDef("inputs_area_show", "LanvinoInputsAreaShow", "Show Inputs Area", "", () => MoveToInputs.Show(),
                    "Say where this workbook's inputs area is and which row the next input goes in."),
                new CommandDef("inputs_area_clear", "LanvinoInputsAreaClear", "Clear Inputs Area", "", () => MoveToInputs.Clear(),
                    "Stop treating any columns as the inputs area (the cells are untouched). Ctrl+Z marks it again.", mutates: true),
                new CommandDef("manage_links", "LanvinoManageLinks", "Workbook Links", "", () => ExternalLinks.Manage(),
                    "Open Excel's own Workbook Links pane for this workbook."),
                new CommandDef("name_doctor", "LanvinoNameDoctor", "Break #REFs - All of Workbook", "", () => NameDoctor.Run(true),
                    "Delete every defined name in the workbook whose reference has decayed to #REF!. Formulas still using them change from #REF! to #NAME?. Ctrl+Z puts back the ones the decay can be rebuilt for.", mutates: true),
                new CommandDef("name_doctor_sheet", "LanvinoNameDoctorSheet", "Break #REFs", "", () => NameDoctor.Run(false),
                    "Delete the defined names on this sheet whose reference has decayed to #REF!: names scoped to the sheet, and names whose definition names it. The arrow does the whole workbook.", mutates: true),
                new CommandDef("break_linked", "LanvinoBreakLinked", "Break Linked", "", () => BreakLinked.Sheet(),
                    "Replace the definition of every name on this sheet that points at another workbook with the value it holds now, so formulas keep working and the link is gone. The name stays. A value that cannot be held (an error, a closed source, over 255 characters) leaves that name linked. Ctrl+Z puts the links back.", mutates: true),
                new CommandDef("break_linked_workbook", "LanvinoBreakLinkedWorkbook", "Break Linked - All of Workbook", "", () => BreakLinked.Workbook(),
                    "The same, for every defined name in the workbook. One Ctrl+Z undoes it.", mutates: true),
                new CommandDef("name_manager", "LanvinoNameManager", "Name Manager", "^{F3}", () => NameManager.Open(),
                    "Open cymelor's Name Manager - Excel's dialog with Ctrl+Z on every edit, Break Names and Deduplicate. Excel's own stays one button away."),
                new CommandDef("trim", "LanvinoTrim", "Trim", "", () => Trim.Auto(),
                    "Find where this sheet's content ends, keep three spare rows and columns, delete everything past them and hide it.", mutates: true),
                new CommandDef("trim_down", "LanvinoTrimDown", "Trim Down", "", () => Trim.Down(),
                    "Delete the active cell's row and every row below it, then hide them — refused unless the zone is empty and no formula references it.", mutates: true),
                new CommandDef("trim_right", "LanvinoTrimRight", "Trim Right", "", () => Trim.Right(),
                    "Delete the active cell's column and every column right of it, then hide them — refused unless the zone is empty and no formula references it.", mutates: true),
                new CommandDef("unhide_all", "LanvinoUnhideAll", "Unhide Rows", "", () => UnhideAll.Sheet(),
                    "Unhide every hidden row and column on this sheet - never a sheet, and a collapsed group stays collapsed. Ctrl+Z hides exactly what was hidden.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("unhide_all_workbook", "LanvinoUnhideAllWorkbook", "Unhide Rows - Whole Workbook", "", () => UnhideAll.Workbook(),
                    "Unhide every hidden row and column on every sheet. One Ctrl+Z hides exactly what was hidden.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("groups_toggle", "LanvinoGroupsToggle", "Groups", "", () => OutlineGroups.Toggle(),
                    "Collapse every outline group on this sheet; press again to expand them all. Ctrl+Z puts them back as they were.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("groups_expand_workbook", "LanvinoGroupsExpandWorkbook", "Expand All Groups - Whole Workbook", "", () => OutlineGroups.ExpandWorkbook(),
                    "Expand every outline group on every sheet, rows and columns. One Ctrl+Z puts them all back.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("groups_collapse_workbook", "LanvinoGroupsCollapseWorkbook", "Collapse All Groups - Whole Workbook", "", () => OutlineGroups.CollapseWorkbook(),
                    "Collapse every outline group on every sheet, rows and columns. One Ctrl+Z puts them all back.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("safe_delete", "LanvinoSafeDelete", "Safe Delete", "", () => SafeDelete.Run(),
                    "Pick the sheets to delete, and freeze every formula, name, chart series and dropdown that pointed at them to its value - no #REF! left behind. Ctrl+Z restores the sheet until the next save.", mutates: true),
                new CommandDef("break_names", "LanvinoBreakNames", "Break Names", "", () => BreakNames.Sheet(),
                    "Replace every defined name in this sheet's formulas with the cells it points at. A rewrite that would change a value is put back. A name nothing else uses is deleted. Ctrl+Z undoes it.", mutates: true),
                new CommandDef("break_names_workbook", "LanvinoBreakNamesWorkbook", "Break Names - All of Workbook", "", () => BreakNames.Workbook(),
                    "The same, in every sheet's formulas. One Ctrl+Z undoes it.", mutates: true),
                new CommandDef("scrub_comments", "LanvinoScrubComments", "Scrub Notes & Comments", "", () => ScrubComments.Sheet(),
                    "Remove every note and every comment thread from this sheet. Ctrl+Z puts them back exactly - replies, authors and dates - until the next save.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("scrub_comments_workbook", "LanvinoScrubCommentsWorkbook", "Scrub Notes & Comments - Whole Workbook", "", () => ScrubComments.Workbook(),
                    "The same, on every sheet, hidden ones too. One Ctrl+Z puts them all back, until the next save.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("client_ready_view", "LanvinoClientReadyView", "Pretty Save", "", () => ClientReadyView.Run(),
                    "Close every extra window, then collapse outlines, 100% zoom, gridlines off and cursor home on every sheet.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("unfreeze_panes", "LanvinoUnfreezePanes", "Unfreeze Panes", "", () => ViewCleanup.Unfreeze(),
                    "Remove every frozen and split pane on the workbook's visible sheets; hidden sheets are named in the status line, not touched.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("auto_freeze", "LanvinoAutoFreeze", "Auto Freeze", "", () => ViewCleanup.AutoFreeze(),
                    "Freeze the active sheet just below its heading rows and right of its label columns, found the way Peek finds them.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("hide_print_lines", "LanvinoHidePrintLines", "Hide Print Lines", "", () => ViewCleanup.HidePrintLines(),
                    "Hide the dotted page-break lines left behind by printing or previewing.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("smart_styles_install", "LanvinoSmartStylesInstall", "Install Quick Styles", "", () => SmartStyles.Install(),
                    "Create the twelve DorbeNor Smart cell styles in this workbook.", mutates: true),
                new CommandDef("smart_style_apply", "LanvinoSmartStyleApply", "Apply Last Quick Style", "^+y", () => SmartStyles.ApplyLast(),
                    "Apply the Quick Style you last used to the selection.", mutates: true),
                new CommandDef("page_format", "LanvinoPageFormat", "Page Format", "", () => PageFormat.Apply(),
                    "DorbeNor page furniture: spacer columns, title bar, gridlines off.", mutates: true),
                new CommandDef("page_heading", "LanvinoPageHeading", "Tab Title", "", () => PageFormat.Heading(),
                    "Write the self-updating tab-name title at the selection.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("header_sync", "LanvinoHeaderSync", "Update Headers", "", () => HeaderFooter.RunHeader(),
                    "Fill every sheet's header from one set of fields — type the revision once, not thirty times.", mutates: true),
                new CommandDef("footer_sync", "LanvinoFooterSync", "Update Footers", "", () => HeaderFooter.RunFooter(),
                    "Fill every sheet's footer from one set of fields — type the revision once, not thirty times.", mutates: true),
                new CommandDef("number_format_cycle", "LanvinoNumberFormatCycle", "Number Format Cycle", "^+n", () => NumberFormats.CycleNumber(),
                    "Apply the house number format and cycle units, thousands (k), millions (m), billions (bn) on each press.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("percent_format_cycle", "LanvinoPercentFormatCycle", "Percent Format Cycle", "^+p", () => NumberFormats.CyclePercent(),
                    "Cycle the selection between one-decimal and no-decimal percent formats.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("font_color_cycle", "LanvinoFontColorCycle", "Font Colour Cycle", "^+b", () => NumberFormats.CycleFontColor(),
                    "Cycle the selection's font colour: blue input, black formula, green cross-sheet, red external.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("colour_auto", "LanvinoColourAuto", "Model Colours - Automatic", "", () => ColourFormat.Automatic(),
                    "Overlay the font-colour standard on the selection, or on this sheet when one cell is selected: blue input, black formula, green cross-sheet, red external."),
                new CommandDef("colour_auto_workbook", "LanvinoColourAutoWorkbook", "Model Colours - Automatic (Whole Workbook)", "", () => ColourFormat.AutomaticWorkbook(),
                    "The Automatic overlay on every sheet of the workbook."),
                new CommandDef("colour_make_real", "LanvinoColourMakeReal", "Model Colours - Permanent", "", () => ColourFormat.MakeReal(),
                    "Write the overlay's colours into this sheet's cells and drop the overlay.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("colour_make_real_workbook", "LanvinoColourMakeRealWorkbook", "Model Colours - Permanent (Whole Workbook)", "", () => ColourFormat.MakeRealWorkbook(),
                    "Write the overlay's colours into every sheet of the workbook.", mutates: true, invalidates: Invalidation.None),
                new CommandDef("colour_remove", "LanvinoColourRemove", "Model Colours - Remove", "", () => ColourFormat.Remove(),
                    "Take the Automatic overlay off this sheet."),
                new CommandDef("colour_remove_workbook", "LanvinoColourRemoveWorkbook", "Model Colours - Remove (Whole Workbook)", "", () => ColourFormat.RemoveWorkbook(),
                    "Take the Automatic overlay off every sheet of the workbook."),
                new CommandDef("colour_hardcode", "LanvinoColourHardcode", "Model Colours - Hardcode", "", () => ColourFormat.LayKind("input"),
                    "Show the selected cells in the colour for a typed input (overlay)."),
                new CommandDef("colour_formula", "LanvinoColourFormula", "Model Colours - Formula", "", () => ColourFormat.LayKind("local"),
                    "Show the selected cells in the colour for a formula on this sheet (overlay)."),
                new CommandDef("colour_link", "LanvinoColourLink", "Model Colours - Link", "", () => ColourFormat.LayKind("xsheet"),
                    "Show the selected cells in the colour for a link to another sheet (overlay)."),
                new CommandDef("colour_link_book", "LanvinoColourLinkBook", "Model Colours - Link (Other Workbook)", "", () => ColourFormat.LayKind("external"),
                    "Show the selected cells in the colour for a link to another workbook (overlay)."),
                new CommandDef("colour_legend", "LanvinoColourLegend", "Model Colours - Legend", "", () => Lanvino.SettingsWebDialog.Show("formats"),
                    "See the four colours of the standard and change them, on Settings' Formats page."),
                new CommandDef("date_format_cycle", "LanvinoDateFormatCycle", "Date Format Cycle", "^+d", () => NumberFormats.CycleDate(),
                    "Cycle the selection through dd/mm/yyyy, d/m/yyyy, dd-mmm-yy and mmm-yy.", mutates: true, invalidates: Invalidation.ActiveSheet),
                new CommandDef("export_client_view", "LanvinoExportClientView", "Export for Client View", "", () => ExportClientView.Run(),
                    "Copy chosen pages to a new workbook with every link back to this model broken."),
                new CommandDef("webview_status", "LanvinoWebViewStatus", "Explorer / WebView2 Status", "", () => WebViewHealth.Report(),
                    "Say whether the Explorer's WebView2 runtime is available, and why not if it isn't."),
                new CommandDef("feedback", "LanvinoFeedback", "Feedback", "", () => Feedback.Open(),
                    "Open an email to cymelor's author with this build filled in. Nothing is sent until you press Send."),
                new CommandDef(UnlicensedEscape, "LanvinoRequestLicence", "Licence", "", () => Licence.ShowRequest(),
                    "Show the licence status, where to get a passcode, and a box to paste one into."),
                new CommandDef("route", "LanvinoRoute", "Route Between Two Cells", "", () => RouteCommand.Run(),
                    "Select a start cell, Ctrl+click an end cell, then press Route: draws the shortest chain of formulas linking them as numbered hops (off-sheet hops as badges), with how many other routes of that length exist and whether every link is parsed. Esc clears it."),
                new CommandDef("predict_connections", "LanvinoPredictConnections", "Predictive Connections", "", () => PredictConnections.Toggle(),
                    "While on, the cells a formula reads are shaded (fill only) as you type it and for two seconds after you press Enter on it. A text that ends inside a reference shades what it names so far, lighter: C is column C, C3:C runs down column C. Writes nothing."),
            };

        /// <summary>
        /// Scans All from the start on every call. One dispatch reaches it several times: from
        /// Invoke, from InvalidationOf and from WritesWorkbook. An unknown or null id gives null
        /// rather than an exception, because no entry has a null id.
        /// </summary>
        internal static CommandDef ById(string id)
        {
            // FirstOrDefault stops at the first match and yields null when nothing matches, which
            // every caller tests before use.
            return System.Linq.Enumerable.FirstOrDefault(All, c => c.Id == id);
        }

        /// <summary>
        /// The entry point for callers that hold only an id. It resolves the definition and
        /// forwards that entry's label, action and clean-up, so the run follows exactly the path a
        /// direct Dispatch call takes.
        /// </summary>
        internal static void Invoke(string id)
        {
            var c = ById(id);
            // An unknown id is logged and dropped. No refusal reaches the status bar, no clean-up
            // runs and nothing is marked stale, because there is no definition to take an onFailed
            // or an invalidation scope from.
            if (c == null)
            {
                Log.Error($"No command is registered as '{id}' — nothing ran", null);
                return;
            }
            // Only the id, label and delegates are passed on. Dispatch works out the write and
            // invalidation flags again from the id, so an unregistered id handed to Dispatch
            // directly still gets the fallback rules in WritesWorkbook and InvalidationOf.
            Dispatch(c.Id, c.Label, c.Run, c.OnFailed);
        }

        /// <summary>
        /// Run one command by id with the bookkeeping the ribbon callbacks share:
        /// snapshot invalidation for mutating commands.
        /// </summary>
        internal static void Dispatch(
            string id,
            string label,
            System.Action run,
            System.Action onFailed = null)
        {
            // Every dispatch starts at wait zero. Higher counts come only from the retries queued
            // below, and each of those carries waited one higher than the try that queued it.
            DispatchWithWaits(id, label, run, onFailed, 0);
        }

        /// <summary>One waiting try.</summary>
        private static void DispatchWithWaits(
            string id,
            string label,
            System.Action run,
            System.Action onFailed,
            int waited)
        {
            // A command that does not run gets its refusal clean-up, once.
            void Fail()
            {
                // A clean-up that throws is only logged, so its failure never hides the refusal or
                // command error that led to it. Each path through one try calls Fail at most once,
                // because every call is followed by a return or sits in the final catch.
                try { onFailed?.Invoke(); }
                catch (Exception cleanupFail) { Log.Error($"{label}: its refusal clean-up failed", cleanupFail); }
            }

            // A refresh still in flight would make every peek, paint and read here wrong.
            // Queue the command to run once it lands instead. Refuse only when the wait
            // has gone on too long.
            bool awaitingRefresh = SnapshotBuilder.Instance.Syncing;
            // Only a retried try logs its wait, so a press that runs at once leaves just the
            // "invoked" line. For a queued press, the log shows at each retry whether the refresh
            // was still in flight.
            if (waited > 0)
                Log.Info($"{label}: wait {waited} - the refresh is {(awaitingRefresh ? "still in flight" : "over")} ({id})");
            // RefreshWait decides from the refresh state and the number of waits so far. Any value
            // other than the three cases below falls out of the switch, and the command runs on
            // this try.
            switch (RefreshWait.Next(awaitingRefresh, waited))
            {
                // Queued with no delay, the retry runs when Excel is next ready to take a macro,
                // which is after the current call has returned.
                case RefreshWaitStep.QueueNow:
                    Log.Info($"{label}: cymelor is refreshing the workbook; it runs once that ends ({id})");
                    // Each retry is a fresh closure over the same id, label, action and clean-up
                    // with waited plus one, so the count climbs with each queueing and RefreshWait
                    // can end the wait. Returning here ends this call without running or failing,
                    // and the queued try owns the outcome.
                    if (QueueAfterRefresh(() => DispatchWithWaits(id, label, run, onFailed, waited + 1), 0, label)) return;
                    // This is reached only when queueing itself failed. The press is then refused
                    // on the status bar and its clean-up runs, so it does not end with neither a
                    // run nor a message.
                    Refuse(label, "cymelor is refreshing this workbook and could not queue the command to run after it - run it again.");
                    Fail(); return;
                // This matches the case above, except that the macro is queued after a 50 ms
                // pause, so the retry does not come straight back while the refresh may still be
                // running.
                case RefreshWaitStep.QueueLater:
                    if (QueueAfterRefresh(() => DispatchWithWaits(id, label, run, onFailed, waited + 1), 50, label)) return;
                    Refuse(label, "cymelor is refreshing this workbook and could not queue the command to run after it - run it again.");
                    Fail(); return;
                // RefreshWait judges the wait too long. Its refusal wording is built from the
                // label, and the command gets its clean-up instead of being queued again.
                case RefreshWaitStep.Refuse:
                    Refuse(label, RefreshWait.RefusalReason(label));
                    Fail(); return;
            }

            // Logged only once a try has got past the refresh wait, so a press that runs logs
            // "invoked" once, however many times it was queued.
            Log.Info($"{label} invoked ({id})");

            // The access check sits outside the outer try and before the macro state is taken. A
            // refused id therefore returns without taking it, and does not reach the engine or
            // licence checks.
            if (!DevAccess.Allows(id)) { Refuse(label, $"cymelor: {label} is not available."); Fail(); return; }

            // Taken just before the outer try and disposed in its finally, so every later path
            // releases it, refusals and uncaught exceptions included.
            var macroState = ExcelRepeat.Command();

            try
            {
                // When a failure reason is recorded, AddIn.RetryUnstartedPayload is asked first,
                // and the press is refused only when that call returns false. The reason is read
                // again afterwards, so the generic wording covers a reason that has become null by
                // then.
                if (NativeMaterialise.FailureReason != null && !AddIn.RetryUnstartedPayload())
                {
                    // The snapshot's own reason when it has one, the generic engine
                    // wording otherwise.
                    Refuse(label, NativeMaterialise.FailureReason ?? "cymelor's engine is not loaded — no command can run.");
                    Fail(); return;
                }

                // The exempt commands (the escape button, undo, redo, jump back) are never
                // locked out.
                if (!LicenceExempt(id))
                {
                    // Read once into a local, so the null test and the refusal text come from the
                    // same value. A null reason lets the command through.
                    var refusal = Licence.RefusalReason;
                    // A licence refusal runs the clean-up like any other refusal. It comes after
                    // the engine check, so an engine that is not loaded is reported first.
                    if (refusal != null) { Refuse(label, refusal); Fail(); return; }
                }

                // Before anything this command does, and after the checks above, so a
                // command that will not run notes nothing.
                try { ShadowRecorder.NoteCommand((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application); }
                catch { /* a preparation miss must never swallow the command */ }

                // The sheet first, while the user's selection is still standing there.
                // The command may select a cell somewhere else before it marks, and an
                // invalidation has to follow the sheet that changed, not the one left.
                var invalidationScope = InvalidationOf(id);
                // For the None scope, TargetOf reads no Excel object at all. A failed read gives
                // an empty target, which Invalidate answers by marking every snapshot.
                var invalidationTarget = TargetOf(invalidationScope);

                // Writes made inside are cymelor's own, not the user's edits.
                using (ShadowRecorder.SelfWrite())
                {
                    // The inner try keeps the command's own failure apart from the bookkeeping.
                    // Whatever run or the write-readiness check throws is caught, shown and
                    // cleaned up here. The finally still marks the snapshot stale, since a command
                    // that threw part-way may already have written.
                    try
                    {
                        // Undo and redo count as writers in WritesWorkbook, yet they never pass
                        // through RequireWriteReady. Every other writer does, before its action
                        // starts.
                        bool writes = WritesWorkbook(id) && id is not ("undo_paint" or "redo_paint");
                        // If the readiness check throws, run never starts, and the exception takes
                        // the same catch as a command failure: it is logged, its message goes on
                        // the status bar, and the clean-up runs.
                        if (writes) AddIn.RequireWriteReady();
                        // The action runs while the macro state is held and inside the self-write
                        // scope. Work it queues for later runs after both have been released.
                        run();
                    }
                    catch (Exception e)
                    {
                        // The "(outer)" tag marks errors that reached the dispatcher's catch
                        // rather than being handled inside the action.
                        Log.Error($"{label} failed (outer)", e);
                        // The status bar shows the label and the raw exception message. A failure
                        // to set it is swallowed, so the clean-up on the next line still runs.
                        try { StatusBarSafe.Set((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application, $"{label}: {e.Message}"); } catch { }
                        // Clean-up follows the message, so any status text onFailed writes
                        // replaces the error message.
                        Fail();
                    }
                    finally
                    {
                        // Undo and redo ask the action history how far the press reached, which
                        // may be a book other than the active one. Every other command marks its
                        // declared scope against the target read before run.
                        if (id is "undo_paint" or "redo_paint")
                            InvalidateAfterPress(invalidationScope, invalidationTarget);
                        else
                            Invalidate(invalidationScope, invalidationTarget);
                        // Findings stepping leaves the ribbon's toggles alone.
                        if (id != "findings_step")
                            Ribbon.RefreshToggles();
                        // Runs after every command that got this far, whether it succeeded or
                        // threw, so an open legend is brought up to date either way.
                        Legend.RefreshIfOpen();
                    }
                }

                // The expiry notice, once per press, after the command has said what it
                // did; the exempt commands skip it as they skip the gate above.
                if (!LicenceExempt(id)) Licence.WarnIfExpiringSoon();
            }
            finally
            {
                // Released after the expiry notice, and on every path past the access check,
                // including early refusals and exceptions that the inner catch did not take.
                macroState.Dispose();
            }
        }

        /// <summary>
        /// Hand a command back to Excel to run once Excel is free to run macros again.
        /// True when it was handed over; the caller refuses honestly when it could not be, so a
        /// press is never silently lost.
        /// </summary>
        private static bool QueueAfterRefresh(System.Action retry, int delayMs, string label)
        {
            // Returns true once the retry has been handed to ExcelDna, or once the delay has been
            // scheduled. Failures inside the queued retry, or in the hand-off after the delay,
            // happen after the caller has returned, so they are only logged.
            try
            {
                // A zero delay queues straight from the calling thread. That is the path QueueNow
                // takes.
                if (delayMs == 0)
                {
                    // QueueAsMacro defers the retry until Excel can run a macro. The try/catch
                    // inside makes sure an exception from the retry is logged with the command's
                    // label.
                    ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() =>
                    {
                        try { retry(); }
                        catch (Exception e) { Log.Error($"{label}: its run after the refresh failed", e); }
                    });
                }
                else
                {
                    // Task.Delay waits on a timer without holding Excel's thread, and the
                    // continuation runs on the default scheduler's pool thread. The retry is still
                    // put through QueueAsMacro, so it runs as an Excel macro rather than on that
                    // pool thread.
                    System.Threading.Tasks.Task.Delay(delayMs).ContinueWith(
                        _ =>
                        {
                            // A queueing failure after the delay can no longer reach the caller's
                            // refusal path. It is therefore only logged, with wording that asks
                            // for the command to be run again.
                            try { ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() =>
                                { try { retry(); } catch (Exception e) { Log.Error($"{label}: its run after the refresh failed", e); } }); }
                            catch (Exception e) { Log.Error($"{label}: could not be queued to run after the refresh - run it again", e); }
                        },
                        System.Threading.Tasks.TaskScheduler.Default);
                }
                return true;
            }
            catch (Exception e)
            {
                // Reached when QueueAsMacro or Task.Delay throws straight away. Returning false
                // makes the caller refuse the press and run its clean-up.
                Log.Error($"{label}: could not be queued to run after the refresh", e);
                return false;
            }
        }

        /// <summary>Log a refusal and put its reason on the status bar.</summary>
        private static void Refuse(string label, string reason)
        {
            // Refusals are logged at error level with no exception attached, so they appear beside
            // real failures in the log.
            Log.Error($"{label} refused — {reason}", null);
            // The status bar gets only the reason, not the label, so callers that want the label
            // shown fold it into the reason themselves, as the access refusal does. A failure to
            // set it is swallowed, so a refusal never throws.
            try { StatusBarSafe.Set((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application, reason); } catch { }
        }

        /// <summary>
        /// Mark the snapshot stale for what a command may have changed: the one sheet,
        /// the whole book, or everything when the book is unknown.
        /// </summary>
        private static void Invalidate(
            Invalidation scope,
            (Microsoft.Office.Interop.Excel.Workbook Book, Microsoft.Office.Interop.Excel.Worksheet Sheet) target)
        {
            // None skips everything, the Explorer session included, so a command declared None
            // leaves both untouched.
            if (scope == Invalidation.None) return;
            try
            {
                // No book means the target could not be read or no workbook was active. Marking
                // every snapshot dirty is the widest fallback.
                if (target.Book == null)
                {
                    SnapshotBuilder.Instance.MarkAllDirty();
                    return;
                }
                // An ActiveSheet scope with a known sheet marks that sheet alone. If TargetOf
                // dropped the sheet, or the scope is any other value but None, the whole active
                // book is marked. Example: Flip Sign on Sheet2 of Book1 marks only Book1/Sheet2,
                // while Undo, declared Workbook, marks all of Book1.
                if (scope == Invalidation.ActiveSheet && target.Sheet != null)
                    SnapshotBuilder.Instance.MarkDirty(target.Book, target.Sheet.Name);
                else
                    SnapshotBuilder.Instance.MarkAllDirty(target.Book);
                // After either mark, the Explorer session for the book is invalidated too, looked
                // up by the book's name.
                ExplorerSession.InvalidateWorkbook(target.Book.Name, false);
            }
            catch
            {
                // Any exception from the COM reads or from the marks falls back to marking every
                // snapshot dirty.
                SnapshotBuilder.Instance.MarkAllDirty();
            }
        }

        /// <summary>
        /// After an undo or redo press: mark only what the press reached when the action
        /// history can say so, else the whole book.
        /// </summary>
        private static void InvalidateAfterPress(
            Invalidation scope,
            (Microsoft.Office.Interop.Excel.Workbook Book, Microsoft.Office.Interop.Excel.Worksheet Sheet) target)
        {
            // Starts empty and is filled by TakePressReach or by the catch. It appears only in the
            // whole-book log line.
            string why = "";
            try
            {
                // The reach is read once per press, after run has finished, along with the book
                // and sheet name it reports.
                var reach = ActionHistory.TakePressReach(
                    (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application,
                    out var book, out var sheetName, out why);
                // A press that reached nothing a snapshot reads returns without marking anything,
                // not even the declared Workbook scope.
                if (reach == ActionHistory.PressReach.Nothing)
                {
                    Log.Info("[undo reach] nothing a snapshot reads");
                    return;
                }
                // A one-sheet reach narrows the mark only when that sheet holds no table and its
                // book is the active book. Otherwise the whole reached book is marked, and control
                // still falls through to mark the declared scope below.
                if (reach == ActionHistory.PressReach.OneSheet && book != null)
                {
                    // Looking the sheet up by name throws when the book has no worksheet of that
                    // name, and the catch then takes the whole-book path.
                    bool holdsTable = ((Microsoft.Office.Interop.Excel.Worksheet)book.Worksheets[sheetName]).ListObjects.Count > 0;
                    // Book names are compared ordinally. Example: undoing a paint on Book1/Inputs
                    // while Book1 is active marks just Inputs. The same undo while Book2 is active
                    // marks all of Book1 and then, through Invalidate, all of Book2.
                    if (!holdsTable && target.Book != null && string.Equals(book.Name, target.Book.Name, StringComparison.Ordinal))
                    {
                        // Marks the reached sheet and invalidates the Explorer for its book, then
                        // returns without marking the declared scope.
                        SnapshotBuilder.Instance.MarkDirty(book, sheetName);
                        ExplorerSession.InvalidateWorkbook(book.Name, false);
                        Log.Info($"[undo reach] one sheet: {sheetName}");
                        return;
                    }
                    // Runs for a table-holding sheet or for a reach into a book that is not
                    // active. The why text set next is what the log line below reports.
                    SnapshotBuilder.Instance.MarkAllDirty(book);
                    ExplorerSession.InvalidateWorkbook(book.Name, false);
                    why = holdsTable ? "its sheet holds a table" : "its book is not the active one";
                }
            }
            catch (Exception e)
            {
                // Only the exception's type name goes into the log, not its message.
                why = "the mark failed (" + e.GetType().Name + ")";
            }
            // Every path that did not return above ends here: a reach wider than one sheet, a
            // one-sheet reach that could not be narrowed, or a failure.
            Log.Info($"[undo reach] whole book: {why}");
            // The declared scope is marked on top of any mark made above, against the target read
            // before the press, so the active book is covered even when the reach pointed
            // elsewhere.
            Invalidate(scope, target);
        }

        /// <summary>
        /// The book, and for a sheet-wide scope the sheet, that an invalidation will follow.
        /// A sheet that is not in the active book is dropped.
        /// </summary>
        private static (Microsoft.Office.Interop.Excel.Workbook Book, Microsoft.Office.Interop.Excel.Worksheet Sheet) TargetOf(Invalidation scope)
        {
            // The None scope needs no target, so no Excel object is read.
            if (scope == Invalidation.None) return (null, null);
            try
            {
                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
                var book = app.ActiveWorkbook;
                // Only the ActiveSheet scope reads a sheet. The "as" cast gives null when the
                // active sheet is not a worksheet, and Invalidate then widens the mark to the
                // whole book.
                var sheet = scope == Invalidation.ActiveSheet ? app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet : null;
                // The sheet is kept when its parent is the same wrapper object as the active book,
                // or failing that a book with the same name. Only when both tests fail is the
                // sheet dropped, leaving the book alone.
                if (sheet != null && book != null && !ReferenceEquals(sheet.Parent, book)
                    && !string.Equals(((Microsoft.Office.Interop.Excel.Workbook)sheet.Parent).Name, book.Name, StringComparison.Ordinal))
                    sheet = null;
                return (book, sheet);
            }
            catch
            {
                // Any COM failure yields an empty target, which Invalidate treats as unknown and
                // answers by marking every snapshot.
                return (null, null);
            }
        }

        /// <summary>
        /// The commands that change the workbook: the ones declared to, the editing
        /// surfaces named here, and every painter toggle.
        /// </summary>
        internal static bool WritesWorkbook(string id)
        {
            // A registered entry whose mutates flag is true is a writer straight away. A
            // registered entry with the flag false still falls through to the tests below.
            // Example: trace_lines is not declared mutating, so it counts as a writer only if
            // PainterRegistry reports it as a painter toggle.
            if (ById(id)?.Mutates == true) return true;
            // These ids are matched by name whether or not they appear in All. Callers of Dispatch
            // that pass ids absent from the table, such as edit_formula or findings_fix, still get
            // the write-readiness check.
            return id is "edit_formula" or "findings_fix" or "smart_style_apply" or "undo_paint" or "redo_paint" or "name_manager_write" or "unhide_cell"
                || PainterRegistry.IsToggleCommand(id);
        }

        /// <summary>
        /// How much of the snapshot a command's changes can reach. What the registry
        /// declares, wins. An unregistered id invalidates nothing, bar the two that
        /// edit the active sheet.
        /// </summary>
        internal static Invalidation InvalidationOf(string id)
        {
            var declared = ById(id);
            // A registered entry's declared scope is returned as it stands, with no fallback
            // applied.
            if (declared != null) return declared.Invalidates;
            // Example: findings_fix and name_manager_write, which are not in All, mark the active
            // sheet. edit_formula and unhide_cell, also absent from All, get None from this method
            // even though WritesWorkbook counts them as writers.
            return id is "findings_fix" or "name_manager_write" ? Invalidation.ActiveSheet : Invalidation.None;
        }

        /// <summary>The keys bound to the given commands, described and joined with " / ".</summary>
        internal static string BoundKeys(params string[] ids)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var id in ids)
            {
                var c = ById(id);
                // Unknown ids and ids that DevAccess does not allow are skipped silently, so a
                // caller may name more commands than can be shown.
                if (c is null || !DevAccess.Allows(c.Id)) continue;
                // The key is the one Settings currently binds to the command. An unbound command
                // adds nothing, so the result can have fewer parts than ids.
                var key = Settings.KeyFor(c);
                if (!string.IsNullOrEmpty(key)) parts.Add(KeyCodes.Describe(key));
            }
            // Example: with two of three named commands bound, the result is their two
            // descriptions joined with " / ". With none bound, it is the empty string.
            return string.Join(" / ", parts);
        }

        /// <summary>The command, other than exceptId, whose combination a key string means, or null.</summary>
        internal static CommandDef HolderOf(string key, string exceptId, Func<CommandDef, string> keyOf)
        {
            // The asked-for key is canonicalised, and so is each command's key below, so two
            // spellings of the same combination match.
            var want = KeyCodes.Canonical(key);
            // A key that canonicalises to nothing never conflicts, so no holder is reported for
            // it.
            if (want.Length == 0) return null;
            // Walks the table in order and returns the first holder, so when several commands
            // share a combination only the earliest is reported. The excepted id is skipped so a
            // command never clashes with itself, and each command is checked under whatever key
            // keyOf returns for it.
            foreach (var c in All)
                if (c.Id != exceptId
                    && KeyCodes.Canonical(keyOf(c)) == want
                    && DevAccess.Allows(c.Id))
                    return c;
            // Returned when no other allowed command holds the combination.
            return null;
        }

        /// <summary>
        /// Every key the registry holds, default and currently bound, in canonical form.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> AllPossibleKeys()
        {
            // An ordinal set, so each canonical key appears once, however many commands share it.
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var c in All)
            {
                // Defaults are added even for commands the user has rebound, so a key that was
                // freed still appears in the result.
                if (!string.IsNullOrEmpty(c.DefaultKey)) seen.Add(KeyCodes.Canonical(c.DefaultKey));
                // The current binding is canonicalised before the empty test, so a binding that
                // canonicalises to nothing is left out.
                var current = KeyCodes.Canonical(Settings.KeyFor(c));
                if (!string.IsNullOrEmpty(current)) seen.Add(current);
            }
            // The set itself is returned, typed as an enumerable, and its order follows no rule a
            // caller can rely on.
            return seen;
        }
    }
}
