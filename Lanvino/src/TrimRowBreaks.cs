using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lanvino
{
    /// <summary>Row boundaries in one sheet's XML, read by delimiter scan: a row that follows a gap, or differs from the row before it, starts a new run.</summary>
    internal static class TrimRowBreaks
    {
        /// <param name="firstRow">1-based workbook row of the sheet's row 1; the answer is in those coordinates. <c>null</c>: no Table element, or a row tag the scan cannot close.</param>
        internal static List<int> Find(string xml, int firstRow)
        {
            int tbl = xml.IndexOf("<Table", StringComparison.Ordinal);
            if (tbl < 0) return null;
            var breaks = new List<int>();
            int cur = 0, prevEnd = 0, prevContentStart = 0, prevContentEnd = -1;
            string prevShape = "";
            int rs = tbl;
            // The scan starts at the Table tag, so Row tags before it are never read.
            while ((rs = xml.IndexOf("<Row", rs, StringComparison.Ordinal)) >= 0)
            {
                int gt = xml.IndexOf('>', rs);
                if (gt < 0) return null;
                // A self-closed row has no content, and its closing slash is cut from the head so
                // it does not join the compared shape.
                bool self = xml[gt - 1] == '/';
                string head = xml.Substring(rs + 4, gt - rs - 4 - (self ? 1 : 0));
                int idx = 0, span = 0;
                // A head with no ss: attributes compares as empty, so other attributes on such
                // rows never cause a break.
                if (head.IndexOf("ss:", StringComparison.Ordinal) >= 0)
                {
                    idx = Attr(ref head, "ss:Index");
                    span = Attr(ref head, "ss:Span");
                    head = head.Trim();
                }
                else head = "";
                // Rows without ss:Index follow the previous row; for example a row after one
                // ending at row 4 with ss:Span 2 becomes row 7.
                cur = idx > 0 ? idx : cur + 1;
                int end = self ? gt + 1 : xml.IndexOf("</Row>", gt, StringComparison.Ordinal);
                if (end < 0) return null;
                int contentStart = gt + 1, contentEnd = self ? 0 : end - contentStart;
                // A skipped run of rows breaks on both sides: after the last written row and at
                // the new row. With firstRow 1, rows 3 then 6 give breaks 4 and 6.
                if (cur > prevEnd + 1)
                {
                    if (prevEnd > 0) breaks.Add(firstRow + prevEnd);
                    breaks.Add(firstRow + cur - 1);
                }
                else if (prevEnd > 0 && (head != prevShape || contentEnd != prevContentEnd || string.CompareOrdinal(xml, contentStart, xml, prevContentStart, contentEnd) != 0))
                    breaks.Add(firstRow + cur - 1);
                prevShape = head; prevContentStart = contentStart; prevContentEnd = contentEnd;
                // ss:Span counts extra repeats, so a row at 5 with span 2 covers 5 to 7 and
                // prevEnd becomes 7.
                cur += span;
                prevEnd = cur;
                rs = self ? gt + 1 : end;
            }
            return breaks;
        }

        /// <summary>Splits [<paramref name="a"/>,<paramref name="b"/>] at the breaks inside it, then joins neighbouring runs while the joined span stays within <paramref name="maxLines"/> lines; a run longer than that stands alone. Breaks at or below the current start or above <paramref name="b"/> are ignored.</summary>
        internal static List<(int lo, int hi)> Segments(int a, int b, IReadOnlyList<int> breaks, int maxLines)
        {
            var runs = new List<(int lo, int hi)>();
            int s = a;
            // Breaks are expected ascending; the first one above b ends the split.
            foreach (int brk in breaks) { if (brk <= s) continue; if (brk > b) break; runs.Add((s, brk - 1)); s = brk; }
            runs.Add((s, b));
            var segs = new List<(int, int)>();
            int? pending = null; int end = 0;
            foreach ((int lo, int hi) in runs)
                if (hi - lo + 1 > maxLines)
                {
                    if (pending.HasValue) { segs.Add((pending.Value, end)); pending = null; }
                    segs.Add((lo, hi));
                }
                else
                {
                    // Runs are joined only while the whole stretch from the pending start fits;
                    // for example with maxLines 10, runs 1-4 and 5-8 join, then 9-12 starts a new
                    // segment.
                    if (pending.HasValue && hi - pending.Value + 1 > maxLines) { segs.Add((pending.Value, end)); pending = null; }
                    if (!pending.HasValue) pending = lo;
                    end = hi;
                }
            if (pending.HasValue) segs.Add((pending.Value, end));
            return segs;
        }

        /// <summary>Removes the attribute <paramref name="name"/> from <paramref name="head"/> and returns its integer value, 0 when absent or malformed.</summary>
        private static int Attr(ref string head, string name)
        {
            int at = head.IndexOf(name + "=\"", StringComparison.Ordinal);
            if (at < 0) return 0;
            // The value starts after the name, the equals sign and the opening quote, hence the 2.
            int vs = at + name.Length + 2, vq = head.IndexOf('"', vs);
            if (vq < 0) return 0;
            int.TryParse(head.Substring(vs, vq - vs), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v);
            // The attribute is cut from the head even when its value does not parse, so both shape
            // comparison and the returned 0 ignore it.
            head = head.Remove(at, vq + 1 - at);
            return v;
        }
    }
}
