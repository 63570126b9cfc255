using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class SheetOrBook
    {
        /// <summary>Runs <paramref name="visit"/> over the workbook's sheets and gathers their edits into one undo step. A visit that applied but gave no edit leaves the step without one; null when nothing was gathered</summary>
        internal static IAction Run(Excel.Workbook wb, string label, Func<Excel.Worksheet, (bool, IAction)> visit)
        {
            var edits = new List<IAction>();
            bool complete = true;
            // Every sheet from ModelSheets.Of is offered to the visitor; a visit that returns
            // false counts for nothing
            foreach (Excel.Worksheet ws in ModelSheets.Of(wb, false))
            {
                var (applied, edit) = visit(ws);
                if (!applied) continue;
                // An applied change that produced no edit cannot be undone, so the whole step is
                // given up instead of making a partial undo
                if (edit == null) complete = false;
                else edits.Add(edit);
            }
            if (!complete || edits.Count == 0) return null;
            // A single edit is returned as it is, without a composite wrapped around it
            return edits.Count == 1
                ? edits[0]
                : new CompositeAction(label, ActionScope.DescribeWorkbook(wb, "the workbook"), edits, false, true);
        }
    }
}
