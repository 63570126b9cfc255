namespace Lanvino
{
    /// <summary>The capture-level form of <see cref="IPendingAction"/> and <see cref="IPartialAction"/>.</summary>
    internal interface IReplayCapture
    {
        bool HasPendingRestore { get; }
        ICaptured TakeUndoRecovery();
        ICaptured SplitOffFailedRemainder();
    }
}
