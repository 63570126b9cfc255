using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino;

/// <summary>
/// One journalled change of the gridlines across a workbook: every sheet view it changed, each in
/// its own window. Undo and redo revisit those views and write each side back.
/// </summary>
internal sealed class WorkbookGridlinesEdit : IAction
{
    /// <summary>One sheet view to change: the window, the sheet it shows there, and its captured state.</summary>
    internal sealed class Target
    {
        internal Target(Window win, Worksheet ws, ViewCapture view) { Win = win; Ws = ws; View = view; }

        internal Window Win { get; }
        internal Worksheet Ws { get; }
        internal ViewCapture View { get; }
    }

    private readonly Workbook _wb;
    private readonly List<Target> _targets;

    internal WorkbookGridlinesEdit(string label, string where, Workbook wb, List<Target> targets)
    {
        Label = label; Where = where; _wb = wb; _targets = targets;
    }

    public string Label { get; }
    public string Where { get; }
    public bool OnSheet(string wbName, string wsName) => false;
    public bool Resolve(out string why) => ActionScope.ResolveWorkbook(_wb, out why);

    public ActionResult Undo(Application app, out string note) => Put(app, Side.Before, out note);
    public ActionResult Redo(Application app, out string note) => Put(app, Side.After, out note);

    private ActionResult Put(Application app, Side side, out string note)
    {
        int done = 0;
        var failed = new List<string>();
        Visit(app, _wb, _targets, t =>
        {
            var r = t.View.Restore(side, out string why);
            if (r <= Restored.NoCellsChanged) done++;
            else failed.Add(why);
        });
        note = $"gridlines on {done} sheet view(s)" + (failed.Count > 0 ? " · not put back: " + failed[0] : "");
        return failed.Count == 0 || done > 0 ? ActionResult.Done : ActionResult.Failed;
    }

    /// <summary>
    /// Brings each target's sheet forward in its window and runs <paramref name="each"/> on it; the
    /// window and the sheet each window showed are put back afterwards.
    /// </summary>
    internal static void Visit(Application app, Workbook wb, List<Target> targets, Action<Target> each)
    {
        Window start = null;
        try { start = app.ActiveWindow; } catch { }
        var shown = new List<(Window Win, object Sheet)>();
        try
        {
            foreach (var t in targets)
            {
                try
                {
                    t.Win.Activate();
                    if (!shown.Any(s => ReferenceEquals(s.Win, t.Win))) shown.Add((t.Win, t.Win.ActiveSheet));
                    if (!ReferenceEquals(t.Win.ActiveSheet, t.Ws)) t.Ws.Activate();
                }
                catch (Exception ex) { Log.Info($"Gridlines: a sheet view could not be brought forward ({ex.Message})"); }
                each(t);
            }
        }
        finally
        {
            foreach (var (win, sheet) in shown)
                try { win.Activate(); (sheet as Worksheet)?.Activate(); }
                catch (Exception ex) { Log.Info($"Gridlines: a window's sheet could not be put back ({ex.Message})"); }
            if (start != null) Gridlines.PutBack(start);
        }
    }
}
