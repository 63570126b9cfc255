using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino {

  /// <summary>
  /// Model layout in one reversible step: narrow spacer columns A and B, a title banner in
  /// row 1, no gridlines. The title is a formula, so it follows the tab's name by itself.
  /// </summary>
  internal static class PageFormat {

    private const double SpacerWidth   = 3;    // the A and B gutter
    private const double TitleRowHeight = 25;  // row 1 holds the title
    private const double TitleFontSize  = 14;  // titles read 14 pt

    /// <summary>
    /// The whole layout as ONE history step and one journal transaction: the title edit,
    /// the spacer columns, the banner height, and the active window's gridlines.
    /// </summary>
    internal static void Apply() {
      // Everything is read and refused before any history step opens, so a refusal leaves no empty
      // undo entry behind.
      Microsoft.Office.Interop.Excel.Application app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
      Workbook   wb = app.ActiveWorkbook;
      // A chart sheet or no open workbook yields null here, and the command stops with a status
      // message instead of writing anywhere.
      Worksheet  ws = wb == null ? null : app.ActiveSheet as Worksheet;
      if (ws == null) { StatusBarSafe.SetAndLog(app, "cymelor: no sheet"); return; }

      // Page Format always titles C1, the first cell to the right of the two spacer columns.
      Range cell = ws.Range["C1"];

      IAction titleEdit;
      string  refusal;
      // The title edit is captured before any write, so undo has the cell's prior contents; a null
      // capture means the cell was refused and nothing is changed.
      titleEdit = CellEdit.CaptureTitle(wb, ws, cell, true, "Page Format", out refusal);
      if (titleEdit == null) {
        StatusBarSafe.SetAndLog(app, "cymelor: page format refused — " + refusal);
        return;
      }

      LayoutEdit layout;
      // The layout's before-state is read here, ahead of the transaction; if the gridline read
      // throws because the window shows another sheet, the command stops untouched.
      try { layout = new LayoutEdit(wb, ws, app.ActiveWindow); }
      catch (System.Exception ex) {
        Log.Error("Page Format: layout capture refused", ex);
        StatusBarSafe.SetAndLog(app, "cymelor: page format refused — the layout could not be captured");
        return;
      }

      bool partial = false;
      using (WriteTx tx = ActionHistory.Begin(app, "Page Format")) {
        // The title edit and the layout are journalled together as one composite step, before the
        // writes start, so a single Ctrl+Z reverts both even when a write fails midway.
        tx.Journal(new CompositeAction("Page Format", layout.Where, new System.Collections.Generic.List<IAction> { titleEdit, layout }, false, true));
        using (ExcelQuiet _ = new ExcelQuiet(app, true, false, false, false, "Page Format", false)) {
          try {
            // Marks the point where writes begin; anything thrown after it is reported as a
            // partial result that undo can still restore.
            tx.Attempting();
            ((Range)ws.Columns["A"]).ColumnWidth = SpacerWidth;
            ((Range)ws.Columns["B"]).ColumnWidth = SpacerWidth;
            ((Range)ws.Rows[1]).RowHeight        = TitleRowHeight;
            // Gridlines belong to the window, not the sheet, which is why the layout captured
            // app.ActiveWindow alongside the worksheet.
            app.ActiveWindow.DisplayGridlines = false;
            // The title is written last, after the layout, so a failure in the layout writes shows
            // up as a partial result.
            WriteTitle(cell, banner: true);
          } catch (System.Exception ex) { Log.Error("Page format failed", ex); partial = true; }
          StatusBarSafe.SetAndLog(app, partial
            ? "cymelor: page format partly failed — Ctrl+Z restores the captured state; see the log"
            : "cymelor: page format applied to " + ws.Name + SavedWarning(wb) + " · Ctrl+Z undoes it");
        }
      }
    }

    /// <summary>
    /// The title on its own, in the selected cell, without the layout around it.
    /// </summary>
    internal static void Heading() {
      Microsoft.Office.Interop.Excel.Application app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
      Workbook   wb = app.ActiveWorkbook;
      Worksheet  ws = wb == null ? null : app.ActiveSheet as Worksheet;
      if (ws == null) { StatusBarSafe.SetAndLog(app, "cymelor: no sheet"); return; }
      // A non-range selection, such as a shape, gives null here and the command stops.
      var sel = app.Selection as Range;
      if (sel == null) { StatusBarSafe.SetAndLog(app, "cymelor: select the cell for the tab title first"); return; }
      // Only the top-left cell of a multi-cell selection receives the title.
      Range cell = sel.Cells[1, 1] as Range;
      if (cell == null) { StatusBarSafe.SetAndLog(app, "cymelor: select a cell"); return; }

      IAction edit;
      string refusal;
      // Passing false captures the title without the banner, matching the plain heading written
      // below.
      edit = CellEdit.CaptureTitle(wb, ws, cell, false, "Tab Title", out refusal);
      if (edit == null) { StatusBarSafe.SetAndLog(app, "cymelor: Tab Title refused — " + refusal); return; }

      bool partial = false;
      using (WriteTx tx = ActionHistory.Begin(app, "Tab Title")) {
        // Only the title edit is journalled, since this command leaves the layout untouched.
        tx.Journal(edit);
        try {
          tx.Attempting();
          WriteTitle(cell, banner: false);
        } catch (System.Exception ex) { partial = true; Log.Error("Tab Title failed", ex); }
        StatusBarSafe.SetAndLog(app, partial
          ? "cymelor: Tab Title partly failed — Ctrl+Z restores the captured state; see the log"
          : "cymelor: tab title written to " + cell.get_Address(false, false, XlReferenceStyle.xlA1) + SavedWarning(wb) + " · Ctrl+Z undoes it");
      }
    }

    /// <summary>The title formula and its look — banner or plain heading.</summary>
    private static void WriteTitle(Range cell, bool banner) {
      // CELL("filename") is pointed at the neighbouring cell, so the title formula
      // never refers to its own cell.
      string anchor = cell.Offset[0, 1].get_Address(false, false, XlReferenceStyle.xlA1);

      // The sheet name is what follows the "]" that CELL puts between the workbook
      // and the sheet.
      FormulaAccessor.Write(cell, "=TEXTAFTER(CELL(\"filename\"," + anchor + "),\"]\")");
      // The font size is set in both modes; the fill and white text below apply to the banner
      // only.
      cell.Font.Size = TitleFontSize;

      // A plain heading stops here and keeps the cell's existing fill and colour.
      if (!banner) return;
      cell.Font.Color = Painting.Rgb(255, 255, 255);
      cell.Interior.Pattern = XlPattern.xlPatternSolid;
      cell.Interior.ThemeColor = XlThemeColor.xlThemeColorAccent1;
      cell.Interior.TintAndShade = 0;
    }

    /// <summary>
    /// A workbook with no path has never been saved, so CELL("filename") returns "" and
    /// the banner stays blank until it is.
    /// </summary>
    private static string SavedWarning(Workbook wb) {
      // An empty path means the workbook has never been saved; if reading the path throws, no
      // warning is shown rather than a wrong one.
      try { if (wb.Path.Length > 0) return ""; } catch { return ""; }
      return " · ⚠ the title stays blank until this workbook is saved once";
    }

    /// <summary>
    /// Page Format's layout as one sealable step — the two spacer widths, the banner
    /// height and the window's gridlines, each replayed by its key.
    /// </summary>
    private sealed class LayoutEdit : IAction, ISealableAction, IPartialAction, IPendingAction {
      private readonly Workbook  _wb;
      private readonly Worksheet _ws;
      private readonly Window    _window;
      private readonly System.Collections.Generic.List<Value> _before;
      private System.Collections.Generic.List<Value> _after;
      /// <summary>
      /// True once sealing has been tried, whether or not it worked, so a failed read is never
      /// retried with a later, different state.
      /// </summary>
      private bool _sealAttempted;    // the after-state is read at most once

      public string Label  { get { return "Page Format"; } }
      public string Where  { get; }

      /// <summary>The replay that carries each keyed value between the before and after states.</summary>
      private BlockReplay<Value> _replay = new BlockReplay<Value>();

      internal LayoutEdit(Workbook wb, Worksheet ws, Window window) {
        _wb     = wb;
        _ws     = ws;
        _window = window;
        Where   = ActionScope.Describe(wb, ws, Label);
        // The four keys are the only values this step records; Read and Write switch on these
        // exact strings, so a renamed key falls into the gridlines branch.
        _before = new[] { "column A width", "column B width", "row 1 height", "gridlines" }
                    .Select(k => Read(new Value { Key = k })).ToList();
      }

      /// <summary>A sealed copy carrying its own part of the replay.</summary>
      private LayoutEdit(LayoutEdit source, System.Collections.Generic.List<Value> before,
                         System.Collections.Generic.List<Value> after,
                         BlockReplay<Value> replay) {
        _wb              = source._wb;
        _ws              = source._ws;
        _window          = source._window;
        Where            = source.Where;
        _before          = before;
        _after           = after;
        _replay          = replay;
        // A split-off copy already carries its after-state and must never reseal.
        _sealAttempted   = true;
      }

      public bool OnSheet(string wb, string ws) { return ActionScope.OnSheet(_wb, _ws, wb, ws); }

      public bool Resolve(out string why) { return ActionScope.Resolve(_wb, _ws, out why); }

      /// <summary>
      /// Reads the after-state once, at most; a failed read is logged and leaves nothing
      /// to redo.
      /// </summary>
      public void SealAfter() {
        if (_sealAttempted) return;
        _sealAttempted = true;
        // The after-state mirrors the before list key by key. If a read throws, _after stays null
        // and Run later answers redo with Skip.
        try { _after = _before.Select(Read).ToList(); }
        catch (System.Exception ex) { Log.Error("Page Format: layout after-state sealing failed", ex); }
      }

      /// <summary>
      /// The window's gridlines — meaningful only while the worksheet IS the sheet the
      /// window is showing, which is also what names the user's mistake when it isn't.
      /// </summary>
      private bool ReadGrid() {
        var sheet = _window.ActiveSheet as Worksheet;
        // Sheets are compared by name, so a rename between capture and replay also counts as a
        // mismatch.
        if (sheet == null || sheet.Name != _ws.Name)
          throw new System.InvalidOperationException("show the original sheet in its window to restore gridlines");
        return _window.DisplayGridlines;
      }

      private Value Read(Value kind) {
        double n;
        bool standard;
        switch (kind.Key) {
          // The standard flag is read separately so replay can restore "use the default" rather
          // than freezing the current default as a fixed number.
          case "column A width": standard = System.Convert.ToBoolean(((Range)_ws.Columns["A"]).UseStandardWidth, System.Globalization.CultureInfo.InvariantCulture); break;
          case "column B width": standard = System.Convert.ToBoolean(((Range)_ws.Columns["B"]).UseStandardWidth, System.Globalization.CultureInfo.InvariantCulture); break;
          case "row 1 height":   standard = System.Convert.ToBoolean(((Range)_ws.Rows[1]).UseStandardHeight, System.Globalization.CultureInfo.InvariantCulture); break;
          default:               standard = false; break;   // gridlines are never "standard"
        }
        switch (kind.Key) {
          case "column A width": n = System.Convert.ToDouble(((Range)_ws.Columns["A"]).ColumnWidth, System.Globalization.CultureInfo.InvariantCulture); break;
          case "column B width": n = System.Convert.ToDouble(((Range)_ws.Columns["B"]).ColumnWidth, System.Globalization.CultureInfo.InvariantCulture); break;
          case "row 1 height":   n = System.Convert.ToDouble(((Range)_ws.Rows[1]).RowHeight, System.Globalization.CultureInfo.InvariantCulture); break;
          // Gridlines are held as 1 or 0 so they fit the same numeric comparison as the sizes.
          default:               n = ReadGrid() ? 1 : 0; break;
        }
        return new Value { Key = kind.Key, Number = n, Standard = standard };
      }

      private void Write(Value v) {
        Range whole;
        switch (v.Key) {
          case "column A width":
          case "column B width":
            whole = (Range)_ws.Columns[v.Key == "column A width" ? "A" : "B"];
            // A standard width is restored through UseStandardWidth, so it goes on following the
            // sheet default after undo.
            if (v.Standard) whole.UseStandardWidth = true;
            else            whole.ColumnWidth      = v.Number;
            break;
          case "row 1 height":
            whole = (Range)_ws.Rows[1];
            if (v.Standard) whole.UseStandardHeight = true;
            else            whole.RowHeight         = v.Number;
            break;
          default:
            // Reading first means a write into the wrong window throws the named refusal and never
            // changes gridlines on another sheet.
            ReadGrid();                    // raises the named refusal off the right window
            _window.DisplayGridlines = v.Number != 0;
            break;
        }
      }

      public ActionResult Undo(Microsoft.Office.Interop.Excel.Application app, out string note) { return Run(undoing: true, out note); }

      public ActionResult Redo(Microsoft.Office.Interop.Excel.Application app, out string note) { return Run(undoing: false, out note); }

      private ActionResult Run(bool undoing, out string note) {
        // Undo needs only the before-state; redo needs a sealed after-state. An unsealed step
        // therefore falls back to _before for both sides.
        if (_after == null && !undoing) {
          note = "the layout after-state was not sealed, so there is nothing to redo";
          return ActionResult.Skip;
        }
        int applied = _replay.Run(_before, _after ?? _before, undoing,
          v => v.Key, Read,
          (a, b) => a.Number == b.Number && a.Standard == b.Standard,
          (v, _) => Write(v), out note);
        // A positive count means something was replayed, zero means nothing needed changing, and a
        // negative count means the replay failed.
        return applied > 0 ? ActionResult.Done : (applied == 0 ? ActionResult.Skip : ActionResult.Failed);
      }

      public bool HasPendingRestore { get { return _replay.HasPendingRestore; } }

      public IAction TakeUndoRecovery() {
        if (_after == null) return null;
        System.Collections.Generic.List<Value> before, after;
        BlockReplay<Value> left = _replay.TakeUndoRecovery(_before, _after, out before, out after);
        return left == null ? null : new LayoutEdit(this, before, after, left);
      }

      public IAction SplitOffFailedRemainder() {
        // Before sealing there is no after-state to split against, so there is nothing to return.
        if (_after == null) return null;   // nothing sealed — nothing half-applied
        System.Collections.Generic.List<Value> attempted, completed;
        BlockReplay<Value> left = _replay.Split(_before, _after, out attempted, out completed);
        return left == null ? null : new LayoutEdit(this, attempted, completed, left);
      }

      /// <summary>One keyed layout value: a size (or 1/0 for gridlines) and whether it is Excel's standard.</summary>
      private sealed class Value {
        internal double Number;
        internal bool   Standard;
        internal string Key = "";
      }
    }
  }
}
