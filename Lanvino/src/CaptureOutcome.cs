namespace Lanvino
{
    /// <summary>
    /// What capturing an edit's undo state came to: journalled (the default, under every name its
    /// callers give it), too large or too slow to journal so the edit runs unjournalled, or refused.
    /// </summary>
    internal enum CaptureOutcome
    {
        Journalled,
        Unjournalled,
        Refused,
        Captured = Journalled,
        Done = Journalled,
        Ok = Journalled,
        Bounded = Journalled,
        Within = Journalled,
    }
}
