using System.Collections.Generic;

namespace Lanvino
{
    internal sealed class NodeMeta
    {
        /// <summary>
        /// PendingQuery, EvalText, EvalSheet and Token are plain slots with no rules set here.
        /// </summary>
        public string PendingQuery, EvalText, EvalSheet, Token;
        public int HomeRow, HomeCol;
        public string DisplayHint;
        /// <summary>Whether the evaluation-origin probe already ran for this node — success OR failure:
        /// a node the evaluated replay refused is not silently re-queried from the live cell.</summary>
        public bool Evaluated;
        /// <summary>Navigation origin — where the stored QUERY evaluates, which is NOT always the
        /// drawing's containing sheet: a file-qualified address into another book evaluates against
        /// THAT sheet.</summary>
        public string NavSheet, NavA1;
        /// <summary>
        /// One-based coordinates that go with NavA1 on NavSheet.
        /// </summary>
        public int NavRow, NavCol;
        /// <summary>The answer's binding STRUCTURE — section headers, selector args, projection
        /// members, and which child each edge is about.</summary>
        public IReadOnlyList<TraceReply.StructRow> Structure;
        /// <summary>Where this node's formula sits in its CELL's formula, in the string's own
        /// units; the evaluated replay maps its ranges back into origin coordinates with this
        /// offset added. 0 = the node IS the cell's formula (the common case).</summary>
        public int SpanOffset;
        // The SHEET-QUALIFIED cell formula this tree was built from, captured the same
        // instant the query reads it.
        public string Formula;
        // The cell's home workbook + sheet, captured at spawn time, so the chain's
        // navigation origin does not drift with whichever book the current node lives in.
        public string HomeSheet, HomeBook;
    }
}
