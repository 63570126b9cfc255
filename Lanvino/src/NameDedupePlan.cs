using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>A name, seen from every scope that defines one with its bare name.</summary>
    internal sealed class DedupeMember
    {
        internal string Scope; internal int TabOrder;
        internal string Full = "", Bare = "", RefersTo = "", DefinitionUnread;
        internal string ValueKey;
        internal bool Clean; internal string UncleanWhy;
        internal bool PointsAtCells;
        internal bool Relative;
    }

    /// <summary>The plan for one bare name. Survivor and Losers are resolved once, here, so
    /// the preview and the edit cannot disagree.</summary>
    internal sealed class DedupeGroup
    {
        internal DedupeVerdict Verdict;
        internal string Name = "";
        internal List<DedupeMember> Members = new List<DedupeMember>();
        internal string Why = "";
        internal DedupeMember Survivor;
        internal List<DedupeMember> Losers = new List<DedupeMember>();
        internal bool Promote;
        internal string TargetDefinition = "";
    }

    /// <summary>The reading of an unpromoted name is only as good as the reference grammar
    /// behind it. A formula goes three ways: it is parsed and a real use found (edit it);
    /// it is parsed and no use is there (an honest "not used"); it is not parsed and the
    /// name's spelling appears in it (a hazard).</summary>
    internal static class NameDedupePlan
    {
        /// <summary>The survivor rule, applied to every bare name defined more than once.</summary>
        internal static List<DedupeGroup> Plan(IEnumerable<DedupeMember> all, Func<string, string> hazardOf)
        {
            var groups = new List<DedupeGroup>();
            foreach (var bare in all.GroupBy(m => m.Bare, StringComparer.OrdinalIgnoreCase))
            {
                // Workbook-scoped members sort first with key -1; sheet-scoped ones follow in tab
                // order, and the group name and tie-breaks below rely on that order.
                var members = bare.OrderBy(m => m.Scope == null ? -1 : m.TabOrder).ToList();
                if (members.Count < 2) continue;
                var g = new DedupeGroup
                {
                    Name = members.Any(m => m.Scope == null) ? members.First(m => m.Scope == null).Bare : members[0].Bare,
                    Members = members,
                };
                // The hazard is looked up by the grouping key, so one check covers every case
                // spelling of the name.
                Decide(g, hazardOf(bare.Key));
                groups.Add(g);
            }
            // Groups come back sorted by name, case ignored, so output does not depend on input
            // order.
            groups.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return groups;
        }

        private static void Decide(DedupeGroup g, string hazard)
        {
            void err(string why) { g.Verdict = DedupeVerdict.Left; g.Why = why; }
            // Checks run in order: unread definition, unread value, differing values; the first
            // failure sets the reason and the rest are not looked at.
            var unread = g.Members.FirstOrDefault(m => m.DefinitionUnread != null);
            if (unread != null) { err("the definition of " + unread.Full + " could not be read: " + unread.DefinitionUnread); return; }
            var noValue = g
                .Members.Where(m => m.ValueKey == null).ToList();
            if (noValue.Count > 0) { err("the value of " + noValue[0].Full + " could not be read"); return; }
            if (g.Members.Select(m => m.ValueKey).Distinct().Count() > 1)
            { err("the members resolve to different values"); return; }

            // Every member has the same value, so the survivor only decides where the name
            // lives: a workbook-scoped one first, then one that points at cells, then the
            // first by tab order.
            var clean = g.Members.Where(m => m.Clean).ToList();
            // Only the first member's reason is quoted, and only when it has one, even if other
            // members were unclean for other reasons.
            if (clean.Count == 0)
            { err("no member is linked cleanly in this workbook" + (g.Members[0].UncleanWhy != null ? " (" + g.Members[0].Full + ": " + g.Members[0].UncleanWhy + ")" : "")); return; }
            var survivor = clean
                .OrderBy(m => m.Scope != null ? 1 : 0)   // workbook-scoped before worksheet
                .ThenBy(m => m.PointsAtCells ? 0 : 1)    // a range before a constant or formula
                .ThenBy(m => m.TabOrder)
                .First();
            // Checked on the chosen survivor only, after the ordering, so a relative loser does
            // not block a group whose survivor is absolute.
            if (survivor.Relative) { err(survivor.Full + " is a relative reference, which means different cells on different sheets"); return; }
            if (hazard != null) { err(hazard); return; }
            g.Survivor = survivor;

            g.Losers = g.Members.Where(m => m != survivor).ToList();
            // A sheet-scoped survivor has to be moved to workbook scope so the losers' uses still
            // resolve after they are removed.
            g.Promote = survivor.Scope != null;
            g.TargetDefinition = survivor.RefersTo;
            // Compared ignoring case, so "=Sheet1!$A$1" and "=SHEET1!$A$1" count as the same
            // target and give Clean rather than CleanValue.
            bool sameTarget = g.Members.Select(m => m.RefersTo).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
            g.Verdict = sameTarget ? DedupeVerdict.Clean : DedupeVerdict.CleanValue;
            g.Why = sameTarget
                ? "the same cells"
                : "the same value but different cells: formulas read the survivor's cells after this";
        }

        internal sealed class UseResult
        {
            internal bool UsesGroupName;
            internal readonly List<(int Pos, int End, string Name)> Edits = new List<(int, int, string)>();
            internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly List<(string Name, string Why)> Hazards = new List<(string, string)>();
        }

        internal static UseResult ReadUses(RefTokens.Answer a, string text,
                                           System.Collections.Generic.IReadOnlyDictionary<string, HashSet<string>> groupScopes,
                                           string ownBook = "")
        {
            var r = new UseResult();
            if (!a.Ok)
            {
                // The reference grammar is deliberately not the formula grammar, and a
                // formula it does not parse at all can still reference a name. Finding the
                // spelling is not a use, because spellings occur elsewhere: inside a string
                // literal, inside another word, and inside another workbook reference.
                // Refuse it.
                foreach (var n in groupScopes.Keys)
                    if (text.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                        r.Hazards.Add((n, "a formula the parser would not read mentions it"));
                return r;
            }
            // The reference grammar reads 'LET' and 'LAMBDA' as function names, not as
            // references, so a name they bind never shows up among the references. A
            // formula that calls one of them is refused for any use of a group name,
            // because a spelling scan proves nothing about a use.
            bool hasLetOrLambda = a.Functions.Any(f =>
                f.Equals("LET", StringComparison.OrdinalIgnoreCase) ||
                f.Equals("LAMBDA", StringComparison.OrdinalIgnoreCase));
            foreach (var rf in a.Refs)
            {
                if (rf.Name == null) continue;
                string sheet = rf.Sheet;
                if (rf.Kind == "external")
                {
                    // A qualifier is ours only when it names this workbook, because only
                    // then does the sheet part mean what it says.
                    sheet = OwnSheet(rf.Book + rf.Sheet, ownBook);
                    if (sheet == null) continue;
                }
                else if (rf.Kind != "name") continue;
                HashSet<string> scopes;
                if (!groupScopes.TryGetValue(rf.Name, out scopes)) continue;
                r.UsesGroupName = true;
                r.Names.Add(rf.Name);
                // A use with no sheet, or on a sheet outside the group's scopes, is left
                // as it is.
                if (sheet == null || !scopes.Contains(sheet)) continue;
                // A trailing ')' on the reference text is read as a call of the name, so the name
                // holds a LAMBDA and renaming the use is not a plain text swap.
                if (rf.Text.TrimEnd().EndsWith(")", StringComparison.Ordinal))
                    r.Hazards.Add((rf.Name, "it is called as a function (LAMBDA)"));
                else if (hasLetOrLambda)
                    r.Hazards.Add((rf.Name, "a LET or LAMBDA formula would need a rewrite and could bind the name"));
                else if (rf.Span.Length != 2 || rf.Span[0] < 0 || rf.Span[1] > text.Length || rf.Span[0] >= rf.Span[1])
                    r.Hazards.Add((rf.Name, "the parser's span for a use is outside its text"));
                else
                    r.Edits.Add((rf.Span[0], rf.Span[1], rf.Name));
            }
            return r;
        }

        /// <summary>'[Book]Sheet' names a workbook and a sheet in one qualifier; the sheet
        /// part is returned only when the book is the current one.</summary>
        private static string OwnSheet(string qualifier, string ownBook)
        {
            if (qualifier == null || ownBook.Length == 0) return null;
            string q = qualifier.Trim('\'');
            int open = q.IndexOf('['), close = q.IndexOf(']');
            // open > 0 would mean a path in front of '['.
            if (open != 0 || close < 2) return null;
            if (!string.Equals(q.Substring(1, close - 1), ownBook, StringComparison.OrdinalIgnoreCase)) return null;
            string sheet = q.Substring(close + 1).Trim('\'');
            return sheet.Length == 0 ? null : sheet;
        }

        /// <summary>Replaces the given spans, last first. Overlapping spans give null.</summary>
        internal static string Splice(string text, IReadOnlyList<(int Pos, int End, string Name)> edits)
        {
            var ordered = edits.OrderByDescending(e => e.Pos).ToList();
            // Spans are sorted by start, descending; each later span must end at or before the
            // start of the one before it. For (5,9) and (8,12) the second ends at 9 > 8, so null
            // is returned.
            for (int k = 1; k < ordered.Count; k++)
                if (ordered[k].End > ordered[k - 1].Pos) return null;
            var sb = new System.Text.StringBuilder(text);
            // Editing from the end backwards keeps every earlier offset valid, since a replacement
            // of a different length only shifts text after it.
            foreach (var (pos, end, name) in ordered)
            {
                sb.Remove(pos, end - pos);
                sb.Insert(pos, name);
            }
            return sb.ToString();
        }
    }

    internal static class NameDefinition
    {
        /// <summary>A defined name's RefersTo stops at 8191 characters and gives no
        /// signal - a longer formula comes back cut with no error. A definition that gets
        /// near it is named rather than trusted.</summary>
        internal const int CutAt = 8191;

        internal static string Read(Excel.Name n, out string text)
        {
            return ReadAs(n, r1c1: false, text: out text);
        }

        internal static string ReadR1C1(Excel.Name n, out string text)
        {
            return ReadAs(n, r1c1: true, text: out text);
        }

        private static string ReadAs(Excel.Name n, bool r1c1, out string text)
        {
            // Any exception from the interop read is turned into a reason string, so callers see a
            // refusal instead of a throw; text is empty in that case.
            try { text = ((object)(r1c1 ? n.RefersToR1C1 : n.RefersTo))?.ToString() ?? ""; }
            catch (Exception x) { text = ""; return "its definition could not be read (" + FirstLine(x.Message) + ")"; }
            if (!text.StartsWith("=", StringComparison.Ordinal))
            {
                // A non-empty definition that is not a formula is reported as such, an
                // empty one as empty.
                bool valueDefinition = text.Length != 0;
                // Text is cleared so no caller can use a value definition as if it were a formula.
                text = "";
                return valueDefinition
                    ? "its definition read back without a leading '='"
                    : "its definition read back empty";
            }
            return CutWhy(text);
        }

        internal static string CutWhy(string text)
        {
            // Length 8191 or more is treated as possibly cut; one below the limit is accepted as
            // complete.
            if (text.Length < CutAt) return null;
            return string.Format("its definition reads back at Excel's {0:N0}-character limit, " +
                                 "so it may be cut", CutAt);
        }

        /// <summary>The first line of an exception message.</summary>
        internal static string FirstLine(string m)
        {
            if (string.IsNullOrEmpty(m)) return "refused";
            // Only the first line is kept so the reason fits on one line in the plan's messages.
            int cut = m.IndexOfAny(new[] { '\r', '\n' });
            return cut >= 0 ? m.Substring(0, cut) : m;
        }
    }
}
