using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>A step that names the cells to select once it is restored.</summary>
    internal interface IActionTarget
    {
        Excel.Range TargetRange();
    }
}
