using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // A check's host block: takes the engine's answer and returns it as the host has settled it.
    internal delegate string FindingsHostStage(Excel.Application app, Excel.Workbook wb, string json);

    // A check's verb: applies the chosen fixes and says what the run came to.
    internal delegate FindingsFixOutcome FindingsFixHandler(Excel.Application app, Excel.Workbook wb,
        IReadOnlyList<FindingFix> fixes);
}
