namespace Lanvino
{
    /// <summary>A step that can follow an insert or delete of rows or columns; dryRun only asks whether it could.</summary>
    internal interface IRebasableAction
    {
        bool Rebase(string wbName, string wsName, bool wholeRows, int index, int count, bool isInsert, bool dryRun);
    }
}
