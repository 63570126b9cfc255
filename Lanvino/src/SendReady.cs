using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// The Share Checklist: what in the active workbook others should not receive - plugs, hidden
/// sheets, links that break for others, notes and comments, broken names and cymelor colours -
/// each counted, with the command that fixes it. It is a popup of the Explorer (view
/// `sendReady`); a row's button runs its command and the list is counted again.
/// </summary>
internal static class SendReady
{
    private const string View = "sendReady";

    /// <summary>One row: its id, what it counts, and the command that deals with it. OPENS: the command opens a window of its own.</summary>
    private static readonly (string Row, string Label, string Command, bool Opens, Func<Excel.Workbook, (int? Count, string Note)> Count)[] Rows =
    [
        ("plugs", "Plugs (numbers typed into formulas)", "findings", true, wb => Findings(wb, "plugs")),
        ("hiddenSheets", "Hidden sheets", "safe_delete", true, HiddenSheets),
        ("links", "Links others can't reach", "manage_links", true, wb => Findings(wb, "link_check")),
        ("comments", "Notes and comments", "scrub_comments_workbook", false, Comments),
        ("brokenNames", "Broken names (#REF!)", "name_doctor", false, BrokenNames),
        ("colours", "cymelor colours", "remove_colors", false, Colours),
    ];

    private static ExplorerPaneControl _pane;

    internal static void Open()
    {
        var app = (Excel.Application)ExcelDnaUtil.Application;
        if (app.ActiveWorkbook == null) { StatusBarSafe.Set(app, "cymelor: Share Checklist needs an open workbook"); return; }
        var spec = new PopupSpec(View, "Share Checklist", 1, () => { }, stale => ExplorerSession.Changed += stale,
            onRefresh: () => Show(false));
        _pane = PaneManager.ShowPopup(spec);
        if (_pane == null) { StatusBarSafe.Set(app, "cymelor: Share Checklist can't open here - " + WebViewHealth.StatusLine()); return; }
        Show(true);
    }

    /// <summary>The page's button on ROW: its command runs; true when the list keeps the focus.</summary>
    internal static bool Run(ExplorerPaneControl pane, string row)
    {
        var def = Rows.FirstOrDefault(r => r.Row == row);
        if (def.Row == null) { Log.Warn($"Share Checklist: no row '{row}'"); return false; }
        _pane = pane;
        CommandRegistry.Invoke(def.Command);
        if (!def.Opens) Show(false);
        return !def.Opens;
    }

    private static void Show(bool first)
    {
        if (_pane == null || _pane.IsDisposed) return;
        var wb = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
        var rows = wb == null ? [] : Rows.Select(r =>
        {
            (int? Count, string Note) read;
            try { read = r.Count(wb); }
            catch (Exception e) { read = (null, "not read (" + e.GetType().Name + ")"); }
            // A command this user may not run (Findings, the owner's) gives its row no button.
            var may = DevAccess.Allows(r.Command);
            return new { row = r.Row, label = r.Label, count = read.Count, note = read.Note, command = may ? r.Command : null, commandLabel = may ? CommandRegistry.ById(r.Command)?.Label ?? r.Command : null };
        }).ToList<object>();
        _pane.ShowSendReady(JsonSerializer.Serialize(new { type = "view", view = View, book = wb?.Name, rows }), first);
    }

    private static (int?, string) Findings(Excel.Workbook wb, string check)
    {
        SnapshotBuilder.Instance.Sync(wb);
        using var doc = JsonDocument.Parse(FindingsRegistry.Ask(wb.Application, wb, check));
        var r = doc.RootElement;
        if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            return (null, r.TryGetProperty("error", out var e) ? e.ToString() : "the check did not answer");
        return r.TryGetProperty("findings", out var f) && f.ValueKind == JsonValueKind.Array ? (f.GetArrayLength(), null) : (null, "the check's answer was not read");
    }

    private static (int?, string) HiddenSheets(Excel.Workbook wb)
    {
        var hidden = Sheets(wb).Where(ws => ws.Visible != Excel.XlSheetVisibility.xlSheetVisible).Select(ws => ws.Name).ToList();
        return (hidden.Count, string.Join(", ", hidden));
    }

    private static (int?, string) Comments(Excel.Workbook wb)
    {
        int n = 0;
        foreach (var ws in Sheets(wb))
        {
            if (ScrubComments.Count(ws, out var why) is not { } c) return (null, ws.Name + ": " + why);
            n += c.notes + c.threads;
        }
        return (n, null);
    }

    private static (int?, string) BrokenNames(Excel.Workbook wb)
    {
        var n = NameDoctor.CountBroken(wb, out var why, out var sample);
        return (n, n == null ? why : string.Join(", ", sample));
    }

    private static (int?, string) Colours(Excel.Workbook wb)
    {
        int n = 0, unread = 0;
        foreach (var ws in Sheets(wb)) { n += Painting.CountOnSheet(ws, out var u); unread += u; }
        return unread > 0 ? (null, $"{unread} rule(s) could not be read") : (n, null);
    }

    private static List<Excel.Worksheet> Sheets(Excel.Workbook wb) => wb.Worksheets.Cast<Excel.Worksheet>().ToList();
}
