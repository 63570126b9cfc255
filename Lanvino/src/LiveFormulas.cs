using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Formulas that live outside the cell grid but are part of the model's logic - the source behind a
/// chart's title or a data label, a shape's pasted formula, a data validation, a conditional format,
/// a pivot table or a query. Each sits in a different property, most of them not reachable through a
/// <c>UsedRange</c>-style read.
///
/// Every reader says when it could not reach everything - through a flag or a list of what it
/// missed - so the caller does not treat a partly read sheet as fully read.
/// </summary>
internal static class LiveFormulas
{
    // Cap the conditional-format read so a sheet with hundreds of thousands of rules, each costing a COM
    // round trip, cannot pin the extraction for hours. Past it the scan stops, and the extraction knows
    // it was incomplete.
    private const int MaxRulesRead = 5000;

    // The most labels one chart read is allowed to walk across all its charts; past it the read stops
    // and counts as incomplete.
    private const int MaxLabelsRead = 20_000;

    // Shape types, as Office numbers them.
    private const int MsoComment = 4;
    private const int MsoGroup = 6;
    private const int MsoFormControl = 8;
    private const int MsoOleControl = 12;

    // Pivot cache source types that name ranges in the workbook.
    private const int XlDatabase = 1;
    private const int XlConsolidation = 3;

    // A connection that reads a range of this workbook.
    private const int XlConnectionTypeWorksheet = 8;

    /// <summary>A validation rule and the range it covers.</summary>
    internal readonly struct Rule(Excel.Range cells, int type, string f1, string f2, int alert)
    {
        internal readonly Excel.Range Cells = cells;
        internal readonly int Type = type, Alert = alert;
        internal readonly string Formula1 = f1, Formula2 = f2;
    }

    /// <summary>
    /// Every validated area's rule; an area Excel will not give one rule for is halved until each part
    /// does. False when a cell will not give its rule or areas stay unsearched - the caller then does
    /// not treat the sheet as fully read.
    /// </summary>
    internal static List<Rule> Validations(Excel.Worksheet ws, ref int probes, out bool complete) => Validations(ws, ref probes, out complete, out _);

    /// <summary>
    /// The rules out, and whether the sheet's validations were not reachable because Excel refused the
    /// whole search as protected - so the extraction reports it as its own reason rather than as a
    /// generic error.
    /// </summary>
    internal static List<Rule> Validations(Excel.Worksheet ws, ref int probes, out bool complete, out bool searchBlocked)
    {
        complete = true;
        searchBlocked = false;
        var rules = new List<Rule>();
        var all = SheetRead.Special(ws, Excel.XlCellType.xlCellTypeAllValidation, null);
        if (!all.Is(out var validated))
        {
            // Only one of the two flags changes. A protected refusal sets searchBlocked and leaves
            // complete true, so a caller has to check both flags.
            if (SheetRead.RefusedAsProtected(all)) searchBlocked = true; else complete = false;
            // The message names the sheet as protected when that is why the search was refused.
            string nowhere = searchBlocked ? "protected sheet " : "";
            Log.Info($"Live formulas: the validation rules on {nowhere}'{SheetName(ws)}' could not be searched - {all.Why}");
            return rules;
        }
        // A successful search that finds no validated cells is complete, and an empty list is the
        // right answer.
        if (validated is null) return rules; // nothing validated on the sheet - nothing to list
        var pending = new Stack<Excel.Range>();
        try { foreach (Excel.Range area in validated.Areas) pending.Push(area); }
        catch { complete = false; return rules; }
        while (pending.Count > 0)
        {
            var r = pending.Pop();
            // The probe budget is shared with the caller through the ref parameter and counts down
            // across calls, so each popped area spends one probe whether or not it yields a rule.
            // Once it goes below zero the sheet is incomplete and the rules found so far are
            // returned.
            if (--probes < 0) { complete = false; return rules; }
            try
            {
                var v = r.Validation;
                int type = v.Type; // xlValidateInputOnly (= 0) carries no rule at all
                // An input-only validation carries no rule, so Formula1 is not asked for and is
                // left empty.
                string f1 = type != 0 ? (v.Formula1 ?? "") : "";
                int alert = v.AlertStyle;
                // Formula2 only exists for rules with two bounds. A refusal here is taken as "no
                // second formula", so it does not make the rule unread.
                string f2 = ""; try { f2 = v.Formula2 ?? ""; } catch { }
                rules.Add(new Rule(r, type, f1, f2, alert));
            }
            catch
            {
                // Excel will not give a per-cell rule (mixed rules in the area, or protection). Halve it
                // and ask each half - so one mixed cell costs a few probes, not one per cell.
                int rows, cols;
                try { rows = r.Rows.Count; cols = r.Columns.Count; }
                catch { complete = false; continue; }
                // A single cell cannot be halved any further, so a lone cell that still refuses
                // its rule makes the sheet incomplete rather than looping.
                if (rows == 1 && cols == 1) { complete = false; continue; } // one cell, no rule
                try
                {
                    // The longer side is split so the halves shrink in both directions. For
                    // example, 5 rows by 2 columns becomes a 2-row part and a 3-row part (rows -
                    // rows / 2 covers the odd row), so no cell is lost to integer division.
                    if (rows >= cols) { pending.Push(r.Resize[rows / 2, cols]); pending.Push(r.Offset[rows / 2, 0].Resize[rows - rows / 2, cols]); }
                    else { pending.Push(r.Resize[rows, cols / 2]); pending.Push(r.Offset[0, cols / 2].Resize[rows, cols - cols / 2]); }
                }
                catch { complete = false; }
            }
        }
        return rules;
    }

    /// <summary>Every conditional format's rule formulas and cell thresholds on the sheet.</summary>
    internal static List<string> ConditionalFormats(Excel.Worksheet ws, out bool complete) => ConditionalFormats(ws, out complete, null);

    /// <summary>
    /// The conditional formats whose rule could not be read are listed one at a time in
    /// <paramref name="unreadRules"/> so the caller can name which they are - without it the caller
    /// could only say how many were unreadable, which gave someone nothing to fix.
    /// </summary>
    internal static List<string> ConditionalFormats(Excel.Worksheet ws, out bool complete, List<string>? unreadRules) => ConditionalFormats(ws, out complete, unreadRules, out _);

    /// <summary>
    /// The same, and whether the list itself ran short (it was cut at the cap or could not be listed)
    /// as opposed to only some entries within it being unread. <paramref name="unreadRules"/> names
    /// every entry Excel refused to give a rule for.
    /// </summary>
    internal static List<string> ConditionalFormats(Excel.Worksheet ws, out bool complete, List<string>? unreadRules, out bool listShort)
    {
        var found = new List<string>();
        complete = true;
        listShort = false;
        string sheet = SheetName(ws);
        try
        {
            Excel.FormatConditions fcs = ws.Cells.FormatConditions;
            var all = fcs.Count; // read once - an indexer per loop turn would walk the collection each time
            // For example, 12,000 rules reads the first 5000 and marks the list as short. Below
            // the cap, all rules are read and listShort stays false.
            int n = Math.Min(all, MaxRulesRead);
            if (all > n) { complete = false; listShort = true; }
            for (int i = 1; i <= n; i++)
            {
                object rule;
                try { rule = fcs.Item(i); }
                catch (Exception ex)
                {
                    // An item Excel will not give is named and skipped; the rest of the list is still read.
                    complete = false;
                    var what = $"conditional format {i} on '{sheet}' (Excel would not give it: {NameDelete.FirstLine(ex.Message)})";
                    unreadRules?.Add(what);
                    continue;
                }
                // A null item counts as unread, not as empty, for the same reason as a refused
                // one.
                if (rule is null) { complete = false; unreadRules?.Add($"conditional format {i} on '{sheet}' (Excel gave nothing for it)"); continue; }
                var ruleParts = CfRuleParts.Read(rule);
                var f1 = ruleParts.F1; if (f1 is not null && f1.Length > 0) found.Add(f1);
                var f2 = ruleParts.F2; if (f2 is not null && f2.Length > 0) found.Add(f2);
                foreach (var t in ruleParts.Thresholds) found.Add(t);
                // Whatever parts of the rule were readable have already been added above. This
                // only records that the rule is partly unread and names where it applies.
                if (ruleParts.Unread)
                {
                    complete = false;
                    unreadRules?.Add($"conditional format {RuleWhere(rule, sheet, i)} ({ruleParts.Why})");
                }
            }
        }
        catch (Exception ex) { complete = false; listShort = true; Log.Info($"Live formulas: the conditional formats on '{sheet}' could not be listed - {NameDelete.FirstLine(ex.Message)}"); }
        return found;
    }

    /// <summary>
    /// Which range an unreadable conditional-format rule covers, so the reason names something a person
    /// can go and find. Read late-bound because the rule could not be read as a typed object.
    /// </summary>
    private static string RuleWhere(object rule, string sheet, int index)
    {
        // Each step must return a value. A refused or missing AppliesTo or Address falls back to
        // the rule's index, so the message never fails.
        if (Late.TryGet(rule, "AppliesTo", out var applies) == LateOutcome.Value && applies is not null
            && Late.TryGet(applies, "Address", out var addr) == LateOutcome.Value
            && addr is string where) return $"'{sheet}'!{where}";
        return $"{index} on '{sheet}' (its range unread)";
    }

    /// <summary>
    /// Every chart in the workbook, each with a name saying where it is: chart sheets, the chart objects
    /// on each worksheet, and charts sitting inside a group of shapes.
    /// </summary>
    internal static List<(Excel.Chart, string)> Charts(Excel.Workbook wb, Func<Excel.Worksheet, bool>? skip, List<string> missed)
    {
        var charts = new List<(Excel.Chart, string)>();
        foreach (var entry in ((Excel._Workbook)wb).Sheets)
        {
            if (entry is Excel.Chart c)
            {
                string w;
                try { w = $"'{((Excel._Chart)c).Name}'"; }
                catch { w = "a chart sheet"; }
                charts.Add((c, w));
                continue;
            }

            // Skipped worksheets are left out entirely, while chart sheets are never offered to
            // skip.
            if (entry is not Excel.Worksheet s || skip?.Invoke(s) == true) continue;
            // Chart object names are compared case-insensitively, so a grouped chart named the
            // same as a top-level chart object on the same sheet is skipped as a duplicate.
            var sheetCharts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Excel.ChartObject co in (Excel.ChartObjects)((Excel._Worksheet)s).ChartObjects())
                {
                    charts.Add((co.Chart, $"'{((Excel._Worksheet)s).Name}'!{co.Name}"));
                    sheetCharts.Add(co.Name);
                }
            }
            catch (Exception ex)
            {
                missed.Add($"the charts on '{SheetName(s)}'");
                Log.Info($"Live formulas: the charts on '{SheetName(s)}' could not be read - {NameDelete.FirstLine(ex.Message)}");
                // When the chart objects cannot be listed, grouped charts on that sheet are
                // skipped too, so the whole sheet is named once in missed.
                continue;
            }

            // Charts inside a group are reached through the group's items. A chart answering to a name
            // already read is the same object seen twice.
            foreach (var g in Shapes(s, true, missed))
            {
                // A group item that refuses HasChart is skipped without being recorded as missed.
                if (Late.TryGet(g, "HasChart", out var hasC) != LateOutcome.Value || !IsTrue(hasC)) continue;
                string gName = Text(g, "Name");
                // A grouped chart with no name cannot be matched against the others, so it is
                // always added.
                if (gName.Length > 0 && !sheetCharts.Add(gName)) continue;
                if (Late.TryGet(g, "Chart", out var gObj) == LateOutcome.Value && gObj is Excel.Chart gCh)
                    charts.Add((gCh, $"'{SheetName(s)}'!{gName}")); else missed.Add($"the grouped chart '{SheetName(s)}'!{gName}");
            }
        }
        return charts;
    }

    /// <summary>
    /// Every series's <c>=SERIES(...)</c> formula, paired with a name that says which chart it sits on.
    /// </summary>
    internal static List<(Excel.Series, string, string)> Series(Excel.Workbook wb, Func<Excel.Worksheet, bool>? skip = null) => Series(wb, skip, out _);

    /// <summary>The series formulas and whatever charts or series could not be reached.</summary>
    internal static List<(Excel.Series, string, string)> Series(Excel.Workbook wb, Func<Excel.Worksheet, bool>? skip, out List<string> unread)
    {
        unread = [];
        return SeriesOf(Charts(wb, skip, unread), unread);
    }

    /// <summary>
    /// Every series's <c>=SERIES(...)</c> formula on the charts already resolved. <paramref name="missed"/>
    /// names every chart or series whose formula could not be read, so the caller can name them the same
    /// way it names any other reference it could not reach.
    /// </summary>
    internal static List<(Excel.Series, string, string)> SeriesOf(List<(Excel.Chart, string)> charts, List<string> missed)
    {
        var series = new List<(Excel.Series, string, string)>();
        foreach (var item in charts)
        {
            Excel.Chart c = item.Item1;
            string where = item.Item2;
            Excel.SeriesCollection sc;
            try { sc = (Excel.SeriesCollection)((Excel._Chart)c).SeriesCollection(); }
            catch { missed.Add($"the chart {where}"); continue; }
            int n;
            try { n = sc.Count; }
            catch { missed.Add($"the chart {where}"); continue; }
            for (int i = 1; i <= n; i++)
            {
                Excel.Series? s = null;
                // s is assigned before Formula is read, so the catch block can still inspect a
                // series whose formula failed.
                try { s = sc.Item(i); series.Add((s, $"{where} series {i}", s.Formula)); }
                catch (Exception ex)
                {
                    // A series whose reference is broken has no formula to read and reads no cell, so it
                    // is logged rather than counted as unread.
                    if (s is not null && IsBrokenSeries(s, ex))
                    {
                        Log.Info($"Live formulas: {where} series {i} is broken (#REF!) - it reads no cell");
                        continue;
                    }

                    missed.Add($"{where} series {i}");
                    Log.Info($"Live formulas: {where} series {i} could not be read ({NameDelete.FirstLine(ex.Message)})");
                }
            }
        }
        return series;
    }

    /// <summary>
    /// The formulas a chart draws a value from but that do not appear in its series formulas: the chart
    /// title, each axis title, each data label's own formula and the shapes drawn on the chart. A part
    /// that could not be read - and any series with error bars, whose custom source Excel does not
    /// give - is named in <paramref name="missed"/> rather than skipped silently.
    /// </summary>
    internal static List<string> ChartParts(List<(Excel.Chart, string)> charts, List<string> missed)
    {
        var found = new List<string>();
        // The label budget is shared across all charts in this call, not counted per chart. Once
        // it runs out, each later chart with labels is marked unread.
        int labels = MaxLabelsRead;

        foreach (var (c, where) in charts)
        {
            bool ok = true;

            // ok belongs to the current chart. It is reset at the top of each pass, so one chart's
            // failure only names that chart.
            void Take(object? owner, string member)
            {
                if (owner is null) return;
                // A member Excel will not give - a broken reference, a protected shape - says nothing
                // about whether it is there, so it must count as unread rather than as empty.
                if (Late.TryGet(owner, member, out var v) == LateOutcome.Failed) { ok = false; return; }
                // Only text starting with "=" is kept. Static text in a title or label is not a
                // formula.
                if (v is string t && t.StartsWith("=", StringComparison.Ordinal)) found.Add(t);
            }

            // The title can be built from a cell - edit it and only the title's text changes. No title
            // is not an unread one.
            if (Late.TryGet(c, "HasTitle", out var hasTitle) == LateOutcome.Value && IsTrue(hasTitle)
                && Late.TryGet(c, "ChartTitle", out var title) == LateOutcome.Value) Take(title, "Formula");

            // Each axis can carry its own title, and one axis's title says nothing about another's.
            for (int at = 1; at <= 3; at++)
                for (int gr = 1; gr <= 2; gr++)
                {
                    var hasA = Late.TryCall(c, "HasAxis", out var ha, [at, gr]);
                    // Only a clear "no axis" skips the pair. If HasAxis itself failed, the Axes
                    // call still decides.
                    if (hasA == LateOutcome.Value && !IsTrue(ha)) continue;
                    if (Late.TryCall(c, "Axes", out var axis, [at, gr]) != LateOutcome.Value || axis is null)
                    { if (hasA == LateOutcome.Value) ok = false; continue; }
                    if (Late.TryGet(axis, "HasTitle", out var ht) != LateOutcome.Value || !IsTrue(ht)) continue;
                    if (Late.TryGet(axis, "AxisTitle", out var t) == LateOutcome.Value) Take(t, "Formula");
                }

            Excel.SeriesCollection? sc = null;
            int n = 0;
            // If the series cannot be listed, n stays 0, so the label loop is skipped and the
            // chart is marked unread.
            try { sc = (Excel.SeriesCollection)((Excel._Chart)c).SeriesCollection(); n = sc.Count; } catch { ok = false; }

            bool errorBarsMissed = false;
            for (int i = 1; i <= n && sc is not null; i++)
            {
                object ser;
                try { ser = sc.Item(i); } catch { ok = false; continue; }

                // Error bars are not read at all - Excel does not give their custom source. Saying nothing
                // would let the sheet pass as fully read.
                if (Late.TryGet(ser, "HasErrorBars", out var hasEb) == LateOutcome.Value && IsTrue(hasEb))
                {
                    errorBarsMissed = true; Log.Info($"Live formulas: {where} series {i} has error bars, whose custom source Excel does not give - not read");
                }

                if (Late.TryGet(ser, "HasDataLabels", out var hasDl) == LateOutcome.Value && IsTrue(hasDl))
                {
                    // continue here also skips the rest of this series. Error bars have already
                    // been checked above, so that finding is kept.
                    if (Late.TryCall(ser, "DataLabels", out var dl, [Type.Missing]) != LateOutcome.Value || dl is null) { ok = false; continue; }
                    if (Late.TryGet(dl, "ShowRange", out var sr) == LateOutcome.Value && IsTrue(sr))
                    { ok = false; Log.Info($"Live formulas: {where} series {i} shows labels from a range of cells, which Excel does not give"); }
                    if (Late.TryGet(dl, "Count", out var dc) != LateOutcome.Value) { ok = false; continue; }
                    int label = 1;
                    // The label count is converted again on every pass. A null count reads as zero
                    // labels.
                    while (label <= Convert.ToInt32(dc ?? 0, System.Globalization.CultureInfo.InvariantCulture))
                    {
                        // The budget first: every label costs a COM read.
                        if (--labels < 0) { ok = false; break; }
                        if (Late.TryCall(dl, "Item", out var lbl, [label]) != LateOutcome.Value) { ok = false; }
                        else Take(lbl, "Formula");
                        label++;
                    }
                }
            }

            if (Late.TryGet(c, "Shapes", out var shp) == LateOutcome.Value && shp is not null)
                foreach (var f in LinkedFormulas(shp, where, ref ok)) found.Add(f);

            // Several failures on one chart produce a single entry.
            if (!ok) missed.Add($"the titles or labels of the chart {where}");
            if (errorBarsMissed) missed.Add($"the error bars of the chart {where}");
        }
        return found;
    }

    /// <summary>
    /// A control's "output" cells - the list or value range it fills from and the cell it writes - which
    /// is how a control reaches the model, since the sheet stores no formula behind it.
    /// </summary>
    internal sealed class Control
    {
        /// <summary>The control's own object.</summary>
        internal required object Owner;
        /// <summary>Where it sits, so a caller can name the control.</summary>
        internal string Where = "";
        internal string Fill = "", Link = "";
    }

    /// <summary>
    /// Every form control and ActiveX control on the sheet with its output cells. A control that could
    /// not be read is named in <paramref name="unread"/>; the controls that were read are still returned.
    /// </summary>
    internal static List<Control> Controls(Excel.Worksheet ws, List<string> unread)
    {
        var found = new List<Control>();
        string where = $"'{SheetName(ws)}'";

        // A form control is a shape - so the form reader walks the shapes, groups included.
        foreach (var sh in Shapes(ws, false, unread))
        {
            if (Late.TryGet(sh, "Type", out var st) != LateOutcome.Value) { unread.Add("a shape on " + where); continue; }
            // Shapes inside groups are included here, so a form control placed in a group is also
            // checked.
            if (Convert.ToInt32(st, System.Globalization.CultureInfo.InvariantCulture) != MsoFormControl) continue;
            if (Late.TryGet(sh, "ControlFormat", out var fmt) != LateOutcome.Value || fmt is null) { unread.Add("form control " + where + "!" + Text(sh, "Name")); continue; }
            var read = ControlFields(fmt, "form control " + where + "!" + Text(sh, "Name"), unread);
            // A form control is kept even when both of its ranges are empty.
            if (read is (string ff, string fl)) found.Add(new Control { Owner = fmt, Where = where + "!" + Text(sh, "Name"), Fill = ff, Link = fl });
        }

        // If the ActiveX list or its count cannot be read, the sheet's form controls are still
        // returned, and only the ActiveX side is named as unread.
        if (Late.TryCall(ws, "OLEObjects", out var oc, [Type.Missing]) != LateOutcome.Value || oc is null || Late.TryGet(oc, "Count", out var cn) != LateOutcome.Value || cn is null)
        { unread.Add("the ActiveX controls on " + where); return found; }
        for (int i = 1; i <= Convert.ToInt32(cn, System.Globalization.CultureInfo.InvariantCulture); i++)
        {
            if (Late.TryCall(oc, "Item", out var oo, [i]) != LateOutcome.Value || oo is null) { unread.Add("an ActiveX control on " + where); continue; }
            if (ControlFields(oo, "ActiveX control " + where + "!" + Text(oo, "Name"), unread) is not (string fl, string fk)) continue;
            // An ActiveX control with no fill range and no linked cell is left out, unlike a form
            // control.
            if (fl.Length > 0 || fk.Length > 0) found.Add(new Control { Owner = oo, Where = where + "!" + Text(oo, "Name"), Fill = fl, Link = fk });
        }
        return found;
    }

    /// <summary>
    /// One control's two output ranges - or null when Excel refused either, in which case the control is
    /// named in <paramref name="unread"/> and logged.
    /// </summary>
    private static (string Fill, string Link)? ControlFields(object owner, string what, List<string> unread)
    {
        string? fill = ControlRead(owner, "ListFillRange"), link = ControlRead(owner, "LinkedCell");
        // Both ranges must be readable. Half of a control's outputs would hide the other half's
        // change.
        if (fill is not null && link is not null) return (fill, link);
        unread.Add(what);
        // The log names the first refused property. When both are refused, it names ListFillRange.
        Log.Info($"Live formulas: {what}'s {(fill is null ? "ListFillRange" : "LinkedCell")} could not be read - the control is not read");
        return null;
    }

    /// <summary>
    /// The reading of one control output property. Null is "Excel refused it" - which is not the same
    /// thing as "nothing there" (empty string): a refusal proves nothing about the sheet.
    /// </summary>
    internal static string? ControlRead(object owner, string member)
    {
        switch (Late.TryGet(owner, member, out var v))
        {
            case LateOutcome.Value: return v?.ToString() ?? "";
            // A property the object does not have reads as empty, not as refused, so one control
            // type can be asked for another type's members.
            case LateOutcome.Missing: return "";
            default: return null;
        }
    }

    /// <summary>
    /// The <c>=...</c> formulas linked to the sheet's own shapes. Shape formulas never appear in the
    /// cells, so without this a shape whose formula changed would pass as unchanged.
    /// </summary>
    internal static List<string> ShapeFormulas(Excel.Worksheet ws, out bool complete)
    {
        bool ok = true;
        // Listing the shapes is inside the try: a sheet whose shapes cannot be listed is not complete.
        object shapes;
        try { shapes = ws.Shapes; }
        catch (Exception ex)
        {
            complete = false;
            Log.Info($"Live formulas: the shapes on '{SheetName(ws)}' could not be read - {NameDelete.FirstLine(ex.Message)}");
            return [];
        }
        var found = LinkedFormulas(shapes, "'" + SheetName(ws) + "'", ref ok);
        // complete is assigned on both paths before returning, as an out parameter must be.
        complete = ok;
        return found;
    }

    /// <summary>
    /// Every hyperlink's place inside the workbook (its sub-address) on a sheet, so a retargeted link
    /// shows as a change.
    /// </summary>
    /// <param name="complete">False when a hyperlink or the list of them could not be read.</param>
    internal static List<string> HyperlinkPlaces(Excel.Worksheet ws, out bool complete)
    {
        var found = new List<string>();
        complete = true;
        try
        {
            foreach (Excel.Hyperlink h in ((Excel._Worksheet)ws).Hyperlinks)
            {
                string sub;
                try { sub = h.SubAddress ?? ""; }
                catch { complete = false; continue; }
                // Links that point outside the workbook have an empty sub-address and are not
                // listed.
                if (sub.Length > 0) found.Add(sub);
            }
        }
        catch (Exception ex) { complete = false; Log.Info($"Live formulas: the hyperlinks on '{SheetName(ws)}' could not be read - {NameDelete.FirstLine(ex.Message)}"); }
        return found;
    }

    /// <summary>
    /// Every shape on the sheet, groups flattened into their parts - restricted to one level, a shape
    /// stored inside a group is never found. <paramref name="groupsOnly"/> keeps only the shapes that sit
    /// inside a group.
    /// </summary>
    private static List<object> Shapes(Excel.Worksheet ws, bool groupsOnly, List<string> missed)
    {
        var all = new List<object>();
        void Walk(object sh, bool inGroup)
        {
            // A shape whose Type cannot be read is treated as an ordinary shape, not as a failure.
            if (Late.TryGet(sh, "Type", out var t) == LateOutcome.Value
                && Convert.ToInt32(t, System.Globalization.CultureInfo.InvariantCulture) == MsoGroup)
            {
                if (Late.TryGet(sh, "GroupItems", out var gi) != LateOutcome.Value || gi is null)
                { missed.Add("a group of shapes on '" + SheetName(ws) + "'"); return; }
                // Walk calls itself for nested groups, so a group inside a group is followed. Only
                // a shape whose type is not readable is treated as a non-group.
                foreach (object c in (System.Collections.IEnumerable)gi) Walk(c, true);
            }
            else if (inGroup || !groupsOnly) all.Add(sh);
        }
        try
        {
            var shapes = ((Excel._Worksheet)ws).Shapes;
            foreach (object sh in (System.Collections.IEnumerable)shapes) Walk(sh, false);
        }
        catch (Exception ex)
        {
            missed.Add("the shapes on '" + SheetName(ws) + "'");
            Log.Info("Live formulas: the shapes on '" + SheetName(ws) + "' could not be read - " + NameDelete.FirstLine(ex.Message));
        }
        return all;
    }

    /// <summary>
    /// Walks the shape list (groups flattened) collecting each shape's linked formula - the only place a
    /// shape's <c>=</c> is stored. Form controls, ActiveX controls, comments and charts are left alone:
    /// they carry no linked formula of their own here, and a chart is harvested by its series formulas.
    /// </summary>
    private static List<string> LinkedFormulas(object shapes, string where, ref bool ok)
    {
        var found = new List<string>();
        var todo = new Stack<object>();
        try { foreach (object s in (System.Collections.IEnumerable)shapes) todo.Push(s); }
        catch (Exception ex) { ok = false; Log.Info($"Live formulas: the shapes of {where} could not be read - {NameDelete.FirstLine(ex.Message)}"); return found; }

        // A stack rather than recursion: a deep group would otherwise take a frame per level.
        while (todo.Count > 0)
        {
            var sh = todo.Pop();
            // A shape whose type is unknown cannot be ruled out as carrying a formula, so it makes
            // the read incomplete.
            if (Late.TryGet(sh, "Type", out var t) != LateOutcome.Value) { ok = false; continue; }
            int type = Convert.ToInt32(t, System.Globalization.CultureInfo.InvariantCulture);

            if (type == MsoGroup)
            {
                // Flattened here: a shape inside a group is otherwise never found.
                if (Late.TryGet(sh, "GroupItems", out var gi) != LateOutcome.Value || gi is null) { ok = false; continue; }
                // Group members go back on the same stack, so nesting at any depth is reached.
                foreach (object g in (System.Collections.IEnumerable)gi) todo.Push(g);
                continue;
            }

            // Checked on the type first: these shapes carry no linked formula to read.
            if (type == MsoFormControl
                || type == MsoOleControl
                || type == MsoComment) continue;

            // A chart's formulas are found through its series formulas.
            if (Late.TryGet(sh, "HasChart", out var hc) == LateOutcome.Value && IsTrue(hc)) continue;
            // A shape without a drawing object, or whose Formula is refused, is skipped without
            // marking the read incomplete.
            if (Late.TryGet(sh, "DrawingObject", out var d) != LateOutcome.Value || d is null) continue;
            if (Late.TryGet(d, "Formula", out var f) != LateOutcome.Value) continue;
            if (f is string mt && mt.StartsWith("=", StringComparison.Ordinal)) found.Add(mt);
        }
        return found;
    }

    /// <summary>
    /// Every range the workbook's sparklines, pivot caches and worksheet connections read from - sources
    /// that sit in none of the cell formulas. False when any of them could not be read.
    /// </summary>
    internal static List<string> OtherSources(Excel.Workbook wb, out bool complete)
    {
        var found = new List<string>();
        bool ok = true;

        foreach (Excel.Worksheet ws in ModelSheets.Of(wb, false))
        {
            // A sheet with no SparklineGroups member is simply skipped and does not count as
            // incomplete.
            if (ws is null) continue;
            // Each sparkline group draws from a source range and, optionally, a date range.
            var groups = Member(((Excel._Worksheet)ws).Cells, "SparklineGroups");
            if (groups is null) continue;
            if (Late.TryGet(groups, "Count", out var n) != LateOutcome.Value) { ok = false; continue; }
            // A null count reads as zero groups.
            for (int i = 1; i <= Convert.ToInt32(n ?? 0, System.Globalization.CultureInfo.InvariantCulture); i++)
            {
                if (Late.TryCall(groups, "Item", out var g, [i]) != LateOutcome.Value || g is null
                    || Late.TryGet(g, "SourceData", out var src) != LateOutcome.Value) { ok = false; continue; }
                if (src is string s && s.Length > 0) found.Add(s);
                // The date range is optional, so a refusal to give it does not count as
                // incomplete.
                if (Late.TryGet(g, "DateRange", out var dr) == LateOutcome.Value && dr is string d && d.Length > 0) found.Add(d);
            }
        }

        // Pivot caches built on a range or a consolidation of ranges in the workbook.
        try
        {
            Excel.PivotCaches caches = ((Excel._Workbook)wb).PivotCaches();
            // Count is re-read on every pass. A failure partway through keeps the caches already
            // read and marks the result incomplete.
            for (int i = 1; i <= caches.Count; i++)
            {
                object cache;
                try { cache = caches.Item(i); }
                catch { ok = false; continue; }
                if (Late.TryGet(cache, "SourceType", out var st) != LateOutcome.Value) { ok = false; continue; }
                int type = Convert.ToInt32(st, System.Globalization.CultureInfo.InvariantCulture);
                // Other source types, such as external data, are not ranges in this workbook and
                // are skipped without counting as unread.
                if (type != XlDatabase && type != XlConsolidation) continue;
                if (Late.TryGet(cache, "SourceData", out var sd) != LateOutcome.Value) { ok = false; continue; }
                if (sd is string one) found.Add(one);
                else if (sd is Array many)
                    foreach (var part in many)
                        if (part is string p && p.Length > 0) found.Add(p);
            }
        }
        catch { ok = false; }

        // Connections that read a range of this workbook, with the workbook's own name taken off.
        try
        {
            // The prefix is compared case-insensitively, so "Book.xlsx!" and "BOOK.XLSX!" are both
            // taken off. A source naming another workbook keeps its prefix.
            string prefix = ((Excel._Workbook)wb).Name + "!";
            foreach (Excel.WorkbookConnection conn in ((Excel._Workbook)wb).Connections)
            {
                if (Late.TryGet(conn, "Type", out var ct) != LateOutcome.Value) { ok = false; continue; }
                if (Convert.ToInt32(ct, System.Globalization.CultureInfo.InvariantCulture) != XlConnectionTypeWorksheet) continue;
                if (Late.TryGet(conn, "WorksheetDataConnection", out var wdc) != LateOutcome.Value || wdc is null
                    || Late.TryGet(wdc, "CommandText", out var cmd) != LateOutcome.Value) { ok = false; continue; }
                if (cmd is string text && text.Length > 0)
                    found.Add(text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? text.Substring(prefix.Length) : text);
            }
        }
        catch { ok = false; }

        complete = ok;
        return found;
    }

    /// <summary>
    /// Every query's formula text in the workbook. A workbook without queries is complete; false when
    /// the queries or one of them could not be read.
    /// </summary>
    internal static List<string> QueryTexts(Excel.Workbook wb, out bool complete)
    {
        var found = new List<string>();
        complete = true;
        // A workbook that does not expose Queries, or has none, is reported as complete.
        if (Late.TryGet(wb, "Queries", out var queries) != LateOutcome.Value || queries is null) return found;
        if (Late.TryGet(queries, "Count", out var n) != LateOutcome.Value) { complete = false; return found; }
        // Queries are indexed from 1, like the other Excel collections here.
        for (int i = 1; i <= Convert.ToInt32(n ?? 0, System.Globalization.CultureInfo.InvariantCulture); i++)
        {
            if (Late.TryCall(queries, "Item", out var q, [i]) != LateOutcome.Value || q is null
                || Late.TryGet(q, "Formula", out var f) != LateOutcome.Value) { complete = false; continue; }
            if (f is string m) found.Add(m);
        }
        return found;
    }

    /// <summary>
    /// Any other type, including null, reads as false, so an unexpected answer skips the optional
    /// part rather than reading it.
    /// </summary>
    private static bool IsTrue(object? v) => v switch
    {
        bool b => b,
        // Excel hands some of these back as numbers rather than booleans.
        int i => i != 0,
        short s => s != 0,
        _ => false,
    };

    /// <summary>
    /// A refused or missing member reads as an empty string, so a name used in a message is never
    /// null.
    /// </summary>
    private static string Text(object o, string member) => Member(o, member)?.ToString() ?? "";

    private static string SheetName(Excel.Worksheet ws) => ActionScope.NameOf(ws, "a sheet");

    /// <summary>
    /// Refused and missing members both come back as null. Callers that need to tell the two apart
    /// call Late.TryGet directly.
    /// </summary>
    private static object? Member(object o, string name) => Late.TryGet(o, name, out var v) == LateOutcome.Value ? v : null;

    // A series with a broken reference throws the #REF! error when its formula is read, and then has
    // no values and no category values to show.
    private static bool IsBrokenSeries(Excel.Series s, Exception ex)
    {
        // Only this one COM error code counts as a broken series; any other failure, or a non-COM
        // exception, leaves the series counted as unread.
        if (ex is not COMException ce || ce.HResult != unchecked((int)0x800A07E7)) return false;

        try
        {
            // A broken series still answers with at most one value and one category value, so
            // arrays longer than one mean the formula failed for another reason and the series
            // stays unread. Any failure while checking also counts as not broken.
            return s.Values is Array va && va.Length <= 1 && s.XValues is Array xa && xa.Length <= 1;
        }
        catch { return false; }
    }
}
