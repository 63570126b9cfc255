using System;

namespace Lanvino
{
    /// <summary>
    /// One owner that can hold the smart-style tab: its id, a label, its
    /// priority, the command it runs, and the callbacks for being displaced
    /// and for input.
    /// </summary>
    internal sealed class TabOwner
    {
        internal TabOwner(string id, string label, int priority, string commandId,
                          Action onDisplaced, Action<bool> onInput)
        {
            Id = id;
            Label = label;
            Priority = priority;
            CommandId = commandId;
            OnDisplaced = onDisplaced;
            OnInput = onInput;
        }

        internal string Id { get; }
        internal string Label { get; }
        /// <summary>
        /// The meaning of Priority's ordering is decided by whatever compares owners, not by this
        /// record.
        /// </summary>
        internal int Priority { get; }
        internal string CommandId { get; }
        /// <summary>Called when another owner takes the tab.</summary>
        internal Action OnDisplaced { get; }
        /// <summary>
        /// The meaning of the bool passed to OnInput is not set here; both callbacks are stored as
        /// given and may be null.
        /// </summary>
        internal Action<bool> OnInput { get; }
    }
}
