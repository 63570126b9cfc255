/*
 * Locks formula cells and unlocks typed numeric constants on the active worksheet, or on every
 * sheet ModelSheets lists, then protects each sheet with no password. Run builds a Plan for each
 * sheet first. Sheets already protected are skipped, and sheets whose special-cell reads failed
 * are set aside. It then captures each plan's cell attributes and sheet protection state. The
 * workbook-level composite goes into the WriteTx only when every plan was captured; otherwise the
 * writes still run, unjournalled. WriteSheet then sets Wrote or Failure on each Plan, and the
 * status-bar summary is built from those fields.
 */
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino;

/// Locks the formula cells of a sheet (or of every sheet in the workbook), unlocks its typed numbers, then
/// switches protection on with no password; Review ▸ Unprotect Sheet lifts it. The journalled payload is
/// SheetProtection, which puts the sheet's protection back the way the user found it.
internal static class LockFormulas
{
    internal static void Sheet()
    {
        Run(workbook: false);
    }

    internal static void Workbook()
    {
        Run(workbook: true);
    }

    private static void Run(bool workbook)
    {
        Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
        string name = workbook ? "Lock Formulas (workbook)" : "Lock Formulas";

        Excel.Workbook? book = app.ActiveWorkbook;
        // A chart sheet as the active sheet fails the pattern match, so the command stops here as
        // well.
        if (book is null || app.ActiveSheet is not Excel.Worksheet active)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: Lock Formulas needs an active worksheet");
            return;
        }

        IReadOnlyList<Excel.Worksheet> sheets;
        try
        {
            // A failure to list sheets aborts before any capture or write, so nothing needs
            // undoing.
            sheets = workbook ? ModelSheets.Of(book) : new[] { active };
        }
        catch (Exception ex)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: Lock Formulas could not list the sheets (" + Protection.ShortReason(ex) + ") · nothing was changed");
            return;
        }

        // What each sheet holds is described first, and the capture happens only once there is something to
        // change.
        var plans = new List<Plan>();
        var failed = new List<Plan>();
        var skipped = new List<string>();
        foreach (Excel.Worksheet ws in sheets)
        {
            string sheetName = ActionScope.NameOf(ws, "a sheet");
            bool already;
            try
            {
                // Only ProtectContents decides skipping here. A sheet protected just for drawing
                // objects or scenarios goes on to be planned, and WriteSheet deals with it.
                already = ws.ProtectContents;
            }
            catch
            {
                skipped.Add(sheetName + " (protection unreadable)");
                continue;
            }
            if (already) { skipped.Add(sheetName); continue; }                          // already protected: its constants must not be re-enabled

            var plan = new Plan { Ws = ws, Name = sheetName };
            Answer<Excel.Range> formulas = SheetRead.Special(ws, Excel.XlCellType.xlCellTypeFormulas, null);
            Answer<Excel.Range> numbers = SheetRead.Special(ws, Excel.XlCellType.xlCellTypeConstants,
                Excel.XlSpecialCellsValue.xlNumbers);
            // A FAILED read of either is never the same thing as an empty sheet: the plan would say "locks 0
            // formula cells" and the user would believe their formulas were protected when nobody counted them.
            if (!formulas.Is(out plan.Formulas)
                || !numbers.Is(out plan.Numbers))
            {
                // The message names the formula read when that answer is not Known, otherwise the
                // typed-numbers read, and takes the matching Why.
                plan.Failure = "its " + (formulas.Known ? "typed numbers" : "formula cells")
                    + " could not be listed (" + (formulas.Known ? numbers.Why : formulas.Why) + ")";
                Log.Info($"{name}: '{plan.Name}' {plan.Failure} - left as it is");
                failed.Add(plan);
                continue;
            }
            // Count gives 0 for a null range, so a sheet with no formulas adds nothing to the
            // totals.
            plan.FormulaCells = Count(plan.Formulas);
            plan.NumberCells = Count(plan.Numbers);
            plans.Add(plan);
        }

        // Every sheet was skipped or failed its read, so no transaction is begun.
        if (plans.Count == 0)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: nothing to lock - " + Protected(skipped) + NotDone(failed) + " · nothing was changed");
            return;
        }

        bool complete = true;
        foreach (Plan plan in plans)
        {
            var cap = new CaptureSet(name);
            CellEdit? cells = null;
            // When only one of the two ranges exists it is used alone. When neither exists, target
            // is null and only the sheet's protection is captured below.
            Excel.Range? target = plan.Formulas == null ? plan.Numbers
                : plan.Numbers == null ? plan.Formulas : Union(app, plan.Formulas, plan.Numbers);
            // Any non-Ok size decision clears complete, which turns off journalling for the whole
            // run, not just this sheet.
            if (target is not null
                && JournalCaps.Styles.Decide(Count(target), SafeAreas(target), out string capReason) != CaptureOutcome.Ok)
            {
                Log.Info($"{name}: '{plan.Name}' - {capReason} - the write runs unjournalled");
                complete = false;
            }
            else if (target is not null
                && CellEdit.TryCapture(book, plan.Ws, target, EditKind.Styles, name, out cells,
                    out string capWhy, directFormats: CellEdit.DirectFormats.Protection)
                    != CaptureOutcome.Ok)
            {
                // The cell attributes could not be captured: a later summary must not claim undo.
                complete = false;
            }
            else
            {
                // SheetProtection reads the sheet's state on construction, so this runs before
                // WriteSheet changes anything and records the before side.
                cap.Take("sheet protection", () => new SheetProtection(plan.Ws));
                CapturedEdit? seal = cap.Entry(name, ActionScope.Describe(book, plan.Ws, "sheet"));
                // Cell attributes and protection are combined only when both were captured. With
                // no target, cells stays null and the seal alone is the entry.
                plan.Entry = cells is not null && seal is not null
                    ? (IAction)new CompositeAction(name, ActionScope.Describe(book, plan.Ws, "sheet"), new List<IAction> { cells, seal }, true, false)
                    : seal;
                if (plan.Entry is null)
                {
                    Log.Info($"{name}: '{plan.Name}' could not be captured ({cap.Why}) - the write runs unjournalled");
                    complete = false;
                }
            }
        }

        using WriteTx tx = ActionHistory.Begin(app, name);
        // Reaching here with complete still true means every plan went through the else branch
        // with a non-null Entry, which the null-forgiving operator below relies on.
        if (complete)
        {
            tx.Journal(new CompositeAction(name, ActionScope.DescribeWorkbook(book, "workbook"),
                plans.Select(p => p.Entry!).ToList(), false, true));
        }
        using (new ExcelQuiet(app, label: name))
        {
            foreach (Plan plan in plans) WriteSheet(plan, tx);
        }

        long formulaCells = plans.Where(p => p.Wrote).Sum(p => p.FormulaCells);
        long numberCells = plans.Where(p => p.Wrote).Sum(p => p.NumberCells);
        int done = plans.Count(p => p.Wrote);
        // Plans that failed while writing are listed ahead of the sheets whose reads failed.
        var left = plans.Where(p => p.Failure != null).Concat(failed).ToList();
        var msg = new System.Text.StringBuilder("cymelor: ");
        msg.Append(done > 0
            ? string.Format("locked {0:N0} formula cell{1}, unlocked {2:N0} typed number{3}, ", formulaCells, formulaCells == 1 ? "" : "s", numberCells, numberCells == 1 ? "" : "s")
              + string.Format("protected {0} sheet{1} with no password (Review > Unprotect Sheet lifts it; cymelor's colours and fixes stop on a locked sheet)", done, done == 1 ? "" : "s")
            : "nothing was locked");
        if (left.Count > 0)
        {
            // Only the first two failures are named; a third or more shows as "; ...".
            msg.Append(string.Format(" · {0} sheet{1} not done: ", left.Count, left.Count == 1 ? "" : "s")
                + string.Join("; ", left.Take(2).Select(f => "'" + f.Name + "' " + f.Failure)) + (left.Count > 2 ? "; ..." : ""));
        }
        if (skipped.Count > 0) msg.Append(" · " + Protected(skipped));
        Log.Info(msg.ToString());
        // The undo tail is offered only when WriteSheet called Attempting on the transaction, i.e.
        // when some write was tried.
        StatusBarSafe.SetWithTail(app, msg.ToString(), tx.Attempted ? tx.UndoClause(" · Ctrl+Z undoes it") : " · nothing was changed");
    }

    private static void WriteSheet(Plan p, WriteTx tx)
    {
        try
        {
            // These flags can be set while ProtectContents is false. Protect cannot be reapplied
            // over them, so they are cleared first.
            if (p.Ws.ProtectDrawingObjects || p.Ws.ProtectScenarios)
            {
                // Protection of drawing objects or scenarios alone is lifted with an empty password first; a
                // sheet still protected after that is left as it was.
                tx.Attempting();
                // A password-protected sheet either throws here or stays protected. Both outcomes
                // end with a Failure, before any cell is touched.
                try { p.Ws.Unprotect(""); }
                catch (Exception ex)
                {
                    p.Failure = "protection could not be lifted with no password (" + Protection.ShortReason(ex) + ")";
                    return;
                }
                if (p.Ws.ProtectDrawingObjects || p.Ws.ProtectScenarios)
                {
                    p.Failure = "protection could not be lifted with no password";
                    return;
                }
            }
            tx.Attempting();
            // Cells that are neither formulas nor typed numbers keep whatever Locked value they
            // had.
            if (p.Formulas != null) p.Formulas.Locked = true;
            if (p.Numbers != null) p.Numbers.Locked = false;
            // Every argument is Type.Missing, so no password is set, and Review ▸ Unprotect Sheet
            // lifts the protection.
            p.Ws.Protect(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            // The call can return without error yet leave contents unprotected, so the state is
            // read back before Wrote is set.
            if (!p.Ws.ProtectContents)
            {
                p.Failure = "did not stay protected (Excel refused)";
                return;
            }
            p.Wrote = true;
        }
        catch (Exception ex)
        {
            // An exception leaves Wrote false, so this sheet's cells are left out of the summary
            // counts.
            p.Failure = "could not be locked (" + Protection.ShortReason(ex) + ")";
            Log.Error($"Lock Formulas: '{p.Name}' failed", ex);
        }
    }

    /// <summary>
    /// Builds the tail for sheets whose reads failed, naming at most two, each with its Failure
    /// text.
    /// </summary>
    private static string NotDone(List<Plan> left)
        => left.Count > 0 ? " · not done: " + string.Join("; ", left.Take(2).Select(f => "'" + f.Name + "' " + f.Failure)) + (left.Count > 2 ? "; ..." : "") : "";

    /// <summary>
    /// Names at most three skipped sheets, with ", ..." for the rest; an empty list gives an empty
    /// string.
    /// </summary>
    private static string Protected(List<string> names)
        => names.Count > 0 ? "already protected, left as it is: " + string.Join(", ", names.Take(3))
            + (names.Count > 3 ? ", ..." : "") : "";

    private static long Count(Excel.Range? r)
    {
        if (r is null) return 0;
        // CountLarge comes back as an object and is converted with the invariant culture; an
        // unreadable count reads as 0.
        try { return Convert.ToInt64(r.CountLarge, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    // How many areas the protection edit would type attributes over. An unreadable count is treated as too
    // many.
    private static long SafeAreas(Excel.Range r)
    {
        try { return r.Areas.Count; } catch { return long.MaxValue; }
    }

    /// <summary>
    /// A failed Union gives null, which sends Run to capture only the sheet protection for that
    /// plan.
    /// </summary>
    private static Excel.Range? Union(Excel.Application app, Excel.Range a, Excel.Range b)
    {
        try
        {
            return app.Union(a, b,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }
        catch { return null; }
    }

    /// <summary>
    /// Per-sheet record carried from reading through capture and writing into the summary. Failure
    /// is set either when the reads fail or when WriteSheet fails.
    /// </summary>
    private sealed class Plan
    {
        internal Excel.Worksheet Ws = null!;
        internal string Name = "";
        internal Excel.Range? Formulas;
        internal Excel.Range? Numbers;
        internal long FormulaCells;
        internal long NumberCells;
        internal IAction? Entry;
        internal bool Wrote;
        internal string? Failure;
    }
}
