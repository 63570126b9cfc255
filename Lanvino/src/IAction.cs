using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>One step of the undo history: what it is called, where it acts, and how it goes back and forth.</summary>
    internal interface IAction
    {
        string Label { get; }
        string Where { get; }
        bool OnSheet(string wbName, string wsName);
        /// <summary>False, with the reason, once what the step acts on is gone.</summary>
        bool Resolve(out string why);
        ActionResult Undo(Excel.Application app, out string note);
        ActionResult Redo(Excel.Application app, out string note);
    }
}
