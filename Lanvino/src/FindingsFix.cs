using System.Collections.Generic;
using System.Linq;

// Lanvino - one fix to apply to a finding, and what a fix run
// came to.

namespace Lanvino
{
    // A fix for the finding at one cell: its label and the edits it
    // makes, plus the sheet to inject or the input to make where the
    // verb needs one.
    internal sealed class FindingFix
    {
        public FindingFix(string sheet, string cell, string label,
            IReadOnlyList<(string, string, string)> edits)
        {
            Sheet = sheet;
            Cell = cell;
            Label = label;
            Edits = edits;
        }

        public string Sheet { get; }
        public string Cell { get; }
        public string Label { get; }
        /// <summary>
        /// Each edit is an unnamed triple of strings; what each position means rests with the verbs
        /// that build and apply them.
        /// </summary>
        public IReadOnlyList<(string, string, string)> Edits { get; }
        public InjectSheet.Source Inject { get; set; }
        public MakeInput.Instruction Input { get; set; }
    }

    // What a fix run came to: fixes applied, refused, failed, and
    // values that moved.
    internal sealed class FindingsFixOutcome
    {
        public int Applied { get; set; }

        // One line for the run: the counts, the first two reasons of
        // each kind, and the undo clause.
        internal string Note(string label)
        {
            var parts = new List<string> { $"{Applied} fix(es) applied" };

            void Add(List<string> items, string what)
            {
                // A kind with no entries leaves no clause at all, so a clean run reads just the
                // applied count and the undo clause.
                if (items.Count == 0) return;
                // Only the first two reasons are listed; "; ..." marks any more. With three
                // refusals this gives "3 refused (a; b; ...)".
                var more = items.Count > 2 ? "; ..." : "";
                parts.Add($"{items.Count} {what} ({string.Join("; ", items.Take(2))}{more})");
            }

            Add(Refused, "refused");
            Add(Failed, "failed");
            Add(Changed, "value(s) moved, as the defect did");
            // UndoClause is added directly with no separator, so it must carry its own leading
            // punctuation or space; it defaults to empty.
            return label + ": " + string.Join(" · ", parts) + UndoClause;
        }

        public List<string> Refused { get; } = new List<string>();
        public List<string> Failed { get; } = new List<string>();
        public List<string> Changed { get; } = new List<string>();
        public string UndoClause { get; set; } = "";
    }
}
