/*
 * Holds one function's answer as read-only values: whether it is supported or inferred, a reason,
 * its targets, and optional nested call answers, references and unread entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal sealed class ContribAnswer
    {
        internal ContribAnswer(string function, bool supported, bool inferred, string reason,
            IReadOnlyList<ContribTarget> targets, string token = null,
            IReadOnlyList<ContribAnswer> calls = null, IReadOnlyList<ContribRef> refs = null,
            IReadOnlyList<ContribUnread> unread = null)
        { Function = function; Supported = supported; Inferred = inferred; Reason = reason;
            Targets = targets; Token = token;
            // Null optional lists become empty arrays, so callers can enumerate Calls, Refs and
            // Unread without null checks; Targets is stored exactly as passed.
            Calls = calls ?? Array.Empty<ContribAnswer>();
            Refs = refs ?? Array.Empty<ContribRef>();
            Unread = unread ?? Array.Empty<ContribUnread>(); }
        internal IReadOnlyList<ContribUnread> Unread { get; }
        internal string Token { get; }
        internal IReadOnlyList<ContribAnswer> Calls { get; }
        internal IReadOnlyList<ContribRef> Refs { get; }
        internal string Function { get; }
        internal bool Supported { get; }
        internal bool Inferred { get; }
        internal string Reason { get; }
        internal IReadOnlyList<ContribTarget> Targets { get; }
        /// <summary>
        /// Returns the first target whose Primary flag is set, or null when none is flagged or the
        /// list is empty.
        /// </summary>
        internal ContribTarget Primary { get { return Targets.FirstOrDefault(t => t.Primary); } }
    }
}
