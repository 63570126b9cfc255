namespace Lanvino
{
    /// <summary>A step that can hand over, as a step of its own, what its last run could not put back.</summary>
    internal interface IPartialAction
    {
        IAction SplitOffFailedRemainder();
    }
}
