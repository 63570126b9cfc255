/*
 * A docked pane that shows one trace as a tree. ShowTrace decodes the engine's JSON reply into
 * nodes and builds the root with its children. It then evaluates the children's expressions in
 * batches and appends each value to its row's text. An expandable row holds a pending engine query
 * that runs the first time the row is opened, and its answer replaces the row's placeholder child.
 * Selecting a row puts its formula in the box below and goes to the cell it names, and clicking a
 * token in that box goes to the reference under the click. Expanding, navigating and clicking
 * first compare the session stamp taken when the tree was built, and schedule a retrace instead of
 * acting on a stale tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;
using Label = System.Windows.Forms.Label;
using TextBox = System.Windows.Forms.TextBox;
using Font = System.Drawing.Font;
using ScrollBars = System.Windows.Forms.ScrollBars;

namespace Lanvino
{
  // The hosted view of one trace: the tree of its rows, the formula of the selected row, and a status line.
  [System.Runtime.InteropServices.ComVisible(true)]
  public sealed class TracePaneControl : UserControl, ILanvinoPane
  {
    readonly TreeView _tree = new TreeView();
    readonly Label _status = new Label();
    readonly TextBox _formulaBox = new TextBox();
    /// <summary>
    /// Used for each cell query built for an expandable row and for the retrace; the three-argument
    /// ShowTrace sets it.
    /// </summary>
    string _direction = "precedents";
    /// <summary>
    /// Where the formula box's text was read, so a clicked token resolves against that workbook and
    /// sheet.
    /// </summary>
    string _formulaHomeSheet;
    string _formulaHomeBook;
    /// <summary>
    /// Set while the tree is filled or expanded, so that selection changes raised by that work do
    /// not move Excel's selection.
    /// </summary>
    bool _populating;
    /// <summary>
    /// Session stamp taken when the tree was built; EnsureCurrent and the evaluation gates check
    /// that it is still current.
    /// </summary>
    ExplorerSession.Stamp _viewStamp;

    readonly Color MutedInk = WebAssets.TokenColour("muted", false, SystemColors.GrayText, "Trace pane");
    readonly Color OpaqueInk = WebAssets.TokenColour("orange", false, SystemColors.HotTrack, "Trace pane");
    readonly Color ConstantInk = WebAssets.TokenColour("accent", false, SystemColors.HotTrack, "Trace pane");

    public TracePaneControl()
    {
      _status.Dock = DockStyle.Top;
      _status.AutoSize = false; _status.Height = 22;
      _status.Padding = new Padding(4, 4, 4, 0);

      _formulaBox.Dock = DockStyle.Bottom;
      _formulaBox.Multiline = true; _formulaBox.ReadOnly = true; _formulaBox.Height = 64;
      _formulaBox.ScrollBars = ScrollBars.Vertical;
      _formulaBox.Font = new Font("Consolas", 9.5f);
      _formulaBox.BackColor = SystemColors.Window;
      _formulaBox.MouseUp += OnFormulaBoxClick;

      _tree.Dock = DockStyle.Fill;
      _tree.Font = new Font("Segoe UI", 9f);
      _tree.ShowNodeToolTips = true;
      _tree.BeforeExpand += OnBeforeExpand;
      _tree.AfterSelect += OnAfterSelect;

      // The tree is added first, so it is docked last and fills the space left by the status label
      // at the top and the formula box at the bottom.
      Controls.Add(_tree);
      Controls.Add(_formulaBox);
      Controls.Add(_status);
    }

    public void ShowTrace(string traceJson, string status, string direction)
    {
      _direction = direction;
      ShowTrace(traceJson, status);
    }

    // True when the tree on screen is still this workbook's relations.
    // A false return has already scheduled the retrace on the UI thread: every caller is on it.
    bool EnsureCurrent()
    {
      var stamp = _viewStamp;
      if (stamp != null && stamp.IsCurrent) return true;
      _status.Text = "Workbook changed — refreshing the trace";
      // BeginInvoke defers the retrace until the current event handler has returned, instead of
      // rebuilding the tree inside it.
      BeginInvoke(new Action(() => Commands.Retrace(_direction)));
      return false;
    }

    public void ShowTrace(string traceJson, string statusText)
    {
      // The stamp is taken before the reply is read, so a later change of the workbook marks this
      // tree stale.
      _viewStamp = ExplorerSession.Current;
      _status.Text = statusText;
      // Any selection change raised while nodes are added must not navigate.
      _populating = true;
      _tree.BeginUpdate();
      _tree.Nodes.Clear();
      try
      {
        var answer = TraceReply.Read(traceJson);
        var resp = Ready(answer, out var error);
        // The error text stands in for the tree as its only node.
        if (resp == null) { _tree.Nodes.Add(error); return; }
        var root = resp.Root;
        if (root == null) { _tree.Nodes.Add("Error: the engine answered with no traced cell"); return; }
        var rootNode = MakeRefNode(root);
        var meta = rootNode.Tag as NodeMeta;
        // The root's children come from this reply, so its query and the placeholder child are
        // dropped; otherwise expanding it would ask the engine again.
        if (meta != null) meta.PendingQuery = null;
        rootNode.Nodes.Clear();
        AddResponseChildren(rootNode, resp);
        _tree.Nodes.Add(rootNode);
        rootNode.Expand();
        EvaluateChildren(rootNode);
      }
      catch (Exception e)
      {
        // Any failure while reading or building leaves a single error node; the finally block
        // still ends the update.
        _tree.Nodes.Add("cymelor error: " + e.Message);
      }
      finally
      {
        _tree.EndUpdate();
        _populating = false;
      }
    }

    // The reply it carries, or a line standing in for the tree.
    static TraceReply Ready(Answer<TraceReply> answer, out string error)
    {
      error = "";
      // On success the error text stays empty.
      if (answer.Is(out var resp) && resp.Ok) return resp;
      // A refusal shows the reply's reason; an answer that could not be read at all shows its own
      // reason and is also logged.
      error = "Error: " + (answer.Known ? (resp.Why ?? "the engine refused without saying why") : answer.Why);
      if (!answer.Known) Log.Info("Trace pane: " + answer.Why);
      return null;
    }

    // Rows of the answer that could not be read are counted under the node they belong beneath.
    // A node with nothing drawn because of that is shown as such, never as "no precedents".
    void AddResponseChildren(TreeNode parent, TraceReply resp)
    {
      // A structure of the formula, when sent, is drawn instead of the plain child list.
      if (resp.Structure.Count > 0)
      {
        var home = resp.Root;
        // With no root the key has a blank sheet and row and column zero.
        var homeKey = (home?.Book, home?.Sheet ?? "", home?.Row ?? 0, home?.Col ?? 0);
        // The parent keeps the structure so clicks in its formula box map to spans directly, with
        // no offset.
        if (parent.Tag is NodeMeta m) { m.Structure = resp.Structure; m.SpanOffset = 0; }
        foreach (var el in resp.Structure) parent.Nodes.Add(MakeStructNode(el, homeKey, home?.Formula));
      }
      else foreach (var el in resp.Children) parent.Nodes.Add(MakeRefNode(el));

      if (resp.Unread.Count > 0)
        Log.Info($"Trace pane: {resp.Unread.Count:N0} row(s) of the engine's answer could not be read and are left out - the first: {resp.Unread[0]}");
      if (resp.Unread.Count > 0)
      {
        // The unread note is drawn and the method returns, so such a node never reads "(no
        // precedents)".
        parent.Nodes.Add(new TreeNode($"({resp.Unread.Count} row(s) could not be read - see the log)")
          { ForeColor = MutedInk });
        return;
      }
      if (parent.Nodes.Count == 0) parent.Nodes.Add("(no precedents)");
    }

    void OnBeforeExpand(object sender, TreeViewCancelEventArgs e)
    {
      if (e.Node == null) return;
      // A stale tree is not expanded; the retrace is already scheduled.
      if (!EnsureCurrent()) { e.Cancel = true; return; }
      _populating = true;
      try
      {
      var meta = e.Node.Tag as NodeMeta;
      // Only the first expansion asks the engine; the query is cleared once it succeeds.
      if (meta != null && meta.PendingQuery != null)
      {
        try
        {
          var book = FocusHighlight.TracedWorkbook((Application)ExcelDnaUtil.Application)
            ?? throw new InvalidOperationException("The traced workbook is closed");
          var query = EngineAsk.TraceQuery.From(meta.PendingQuery)
            ?? throw new InvalidOperationException("Not a trace row");
          var answer = EngineAsk.Trace(book, query,
            freshness: true, onRefreshed: null, gate: () => { var v = _viewStamp; return v != null && v.IsCurrent; });
          if (answer == null) throw new InvalidOperationException("Workbook changed during refresh — trace again");
          TracePayload.EnrichNode(answer.Node, Commands.CurrentSheet, book, query.Direction);
          var r = answer.Text();
          // Cleared only after the engine has answered: a failure cancels the expansion and keeps
          // the placeholder, so the next expand tries again.
          meta.PendingQuery = null;
          e.Node.Nodes.Clear();
          var resp = Ready(TraceReply.Read(r), out var error);
          if (resp != null) AddResponseChildren(e.Node, resp);
          else e.Node.Nodes.Add(error);
        }
        catch (Exception ex)
        {
          _status.Text = "cymelor: " + ex.Message;
          e.Cancel = true;
          return;
        }
      }

      // Nodes already evaluated are skipped, so reopening a row adds no second value.
      EvaluateChildren(e.Node);
      }
      finally { _populating = false; }
    }

    void OnAfterSelect(object sender, TreeViewEventArgs e)
    {
      if (e.Node?.Tag is NodeMeta nm)
      {
        // The formula box is updated even while populating or stale; only navigation is held back.
        _formulaBox.Text = nm.Formula ?? nm.EvalText ?? "";
        _formulaHomeSheet = nm.HomeSheet ?? nm.EvalSheet;
        _formulaHomeBook = nm.HomeBook;
      }
      if (_populating || !EnsureCurrent()) return;

      // Rows of another workbook, and opaque or empty rows, carry no place to go to.
      var meta = e.Node?.Tag as NodeMeta;
      if (meta?.NavSheet == null || meta.NavA1 == null) return;
      var colon = meta.NavA1.IndexOf(':');
      var app = (Application)ExcelDnaUtil.Application;
      // Uses the stored row and column when both are positive, otherwise the first corner of the
      // A1 text: "B2:D5" has its colon at 2, giving "B2".
      var why = meta.NavRow > 0 && meta.NavCol > 0
        ? Reveal.ToWhy(app, meta.NavSheet, meta.NavRow, meta.NavCol)
        : Reveal.ToWhy(app, meta.NavSheet, colon > 0 ? meta.NavA1.Substring(0, colon) : meta.NavA1);
      // A null reason means the move succeeded.
      if (why != null) StatusBarSafe.Set(app, "cymelor: cannot go there — " + why);
    }

    void OnFormulaBoxClick(object sender, MouseEventArgs e)
    {
      if (!EnsureCurrent()) return;
      string fb = _formulaBox.Text;
      if (fb.Length == 0) return;
      int idx = _formulaBox.GetCharIndexFromPosition(e.Location);
      // A click beyond the last character gives an index that is rejected here.
      if (idx < 0 || idx >= fb.Length) return;
      if (_tree.SelectedNode?.Tag is NodeMeta nm && nm.Structure is { } structure)
      {
        // The box shows "=" plus a slice of the formula, and SpanOffset maps box positions back to
        // positions in the formula.
        var target = TraceReply.SpanTarget(structure, idx + nm.SpanOffset);
        if (target is (var sheet, var row, var col, var s, var t, var book))
        {
          var app = (Application)ExcelDnaUtil.Application;
          var why = RevealSpan(app, book, sheet, row, col);
          if (why != null) StatusBarSafe.Set(app, "cymelor: cannot go there — " + why);
          // The selected span is shifted back into box positions.
          _formulaBox.Select(s - nm.SpanOffset, t - s);
        }
        // Structured rows never fall through to the token scan, even when no span matches.
        return;
      }

      static bool TokenChar(char c) =>
        char.IsLetterOrDigit(c) || c is '!' or '$' or '\'' or '.' or ':' or '[' or ']' or '_';
      // The token grows both ways from the click: in "=SUM(Sheet2!A1:B3)" a click on A yields
      // "Sheet2!A1:B3", since parentheses stop it.
      int start = idx, end = idx;
      while (start > 0 && TokenChar(fb[start - 1])) start--;
      while (end < fb.Length && TokenChar(fb[end])) end++;
      if (end <= start) return;
      // Stray dots and colons at the edges are trimmed; a bare number such as "42" is not a
      // reference.
      var text = fb.Substring(start, end - start).Trim('.', ':');
      if (text.Length == 0 || text.All(char.IsDigit)) return;

      try
      {
        var app = (Application)ExcelDnaUtil.Application;
        // The context the displayed formula was read under, not whichever sheet Excel has focused: a name resolved against the workbook in front could read numbers that the formula on screen does not reference.
        // The home must be the workbook the formula is of, when it is known.
        Worksheet home;
        if (_formulaHomeBook != null) home = Evaluator.FindSheetIn(XBook.BookOf(_formulaHomeBook), _formulaHomeSheet ?? "");
        else home = Evaluator.FindSheet(app, _formulaHomeSheet ?? Commands.CurrentSheet ?? "");
        // Without a home sheet nothing is evaluated.
        if (home == null) return;
        // Evaluate the clicked token as though it appeared as a simple '=';
        // if it is a valid range reference or name, reveal it;
        // if it is a literal number or arithmetic, silently do nothing.
        var target = ((_Worksheet)home).Evaluate(text);
        if (target is Range r)
        {
          Reveal.To(app, r);
          // The token is highlighted only when it resolved to a range.
          _formulaBox.Select(start, end - start);
        }
      }
      catch { /* not a resolvable reference - ignore */ }
    }

    /// <summary>
    /// Returns null when the cell was shown, otherwise a reason; a null book means the sheet is
    /// looked up without a workbook.
    /// </summary>
    static string RevealSpan(Application app, string book, string sheet, int row, int col)
    {
      if (book == null) return Reveal.ToWhy(app, sheet, row, col);
      var wb = XBook.BookOf(book);
      if (wb == null) return "its workbook is closed";
      var ws = Evaluator.FindSheetIn(wb, sheet);
      if (ws == null) return $"sheet '{sheet}' is not in {ActionScope.NameOf(wb, "that workbook")}";
      return Reveal.ToWhy(app, (Range)((_Worksheet)ws).Cells[row, col]);
    }

    TreeNode MakeRefNode(TraceReply.Node el)
    {
      var kind = el.Kind;
      string addr = el.Address;
      string label = el.Label, val = el.Value, form = el.Formula;

      // The row reads as its parts joined by dots, e.g. A1  ·  "Rate"  ·  5  ·  =B1*2; absent
      // parts are left out.
      var parts = new List<string> { addr };
      if (label != null) parts.Add($"\"{label}\"");
      if (val != null) parts.Add(val);
      if (form != null) parts.Add(form);
      var node = new TreeNode(string.Join("  ·  ", parts))
      {
        ToolTipText = kind.StartsWith("opaque") ? (label ?? kind) : (form ?? val ?? "")
      };
      if (kind.StartsWith("opaque")) node.ForeColor = OpaqueInk;
      else if (kind == "constant") node.ForeColor = ConstantInk;

      var meta = new NodeMeta();
      node.Tag = meta;
      var sh = el.Sheet;
      // With no formula the box shows the address and value, e.g. "A1: 5".
      meta.Formula = form ?? (val != null ? addr + ": " + val : addr);
      meta.HomeSheet = sh.Length == 0 ? null : sh;
      meta.HomeBook = el.Book;
      // Only rows on a named sheet of this workbook, neither opaque nor empty, get a place to go
      // to.
      if (sh.Length > 0 && !kind.StartsWith("opaque") && kind != "empty" && el.Book == null)
      {
        if (kind == "range" && el.Extent is { } tr)
        {
          // The extent is first row, first column, last row, last column: {2,3,5,4} gives "C2:D5".
          meta.NavA1 = $"{CellGeometry.ColLetters(tr[1])}{tr[0]}:{CellGeometry.ColLetters(tr[3])}{tr[2]}";
          meta.NavRow = tr[0]; meta.NavCol = tr[1];
        }
        else
        {
          meta.NavA1 = $"{CellGeometry.ColLetters(el.Col)}{el.Row}";
          meta.NavRow = el.Row; meta.NavCol = el.Col;
        }
        meta.NavSheet = sh;
      }

      if (el.Expandable)
      {
        var owner = el.Book;
        // A range row asks for its range's children; any other row asks for the cell's trace in
        // the pane's direction.
        meta.PendingQuery = kind == "range" && el.Extent is { } e
          ? new EngineAsk.TraceQuery
            {
              Op = "range_children", Book = owner, Sheet = sh,
              Row = e[0], Col = e[1], R2 = e[2], C2 = e[3]
            }.ToJson()
          : EngineAsk.TraceQuery.Cell(sh, el.Row, el.Col, direction: _direction, book: owner).ToJson();
        // The placeholder makes the row expandable; OnBeforeExpand removes it.
        node.Nodes.Add("…");
      }
      return node;
    }

    // Rows of the formula's structure are evaluated in the traced cell's home: its workbook and cell, and its sheet unless that is blank, when the row's own evaluation sheet is used.
    TreeNode MakeStructNode(TraceReply.StructRow el, (string book, string sheet, int row, int col) home, string formula)
    {
      var kind = el.Kind;
      string text = el.Text;
      if (kind == "ref")
      {
        // A single reference becomes an ordinary reference row; several are grouped under the
        // row's text.
        if (el.Node is { } node) return MakeRefNode(node);
        var group = new TreeNode(text);
        foreach (var reference in el.Refs) group.Nodes.Add(MakeRefNode(reference));
        return group;
      }

      var tn = new TreeNode(text) { ToolTipText = text };
      // Literal and omitted rows get no metadata, so they are neither evaluated nor navigable.
      if (kind is "literal" or "omitted") { tn.ForeColor = MutedInk; return tn; }
      if (el.Dynamic) tn.ForeColor = OpaqueInk;

      int offset = 0;
      string formulaText = "=" + text;
      if (formula != null && el.SourceSpan is { } span)
      {
        var (s, t) = (span[0], span[1]);
        // The span is used only when it lies inside the formula; otherwise the row's own text is
        // shown with no offset.
        if (s >= 0 && t >= s && t <= formula.Length)
        {
          formulaText = "=" + formula.Substring(s, t - s);
          // For "=A1+SUM(B1:B3)" with span (4,14) the box shows "=SUM(B1:B3)" and the offset is 3:
          // a click at box index 1 maps to formula index 4.
          offset = s - 1;
        }
      }

      tn.Tag = new NodeMeta
      {
        EvalText = text, EvalSheet = el.EvalSheet, DisplayHint = el.Display,
        Formula = formulaText,
        Structure = new[] { el }, SpanOffset = offset,
        HomeSheet = home.sheet.Length > 0 ? home.sheet : el.EvalSheet, HomeBook = home.book, HomeRow = home.row, HomeCol = home.col,
        Token = el.Token
      };
      foreach (var child in el.Children) tn.Nodes.Add(MakeStructNode(child, home, formula));
      return tn;
    }

    void EvaluateChildren(TreeNode parent)
    {
      // Items are batched per owning workbook, keyed by its name, with "" for rows that name no
      // workbook.
      var groups = new Dictionary<string, (List<TreeNode> Nodes, List<Evaluator.EvalItem> Items)>(StringComparer.Ordinal);
      foreach (TreeNode child in parent.Nodes)
      {
        // Rows without an expression, such as reference rows, are skipped; the flag stops a second
        // evaluation.
        if (child.Tag is not NodeMeta meta || meta.Evaluated || meta.EvalText == null) continue;
        meta.Evaluated = true;
        var owner = meta.HomeBook ?? "";
        if (!groups.TryGetValue(owner, out var group))
          groups[owner] = group = (new List<TreeNode>(), new List<Evaluator.EvalItem>());
        group.Nodes.Add(child);
        group.Items.Add(new Evaluator.EvalItem
        {
          Sheet = meta.EvalSheet, Expr = meta.EvalText,
          HomeSheet = meta.HomeSheet ?? meta.EvalSheet ?? "", HomeRow = meta.HomeRow, HomeCol = meta.HomeCol,
          Token = meta.Token ?? "", Hint = meta.DisplayHint
        });
      }
      var app = (Application)ExcelDnaUtil.Application;
      foreach (var group in groups)
      {
        var owner = group.Key.Length > 0 ? XBook.BookOf(group.Key) : null;
        if (group.Key.Length > 0 && owner == null)
        {
          // The edge was drawn from a book that has since been closed: the value is gone, the edge- which the reader was shown- is not.
          foreach (var node in group.Value.Nodes) node.Text += "   =  unevaluated (its workbook is closed)";
          // No evaluation is attempted for a closed workbook; its rows are still labelled.
          continue;
        }
        var results = Evaluator.EvaluateBatch(app, group.Value.Items, null,
          () => { var v = _viewStamp; return v != null && v.IsCurrent; }, owner);
        // A null result means the workbook changed during evaluation; the remaining groups are
        // left without values.
        if (results == null) return;
        // Results come back in the order of the items, so index i belongs to node i.
        for (int i = 0; i < group.Value.Nodes.Count; i++)
          group.Value.Nodes[i].Text = group.Value.Nodes[i].Text + "   =  " + results[i];
      }
    }

  }
}
