/*
 * Replays a list of captured edits in one direction, undo or redo, against the running Excel
 * application. Each edit that cannot be replayed adds a readable line to problems, and the loop
 * moves on to the next edit instead of stopping. An edit that no longer resolves is logged and
 * skipped. An edit that fails or throws records its failure text. A partial edit that reports Done
 * may split off the part that did not apply, which is appended to the list and noted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>Replays captured formula edits back or forward, noting each one that could not be
    /// replayed.</summary>
    internal static class EditsReplay
    {
        internal static void Run(List<IAction> edits, Excel.Application app, bool undoing,
                                 List<string> problems)
        {
            // Loops over a copy, so remainders appended to edits below do not disturb the loop,
            // and they are not replayed in this run.
            foreach (var edit in edits.ToList())
            {
                if (!edit.Resolve(out var why))
                {
                    Log.Info($"Edits replay: the formulas on {edit.Where} were not replayed - {why}");
                    problems.Add($"formulas on {edit.Where}: not replayed ({why})");
                    continue;
                }

                try
                {
                    string failure;
                    var result = undoing ? edit.Undo(app, out failure) : edit.Redo(app, out failure);
                    if (result == ActionResult.Failed)
                    {
                        problems.Add($"formulas on {edit.Where}: {failure}");
                    }
                    else if (result == ActionResult.Done && edit is IPartialAction partial)
                    {
                        // A Done result may cover only part of the edit; the part that failed, if
                        // any, comes back as an action of its own.
                        var rest = partial.SplitOffFailedRemainder();
                        if (rest != null)
                        {
                            edits.Add(rest);
                            problems.Add($"some formulas on {rest.Where}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    problems.Add($"formulas on {edit.Where}: {NameDelete.FirstLine(ex.Message)}");
                }
            }
        }
    }
}
