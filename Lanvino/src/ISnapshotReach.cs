using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>The sheets a step's restore writes to.</summary>
    internal interface ISnapshotReach
    {
        IReadOnlyList<Excel.Worksheet> ReachedSheets { get; }
    }
}
