namespace Lanvino
{
    /// <summary>A step that can tell whether an insert or delete at a line reaches what it acts on.</summary>
    internal interface IStructuralAction
    {
        bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index);
    }
}
