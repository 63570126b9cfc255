namespace Lanvino
{
    /// <summary>
    /// How a late-bound read went (<see cref="Late"/>). Success is zero. Ok and Missing are the
    /// names some callers give to Value and NotApplicable.
    /// </summary>
    internal enum LateOutcome { Value, NotApplicable, Failed, Ok = Value, Missing = NotApplicable }
}
