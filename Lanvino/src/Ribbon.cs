/*
 * Builds the Excel ribbon for the add-in and answers every callback its markup names. Excel-DNA
 * asks GetCustomUI for the markup, Office calls OnLoad with the ribbon object, and then calls back
 * into the public methods below by name: getScreentip, getPressed, getImage and gallery callbacks
 * for display, and onAction methods for presses. Most presses go to CommandRegistry by the
 * control's tag. Repurposed built-in commands set cancelDefault to false so Excel still runs them,
 * and only leave a note for the watcher classes. Besides feeding Office, the markup is parsed once
 * (ReadTemplate) into three static caches that other code reads: a label per command, the group
 * and tab each command sits in, and the commands only the g.dev tab carries. The captured _ui is
 * what lets the Refresh methods and ActivateLanvinoTab reach the live ribbon, and ForgetUi clears
 * it when the books hand over.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace Lanvino
{
    /// <summary>
    /// The Office ribbon goes through Excel-DNA: the customUI markup and
    /// every callback it names.
    /// </summary>
    [ComVisible(true)]
    public sealed class Ribbon : ExcelRibbon
    {

    // The Office ribbon object, captured at load so a toggle can be
    // refreshed the instant it is pressed rather than whenever the
    // ribbon next happens to redraw.
    private static IRibbonUI _ui;

    /// <summary>
    /// Tags found only on the g.dev tab, minus any tag that also sits on another tab; filled by
    /// ReadTemplate and read by IsGdevCommand. Null until the first successful parse.
    /// </summary>
    private static HashSet<string> _gdevCommands;
    /// <summary>
    /// Command id to its ribbon label, taken from the markup's label attribute of the first control
    /// in Tips that runs that command, with a doubled ampersand reduced to one. Filled by
    /// ReadTemplate and read by LabelFor.
    /// </summary>
    private static Dictionary<string, string> _labels;
    /// <summary>
    /// Command id to the position of its group in markup order and the group's display name,
    /// prefixed with the tab label when the group is off the main tab. Filled by ReadTemplate and
    /// read by GroupOf.
    /// </summary>
    private static Dictionary<string, (int Order, string Tab)> _groups;

    /// <summary>
    /// The whole customUI as a verbatim string: doubled quotes are literal quotes, and the text
    /// must stay well-formed XML, because ReadTemplate parses it and Office rejects malformed
    /// markup. Every onAction and get* attribute names a public method of this class, matched by
    /// name, so renaming either side breaks that control's callback. Each control id with
    /// getScreentip needs a row in Tips, or its screentip is empty and an error is logged. The
    /// NFW-BEGIN and NFW-END comment markers bracket the block that GetCustomUI hands to
    /// NativeFormatWatch.FilterUi. ReadTemplate always parses this unfiltered text.
    /// </summary>
    private const string Template = @"<customUI xmlns=""http://schemas.microsoft.com/office/2009/07/customui"" onLoad=""OnLoad"">
  <!-- Slide-to-keep (2026-10-24): observe the user's own Insert/Delete
       Rows/Columns so the Ctrl+Z takeover can SLIDE its recorded
       positions to follow the change instead of dropping them. These
       repurpose BUILT-IN commands - the callback lets Excel run them
       (cancelDefault = false, native undo preserved) and only leaves a
       hint. They are observe-hooks, not cymelor commands. -->
  <commands>
    <command idMso=""SheetRowsInsert"" onAction=""OnStructuralCommand""/>
    <command idMso=""SheetRowsDelete"" onAction=""OnStructuralCommand""/>
    <command idMso=""SheetColumnsInsert"" onAction=""OnStructuralCommand""/>
    <command idMso=""SheetColumnsDelete"" onAction=""OnStructuralCommand""/>
    <!-- Moves (Settings.SlideMoves): Cut/Copy only note the source
         block an Insert Cut/Copied Cells will move; the callback is a
         no-op while the setting is off. -->
    <command idMso=""Cut"" onAction=""OnStructuralCommand""/>
    <command idMso=""Copy"" onAction=""OnStructuralCommand""/>
    <!-- The Home > Insert split button: its main press is
         CellsInsertSmart; its menu's ""Insert Cut Cells"" / ""Insert
         Copied Cells"" (shown only in cut/copy mode) and ""Insert
         Cells..."" items are CellsInsertDialog (measured 2026-10-25,
         probe_slide_gestures leg 7). Their band comes from the
         clipboard source (StructuralHint.LeavePasteInsert). -->
    <command idMso=""CellsInsertSmart"" onAction=""OnStructuralCommand""/>
    <command idMso=""CellsInsertDialog"" onAction=""OnStructuralCommand""/>
    <!-- Safe Delete's cancelled close goes on with the exit, or leaves
         the empty window, as the command that started it asked. -->
    <command idMso=""FileClose"" onAction=""OnCloseCommand""/>
    <command idMso=""FileExit"" onAction=""OnCloseCommand""/>
    <!-- The Formulas tab's Name Manager (Dana, 2026-11-03): ours opens in its place; every failure falls back to
         Excel's own dialog (NameManager.cs). -->
    <command idMso=""NameManager"" onAction=""OnNameManagerCommand""/>
    <!-- Native format watch (NativeFormatWatch.cs, Settings.WatchNativeFormats, default on): observe the user's own
         format commands and Sorts so the Ctrl+Z chain can record them. Observe-hooks only: both callbacks assign
         cancelDefault = false first. Ids and control types are from Microsoft's published Excel list
         (office-fluent-ui-command-identifiers, Current Channel); a toggleButton takes OnNativeFormatToggle, a
         button OnNativeFormat. Removed from the XML while the setting is off (FilterUi). -->
    <!--NFW-BEGIN-->
    <command idMso=""Bold"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""Italic"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""Underline"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""UnderlineDouble"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""AlignTopExcel"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""AlignMiddleExcel"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""AlignBottomExcel"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""AlignLeft"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""AlignCenter"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""AlignRight"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""WrapText"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""CenterAcrossSelection"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""TextOrientationAngleCounterclockwise"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""TextOrientationAngleClockwise"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""TextOrientationVertical"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""TextOrientationRotateUp"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""TextOrientationRotateDown"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""TextDirectionLeftToRight"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""TextDirectionRightToLeft"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""TextDirectionContext"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""Lock"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""FontSizeIncrease"" onAction=""OnNativeFormat""/>
    <command idMso=""FontSizeDecrease"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderBottomNoToggle"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderTopNoToggle"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderLeftNoToggle"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderRightNoToggle"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderNone"" onAction=""OnNativeFormat""/>
    <command idMso=""BordersAll"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderOutside"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderThickOutside"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderDoubleBottom"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderThickBottom"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderTopAndBottom"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderTopAndThickBottom"" onAction=""OnNativeFormat""/>
    <command idMso=""BorderTopAndDoubleBottom"" onAction=""OnNativeFormat""/>
    <command idMso=""BordersMoreDialog"" onAction=""OnNativeFormat""/>
    <command idMso=""FormatCellsFontDialog"" onAction=""OnNativeFormat""/>
    <command idMso=""CellAlignmentOptions"" onAction=""OnNativeFormat""/>
    <command idMso=""IndentDecreaseExcel"" onAction=""OnNativeFormat""/>
    <command idMso=""IndentIncreaseExcel"" onAction=""OnNativeFormat""/>
    <command idMso=""AccountingFormat"" onAction=""OnNativeFormat""/>
    <command idMso=""AccountingFormatExcel"" onAction=""OnNativeFormat""/>
    <command idMso=""AccountingFormatMoreExcel"" onAction=""OnNativeFormat""/>
    <command idMso=""PercentStyle"" onAction=""OnNativeFormat""/>
    <command idMso=""CommaStyle"" onAction=""OnNativeFormat""/>
    <command idMso=""DecimalsIncrease"" onAction=""OnNativeFormat""/>
    <command idMso=""DecimalsDecrease"" onAction=""OnNativeFormat""/>
    <command idMso=""FormatCellsNumberDialog"" onAction=""OnNativeFormat""/>
    <command idMso=""NumberFormatsDialog"" onAction=""OnNativeFormat""/>
    <command idMso=""FormatCellsDialog"" onAction=""OnNativeFormat""/>
    <command idMso=""ClearFormats"" onAction=""OnNativeFormat""/>
    <command idMso=""SortAscendingExcel"" onAction=""OnNativeFormat""/>
    <command idMso=""SortDescendingExcel"" onAction=""OnNativeFormat""/>
    <command idMso=""SortCustomExcel"" onAction=""OnNativeFormat""/>
    <command idMso=""MergeCenter"" onAction=""OnNativeFormatToggle""/>
    <command idMso=""MergeCellsAcross"" onAction=""OnNativeFormat""/>
    <command idMso=""MergeCells"" onAction=""OnNativeFormat""/>
    <command idMso=""UnmergeCells"" onAction=""OnNativeFormat""/>
    <command idMso=""ClearAll"" onAction=""OnNativeFormat""/>
    <command idMso=""RowHeight"" onAction=""OnNativeFormat""/>
    <command idMso=""RowHeightAutoFit"" onAction=""OnNativeFormat""/>
    <command idMso=""ColumnWidth"" onAction=""OnNativeFormat""/>
    <command idMso=""ColumnWidthAutoFit"" onAction=""OnNativeFormat""/>
    <command idMso=""ColumnWidthDefault"" onAction=""OnNativeFormat""/>
    <command idMso=""RowsHide"" onAction=""OnNativeFormat""/>
    <command idMso=""ColumnsHide"" onAction=""OnNativeFormat""/>
    <command idMso=""RowsUnhide"" onAction=""OnNativeFormat""/>
    <command idMso=""ColumnsUnhide"" onAction=""OnNativeFormat""/>
    <command idMso=""OutlineGroup"" onAction=""OnNativeFormat""/>
    <command idMso=""OutlineUngroup"" onAction=""OnNativeFormat""/>
    <command idMso=""OutlineShowDetail"" onAction=""OnNativeFormat""/>
    <command idMso=""OutlineHideDetail"" onAction=""OnNativeFormat""/>
    <!--NFW-END-->
  </commands>
  <ribbon>
    <tabs>
      <!-- KEYTIP: getKeytip callback returning ""S"" - NOT a static
           attribute. Diagnosed 2026-08-07 (three-agent audit,
           findings in 2.5 Tests README):
           * The Y-series badge is Excel's CONFLICT-FALLBACK POOL
             (documented; Feedback/Help sit at Y1/Y2), the number is
             a slot not a code, and a declined keytip LATCHES for
             the session - Invalidate cannot recover it, only
             restarting Excel can.
           * Every static letter this tab ever declared lost the
             arbitration: X refused twice (Y1, Y2), Z refused too
             (Y2, 2026-08-07). ""Z is proven"" was RETRACTED the same
             day - the history audit found no Alt-press ever
             observed Z rendering; both recorded measurements were
             of X.
           * This tab serves its keytip through getKeytip, a runtime
             callback rather than a static attribute - the one
             mechanism observed beating the pool on this machine.
           ""S"" converges with the Alt+S OnKey chord
           (goto_lanvino_tab, %s -> ActivateLanvinoTab): chord
           and keytip land on the same letter. If a session still
           shows Y-series, the next rung is a TWO-character keytip
           (""SL"") via this same callback - a 2-char keytip cannot
           collide with any single-letter incumbent. Keytips are
           verified BY PRESSING ALT in real Excel after a RESTART
           (the latch), like icons by rendering. -->
      <tab id=""lanvinoTab"" label=""cymelor"" getKeytip=""GetTabKeytip"">

        <!-- Reading the model. Zero writes, both of them. -->
        <group id=""traceGroup"" label=""Trace"">
          <button id=""tracePrecedents""
                  label=""Trace Precedents""
                  getScreentip=""GetScreentip""
                  supertip=""List the cells the selection reads.""
                  imageMso=""VideoFadeInTime""
                  size=""large""
                  onAction=""OnCommand"" tag=""trace_precedents""/>
          <button id=""traceDependents""
                  label=""Trace Dependents""
                  getScreentip=""GetScreentip""
                  supertip=""List the formulas that read the selection.""
                  imageMso=""VideoFadeOutTime""
                  size=""large""
                  onAction=""OnCommand"" tag=""trace_dependents""/>
          <!-- THE TRACE VIEWS: each follows the
               selection after it settles and never moves it. All
               large (rule 2): Trace Paint, Trace Lines. Off by default. Icons are Dana's picks
               (MindMapDiagramStyle, 2026-11-08; ConnectorTool for Trace Lines, 2026-11-10), catalog-known
               with artwork and not yet rendered (rule 4). -->
          <toggleButton id=""traceAutoPaint""
                  label=""Trace Paint""
                  getScreentip=""GetScreentip""
                  getSupertip=""GetSupertip""
                  imageMso=""MindMapDiagramStyle""
                  size=""large""
                  getPressed=""GetFollowWayPressed""
                  onAction=""OnCommandToggle"" tag=""trace_autopaint""/>
          <toggleButton id=""traceLines""
                  label=""Trace Lines""
                  getScreentip=""GetScreentip""
                  supertip=""Draw lines from precedents into the cell and on to its dependents.""
                  imageMso=""ConnectorTool""
                  size=""large""
                  getPressed=""GetFollowWayPressed""
                  onAction=""OnCommandToggle"" tag=""trace_lines""/>
          <!-- WHAT THOSE TWO SHOW (TraceShow.cs, Dana 2026-11-03): a column of three (rule 2). A checkBox takes
               no size and no image. Not rendered yet (rule 4). -->
          <checkBox id=""traceShowPrecedents""
                  label=""Precedents""
                  getScreentip=""GetScreentip""
                  supertip=""Draw precedents in Trace Lines and Trace Paint.""
                  getPressed=""GetShownItemPressed""
                  onAction=""OnCommandToggle"" tag=""trace_show_precedents""/>
          <checkBox id=""traceShowDependents""
                  label=""Dependents""
                  getScreentip=""GetScreentip""
                  supertip=""Draw dependents in Trace Lines and Trace Paint.""
                  getPressed=""GetShownItemPressed""
                  onAction=""OnCommandToggle"" tag=""trace_show_dependents""/>
          <checkBox id=""traceShowConditions""
                  label=""Conditions""
                  getScreentip=""GetScreentip""
                  supertip=""Draw the conditions of a SUMIFS or lookup in Trace Lines.""
                  getPressed=""GetShownItemPressed""
                  onAction=""OnCommandToggle"" tag=""trace_show_conditions""/>
        </group>

        <!-- The painters — and, since 2026-08-13, the button that takes
             them off. REMOVE ALL IS LAST ON PURPOSE (Dana): the thing
             that clears the colours belongs beside the things that put
             them on, and the right-hand end is where the eye leaves a
             group. The Colours group it used to live in is gone
             entirely, because Undo Paint and Redo Paint went with it.

             UNDO PAINT: THE BUTTON WENT, THE COMMAND DID NOT. The
             `undo_paint` registry row is the macro `ActionHistory` arms
             on Application.OnUndo — it IS where Ctrl+Z lands, for
             paints and edits alike. Deleting the row to match the
             button would kill Ctrl+Z for every Lanvino action. -->
        <group id=""visualiseGroup"" label=""Visualise"">
          <!-- VISUALISE FORMULAS (Dana, 2026-11-10): the large press, then a column of three split buttons - Totals,
               Hardcodes, Adjustments. The button is a toggle, lit when every rule of its group is on, and a press
               turns them all on or off. Its arrow lists each rule as a toggle wearing the rule's colour (Excel frames
               it while on), with the rule's own arrow holding Colour... and nothing else: ""Add rule..."" and ""Your rules"" were
               cut (Dana, 2026-11-10; removed_code). Every on/off mark is Excel's own: no drawn tick boxes (x-commands-and-ribbon
               section 4). The rule order is VisualiseRules.Rules', which sets which rule wins on a cell. Not rendered
               yet (rule 4). -->
          <toggleButton id=""visualiseFormulas""
                  label=""Visualise Formulas""
                  getScreentip=""GetScreentip""
                  supertip=""Colour this sheet by the ticked rules. Press again to undo.""
                  imageMso=""SmartArtRecolorImages""
                  size=""large""
                  getPressed=""GetPainterPressed""
                  onAction=""OnCommandToggle"" tag=""visualise_formulas""/>
          <splitButton id=""visTotalsSplit"" size=""normal"">
            <toggleButton id=""visTotals"" label=""Totals""
                    getImage=""GetVisualiseImage""
                    getScreentip=""GetScreentip""
                    supertip=""Turn every Totals rule on or off.""
                    getPressed=""GetVisualisePressed""
                    onAction=""OnCommandToggle"" tag=""visg_totals""/>
            <menu id=""visTotalsMenu"" itemSize=""normal"">
              <splitButton id=""visSummedSplit"">
                <toggleButton id=""visSummed"" label=""Summed"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""A cell a total or a SUBTOTAL adds."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_summed""/>
                <menu id=""visSummedMenu"" itemSize=""normal"">
                  <button id=""visSummedColour"" label=""Colour..."" tag=""summed"" imageMso=""ThemeColorsGallery""
                          screentip=""Summed Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
              <splitButton id=""visSubtotalSplit"">
                <toggleButton id=""visSubtotal"" label=""Subtotals"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""A formula that calls SUBTOTAL."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_subtotal""/>
                <menu id=""visSubtotalMenu"" itemSize=""normal"">
                  <button id=""visSubtotalColour"" label=""Colour..."" tag=""subtotal"" imageMso=""ThemeColorsGallery""
                          screentip=""Subtotals Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
              <splitButton id=""visTotalSplit"">
                <toggleButton id=""visTotal"" label=""Totals"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""A SUM or a + chain."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_total""/>
                <menu id=""visTotalMenu"" itemSize=""normal"">
                  <button id=""visTotalColour"" label=""Colour..."" tag=""total"" imageMso=""ThemeColorsGallery""
                          screentip=""Totals Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
            </menu>
          </splitButton>
          <splitButton id=""visHardcodesSplit"" size=""normal"">
            <toggleButton id=""visHardcodes"" label=""Hardcodes""
                    getImage=""GetVisualiseImage""
                    getScreentip=""GetScreentip""
                    supertip=""Turn every Hardcodes rule on or off.""
                    getPressed=""GetVisualisePressed""
                    onAction=""OnCommandToggle"" tag=""visg_hardcodes""/>
            <menu id=""visHardcodesMenu"" itemSize=""normal"">
              <splitButton id=""visHardcodedSplit"">
                <toggleButton id=""visHardcoded"" label=""Hardcode"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""A typed number."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_hardcoded""/>
                <menu id=""visHardcodedMenu"" itemSize=""normal"">
                  <button id=""visHardcodedColour"" label=""Colour..."" tag=""hardcoded"" imageMso=""ThemeColorsGallery""
                          screentip=""Hardcode Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
              <splitButton id=""visPluggedSplit"">
                <toggleButton id=""visPlugged"" label=""Plug Value"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""A number typed inside a formula."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_plugged""/>
                <menu id=""visPluggedMenu"" itemSize=""normal"">
                  <button id=""visPluggedColour"" label=""Colour..."" tag=""plugged"" imageMso=""ThemeColorsGallery""
                          screentip=""Plug Value Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
              <splitButton id=""visFallbackSplit"">
                <toggleButton id=""visFallback"" label=""Fallback"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""IFERROR, IFNA, or an XLOOKUP with a not-found value."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_fallback""/>
                <menu id=""visFallbackMenu"" itemSize=""normal"">
                  <button id=""visFallbackColour"" label=""Colour..."" tag=""fallback"" imageMso=""ThemeColorsGallery""
                          screentip=""Fallback Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
            </menu>
          </splitButton>
          <splitButton id=""visAdjustmentsSplit"" size=""normal"">
            <toggleButton id=""visAdjustments"" label=""Adjustments""
                    getImage=""GetVisualiseImage""
                    getScreentip=""GetScreentip""
                    supertip=""Turn every Adjustments rule on or off.""
                    getPressed=""GetVisualisePressed""
                    onAction=""OnCommandToggle"" tag=""visg_adjustments""/>
            <menu id=""visAdjustmentsMenu"" itemSize=""normal"">
              <splitButton id=""visSignSplit"">
                <toggleButton id=""visSign"" label=""+/-"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""Flips a sign: =-B5, 0-B5, *-1."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_sign""/>
                <menu id=""visSignMenu"" itemSize=""normal"">
                  <button id=""visSignColour"" label=""Colour..."" tag=""sign"" imageMso=""ThemeColorsGallery""
                          screentip=""+/- Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
              <splitButton id=""visThousandsSplit"">
                <toggleButton id=""visThousands"" label=""&apos;000s"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""Rescales a number: /1000, *1000, /10^6."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_thousands""/>
                <menu id=""visThousandsMenu"" itemSize=""normal"">
                  <button id=""visThousandsColour"" label=""Colour..."" tag=""thousands"" imageMso=""ThemeColorsGallery""
                          screentip=""&apos;000s Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
              <splitButton id=""visTextNumberSplit"">
                <toggleButton id=""visTextNumber"" label=""# as Text"" getImage=""GetVisualiseImage"" getScreentip=""GetScreentip""
                        supertip=""Text that reads as a number."" getPressed=""GetVisualisePressed""
                        onAction=""OnCommandToggle"" tag=""vis_text_number""/>
                <menu id=""visTextNumberMenu"" itemSize=""normal"">
                  <button id=""visTextNumberColour"" label=""Colour..."" tag=""text_number"" imageMso=""ThemeColorsGallery""
                          screentip=""# as Text Colour"" supertip=""Choose this rule&apos;s colour."" onAction=""OnVisualiseColour""/>
                </menu>
              </splitButton>
            </menu>
          </splitButton>
          <!-- Numbers, Totals Down, Totals Across, Flags and Calculation
               Flow were CUT 2026-09-06 (Dana) - removed_code/README.md.
               The Legend rode inside the Flags menu; it stands on its
               own now. -->
        </group>

        <!-- FORMAT, NUMBERS AND MODEL COLOURS SIT HERE, right of Visualise, as one run (Dana, 2026-11-10:
             ""move format numbers and model colours sections as a group to the right of visualise""). -->

        <!-- MODEL ACTIONS. These write DOCUMENT content, not colour
             overlays: ""Erase Formats"" (Remove All until
             2026-09-20) cannot undo any of them, Ctrl+Z can.

             QUICK STYLES, was Smart Styles (Dana, 2026-08-13). The
             entries drop the prefix too — the group already says
             Format, so ""Smart Title"" only ever said Title twice. THE
             LABELS MOVED, THE STYLE NAMES DID NOT: `tag2` carries the
             real name, still `Smart Title`, because every model built
             from the starter references it and applying a style by a
             name that is not there throws. -->
        <group id=""formatGroup"" label=""Format"">
          <!-- QUICK STYLES (Dana, 2026-11-08): a gallery like Excel's own Cell Styles - each style a drawn preview
               of its own face (SmartStyles.Preview: font, colour, fill, borders from the one table), six to a row;
               Install below them. A picture is data no imageMso can show (x-commands-and-ribbon, icons). Not rendered yet (rule 4). -->
          <gallery id=""smartStylesMenu""
                label=""Quick Styles""
                screentip=""DorbeNor cell styles""
                getSupertip=""GetSupertip""
                imageMso=""CellStylesGallery""
                size=""large""
                columns=""6""
                itemWidth=""112""
                itemHeight=""22""
                showItemLabel=""false""
                invalidateContentOnDrop=""true""
                getItemCount=""GetSmartStyleCount""
                getItemImage=""GetSmartStyleImage""
                getItemScreentip=""GetSmartStyleName""
                getItemLabel=""GetSmartStyleName""
                onAction=""OnSmartStyle"">
            <button id=""smartStylesInstall"" label=""Install in This Workbook""
                    getScreentip=""GetScreentip""
                    supertip=""Add the twelve DorbeNor styles to this workbook.""
                    imageMso=""CellStylesGallery""
                    onAction=""OnCommand"" tag=""smart_styles_install""/>
          </gallery>
          <button id=""centreAcross""
                  label=""Centre Across""
                  getScreentip=""GetScreentip""
                  supertip=""Centre text across the selection without merging.""
                  imageMso=""MergeCenter""
                  size=""large""
                  onAction=""OnCommand"" tag=""centre_across""/>
          <button id=""trueFalse""
                  label=""TRUE (FALSE)""
                  getScreentip=""GetScreentip""
                  supertip=""Colour TRUE green and FALSE red in the selection.""
                  imageMso=""DataValidation""
                  size=""large""
                  onAction=""OnCommand"" tag=""true_false""/>
          <button id=""pageHeading"" label=""Tab Title""
                  getScreentip=""GetScreentip""
                  supertip=""Insert a title that shows the tab name.""
                  imageMso=""TableStyleRowHeaders""
                  size=""large""
                  onAction=""OnCommand"" tag=""page_heading""/>
          <!-- Trim moved here from Finish (Dana, 2026-11-10). -->
          <splitButton id=""trimSplit"" size=""large"">
            <button id=""trimAuto""
                    label=""Trim""
                    getScreentip=""GetScreentip""
                    supertip=""Delete and hide the empty grid past the content.""
                    imageMso=""FitToContents""
                    onAction=""OnCommand"" tag=""trim""/>
            <menu id=""trimMenu"" itemSize=""normal"">
              <button id=""trimDown"" label=""Trim Down""
                      getScreentip=""GetScreentip""
                      supertip=""Delete and hide from this row down.""
                      imageMso=""FitToContents""
                      onAction=""OnCommand"" tag=""trim_down""/>
              <button id=""trimRight"" label=""Trim Right""
                      getScreentip=""GetScreentip""
                      supertip=""Delete and hide from this column right.""
                      imageMso=""FitToContents""
                      onAction=""OnCommand"" tag=""trim_right""/>
            </menu>
          </splitButton>
        </group>

        <!-- NUMBERS (Dana, 2026-11-02): the three number-format cycles, one column of
             three normals (layout rule 2), moved out of Format. -->
        <group id=""numbersGroup"" label=""Numbers"">
          <button id=""cycleNumber""
                  label=""Number""
                  keytip=""N""
                  getScreentip=""GetScreentip""
                  supertip=""Apply the number format; press again for k, m, bn.""
                  imageMso=""CommaStyle""
                  size=""normal""
                  onAction=""OnCommand"" tag=""number_format_cycle""/>
          <button id=""cycleDate""
                  label=""Date""
                  keytip=""D""
                  getScreentip=""GetScreentip""
                  supertip=""Apply a date format; press again for the next.""
                  imageMso=""CalendarInsert""
                  size=""normal""
                  onAction=""OnCommand"" tag=""date_format_cycle""/>
          <button id=""cyclePercent""
                  label=""Percent""
                  keytip=""P""
                  getScreentip=""GetScreentip""
                  supertip=""Apply 0.0%; press again for 0%.""
                  imageMso=""PercentStyle""
                  size=""normal""
                  onAction=""OnCommand"" tag=""percent_format_cycle""/>
        </group>

        <!-- Colour Format (Dana, 2026-11-02): the modelling font-colour standard.
             A column of three, each pressing its colour onto the selection with the
             arrow choosing that colour, then a second column of three (Dana, 2026-11-03),
             Automatic, Manual and Remove: sheet on the
             press, workbook on the arrow. The standard has FOUR colours and Dana named
             three buttons, so Link's arrow holds both links. A swatch row names its
             kind and colour in its tag and all reach OnColourPick; Settings > Shortcuts
             still binds font_color_cycle (Manual), which left the group; Legend moved to
             g.dev's Formula Tools. -->
        <group id=""colourFormatGroup"" label=""Model Colours"">
          <splitButton id=""colourHardcodeSplit"" size=""normal"">
            <button id=""colourHardcode""
                    label=""Hardcode""
                    tag=""input""
                    getImage=""GetColourSwatch""
                    getScreentip=""GetScreentip""
                    supertip=""Colour the selection as an input.""
                    onAction=""OnColourHardcode""/>
            <menu id=""colourHardcodeSplitMenu"" itemSize=""normal"">
              <button id=""colourHardcodeBlack"" label=""Black (Automatic)"" tag=""input|auto"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourHardcodeBlue"" label=""Blue"" tag=""input|#0000FF"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourHardcodeGreen"" label=""Green"" tag=""input|#008000"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourHardcodeRed"" label=""Red"" tag=""input|#FF0000"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourHardcodePurple"" label=""Purple"" tag=""input|#7030A0"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourHardcodeOrange"" label=""Orange"" tag=""input|#ED7D31"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourHardcodeGrey"" label=""Grey"" tag=""input|#7F7F7F"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourHardcodeMore"" label=""More Colours..."" tag=""input|more"" imageMso=""ThemeColorsGallery"" onAction=""OnColourPick""/>
            </menu>
          </splitButton>
          <splitButton id=""colourFormulaSplit"" size=""normal"">
            <button id=""colourFormula""
                    label=""Formula""
                    tag=""local""
                    getImage=""GetColourSwatch""
                    getScreentip=""GetScreentip""
                    supertip=""Colour the selection as a formula.""
                    onAction=""OnColourFormula""/>
            <menu id=""colourFormulaSplitMenu"" itemSize=""normal"">
              <button id=""colourFormulaBlack"" label=""Black (Automatic)"" tag=""local|auto"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourFormulaBlue"" label=""Blue"" tag=""local|#0000FF"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourFormulaGreen"" label=""Green"" tag=""local|#008000"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourFormulaRed"" label=""Red"" tag=""local|#FF0000"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourFormulaPurple"" label=""Purple"" tag=""local|#7030A0"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourFormulaOrange"" label=""Orange"" tag=""local|#ED7D31"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourFormulaGrey"" label=""Grey"" tag=""local|#7F7F7F"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourFormulaMore"" label=""More Colours..."" tag=""local|more"" imageMso=""ThemeColorsGallery"" onAction=""OnColourPick""/>
            </menu>
          </splitButton>
          <splitButton id=""colourLinkSplit"" size=""normal"">
            <button id=""colourLink""
                    label=""Link""
                    tag=""xsheet""
                    getImage=""GetColourSwatch""
                    getScreentip=""GetScreentip""
                    supertip=""Colour the selection as a link to another sheet.""
                    onAction=""OnColourLink""/>
            <menu id=""colourLinkSplitMenu"" itemSize=""normal"">
              <menuSeparator id=""colourLinkSheetSep"" title=""Link to Another Sheet""/>
              <button id=""colourLinkSheetBlack"" label=""Black (Automatic)"" tag=""xsheet|auto"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkSheetBlue"" label=""Blue"" tag=""xsheet|#0000FF"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkSheetGreen"" label=""Green"" tag=""xsheet|#008000"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkSheetRed"" label=""Red"" tag=""xsheet|#FF0000"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkSheetPurple"" label=""Purple"" tag=""xsheet|#7030A0"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkSheetOrange"" label=""Orange"" tag=""xsheet|#ED7D31"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkSheetGrey"" label=""Grey"" tag=""xsheet|#7F7F7F"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkSheetMore"" label=""More Colours..."" tag=""xsheet|more"" imageMso=""ThemeColorsGallery"" onAction=""OnColourPick""/>
              <menuSeparator id=""colourLinkBookSep"" title=""Link to Another Workbook""/>
              <button id=""colourLinkBook""
                      label=""Apply the Other-Workbook Colour""
                      tag=""external""
                      getImage=""GetColourSwatch""
                      getScreentip=""GetScreentip""
                      supertip=""Colour the selection as a link to another workbook.""
                      onAction=""OnColourLinkBook""/>
              <button id=""colourLinkBookBlack"" label=""Black (Automatic)"" tag=""external|auto"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkBookBlue"" label=""Blue"" tag=""external|#0000FF"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkBookGreen"" label=""Green"" tag=""external|#008000"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkBookRed"" label=""Red"" tag=""external|#FF0000"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkBookPurple"" label=""Purple"" tag=""external|#7030A0"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkBookOrange"" label=""Orange"" tag=""external|#ED7D31"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkBookGrey"" label=""Grey"" tag=""external|#7F7F7F"" getImage=""GetColourSwatch"" onAction=""OnColourPick""/>
              <button id=""colourLinkBookMore"" label=""More Colours..."" tag=""external|more"" imageMso=""ThemeColorsGallery"" onAction=""OnColourPick""/>
            </menu>
          </splitButton>
          <splitButton id=""colourAutoSplit"" size=""normal"">
            <button id=""colourAuto""
                    label=""Automatic""
                    getScreentip=""GetScreentip""
                    supertip=""Colour the selection by the standard (one cell selected: the whole sheet).""
                    imageMso=""AutoFormat""
                    onAction=""OnCommand"" tag=""colour_auto""/>
            <menu id=""colourAutoMenu"" itemSize=""normal"">
              <button id=""colourAutoBook"" label=""Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Colour every sheet by the standard.""
                      imageMso=""AutoFormat""
                      onAction=""OnCommand"" tag=""colour_auto_workbook""/>
            </menu>
          </splitButton>
          <splitButton id=""colourMakeRealSplit"" size=""normal"">
            <button id=""colourMakeReal""
                    label=""Permanent""
                    getScreentip=""GetScreentip""
                    supertip=""Turn this sheet's overlay colours into real font colours.""
                    imageMso=""FontColorPicker""
                    onAction=""OnCommand"" tag=""colour_make_real""/>
            <menu id=""colourMakeRealMenu"" itemSize=""normal"">
              <button id=""colourMakeRealBook"" label=""Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Turn every sheet's overlay colours into real font colours.""
                      imageMso=""FontColorPicker""
                      onAction=""OnCommand"" tag=""colour_make_real_workbook""/>
            </menu>
          </splitButton>
          <splitButton id=""colourRemoveSplit"" size=""normal"">
            <button id=""colourRemove""
                    label=""Remove""
                    getScreentip=""GetScreentip""
                    supertip=""Take the colours off this sheet.""
                    imageMso=""ClearFormats""
                    onAction=""OnCommand"" tag=""colour_remove""/>
            <menu id=""colourRemoveMenu"" itemSize=""normal"">
              <button id=""colourRemoveBook"" label=""Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Take the colours off every sheet.""
                      imageMso=""ClearFormats""
                      onAction=""OnCommand"" tag=""colour_remove_workbook""/>
            </menu>
          </splitButton>
        </group>
        <!-- SCALE (Dana, 2026-11-01): the column that fixes scalers - Upscale, Downscale,
             Strip Scalers. The painter that finds them moved to Visualise (Dana, 2026-11-02). -->
        <group id=""scaleGroup"" label=""Scale"">
          <!-- The scale rewriters, one column of three normals
               (layout rule 2): Upscale, Downscale, Strip Scalers (Dana,
               2026-11-01; Strip's arrow keeps the sheet and workbook).
               Upscale HeaderFooterPositionFooterFromBottom and Downscale
               GroupHeaderFooterPosition are Dana's picks (2026-11-08);
               they, MinusSign and TableEraser are catalog-known and
               owe a render look. -->
          <button id=""rescaleInverse""
                  label=""Upscale""
                  getScreentip=""GetScreentip""
                  supertip=""Scale the selection up by a thousand.""
                  imageMso=""HeaderFooterPositionFooterFromBottom""
                  size=""normal""
                  onAction=""OnCommand"" tag=""rescale_inverse""/>
          <button id=""rescale""
                  label=""Downscale""
                  keytip=""R""
                  getScreentip=""GetScreentip""
                  supertip=""Scale the selection down by a thousand.""
                  imageMso=""GroupHeaderFooterPosition""
                  size=""normal""
                  onAction=""OnCommand"" tag=""rescale""/>
          <splitButton id=""stripScalersSplit"" size=""normal"">
            <button id=""stripScalers"" label=""Strip Scalers""
                    getScreentip=""GetScreentip""
                    supertip=""Remove scale factors from the selection.""
                    imageMso=""TableEraser""
                    onAction=""OnCommand"" tag=""strip_scalers_selection""/>
            <menu id=""stripScalersMenu"" itemSize=""normal"">
              <button id=""stripScalersSheet"" label=""Strip Scalers - Whole Sheet""
                      getScreentip=""GetScreentip""
                      supertip=""Remove scale factors from this sheet.""
                      imageMso=""TableEraser""
                      onAction=""OnCommand"" tag=""strip_scalers""/>
              <button id=""stripScalersWorkbook"" label=""Strip Scalers - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Remove scale factors from every sheet.""
                      imageMso=""TableEraser""
                      onAction=""OnCommand"" tag=""strip_scalers_workbook""/>
            </menu>
          </splitButton>
        </group>

        <!-- CLEAN (Dana, 2026-11-01): the selection writers, one column. Insert
             Checks went to g.dev Formula Tools, Reach Map to Live Aids. -->
        <group id=""cleanGroup"" label=""Clean"">
          <!-- The selection writers: one column of three normals,
               Flip Sign on top (Dana, 2026-11-01). ClearFormats is on
               the measured RENDER list; MinusSign and CalculatedNumber
               owe a render look. Only Downscale has a default key
               (Ctrl+Shift+R). -->
          <button id=""flipSign""
                  label=""Flip Sign""
                  getScreentip=""GetScreentip""
                  supertip=""Flip the sign of the selection.""
                  imageMso=""MinusSign""
                  size=""normal""
                  onAction=""OnCommand"" tag=""flip_sign""/>
          <button id=""clearDeadspace""
                  label=""Clear Spaces""
                  getScreentip=""GetScreentip""
                  supertip=""Strip stray spaces from text (one cell = whole sheet).""
                  imageMso=""ClearFormats""
                  size=""normal""
                  onAction=""OnCommand"" tag=""clear_deadspace""/>
          <button id=""cleanNumbers""
                  label=""Clean Numbers""
                  getScreentip=""GetScreentip""
                  supertip=""Turn pasted number text into numbers.""
                  imageMso=""CalculatedNumber""
                  size=""normal""
                  onAction=""OnCommand"" tag=""clean_numbers""/>
        </group>


        <!-- COPY: Copy Exact and Copy Link
             copy now and take the next Ctrl+V; Paste Copied is the
             same paste for the mouse. Three normals make one full
             column (layout rule 2). PasteFormulas, PasteLink and Paste
             are catalog-known (artwork present) and owe a render look. -->
        <group id=""copyGroup"" label=""Copy"">
          <button id=""copyExact""
                  label=""Copy Exact""
                  getScreentip=""GetScreentip""
                  supertip=""Copy; the next Ctrl+V pastes formulas unchanged.""
                  imageMso=""PasteFormulas""
                  size=""normal""
                  onAction=""OnCommand"" tag=""copy_exact""/>
          <button id=""copyLink""
                  label=""Copy Link""
                  getScreentip=""GetScreentip""
                  supertip=""Copy; the next Ctrl+V pastes links to these cells.""
                  imageMso=""PasteLink""
                  size=""normal""
                  onAction=""OnCommand"" tag=""copy_link""/>
          <button id=""pasteCopied""
                  label=""Paste Copied""
                  getScreentip=""GetScreentip""
                  supertip=""Paste what Copy Exact or Copy Link copied.""
                  imageMso=""Paste""
                  size=""normal""
                  onAction=""OnCommand"" tag=""copy_special_paste""/>
        </group>

        <!-- NAMES (Dana, 2026-11-01): the names column out of Finish, its own
             group beside Copy - one column of three normals. -->
        <group id=""namesGroup"" label=""Names"">
          <button id=""nameManager"" label=""Name Manager""
                  getScreentip=""GetScreentip""
                  supertip=""Open cymelor's Name Manager.""
                  imageMso=""NameManager""
                  size=""normal""
                  onAction=""OnCommand"" tag=""name_manager""/>
          <splitButton id=""nameDoctorSplit"" size=""normal"">
            <button id=""nameDoctor"" label=""Break #REFs""
                    getScreentip=""GetScreentip""
                    supertip=""Delete this sheet's #REF! names.""
                    imageMso=""AutoLinkingStop""
                    onAction=""OnCommand"" tag=""name_doctor_sheet""/>
            <menu id=""nameDoctorMenu"" itemSize=""normal"">
              <button id=""nameDoctorWorkbook"" label=""Break #REFs - All of Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Delete every #REF! name in the workbook.""
                      imageMso=""AutoLinkingStop""
                      onAction=""OnCommand"" tag=""name_doctor""/>
            </menu>
          </splitButton>
          <splitButton id=""breakLinkedSplit"" size=""normal"">
            <button id=""breakLinked"" label=""Break Linked""
                    getScreentip=""GetScreentip""
                    supertip=""Replace this sheet's external names with their values.""
                    imageMso=""EditLinks""
                    onAction=""OnCommand"" tag=""break_linked""/>
            <menu id=""breakLinkedMenu"" itemSize=""normal"">
              <button id=""breakLinkedWorkbook"" label=""Break Linked - All of Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Replace every external name with its value.""
                      imageMso=""EditLinks""
                      onAction=""OnCommand"" tag=""break_linked_workbook""/>
            </menu>
          </splitButton>
        </group>

        <!-- THE FINISH RE-CUT (Dana, 2026-09-20).
             Handover actions only, in Dana's order: the larges (Scrub went large
             when Break Links left the ribbon, Dana 2026-09-23; Edit Links left and Unhide
             All went to View, Dana 2026-11-02); the names column is its own Names group (2026-11-01). A command that
             can run on a sheet or the book is a splitButton - sheet on
             the press, workbook on the arrow. The four view switches
             that used to sit here are the View group below. -->
        <group id=""finishGroup"" label=""Finish"">
          <!-- OneDrive Link (Dana, 2026-11-08): the first seat of Finish (Dana, 2026-11-10; it sat in Copy). It wears
               Windows' own OneDrive logo, read from the installed client (GetOneDriveImage; Dana, 2026-11-10);
               not rendered yet (rule 4). -->
          <button id=""oneDriveLink""
                  label=""OneDrive Link""
                  getScreentip=""GetScreentip""
                  supertip=""Copy this workbook's OneDrive or SharePoint address. It opens for people who already have access.""
                  getImage=""GetOneDriveImage""
                  size=""large""
                  onAction=""OnCommand"" tag=""copy_onedrive_link""/>
          <!-- THE ORDER IS DANA'S (2026-11-10): OneDrive Link (above), Erase cymelor, Pretty Save, Export Pages, Scrub, Safe Delete,
               Hardcode. Share Checklist was not in the list and sits last until it is placed.
               ""Erase cymelor"" is a LABEL (""Erase Formats"" 2026-09-20 to 2026-11-10): the command is
               unchanged and erases ONLY cymelor's own colours, on every tab of the active workbook, one
               press, no dropdown (Dana, 2026-11-03). -->
          <button id=""removeColorsModel""
                  label=""Erase cymelor""
                  size=""large""
                  getScreentip=""GetScreentip""
                  supertip=""Remove cymelor's colours from every tab.""
                  imageMso=""ConditionalFormattingClearMenu""
                  onAction=""OnCommand"" tag=""remove_colors""/>
          <button id=""clientReadyView""
                  label=""Pretty Save""
                  getScreentip=""GetScreentip""
                  supertip=""Tidy every sheet for sending.""
                  imageMso=""ClientQueriesMenu""
                  size=""large""
                  onAction=""OnCommand"" tag=""client_ready_view""/>
          <button id=""exportClientView""
                  label=""Export Pages""
                  getScreentip=""GetScreentip""
                  supertip=""Copy chosen sheets to a new, unlinked workbook.""
                  imageMso=""ChartShowData""
                  size=""large""
                  onAction=""OnCommand"" tag=""export_client_view""/>
          <splitButton id=""scrubSplit"" size=""large"">
            <button id=""scrubComments"" label=""Scrub Notes &amp;&amp; Comments""
                    getScreentip=""GetScreentip""
                    supertip=""Remove every note and comment from this sheet.""
                    imageMso=""NamedMacroMenu""
                    onAction=""OnCommand"" tag=""scrub_comments""/>
            <menu id=""scrubMenu"" itemSize=""normal"">
              <button id=""scrubCommentsWorkbook"" label=""Scrub Notes &amp;&amp; Comments - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Remove every note and comment from every sheet.""
                      imageMso=""NamedMacroMenu""
                      onAction=""OnCommand"" tag=""scrub_comments_workbook""/>
            </menu>
          </splitButton>
          <button id=""safeDelete""
                  label=""Safe Delete""
                  getScreentip=""GetScreentip""
                  supertip=""Delete sheets without leaving #REF! behind.""
                  imageMso=""SheetDelete""
                  size=""large""
                  onAction=""OnCommand"" tag=""safe_delete""/>
          <splitButton id=""hardcodeSplit"" size=""large"">
            <button id=""hardcodePage""
                    label=""Hardcode""
                    getScreentip=""GetScreentip""
                    supertip=""Turn this sheet's formulas into values.""
                    imageMso=""SheetProtect""
                    onAction=""OnCommand"" tag=""hardcode_page""/>
            <menu id=""hardcodeMenu"" itemSize=""normal"">
              <button id=""hardcodeModel"" label=""Hardcode - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Turn every formula into its value.""
                      imageMso=""SheetProtect""
                      onAction=""OnCommand"" tag=""hardcode_model""/>
            </menu>
          </splitButton>
          <!-- Send-Ready tray (Send-Ready again under the UI consolidation,
               Dana 2026-11-08; ""to the left of export pages""), the last look before a file goes out,
               in its own window.
               Share Checklist since 2026-11-08 (Dana; the id stays send_ready). UsageViewDetailsAdd
               (Dana's pick) is catalog-known with artwork, not yet rendered - it owes a render look. -->
          <button id=""sendReadyBtn""
                  label=""Share Checklist""
                  getScreentip=""GetScreentip""
                  supertip=""What to fix before the file is sent.""
                  imageMso=""UsageViewDetailsAdd""
                  size=""large""
                  onAction=""OnCommand"" tag=""send_ready""/>
        </group>

        <!-- View (Dana, 2026-09-20; Unhide Rows joined 2026-11-02): the view and calculation
             switches that are not handover actions. -->
        <group id=""viewGroup"" label=""View"">
          <button id=""unfreezePanes""
                  label=""Unfreeze Panes""
                  getScreentip=""GetScreentip""
                  supertip=""Remove frozen panes and splits.""
                  imageMso=""FreezePanes""
                  size=""large""
                  onAction=""OnCommand"" tag=""unfreeze_panes""/>
          <button id=""autoFreeze""
                  label=""Auto Freeze""
                  getScreentip=""GetScreentip""
                  supertip=""Freeze panes under the headings.""
                  imageMso=""FreezePanes""
                  size=""large""
                  onAction=""OnCommand"" tag=""auto_freeze""/>
          <toggleButton id=""iteration"" label=""Iterative Calculation""
                  getScreentip=""GetScreentip""
                  supertip=""Turn iterative calculation on or off.""
                  imageMso=""CalculateFull"" size=""large""
                  getPressed=""GetIterationPressed"" onAction=""OnCommandToggle"" tag=""toggle_iteration""/>
          <splitButton id=""gridlinesSplit"" size=""large"">
            <toggleButton id=""gridlines"" label=""Gridlines""
                    getScreentip=""GetScreentip""
                    supertip=""Show or hide gridlines on this sheet. Lit while they show.""
                    imageMso=""ViewGridlinesFrontPage""
                    getPressed=""GetGridlinesPressed"" onAction=""OnCommandToggle"" tag=""toggle_gridlines""/>
            <menu id=""gridlinesMenu"" itemSize=""normal"">
              <button id=""gridlinesHideBook"" label=""Hide Gridlines - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Hide gridlines on every sheet.""
                      imageMso=""ViewGridlinesFrontPage""
                      onAction=""OnCommand"" tag=""gridlines_hide_workbook""/>
              <button id=""gridlinesShowBook"" label=""Show Gridlines - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Show gridlines on every sheet.""
                      imageMso=""ViewGridlinesFrontPage""
                      onAction=""OnCommand"" tag=""gridlines_show_workbook""/>
            </menu>
          </splitButton>
          <button id=""hidePrintLines""
                  label=""Hide Print Lines""
                  getScreentip=""GetScreentip""
                  supertip=""Hide the page-break lines.""
                  imageMso=""PageBreakInsertOrRemove""
                  size=""large""
                  onAction=""OnCommand"" tag=""hide_print_lines""/>
          <splitButton id=""unhideSplit"" size=""large"">
            <button id=""unhideAll""
                    label=""Unhide Rows""
                    getScreentip=""GetScreentip""
                    supertip=""Unhide every row and column on this sheet.""
                    imageMso=""RowsUnhideTouch""
                    onAction=""OnCommand"" tag=""unhide_all""/>
            <menu id=""unhideMenu"" itemSize=""normal"">
              <button id=""unhideAllWorkbook"" label=""Unhide Rows - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Unhide every row and column on every sheet.""
                      imageMso=""RowsUnhideTouch""
                      onAction=""OnCommand"" tag=""unhide_all_workbook""/>
            </menu>
          </splitButton>
          <splitButton id=""groupsSplit"" size=""large"">
            <button id=""groupsToggle""
                    label=""Groups""
                    getScreentip=""GetScreentip""
                    supertip=""Collapse or expand every group on this sheet.""
                    imageMso=""OutlineGroup""
                    onAction=""OnCommand"" tag=""groups_toggle""/>
            <menu id=""groupsMenu"" itemSize=""normal"">
              <button id=""groupsExpandWorkbook"" label=""Expand All Groups - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Expand every group on every sheet.""
                      imageMso=""OutlineShowDetail""
                      onAction=""OnCommand"" tag=""groups_expand_workbook""/>
              <button id=""groupsCollapseWorkbook"" label=""Collapse All Groups - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Collapse every group on every sheet.""
                      imageMso=""OutlineHideDetail""
                      onAction=""OnCommand"" tag=""groups_collapse_workbook""/>
            </menu>
          </splitButton>
        </group>

        <!-- cymelor itself (Dana, 2026-09-23): Licence, Settings and
             Feedback as one column of three, last on the main tab (Dana,
             2026-11-02). The native fill picker that sat here was removed
             the day the group was made. -->
        <group id=""chromeGroup"" label=""cymelor"">
          <button id=""requestLicenceBtn""
                  label=""Licence""
                  getScreentip=""GetScreentip""
                  supertip=""Licence status and passcode.""
                  imageMso=""ServerProperties""
                  size=""normal""
                  onAction=""OnCommand"" tag=""request_licence""/>
          <button id=""settingsBtn""
                  label=""Settings""
                  getScreentip=""GetScreentip""
                  supertip=""Shortcuts, colours and options.""
                  imageMso=""AssetSettings""
                  size=""normal""
                  onAction=""OnCommand"" tag=""settings""/>
          <button id=""feedbackBtn""
                  label=""Feedback""
                  getScreentip=""GetScreentip""
                  supertip=""Email feedback to cymelor.""
                  imageMso=""NewMailMessage""
                  size=""normal""
                  onAction=""OnCommand"" tag=""feedback""/>
        </group>

      </tab>

      <!-- g.dev (Dana, 2026-10-25): the second tab, where the less-used
           controls move so the cymelor tab stays the working set.
           Live Aids, then Formula Tools. -->
      <tab id=""gdevTab"" label=""g.dev"" getVisible=""GetGdevVisible"">

        <!-- Live aids (Dana, 2026-10-25): what helps while reading or writing a formula,
             moved off the cymelor tab. All large (layout rule 2). The Smart Anchor
             press (lock what is selected now) and Same Edit joined from Formula Entry,
             which that emptied (Dana, 2026-11-02). -->
        <group id=""liveAidsGroup"" label=""Live Aids"">
          <button id=""smartAnchorNow""
                  label=""Smart Anchor""
                  getScreentip=""GetScreentip""
                  supertip=""Add the $ signs the selected formulas need.""
                  imageMso=""PositionAnchoringGallery""
                  size=""large""
                  onAction=""OnCommand"" tag=""smart_anchor_now""/>
          <toggleButton id=""smartAnchor""
                  label=""Smart Anchor Live""
                  getScreentip=""GetScreentip""
                  supertip=""After Enter, Tab adds the $ signs a formula needs.""
                  imageMso=""PositionAnchoringGallery""
                  size=""large""
                  getPressed=""GetSmartAnchorPressed""
                  onAction=""OnCommandToggle"" tag=""smart_anchor""/>
          <toggleButton id=""sameEdit""
                  label=""Same Edit""
                  getScreentip=""GetScreentip""
                  supertip=""After fixing one cell of a row, Tab fixes the rest.""
                  imageMso=""FillRight""
                  size=""large""
                  getPressed=""GetSameEditPressed""
                  onAction=""OnCommandToggle"" tag=""same_edit""/>
          <toggleButton id=""predictConnections""
                  label=""Predictive Connections""
                  getScreentip=""GetScreentip""
                  supertip=""Shade the cells a formula reads as you type.""
                  imageMso=""FunctionWizard""
                  size=""large""
                  getPressed=""GetPredictConnectionsPressed""
                  onAction=""OnCommandToggle"" tag=""predict_connections""/>
          <toggleButton id=""traceHoverCard""
                  label=""Hover Card""
                  getScreentip=""GetScreentip""
                  supertip=""Show the active cell's formula and inputs in a card.""
                  imageMso=""FormulaEvaluate""
                  size=""large""
                  getPressed=""GetFollowWayPressed""
                  onAction=""OnCommandToggle"" tag=""trace_hover_card""/>
          <!-- T9 Route (RouteCommand.cs): a large button, because the key alone
               was not guessable. TraceError is on the measured RENDER list. -->
          <button id=""routeBtn""
                  label=""Route""
                  getScreentip=""GetScreentip""
                  supertip=""Draw the chain of formulas linking two selected cells.""
                  imageMso=""TraceError""
                  size=""large""
                  onAction=""OnCommand"" tag=""route""/>
          <toggleButton id=""followExplorer""
                  label=""Follow Explorer""
                  getScreentip=""GetScreentip""
                  supertip=""The Explorer follows the cell you move to.""
                  imageMso=""TracePrecedents""
                  size=""large""
                  getPressed=""GetFollowWayPressed""
                  onAction=""OnCommandToggle"" tag=""follow_explorer""/>
          <toggleButton id=""traceSharedRef""
                  label=""Shared Reference""
                  getScreentip=""GetScreentip""
                  supertip=""Mark formulas on screen that read the same cell.""
                  imageMso=""ErrorChecking""
                  size=""large""
                  getPressed=""GetFollowWayPressed""
                  onAction=""OnCommandToggle"" tag=""trace_shared_ref""/>
          <button id=""legendBtn""
                  label=""Colour Legend""
                  getScreentip=""GetScreentip""
                  supertip=""What each colour on the sheet means.""
                  imageMso=""Legend""
                  size=""large""
                  onAction=""OnCommand"" tag=""legend""/>
          <!-- F15 (VW): select a driver, colour everything it reaches.
               ConditionalFormattingHighlightCellsMenu is catalog-known
               (artwork present), not yet on the measured RENDER list -
               it owes a render look. TraceDependents is taken by the
               Trace Dependents button, so a second tab icon would clash. -->
          <toggleButton id=""reachMap""
                  label=""Reach Map""
                  getScreentip=""GetScreentip""
                  supertip=""Colour every cell the selection feeds. Press again to undo.""
                  imageMso=""ConditionalFormattingHighlightCellsMenu""
                  size=""large""
                  getPressed=""GetPainterPressed""
                  onAction=""OnCommandToggle"" tag=""reach_map""/>
          <!-- Trace Lines+ (W2-b, W4-b): the marks that sit on a formula's references,
               large and last in Live Aids since the g.dev move (2026-10-25). -->
          <toggleButton id=""traceAnchorMarks""
                  label=""$ Anchor Marks""
                  getScreentip=""GetScreentip""
                  supertip=""Show which references are locked with $.""
                  imageMso=""FreezePanes""
                  size=""large""
                  getPressed=""GetFollowWayPressed""
                  onAction=""OnCommandToggle"" tag=""trace_anchor_marks""/>
        </group>

        <!-- Maps (Dana, 2026-11-03): the four whole-sheet colour maps left the main tab for g.dev. -->
        <group id=""mapsGroup"" label=""Maps"">
          <toggleButton id=""formulaMap""
                  label=""Formula Map""
                  getScreentip=""GetScreentip""
                  supertip=""Colour copied, unique and linked formulas. Press again to undo.""
                  imageMso=""Groups""
                  size=""large""
                  getPressed=""GetPainterPressed""
                  onAction=""OnCommandToggle"" tag=""formula_map""/>
          <toggleButton id=""typeMap""
                  label=""Formula Types""
                  getScreentip=""GetScreentip""
                  supertip=""Colour formulas by function type. Press again to undo.""
                  imageMso=""Formula""
                  size=""large""
                  getPressed=""GetPainterPressed""
                  onAction=""OnCommandToggle"" tag=""type_map""/>
          <toggleButton id=""totalsCoverage""
                  label=""Totals Coverage""
                  getScreentip=""GetScreentip""
                  supertip=""Colour rows totals miss or count twice. Press again to undo.""
                  imageMso=""TableStyleTotalsRow""
                  size=""large""
                  getPressed=""GetPainterPressed""
                  onAction=""OnCommandToggle"" tag=""totals_coverage""/>
          <!-- Scale and Sign gets its own button (Dana's).
               ReviewCompareTwoVersions is on the measured RENDER list
               (it replaced ZoomDialog, a magnifier, 2026-10-10). -->
          <toggleButton id=""scaleSign""
                  label=""Scale and Sign""
                  getScreentip=""GetScreentip""
                  supertip=""Colour formulas that rescale or flip sign. Press again to undo.""
                  imageMso=""ReviewCompareTwoVersions""
                  size=""large""
                  getPressed=""GetPainterPressed""
                  onAction=""OnCommandToggle"" tag=""scale_sign_map""/>
        </group>
        <group id=""formulaToolsGroup"" label=""Formula Tools"">
          <!-- Unfold to Helper Row, large (layout rule 2).
               SheetRowsInsert is Excel's own Insert Sheet Rows id,
               catalog-known; it owes a render look. -->
          <button id=""unfoldHelperRow""
                  label=""Unfold""
                  getScreentip=""GetScreentip""
                  supertip=""Move part of a formula into a helper row above.""
                  imageMso=""SheetRowsInsert""
                  size=""large""
                  onAction=""OnCommand"" tag=""unfold_helper_row""/>
          <!-- Move to Inputs (MoveToInputs.cs): large, so layout
               rule 2 holds; the press moves to the marked area, the
               arrow holds the pick-a-cell move and the area itself.
               MoveToFolder, PasteLink, NameDefine, GoTo and ClearAll
               are catalog-known and owe a render look. -->
          <splitButton id=""moveToInputsSplit"" size=""large"">
            <button id=""moveToInputs"" label=""Move to Inputs""
                    getScreentip=""GetScreentip""
                    supertip=""Move the selected input to the inputs area.""
                    imageMso=""MoveToFolder""
                    onAction=""OnCommand"" tag=""move_to_inputs""/>
            <menu id=""moveToInputsMenu"" itemSize=""normal"">
              <button id=""moveToInputsPick"" label=""Move to Inputs (Pick Cell)""
                      getScreentip=""GetScreentip""
                      supertip=""Move the selected input to a cell you pick.""
                      imageMso=""PasteLink""
                      onAction=""OnCommand"" tag=""move_to_inputs_pick""/>
              <button id=""inputsAreaMark"" label=""Mark Inputs Area""
                      getScreentip=""GetScreentip""
                      supertip=""Mark the selected columns as the inputs area.""
                      imageMso=""NameDefine""
                      onAction=""OnCommand"" tag=""inputs_area_mark""/>
              <button id=""inputsAreaShow"" label=""Show Inputs Area""
                      getScreentip=""GetScreentip""
                      supertip=""Say where the inputs area is.""
                      imageMso=""GoTo""
                      onAction=""OnCommand"" tag=""inputs_area_show""/>
              <button id=""inputsAreaClear"" label=""Clear Inputs Area""
                      getScreentip=""GetScreentip""
                      supertip=""Stop marking an inputs area.""
                      imageMso=""ClearAll""
                      onAction=""OnCommand"" tag=""inputs_area_clear""/>
            </menu>
          </splitButton>
          <splitButton id=""lockSplit"" size=""large"">
            <button id=""lockFormulas""
                    label=""Lock Formulas""
                    getScreentip=""GetScreentip""
                    supertip=""Lock formulas, unlock inputs, protect this sheet.""
                    imageMso=""Lock""
                    onAction=""OnCommand"" tag=""lock_formulas""/>
            <menu id=""lockMenu"" itemSize=""normal"">
              <button id=""lockFormulasWorkbook"" label=""Lock Formulas - Whole Workbook""
                      getScreentip=""GetScreentip""
                      supertip=""Lock formulas on every sheet.""
                      imageMso=""Lock""
                      onAction=""OnCommand"" tag=""lock_formulas_workbook""/>
            </menu>
          </splitButton>
          <!-- Insert Checks moved here from Checks (Dana, 2026-11-01): its table-finding needs work. -->
          <button id=""insertChecks""
                  label=""Insert Checks""
                  getScreentip=""GetScreentip""
                  supertip=""Add cast and cross-cast checks beside a table.""
                  imageMso=""AcceptInvitation""
                  size=""large""
                  onAction=""OnCommand"" tag=""insert_checks""/>
          <!-- Findings (moved from the Checks group, Dana, 2026-11-02), beside Insert
               Checks: every check, in its own window. ErrorChecking is on the
               measured RENDER list in this file's header. -->
          <button id=""findingsBtn""
                  label=""Findings""
                  getScreentip=""GetScreentip""
                  supertip=""Every check on this workbook in one list.""
                  imageMso=""ErrorChecking""
                  size=""large""
                  onAction=""OnCommand"" tag=""findings""/>
          <!-- (Moved to g.dev, Dana 2026-10-25; Tab Title stays on the main tab.) The page-setup writes, one menu. Headers and Footers
               moved here from Finish: they are page furniture, and
               Finish was carrying seven larges. -->
          <menu id=""pageMenu""
                label=""Page""
                screentip=""Page setup""
                supertip=""Page formatting and header/footer sync.""
                imageMso=""PageSetupSheetDialog""
                size=""large"">
            <button id=""pageFormat"" label=""Page Format""
                    getScreentip=""GetScreentip""
                    supertip=""Apply the DorbeNor page layout to this sheet.""
                    imageMso=""PageSetupSheetDialog""
                    onAction=""OnCommand"" tag=""page_format""/>
            <button id=""headerSync"" label=""Headers""
                    getScreentip=""GetScreentip""
                    supertip=""Fill every sheet's header from the fields.""
                    imageMso=""HeaderInsertGallery""
                    onAction=""OnCommand"" tag=""header_sync""/>
            <button id=""footerSync"" label=""Footers""
                    getScreentip=""GetScreentip""
                    supertip=""Fill every sheet's footer from the fields.""
                    imageMso=""FooterInsertGallery""
                    onAction=""OnCommand"" tag=""footer_sync""/>
          </menu>
          <!-- Colour Format's Legend, off the main tab with the re-cut, here since Dana's yes
               (2026-11-02). Named in full: Live Aids holds a different Colour Legend. -->
          <button id=""colourLegend""
                  label=""Model Colours Legend""
                  getScreentip=""GetScreentip""
                  supertip=""See and change the four standard colours.""
                  imageMso=""ThemeColorsGallery""
                  size=""large""
                  onAction=""OnCommand"" tag=""colour_legend""/>
          <!-- STYLE LIST (Dana, 2026-11-08): opens cymelor's style picker (SmartStyles.Pick on prompt.html): the
               gallery's look - each name drawn in its own format, in the workbook's theme - with a letter per
               tile, which no ribbon gallery can carry (MS-CUSTOMUI2 CT_Item has no keytip). Alt, this button's
               Quick Access number, then the letter. On g.dev, out of the Format group (Dana, 2026-11-10:
               ""move style list and style list excel into g.dev""), so only the owner sees them. -->
          <button id=""smartStylesList"" label=""Style List"" size=""large""
                screentip=""DorbeNor cell styles, one letter each""
                supertip=""Pick a style by its letter: Alt, this button's letter, then H for Heading. E erases the selection's formats.""
                imageMso=""CellStylesGallery""
                onAction=""OnStyleList""/>
          <!-- The same list in Excel's own look (Dana, 2026-11-09: ""can you also make a native excel looking
               version""), beside the first while it is compared; the one kept stays, the other moves to
               removed_code. -->
          <button id=""smartStylesListExcel"" label=""Style List (Excel look)"" size=""large""
                screentip=""DorbeNor cell styles, one letter each""
                supertip=""The Style List drawn as Excel's own Cell Styles dropdown: Alt, this button's letter, then H for Heading. E erases the selection's formats.""
                imageMso=""CellStylesGallery""
                onAction=""OnStyleList""/>
        </group>

      </tab>
    </tabs>
  </ribbon>
</customUI>";

    /// <summary>
    /// Excel-DNA calls this to get the markup. The ribbonId argument is not consulted, so the same
    /// markup is returned whatever Office asks for.
    /// </summary>
    public override string GetCustomUI(string ribbonId)
    {
        // Office receives the template after NativeFormatWatch.FilterUi has had its say. The
        // static caches are built from the raw Template instead, so the native-format command
        // block never affects labels, groups or g.dev membership.
        return NativeFormatWatch.FilterUi(Template);
    }

    /// <summary>
    /// Office raises this as Excel begins to shut down. The add-in's teardown runs first, with a
    /// reason string for the log, and the base class's handling comes after it.
    /// </summary>
    public override void OnBeginShutdown(ref Array custom)
    {
        // Teardown goes ahead of the base call so the add-in's own cleanup happens while Excel is
        // still starting to close, not after the ribbon's shutdown handling.
        AddIn.Teardown("Excel is exiting (OnBeginShutdown)", false);
        base.OnBeginShutdown(ref custom);
    }

    /// <summary>
    /// The markup's onLoad attribute names this method, and Office hands it the ribbon object once
    /// the customUI loads.
    /// </summary>
    public void OnLoad(IRibbonUI ribbon)
    {
        // This is the only place _ui is set. Until onLoad fires, and again after ForgetUi clears
        // it, every Refresh method below does nothing and ActivateLanvinoTab is a no-op.
        _ui = ribbon;
    }

    // Every control answers its screentip here: its own screentip plus
    // the command's current chord. The supertips stay in the XML.
    public string GetScreentip(IRibbonControl control)
    {
        // A null control gives the empty id. Tips has no row for that id, so the call falls into
        // the logged-error path below.
        var id = control?.Id ?? "";
        // Tips keys on the control id (ordinal comparison), not on the tag. For the colour
        // buttons, for example, the tag holds a swatch kind and not the command.
        if (!Tips.TryGetValue(id, out var tip))
        {
            // A control that names getScreentip without a Tips row is a wiring gap between the
            // markup and the table, so it is logged as an error each time Office asks.
            Log.Error($"Ribbon: control '{id}' asks for a screentip it has no row for in Ribbon.Tips");
            // The empty string gives the control a blank screentip rather than throwing back into
            // Office.
            return "";
        }
        // Starts empty so that a failed key lookup below simply leaves the chord off the
        // screentip.
        string keys = "";
        // Asks the registry which keys are bound to this control's command. Any exception is
        // swallowed, so a broken binding table only costs the chord text and never the screentip
        // itself.
        try { keys = CommandRegistry.BoundKeys(new[] { tip.Command }); }
        catch { }
        // With tip "Downscale" and keys "Ctrl+Shift+R" this returns "Downscale (Ctrl+Shift+R)".
        // When no keys are bound, the length is zero and only "Downscale" is returned.
        return keys.Length > 0 ? tip.Tip + " (" + keys + ")" : tip.Tip;
    }

    /// <summary>
    /// Only two controls in the markup name getSupertip: traceAutoPaint and the smartStylesMenu
    /// gallery. Every other control carries a static supertip attribute.
    /// </summary>
    public string GetSupertip(IRibbonControl control)
    {
        // Trace Paint's supertip is a fixed sentence. It is served through a callback only because
        // the markup asks for it that way.
        if (control?.Id == "traceAutoPaint")
            return "Colour the selected cell's precedents blue and dependents red as you move. Ctrl+Z skips the colours.";
        // The gallery's supertip changes with the key binding, so it has to be built at call time
        // rather than written into the markup.
        if (control?.Id == "smartStylesMenu")
        {
            // Starts empty so a failed lookup gives the one-sentence form.
            string keys = "";
            // The keys are looked up under smart_style_apply, the same command id that
            // OnSmartStyle and OnStyleList dispatch under, so the advertised chord matches the
            // command the gallery runs.
            try { keys = CommandRegistry.BoundKeys(new[] { "smart_style_apply" }); }
            catch { }
            // With keys "Ctrl+Alt+S" this reads "Apply a DorbeNor cell style to the selection.
            // Ctrl+Alt+S repeats the last one." With nothing bound, only the first sentence is
            // returned.
            return "Apply a DorbeNor cell style to the selection." + (keys.Length > 0 ? " " + keys + " repeats the last one." : "");
        }
        // Reaching here means a control names getSupertip but has no case above. This is logged as
        // an error, and the control gets a blank supertip.
        Log.Error($"Ribbon: control '{control?.Id}' asks for a supertip nothing builds");
        // The empty string keeps Office from receiving a null.
        return "";
    }

    /// <summary>
    /// Answers whether a command belongs to the g.dev tab alone, either directly by its tag or
    /// through the command it is PartOf. It returns false whenever the markup could not be parsed,
    /// so a parse failure counts every command as not g.dev's.
    /// </summary>
    internal static bool IsGdevCommand(string commandId)
    {
        // ReadTemplate fills the caches on first use. If parsing fails, the fields below stay
        // null, so this early return is also what prevents a null dereference.
        if (!ReadTemplate()) return false;
        // A direct hit: the command id is a tag that appears only under gdevTab, for example
        // "route" or "formula_map".
        if (_gdevCommands.Contains(commandId)) return true;
        // ById can return null for an id the registry does not know, and the check below handles
        // that.
        var def = CommandRegistry.ById(commandId);
        // A command that is not on the ribbon itself inherits g.dev membership from its parent
        // command. If either the definition or its PartOf is null, the answer is false.
        return def != null && def.PartOf != null && _gdevCommands.Contains(def.PartOf);
    }

    /// <summary>
    /// Returns the ribbon label for a command id, or null when the command has no Tips-backed
    /// control or the parse failed.
    /// </summary>
    internal static string LabelFor(string commandId)
    {
        // For "smart_styles_install" this returns the markup label "Install in This Workbook", not
        // the Tips screentip "Install Styles". Labels come from the XML, while screentips come
        // from Tips.
        return ReadTemplate() && _labels.TryGetValue(commandId, out var l) ? l : null;
    }

    /// <summary>
    /// Returns the (Order, Tab) pair for a command, or null when the command is not in any group or
    /// the markup could not be read. Order is the group's zero-based position in markup order
    /// across both tabs.
    /// </summary>
    internal static System.Nullable<(int Order, string Tab)> GroupOf(string commandId)
    {
        // The explicit cast to the nullable tuple is needed so both branches of the conditional
        // share one type. Without it, null and the tuple have no common type.
        return ReadTemplate() && _groups.TryGetValue(commandId, out var g) ? g : ((int Order, string Tab)?)null;
    }

    /// <summary>
    /// Parses Template once and builds the label, group and g.dev caches together. It returns true
    /// when they are available. The three fields are assigned only at the very end, after every
    /// step has succeeded, so a throw leaves all of them null.
    /// </summary>
    private static bool ReadTemplate()
    {
        // Once all three are set, later calls cost nothing. If any is null, the markup is parsed
        // again, which means a failing parse is retried and logged on every call.
        if (_labels != null && _groups != null && _gdevCommands != null) return true;
        // Any exception from parsing or indexing lands in the catch below, which logs and returns
        // false. The caches stay null.
        try
        {
            // Control id to label, for every element of the markup that has both an id and a
            // label, including tabs, groups and menus.
            var indexed = new Dictionary<string, string>(StringComparer.Ordinal);
            // The customUI element declares a default namespace, so every element name carries
            // that namespace. This is why the code below compares Name.LocalName rather than plain
            // names. Attributes are unprefixed, so Attribute("id") finds them without a namespace.
            var xml = XDocument.Parse(Template);
            // Descendants walks the tree in document order. For a duplicated id, a later label
            // would overwrite an earlier one.
            foreach (var el in xml.Descendants())
            {
                // The explicit string conversion of a missing XAttribute yields null instead of
                // throwing, which is what the null checks rely on.
                var id = (string)el.Attribute("id");
                // Elements without an id, such as the commands under the commands element and the
                // tab's children containers, contribute nothing.
                if (id == null) continue;
                // A control with an id but no label, such as a split button or a menu without a
                // label, is skipped by the null check below.
                var label = (string)el.Attribute("label");
                // Ribbon labels double an ampersand to show one. By this point the XML's
                // &amp;&amp; has been parsed to "&&", and it becomes "&". For example, "Scrub
                // Notes && Comments" is stored as "Scrub Notes & Comments".
                if (label != null) indexed[id] = label.Replace("&&", "&");
            }

            // Keyed by the command, not the control id: only a control with a
            // row in Tips gives its command a label, and the first one wins.
            var labels = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only Tips rows are turned into labels, so a swatch row like "colourHardcodeBlack"
            // never gives a label. Its id has no Tips row.
            foreach (var kv in Tips)
                if (indexed.TryGetValue(kv.Key, out var l) && !labels.ContainsKey(kv.Value.Command)) labels[kv.Value.Command] = l;

            // Keyed by the command, ordered by the groups as the file lays them
            // out; a group off the main tab is named "Tab: Group".
            var groups = new Dictionary<string, (int Order, string Tab)>(StringComparer.Ordinal);
            // Counts groups in markup order. With the current markup, traceGroup is 0, finishGroup
            // is 9, chromeGroup is 11, and the g.dev groups follow as 12, 13 and 14.
            int order = 0;
            // Every group across both tabs is visited in document order, so Order sorts main-tab
            // groups ahead of g.dev groups.
            foreach (var grp in xml.Descendants().Where(e => e.Name.LocalName == "group"))
            {
                // A group with no label gets the empty name instead of null.
                string name = (string)grp.Attribute("label") ?? "";
                // Doubled ampersands are reduced here for the same reason as for control labels.
                name = name.Replace("&&", "&");
                // Finds the group's owning tab. A group outside any tab would keep its bare name.
                var tab = grp.Ancestors().FirstOrDefault(a => a.Name.LocalName == "tab");
                // The main tab's groups keep a bare name such as "Finish". Any other tab's group
                // is named "g.dev: Live Aids", and so on.
                if (tab != null && (string)tab.Attribute("id") != "lanvinoTab")
                    name = (string)tab.Attribute("label") + ": " + name;
                // Descendants reaches controls nested in split buttons and menus, so a
                // workbook-wide item in a split button's menu lands in the same group as its
                // press.
                foreach (var el in grp.Descendants())
                {
                    // A control with a Tips row is keyed by its Tips command. Any other control is
                    // keyed by its tag. For example, routeBtn gives "route", mapped to (12,
                    // "g.dev: Live Aids"), and the swatch row with tag "input|auto" is keyed by
                    // that whole tag. An element with neither a Tips row nor a tag gives null.
                    string key = (string)el.Attribute("id") is string id && Tips.TryGetValue(id, out var tip) ? tip.Command : (string)el.Attribute("tag");
                    // The first group seen wins, so a command placed in two groups keeps the
                    // earlier, lower-numbered one.
                    if (key != null && !groups.ContainsKey(key)) groups[key] = (order, name);
                }
                // The count advances once per group, even for a group that gave no keys, so the
                // numbers match the group's place in the markup.
                order++;
            }
            // The commands the g.dev tab carries alone; one also carried by
            // another tab is shared, and not g.dev's.
            var inTab = new HashSet<string>(StringComparer.Ordinal);
            // Tags seen anywhere outside gdevTab. The main tab's tags land here, including swatch
            // tags such as "input|auto".
            var inOther = new HashSet<string>(StringComparer.Ordinal);
            // A second pass over every element, this time for tags only, with no group or Tips
            // involvement.
            foreach (var el in xml.Descendants())
            {
                // The tag is read raw. Unlike the group index, a Tips row does not substitute its
                // command here.
                string tag = (string)el.Attribute("tag");
                // Untagged elements, such as the gallery, the Style List buttons and every
                // repurposed command, are not counted on either side.
                if (tag == null) continue;
                // The ancestor test is done per element, so a tag nested in a menu under gdevTab
                // still counts as g.dev's.
                bool onGdev = el.Ancestors().Any(a => a.Name.LocalName == "tab" && (string)a.Attribute("id") == "gdevTab");
                (onGdev ? inTab : inOther).Add(tag);
            }
            // Removes shared tags. A tag placed on both tabs would end up in neither set's answer,
            // so IsGdevCommand reports it as not g.dev's.
            inTab.ExceptWith(inOther);
            // The three fields are published only together and only after success, so no caller
            // sees a half-built set.
            _labels = labels;
            // The group map for GroupOf.
            _groups = groups;
            // The g.dev-only tags for IsGdevCommand.
            _gdevCommands = inTab;
            // True tells the caller the caches are now ready.
            return true;
        }
        catch (Exception ex)
        {
            // The message records what a failed parse means downstream: IsGdevCommand answers
            // false for everything, so nothing is treated as g.dev-only.
            Log.Error("Ribbon: the labels, groups and g.dev commands could not be read from the customUI - none is held back from a non-owner", ex);
            // The fields stay null, so the next call to any reader retries the parse.
            return false;
        }
    }

    /// <summary>
    /// Switches Office to the main tab by the id "lanvinoTab". That id must match the tab element
    /// in the markup and the literal that ReadTemplate compares against.
    /// </summary>
    internal static void ActivateLanvinoTab()
    {
        // Does nothing while _ui is null, before onLoad or after ForgetUi. An ActivateTab failure
        // is logged as an error, unlike the refresh methods, which log at info level.
        try { _ui?.ActivateTab("lanvinoTab"); }
        catch (Exception ex) { Log.Error("Could not activate the Lanvino tab", ex); }
    }

    /// <summary>
    /// Static, so the keytip log line appears once for the life of the loaded add-in, however often
    /// Office asks.
    /// </summary>
    private static bool _keytipLogged;

    /// <summary>
    /// The tab's keytip is served through this callback, not a static keytip attribute. It must
    /// stay the same letter as the Alt+S chord that ActivateLanvinoTab serves.
    /// </summary>
    public string GetTabKeytip(IRibbonControl control)
    {
        // Office may ask for the keytip many times. This gate keeps the log to a single line.
        if (!_keytipLogged)
        {
            // Set before logging, so even if the log call throws, later requests do not retry it.
            _keytipLogged = true;
            // The log line records that the callback path was used and which letter it served.
            Log.Info("Ribbon keytip requested - returning 'S' (logged once per session)");
        }
        // The letter is fixed, so changing it means changing the chord that calls
        // ActivateLanvinoTab at the same time.
        return "S";
    }

    // Every ribbon control funnels into CommandRegistry.Invoke with its
    // tag.
    public void OnCommand(IRibbonControl control)
    {
        // A null control or missing tag invokes the empty id. What the registry does with that is
        // up to it. The tag is the registry command id, for example "trace_precedents".
        CommandRegistry.Invoke(control?.Tag ?? "");
    }

    // The press is the toggle, so the pressed state is ignored.
    public void OnCommandToggle(IRibbonControl control, bool pressed)
    {
        // The command does the switching. The lit state Office shows afterwards is whatever the
        // control's getPressed callback reports the next time the control is invalidated, for
        // example by RefreshToggles.
        CommandRegistry.Invoke(control?.Tag ?? "");
    }

    // The Formulas tab's Name Manager: ours opens in its place when the
    // setting allows; any failure lets Excel's own dialog run.
    public void OnNameManagerCommand(IRibbonControl control, ref bool cancelDefault)
    {
        // Set first, so every early return and every path that does not handle the press leaves
        // Excel's own Name Manager to run.
        cancelDefault = false;
        // Returns with Excel's command untouched while NameManager.NativeOpening is true, or while
        // the TakeOverNameManager setting is off.
        if (NameManager.NativeOpening || !Settings.Current.TakeOverNameManager) return;
        // The takeover runs inside a try, so any exception falls back to Excel's dialog instead of
        // leaving the press with no dialog at all.
        try
        {
            // Runs the same registry command as the tab's own Name Manager button.
            CommandRegistry.Invoke("name_manager");
            // Excel's dialog is suppressed only when NameManager reports Handled. If ours declines
            // after opening, Excel's still runs.
            cancelDefault = NameManager.Handled;
        }
        catch (Exception ex)
        {
            // The failure is logged as an error, naming the fallback.
            Log.Error("Formulas-tab Name Manager takeover failed - Excel's own runs", ex);
            // Assigned again, so a throw after Handled was read still lets Excel's dialog run.
            cancelDefault = false;
        }
    }

    /// <summary>
    /// Receives the repurposed Insert and Delete Rows and Columns, Cut, Copy and Insert Cells
    /// commands. Excel still performs each one, with its native undo. This method only leaves a
    /// hint describing which command is about to run.
    /// </summary>
    public void OnStructuralCommand(IRibbonControl control, ref bool cancelDefault)
    {
        // Set first, so even if leaving the hint throws, Excel has already been told to run its
        // own command.
        cancelDefault = false;
        // For a repurposed command, control.Id is the idMso from the markup, such as
        // "SheetRowsDelete", so the hint knows which built-in ran. "ribbon" records where the
        // command came from.
        StructuralHint.LeaveForCommand((Excel.Application)ExcelDnaUtil.Application, control.Id, "ribbon");
    }

    /// <summary>
    /// The signature for repurposed plain buttons, such as "FontSizeIncrease" or
    /// "SortAscendingExcel". Office requires the cancelDefault parameter for repurposing.
    /// </summary>
    public void OnNativeFormat(IRibbonControl control, ref bool cancelDefault)
    {
        // The format command always runs as Excel's own. Only the note below is added.
        cancelDefault = false;
        // Records which built-in format command is about to run, keyed by its idMso.
        NativeFormatWatch.NoteRibbon(control.Id);
    }

    /// <summary>
    /// Repurposed toggle commands, such as "Bold" or "MergeCenter", pass the pressed state. A
    /// separate signature is needed even though pressed is not used.
    /// </summary>
    public void OnNativeFormatToggle(IRibbonControl control, bool pressed, ref bool cancelDefault)
    {
        // Excel still applies the toggle itself.
        cancelDefault = false;
        // The same note as OnNativeFormat, so toggles and plain buttons reach the watcher in one
        // form.
        NativeFormatWatch.NoteRibbon(control.Id);
    }

    /// <summary>
    /// Watches File &gt; Close and File &gt; Exit without stopping them.
    /// </summary>
    public void OnCloseCommand(IRibbonControl control, ref bool cancelDefault)
    {
        // Excel's close or exit still goes ahead.
        cancelDefault = false;
        // True only for "FileExit", so SafeDelete can tell an exit from a close of one workbook.
        SafeDelete.NoteCloseCommand(control.Id == "FileExit");
    }

    /// <summary>
    /// Makes Office call getPressed again for every painter toggle and for every id in
    /// OtherToggles, so their lit states follow state changed elsewhere.
    /// </summary>
    internal static void RefreshToggles()
    {
        // Before onLoad, or after ForgetUi, there is no ribbon to invalidate, so this does
        // nothing.
        if (_ui == null) return;
        // An invalidation failure stops the loop and is logged at info level only. Toggles after
        // the failing one keep their old face until the next refresh.
        try
        {
            // Only painters that declare a RibbonToggleId have a button. The others are skipped.
            foreach (var p in PainterRegistry.All)
                if (p.RibbonToggleId != null) _ui.InvalidateControl(p.RibbonToggleId);
            // Controls listed both here and in ColourFaces are invalidated by either refresh.
            foreach (var id in OtherToggles) _ui.InvalidateControl(id);
        }
        catch (Exception ex) { Log.Info($"Ribbon refresh skipped ({ex.GetType().Name})"); }
    }

    /// <summary>
    /// Makes Office re-request the images of the colour-drawn controls, so a changed rule or model
    /// colour shows at once.
    /// </summary>
    internal static void RefreshColourFaces()
    {
        // The same no-op before onLoad and after ForgetUi as RefreshToggles.
        if (_ui == null) return;
        // A failure is logged at info level and the remaining faces are left as they were.
        try
        {
            // Each id in ColourFaces gets its getImage callback (GetColourSwatch or
            // GetVisualiseImage) called again.
            foreach (var id in ColourFaces) _ui.InvalidateControl(id);
        }
        catch (Exception ex) { Log.Info($"Ribbon refresh skipped ({ex.GetType().Name})"); }
    }

    /// <summary>
    /// Invalidates the whole ribbon, so every get* callback can run again, including
    /// GetGdevVisible.
    /// </summary>
    internal static void RefreshAll()
    {
        // The null-conditional makes this a no-op without a captured ribbon. A failure is logged
        // at info level.
        try { _ui?.Invalidate(); }
        catch (Exception ex) { Log.Info($"Ribbon refresh skipped ({ex.GetType().Name})"); }
    }

    // The Quick Styles gallery: every position is resolved through
    // SmartStyles.Shown, so count, images and names read one list.
    private static int GalleryStyle(int position)
        => position < 0 || position >= SmartStyles.Shown.Length ? -1 : SmartStyles.Shown[position];
    /// <summary>
    /// The gallery sets invalidateContentOnDrop, so Office asks for the count each time it opens.
    /// The theme is re-read here, before the images and names are requested for that opening.
    /// </summary>
    public int GetSmartStyleCount(IRibbonControl control)
    {
        // Reads the workbook theme first, so the previews drawn next match the current workbook.
        SmartStyles.ReadTheme();
        // The gallery's length is the length of SmartStyles.Shown. Positions beyond it map to -1
        // in GalleryStyle.
        return SmartStyles.Shown.Length;
    }
    // Each tile is the style drawn as a cell would look.
    public object GetSmartStyleImage(IRibbonControl control, int index)
        => SmartStyles.Preview(GalleryStyle(index));
    /// <summary>
    /// One callback serves both the item label and the item screentip. Labels are hidden by
    /// showItemLabel="false", so the name is seen as the tooltip. With Shown = [3, 0, 5], index 1
    /// gives the short name of style 0.
    /// </summary>
    public string GetSmartStyleName(IRibbonControl control, int index)
        => SmartStyles.ShortNameAt(GalleryStyle(index));
    /// <summary>
    /// Shared by the two Style List buttons on g.dev. The control id alone picks the Excel-look
    /// variant.
    /// </summary>
    public void OnStyleList(IRibbonControl control)
    {
        // Only "smartStylesListExcel" gets the Excel look. Any other id, including the plain Style
        // List, gets the default look.
        bool excelLook = control.Id == "smartStylesListExcel";
        // The first argument is the picker's title. Pick returns the chosen style name, or null
        // with error set when it could not open.
        var name = SmartStyles.Pick(excelLook ? "Style List (Excel look)" : "Style List", excelLook, out var error);
        // Null means nothing is applied, either because nothing was chosen or because the picker
        // failed.
        if (name == null)
        {
            // Only a real failure is reported. A null name with no error returns silently.
            if (error != null)
                StatusBarSafe.SetAndLog((Excel.Application)ExcelDnaUtil.Application, "cymelor: Style List could not open (" + error + ")");
            // Without a name there is nothing to dispatch.
            return;
        }
        // Dispatched under "smart_style_apply", the same id the gallery uses, with the display
        // name in the description, for example "Apply " followed by the style's display name. The
        // apply itself runs in the lambda, so the registry controls when it happens.
        CommandRegistry.Dispatch("smart_style_apply",
            "Apply " + SmartStyles.Display(name),
            () => SmartStyles.Apply(name));
    }
    /// <summary>
    /// The gallery's onAction. selectedId is not used, and the position alone finds the style
    /// through GalleryStyle, the same mapping the images and names used.
    /// </summary>
    public void OnSmartStyle(IRibbonControl control, string selectedId, int selectedIndex)
    {
        // A position outside Shown becomes -1 before NameAt sees it.
        var name = SmartStyles.NameAt(GalleryStyle(selectedIndex));
        // Null or empty means the position names no style. Nothing is dispatched in that case.
        if (string.IsNullOrEmpty(name))
        {
            // The gallery index is logged, to show which tile failed.
            Log.Error($"Quick Styles: gallery item {selectedIndex} names no style");
            // Returns without applying anything.
            return;
        }
        // The same dispatch as OnStyleList, so both routes apply a style the same way under the
        // same command.
        CommandRegistry.Dispatch("smart_style_apply",
            "Apply " + SmartStyles.Display(name),
            () => SmartStyles.Apply(name));
    }

    // Colour Format: each button presses its own colour; the arrows hold
    // the swatch rows.
    public void OnColourHardcode(IRibbonControl control) => CommandRegistry.Invoke("colour_hardcode");
    /// <summary>
    /// Each colour press runs a fixed command. The button's tag ("local" here) is read only by
    /// GetColourSwatch for its face, and Tips maps the id to this same command for the screentip
    /// and group.
    /// </summary>
    public void OnColourFormula(IRibbonControl control) => CommandRegistry.Invoke("colour_formula");
    /// <summary>
    /// The Link press. Its tag "xsheet" only selects the swatch drawn on its face.
    /// </summary>
    public void OnColourLink(IRibbonControl control) => CommandRegistry.Invoke("colour_link");
    /// <summary>
    /// The other-workbook button inside Link's menu. Its tag "external" only draws its face.
    /// </summary>
    public void OnColourLinkBook(IRibbonControl control) => CommandRegistry.Invoke("colour_link_book");
    // Every swatch row carries its kind and colour in its tag and
    // funnels here, so no swatch needs an id of its own.
    public void OnColourPick(IRibbonControl control)
    {
        // A swatch tag is kind then colour, separated by a bar, for example "local|auto" or
        // "xsheet|more". The whole tag is passed through unsplit.
        var tag = control?.Tag;
        // A row without a tag cannot name a colour, so nothing is dispatched.
        if (string.IsNullOrEmpty(tag))
        {
            // Logged as an error, since every swatch row in the markup is expected to carry a tag.
            Log.Error("Model Colours: a colour row had no tag");
            // Returns without dispatching.
            return;
        }
        // Dispatched under the single command "colour_pick", with the tag in the description, for
        // example "Model Colours colour local|auto". ColourPick.Pick reads both the kind and the
        // colour from the tag.
        CommandRegistry.Dispatch("colour_pick", "Model Colours colour " + tag, () => ColourPick.Pick(tag));
    }
    // Renders the tag's colour as the row's face.
    public object GetColourSwatch(IRibbonControl control)
    {
        // Drawing failures are caught, so a bad tag costs the control its image and never throws
        // into Office.
        try
        {
            // A null control gives a null tag. Swatch's answer for that is passed on, and if it is
            // null it is logged below.
            var image = ColourPick.Swatch(control?.Tag);
            // A null image is logged with its tag but still returned.
            if (image == null) Log.Error($"Colour Format: no swatch for tag '{control?.Tag}'");
            return image;
        }
        catch (Exception ex) { Log.Error("Colour Format: the swatch could not be drawn", ex); return null; }
    }

    // Visualise Formulas: a rule's arrow holds Colour... and nothing else.
    public void OnVisualiseColour(IRibbonControl control)
    {
        // The tag is the rule key, such as "summed" or "text_number". A null tag is passed on as
        // it is.
        var key = control?.Tag;
        CommandRegistry.Dispatch("visualise_colour", "Visualise colour " + key,
            () => VisualiseRules.PickColour(key));
    }
    // Each rule's icon wears the rule's own colour.
    public object GetVisualiseImage(IRibbonControl control)
    {
        try { return VisualiseRules.Face(control?.Tag); }
        catch (Exception ex) { Log.Error("Visualise Formulas: the swatch could not be drawn", ex); return null; }
    }
    // The installed OneDrive client's logo, else Excel's own CopyAsLink picture.
    public object GetOneDriveImage(IRibbonControl control)
    {
        try { return OneDriveLink.Logo() ?? ComMso.Image((Excel.Application)ExcelDnaUtil.Application, "CopyAsLink", 32); }
        catch (Exception ex) { Log.Error("OneDrive Link: the button's picture could not be read", ex); return null; }
    }

    /// <summary>
    /// Serves both kinds of Visualise toggle. A group toggle carries a "visg_" tag such as
    /// "visg_totals", and a rule toggle a "vis_" tag such as "vis_summed". VisualiseRules decides
    /// from the tag alone.
    /// </summary>
    public bool GetVisualisePressed(IRibbonControl control)
    {
        // Here the tag, not the control id, is the key, unlike GetFollowWayPressed and
        // GetShownItemPressed.
        return VisualiseRules.Pressed(control?.Tag);
    }
    // Reflects the session setting.
    public bool GetIterationPressed(IRibbonControl control)
        => IterativeCalculation.IsOn();
    /// <summary>
    /// Inverted: the Gridlines toggle is lit while gridlines show, that is, while
    /// Gridlines.IsHidden() is false.
    /// </summary>
    public bool GetGridlinesPressed(IRibbonControl control)
        => !Gridlines.IsHidden();
    // The g.dev tab shows for the owner only.
    public bool GetGdevVisible(IRibbonControl control)
        => DevAccess.IsOwner;
    // Smart Anchor's Start/Stop button.
    public bool GetSmartAnchorPressed(IRibbonControl control)
        => SmartAnchor.IsOn();
    /// <summary>
    /// Reads Same Edit's current state for its toggle.
    /// </summary>
    public bool GetSameEditPressed(IRibbonControl control)
        => SameEdit.IsOn();
    /// <summary>
    /// Reads Predictive Connections' current state for its toggle.
    /// </summary>
    public bool GetPredictConnectionsPressed(IRibbonControl control)
        => PredictConnections.IsOn();
    // The ways of seeing cells that follow the selection, each its own
    // switch.
    public bool GetFollowWayPressed(IRibbonControl control)
    {
        // Switches on the control id. Each of the six controls that names this callback in the
        // markup has a case, and each maps to its own TraceWay value.
        switch (control?.Id)
        {
            // The Follow Explorer toggle on Live Aids.
            case "followExplorer": return TraceFollow.IsOn(TraceWay.FollowExplorer);
            // The Trace Paint toggle in the Trace group.
            case "traceAutoPaint": return TraceFollow.IsOn(TraceWay.AutoPaint);
            // The Trace Lines toggle in the Trace group.
            case "traceLines": return TraceFollow.IsOn(TraceWay.TraceLines);
            // The Hover Card toggle on Live Aids.
            case "traceHoverCard": return TraceFollow.IsOn(TraceWay.HoverCard);
            // The Shared Reference toggle on Live Aids.
            case "traceSharedRef": return TraceFollow.IsOn(TraceWay.SharedRef);
            // The $ Anchor Marks toggle on Live Aids.
            case "traceAnchorMarks": return TraceFollow.IsOn(TraceWay.AnchorMarks);
            // An unknown or null id shows unlit, without logging.
            default: return false;
        }
    }

    // The three checkboxes of what Trace Lines and Trace Paint show -
    // Precedents / Dependents / Conditions.
    public bool GetShownItemPressed(IRibbonControl control)
        => TraceShow.Pressed(control?.Id);

    /// <summary>
    /// Serves every painter toggle, including Visualise Formulas, Reach Map and the four Maps. The
    /// control id must equal a painter's RibbonToggleId.
    /// </summary>
    public bool GetPainterPressed(IRibbonControl control)
    {
        // The id, not the tag, is the lookup key.
        var id = control?.Id;
        // ByRibbonId returns null for an id no painter claims, and that case is handled just
        // below.
        var painter = PainterRegistry.ByRibbonId(id);
        // An unregistered toggle is logged and shown unlit.
        if (painter == null)
        {
            // The message names the id, so the mismatch with PainterRegistry can be found.
            Log.Error($"Ribbon: toggle '{id}' is not a painter's RibbonToggleId in PainterRegistry" +
                      " — its pressed state cannot be read");
            // Unlit is the fallback for an unregistered toggle.
            return false;
        }
        // Asks whether the painter's feature is active in the running Excel. Any exception, for
        // example from COM, shows the toggle unlit instead of failing the callback.
        try { return Painting.IsActive((Excel.Application)ExcelDnaUtil.Application, painter.Feature); }
        catch { return false; }
    }

    /// <summary>
    /// Registers ForgetUi with Books under "Ribbon". The registration is a side effect of
    /// initialising this field, so it takes place when the class's static fields are initialised.
    /// </summary>
    private static readonly bool HeldByBook = Books.Hold("Ribbon", ForgetUi);

    // The Office ribbon object is let go when the books hand over; the
    // onLoad callback captures the fresh one.
    internal static void ForgetUi() { _ui = null; }

    // The controls whose faces are drawn from colours; RefreshColourFaces
    // redraws them.
    private static readonly string[] ColourFaces =
    {
        "colourHardcode", "colourFormula", "colourLink", "colourLinkBook",
        "visTotals", "visSummed", "visSubtotal", "visTotal", "visHardcodes",
        "visHardcoded", "visPlugged", "visFallback",
        "visAdjustments", "visSign", "visThousands", "visTextNumber"
    };

    // The ribbon's toggles that are not painters - RefreshToggles redraws every one.
    private static readonly string[] OtherToggles =
    {
        "iteration", "gridlines",
        "followExplorer", "traceAutoPaint", "traceLines",
        "traceHoverCard", "traceShowPrecedents", "traceShowDependents", "traceShowConditions",
        "visTotals", "visSummed", "visSubtotal", "visTotal",
        "visHardcodes", "visHardcoded", "visPlugged", "visFallback",
        "visAdjustments", "visSign", "visThousands", "visTextNumber",
        "smartAnchor", "sameEdit", "traceSharedRef", "traceAnchorMarks", "predictConnections"
    };

    // Control id -> the command its tag runs and its screentip.
    private static readonly Dictionary<string, (string Command, string Tip)> Tips = new Dictionary<string, (string Command, string Tip)>(StringComparer.Ordinal)
    {
        // Command here is the command the control's press runs, which is not always its tag.
        // colourHardcode carries tag "input" but runs "colour_hardcode", and that Command is what
        // GetScreentip looks up keys for and what labels and groups are keyed by. A control id
        // missing from this table still works when pressed, but it gets a blank screentip and
        // gives its command no label.
        ["tracePrecedents"] = ("trace_precedents", "Trace Precedents"),
        ["traceDependents"] = ("trace_dependents", "Trace Dependents"),
        ["followExplorer"] = ("follow_explorer", "Follow Explorer"),
        ["traceAutoPaint"] = ("trace_autopaint", "Trace Paint"),
        ["visualiseFormulas"] = ("visualise_formulas", "Visualise Formulas"),
        ["visTotals"] = ("visg_totals", "Visualise Totals"),
        ["visSummed"] = ("vis_summed", "Summed"),
        ["visSubtotal"] = ("vis_subtotal", "Subtotals"),
        ["visTotal"] = ("vis_total", "Totals"),
        ["visHardcodes"] = ("visg_hardcodes", "Visualise Hardcodes"),
        ["visHardcoded"] = ("vis_hardcoded", "Hardcode"),
        ["visPlugged"] = ("vis_plugged", "Plug Value"),
        ["visFallback"] = ("vis_fallback", "Fallback"),
        ["visAdjustments"] = ("visg_adjustments", "Visualise Adjustments"),
        ["visSign"] = ("vis_sign", "+/-"),
        ["visThousands"] = ("vis_thousands", "'000s"),
        ["visTextNumber"] = ("vis_text_number", "# as Text"),
        ["traceLines"] = ("trace_lines", "Trace Lines"),
        ["traceShowPrecedents"] = ("trace_show_precedents", "Show Precedents"),
        ["traceShowDependents"] = ("trace_show_dependents", "Show Dependents"),
        ["traceShowConditions"] = ("trace_show_conditions", "Show Conditions"),
        ["traceHoverCard"] = ("trace_hover_card", "Hover Card"),
        ["traceSharedRef"] = ("trace_shared_ref", "Shared Reference"),
        ["traceAnchorMarks"] = ("trace_anchor_marks", "$ Anchor Marks"),
        ["formulaMap"] = ("formula_map", "Formula Map"),
        ["typeMap"] = ("type_map", "Formula Types"),
        ["totalsCoverage"] = ("totals_coverage", "Totals Coverage"),
        ["legendBtn"] = ("legend", "Colour Legend"),
        ["findingsBtn"] = ("findings", "Findings"),
        ["sendReadyBtn"] = ("send_ready", "Share Checklist"),
        ["scaleSign"] = ("scale_sign_map", "Scale and Sign"),
        ["reachMap"] = ("reach_map", "Reach Map"),
        ["clearDeadspace"] = ("clear_deadspace", "Clear Spaces"),
        ["cleanNumbers"] = ("clean_numbers", "Clean Numbers"),
        ["insertChecks"] = ("insert_checks", "Insert Checks"),
        ["lockFormulas"] = ("lock_formulas", "Lock Formulas"),
        ["lockFormulasWorkbook"] = ("lock_formulas_workbook", "Lock Formulas - Whole Workbook"),
        ["moveToInputs"] = ("move_to_inputs", "Move to Inputs"),
        ["moveToInputsPick"] = ("move_to_inputs_pick", "Move to Inputs (Pick Cell)"),
        ["inputsAreaMark"] = ("inputs_area_mark", "Mark Inputs Area"),
        ["inputsAreaShow"] = ("inputs_area_show", "Show Inputs Area"),
        ["inputsAreaClear"] = ("inputs_area_clear", "Clear Inputs Area"),
        ["flipSign"] = ("flip_sign", "Flip Sign"),
        ["rescale"] = ("rescale", "Downscale"),
        ["rescaleInverse"] = ("rescale_inverse", "Upscale"),
        ["stripScalers"] = ("strip_scalers_selection", "Strip Scalers"),
        ["stripScalersSheet"] = ("strip_scalers", "Strip Scalers - Whole Sheet"),
        ["stripScalersWorkbook"] = ("strip_scalers_workbook", "Strip Scalers - Whole Workbook"),
        ["unfoldHelperRow"] = ("unfold_helper_row", "Unfold"),
        ["smartAnchorNow"] = ("smart_anchor_now", "Smart Anchor"),
        ["smartAnchor"] = ("smart_anchor", "Smart Anchor Live"),
        ["sameEdit"] = ("same_edit", "Same Edit"),
        ["predictConnections"] = ("predict_connections", "Predictive Connections"),
        ["removeColorsModel"] = ("remove_colors", "Erase cymelor"),
        ["copyExact"] = ("copy_exact", "Copy Exact"),
        ["copyLink"] = ("copy_link", "Copy Link"),
        ["oneDriveLink"] = ("copy_onedrive_link", "OneDrive Link"),
        ["pasteCopied"] = ("copy_special_paste", "Paste Copied"),
        ["smartStylesInstall"] = ("smart_styles_install", "Install Styles"),
        ["cycleNumber"] = ("number_format_cycle", "Number Format"),
        ["cycleDate"] = ("date_format_cycle", "Date Format"),
        ["cyclePercent"] = ("percent_format_cycle", "Percent Format"),
        ["centreAcross"] = ("centre_across", "Centre Across"),
        ["trueFalse"] = ("true_false", "TRUE (FALSE)"),
        ["pageFormat"] = ("page_format", "Page Format"),
        ["pageHeading"] = ("page_heading", "Tab Title"),
        ["headerSync"] = ("header_sync", "Headers"),
        ["footerSync"] = ("footer_sync", "Footers"),
        ["colourHardcode"] = ("colour_hardcode", "Hardcode Colour"),
        ["colourFormula"] = ("colour_formula", "Formula Colour"),
        ["colourLink"] = ("colour_link", "Link Colour"),
        ["colourLinkBook"] = ("colour_link_book", "Other-Workbook Link Colour"),
        ["colourAuto"] = ("colour_auto", "Automatic"),
        ["colourAutoBook"] = ("colour_auto_workbook", "Automatic - Whole Workbook"),
        ["colourMakeReal"] = ("colour_make_real", "Permanent"),
        ["colourMakeRealBook"] = ("colour_make_real_workbook", "Permanent - Whole Workbook"),
        ["colourRemove"] = ("colour_remove", "Remove Colours"),
        ["colourRemoveBook"] = ("colour_remove_workbook", "Remove Colours - Whole Workbook"),
        ["colourLegend"] = ("colour_legend", "Model Colours Legend"),
        ["exportClientView"] = ("export_client_view", "Export Pages"),
        ["clientReadyView"] = ("client_ready_view", "Pretty Save"),
        ["hardcodePage"] = ("hardcode_page", "Hardcode"),
        ["hardcodeModel"] = ("hardcode_model", "Hardcode - Whole Workbook"),
        ["trimAuto"] = ("trim", "Trim"),
        ["trimDown"] = ("trim_down", "Trim Down"),
        ["trimRight"] = ("trim_right", "Trim Right"),
        ["unhideAll"] = ("unhide_all", "Unhide Rows"),
        ["unhideAllWorkbook"] = ("unhide_all_workbook", "Unhide Rows - Whole Workbook"),
        ["safeDelete"] = ("safe_delete", "Safe Delete"),
        ["scrubComments"] = ("scrub_comments", "Scrub Notes and Comments"),
        ["scrubCommentsWorkbook"] = ("scrub_comments_workbook", "Scrub Notes and Comments - Whole Workbook"),
        ["nameManager"] = ("name_manager", "Name Manager"),
        ["nameDoctor"] = ("name_doctor_sheet", "Break #REFs"),
        ["nameDoctorWorkbook"] = ("name_doctor", "Break #REFs - Whole Workbook"),
        ["breakLinked"] = ("break_linked", "Break Linked"),
        ["breakLinkedWorkbook"] = ("break_linked_workbook", "Break Linked - Whole Workbook"),
        ["unfreezePanes"] = ("unfreeze_panes", "Unfreeze Panes"),
        ["autoFreeze"] = ("auto_freeze", "Auto Freeze"),
        ["iteration"] = ("toggle_iteration", "Iterative Calculation"),
        ["gridlines"] = ("toggle_gridlines", "Hide Gridlines"),
        ["gridlinesHideBook"] = ("gridlines_hide_workbook", "Hide Gridlines - Whole Workbook"),
        ["gridlinesShowBook"] = ("gridlines_show_workbook", "Show Gridlines - Whole Workbook"),
        ["hidePrintLines"] = ("hide_print_lines", "Hide Print Lines"),
        ["groupsToggle"] = ("groups_toggle", "Groups"),
        ["groupsExpandWorkbook"] = ("groups_expand_workbook", "Expand All Groups"),
        ["groupsCollapseWorkbook"] = ("groups_collapse_workbook", "Collapse All Groups"),
        ["requestLicenceBtn"] = ("request_licence", "Licence"),
        ["settingsBtn"] = ("settings", "Settings"),
        ["feedbackBtn"] = ("feedback", "Feedback"),
        ["routeBtn"] = ("route", "Route")
    };
}
}
