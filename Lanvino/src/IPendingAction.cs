namespace Lanvino
{
    /// <summary>A step an interrupted restore left holding blocks still to write.</summary>
    internal interface IPendingAction
    {
        bool HasPendingRestore { get; }
        /// <summary>The redo step an interrupted undo leaves behind, or null.</summary>
        IAction TakeUndoRecovery();
    }
}
