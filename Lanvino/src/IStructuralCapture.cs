namespace Lanvino
{
    /// <summary>The capture-level form of <see cref="IStructuralAction"/> and <see cref="IRebasableAction"/>.</summary>
    internal interface IStructuralCapture
    {
        bool Touches(string wbName, string wsName, bool wholeRows, int index);
        bool Slide(string wbName, string wsName, bool wholeRows, int index, int count, bool isInsert, bool dryRun);
    }
}
