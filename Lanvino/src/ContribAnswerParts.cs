using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>
    /// One target of a contributing-cells answer, as the engine reported it: its
    /// role, address, the engine's cell count and the runs it returned.
    /// </summary>
    internal sealed class ContribTarget
    {
        internal ContribTarget(string role, bool primary, string address, long totalCells,
            IReadOnlyList<FocusHighlight.Ref> cells, bool notTaken = false,
            bool driver = false, string token = null)
        {
            // Arguments are stored as given; the reader substitutes empty strings and empty lists,
            // so these are not null when built from an answer.
            Role = role; Primary = primary; Address = address;
            TotalCells = totalCells; Cells = cells; NotTaken = notTaken;
            Driver = driver; Token = token;
        }
        internal string Role { get; }
        internal bool Primary { get; }
        internal string Address { get; }

        /// <summary>The engine's cell count for this target.</summary>
        internal long TotalCells { get; }

        /// <summary>The runs the engine returned, verbatim.</summary>
        internal IReadOnlyList<FocusHighlight.Ref> Cells { get; }

        /// <summary>A conditional's branch that was not taken.</summary>
        internal bool NotTaken { get; }

        /// <summary>The engine marked this target as a driver.</summary>
        internal bool Driver { get; }

        /// <summary>The walk's handle for this node — the same token the refs list
        /// carries.</summary>
        internal string Token { get; }
    }

    /// <summary>One reference the engine's walk encountered, keyed by the engine's
    /// handle.</summary>
    internal sealed class ContribRef
    {
        internal ContribRef(string token, string sheet, (int R1, int C1, int R2, int C2)? rect,
            string use, string asleep, string text)
        {
            // Sheet and Token are empty when missing from the answer, Use defaults to "feeds", and
            // Asleep and Text stay null.
            Token = token; Sheet = sheet; Rect = rect;
            Use = use; Asleep = asleep; Text = text;
        }
        /// <summary>The engine's handle for the reference.</summary>
        internal string Token { get; }
        internal string Sheet { get; }
        /// <summary>The reference's own range, or null when it has none on the grid.</summary>
        internal (int R1, int C1, int R2, int C2)? Rect { get; }
        /// <summary>The engine's plain reason this reference matters.</summary>
        internal string Use { get; }
        /// <summary>The asleep state when the walk reported one, else null.</summary>
        internal string Asleep { get; }
        /// <summary>The reference's text when the engine sent one, else null.</summary>
        internal string Text { get; }
        /// <summary>What the reference is called: its text, else the engine's handle.</summary>
        internal string Name => Text ?? Token;
    }

    /// <summary>One reference the engine could not read, keyed like ContribRef,
    /// with the engine's reason.</summary>
    internal sealed class ContribUnread
    {
        internal ContribUnread(string token, string text, string why)
        { Token = token; Text = text; Why = why; }
        internal string Token { get; }
        internal string Text { get; }
        internal string Why { get; }
    }
}
