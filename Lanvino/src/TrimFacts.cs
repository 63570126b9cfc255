using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>A cell range by its first and last rows and columns.</summary>
    internal readonly struct TrimRect
    {
        internal readonly int R1, C1, R2, C2;
        internal TrimRect(int r1, int c1, int r2, int c2) { R1 = r1; C1 = c1; R2 = r2; C2 = c2; }
    }

    /// <summary>Facts about the rows or columns a trim would delete; refusal, journal or warning is decided from them by <see cref="TrimRules"/>.</summary>
    internal sealed class TrimFacts
    {
        internal bool WholeRows;
        internal int Line;
        internal readonly List<TrimRect> Merges = new List<TrimRect>();
        internal readonly List<TrimRect[]> CfRules = new List<TrimRect[]>();
        internal readonly List<string> CfUnread = new List<string>();
        internal readonly List<TrimRect> Validation = new List<TrimRect>();
        internal readonly List<TrimRect> Notes = new List<TrimRect>();
        internal readonly List<TrimRect> Threaded = new List<TrimRect>();
        internal readonly List<TrimRect> Hyperlinks = new List<TrimRect>();
        internal readonly List<TrimRect> Shapes = new List<TrimRect>();
        internal readonly List<TrimRect> AuthoredShapes = new List<TrimRect>();
        internal readonly List<string> AuthoredUnread = new List<string>();
        internal readonly List<TrimRect> Sparklines = new List<TrimRect>();
        internal readonly List<string> Unreadable = new List<string>();
    }

    /// <summary>Decides a trim's fate from its <see cref="TrimFacts"/>.</summary>
    internal static class TrimRules
    {
        /// <summary>The most merged regions in the zone a trim may take without their being named as lost.</summary>
        internal const int MaxMergeAreas = 100;

        /// <summary>
        /// Low and High pick the row bounds for whole-row trims and the column bounds otherwise;
        /// Line is in the same axis.
        /// </summary>
        internal static int Low(in TrimRect r, bool wholeRows) { return wholeRows ? r.R1 : r.C1; }

        internal static int High(in TrimRect r, bool wholeRows) { return wholeRows ? r.R2 : r.C2; }

        /// <summary>Any part of the range lies at or past the doomed <paramref name="line"/>.</summary>
        internal static bool Touches(in TrimRect r, bool wholeRows, int line) { return High(in r, wholeRows) >= line; }

        /// <summary>Not one cell of the range is kept: it lies wholly past the doomed <paramref name="line"/>.</summary>
        internal static bool WhollyPast(in TrimRect r, bool wholeRows, int line) { return Low(in r, wholeRows) >= line; }

        /// <summary>How many of the ranges touch the doomed zone.</summary>
        internal static int Touching(List<TrimRect> rects, bool wholeRows, int line)
        {
            int n = 0;
            foreach (TrimRect r in rects) if (Touches(in r, wholeRows, line)) n++;
            return n;
        }

        /// <summary>A rule whose every range is wholly past the doomed <paramref name="line"/>; a rule with no ranges is never doomed.</summary>
        internal static bool Doomed(TrimRect[] areas, bool wholeRows, int line)
        {
            // An empty rule would otherwise count as wholly past the line, since no area would
            // object.
            if (areas.Length == 0) return false;
            foreach (TrimRect a in areas) if (!WhollyPast(in a, wholeRows, line)) return false;
            return true;
        }

        /// <summary>Shape types that are residue rather than authored content.</summary>
        internal static bool IsResidueKind(int type)
        {
            switch (type)
            {
                // Listed shape types count as residue only when they are also known to hold no
                // text.
                case 1: case 2: case 5: case 9: case 17:
                    return true;
                default: return false;
            }
        }

        /// <summary>Whether a shape counts as authored content: anything but a residue type known to carry no text.</summary>
        internal static bool ShapeAuthored(int? type, bool? hasText) { return !(type.HasValue && IsResidueKind(type.GetValueOrDefault()) && hasText == false); }

        /// <summary>The refusal line when the zone holds authored shapes, notes or threaded comments, or null.</summary>
        internal static string Authored(TrimFacts f)
        {
            // Shapes are checked before notes, then threaded comments; only the first kind found
            // is named in the refusal.
            int shapes = Touching(f.AuthoredShapes, f.WholeRows, f.Line);
            if (shapes > 0) return $"the zone holds {shapes} chart(s), picture(s), control(s) or shape(s) with text — " + "content no cell search can see, and the delete would take it. Nothing was deleted; move them above the line if you mean it";
            int notes = Touching(f.Notes, f.WholeRows, f.Line);
            if (notes > 0) return $"the zone holds {notes} note(s) — text no cell search can see. Remove them first " + "if you mean that. Nothing was deleted";
            int tc = Touching(f.Threaded, f.WholeRows, f.Line);
            if (tc > 0) return $"the zone holds {tc} threaded comment(s) — text no cell search can see. Resolve " + "or remove them first if you mean that. Nothing was deleted";
            return null;
        }

        /// <summary>The first unread authored-content entry, with a count of the others, or "" when all were read.</summary>
        internal static string NotChecked(TrimFacts f)
        {
            // Returns empty rather than null when all were read, so callers can append without a
            // check.
            if (f.AuthoredUnread.Count != 0) return f.AuthoredUnread[0] + (f.AuthoredUnread.Count > 1 ? $" (+{f.AuthoredUnread.Count - 1} more)" : "");
            return "";
        }

        /// <summary>The conditional-formatting rules wholly inside the zone, in enumeration order.</summary>
        internal static List<TrimRect[]> DoomedRules(TrimFacts f)
        {
            var doomed = new List<TrimRect[]>();
            foreach (TrimRect[] r in f.CfRules) if (Doomed(r, f.WholeRows, f.Line)) doomed.Add(r);
            return doomed;
        }

        /// <summary>Refuses the trim with <paramref name="refusal"/> when authored content lies in the zone; otherwise <paramref name="lost"/> names what the delete would take without a journal (too many merged regions, validation ranges, hyperlinks, shapes with no text, sparkline groups, unreadable parts).</summary>
        internal static CaptureOutcome Decide(TrimFacts f, out string refusal, out string lost)
        {
            // refusal stays null unless authored content is found; lost stays empty on refusal.
            refusal = null; lost = "";
            refusal = Authored(f);
            if (refusal != null) return CaptureOutcome.Refused;
            var gone = new List<string>();
            int merges = Touching(f.Merges, f.WholeRows, f.Line);
            // Up to MaxMergeAreas merged regions touching the zone are not named as lost; only a
            // larger count is.
            if (merges > MaxMergeAreas) gone.Add($"{merges:N0} merged region(s), more than a keystroke can put back");
            Name(gone, Touching(f.Validation, f.WholeRows, f.Line), "range(s) of data validation");
            int links = 0;
            // Hyperlinks are counted only when wholly past the line, unlike the other kinds, which
            // count on any touch.
            foreach (TrimRect r in f.Hyperlinks) if (WhollyPast(in r, f.WholeRows, f.Line)) links++;
            Name(gone, links, "hyperlink(s)");
            Name(gone, Touching(f.Shapes, f.WholeRows, f.Line), "shape(s) with no text");
            Name(gone, Touching(f.Sparklines, f.WholeRows, f.Line), "sparkline group(s)");
            foreach (string u in f.Unreadable) gone.Add(u);
            // An empty list means everything in the zone can be journalled; any named loss yields
            // Unjournalled with the items joined by commas.
            if (gone.Count == 0) return CaptureOutcome.Journalled;
            lost = string.Join(", ", gone);
            return CaptureOutcome.Unjournalled;
        }

        private static void Name(List<string> gone, int n, string what) { if (n > 0) gone.Add($"{n} {what}"); }
    }
}
