using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>How a name restore runs: the label its notes carry, what runs before the first put-back,
    /// and whether a twin is refused.</summary>
    internal sealed class NameRestore
    {
        internal NameRestore(string label) { Label = label; }

        /// <summary>Says what is being put back, in the note lines.</summary>
        internal string Label { get; }

        /// <summary>Runs before the first put-back.</summary>
        internal Action Attempting { get; set; }

        /// <summary>Whether a twin is refused rather than reused.</summary>
        internal bool RefuseTwin { get; set; }
    }

    /// <summary>What one restore run did: each capture's result and note, and why the names could not be
    /// read, if they could not.</summary>
    internal sealed class NameRestoreRun
    {
        /// <summary>
        /// Results are kept in the order the restores ran, one entry per capture.
        /// </summary>
        internal readonly List<(NameCapture C, Restored R, string Note)> Results = new List<(NameCapture, Restored, string)>();
        /// <summary>
        /// This stays null when the names could be read.
        /// </summary>
        internal string Unreadable;

        /// <summary>Every capture that answered `r`.</summary>
        internal IEnumerable<NameCapture> With(Restored r) => Results.Where(x => x.R == r).Select(x => x.C);
    }
}
