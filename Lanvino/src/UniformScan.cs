using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Break a range into blocks that each hold one thing.
    ///
    /// A block is halved until each half answers as uniform, so a uniform block
    /// costs a single probe. Blocks of SmallBlock cells or fewer are read cell
    /// by cell instead of being probed whole.
    ///
    /// This file touches no workbook and reads no cell; the callers own those.
    /// </summary>
    internal static class UniformScan
    {
        /// <summary>Answer for one block: one thing; more than one thing (cut it); or stop.</summary>
        internal enum Answer { Uniform, Mixed, Stop }

        /// <summary>Answer for rows r1..r2, cols c1..c2, with the block's value when it is uniform.</summary>
        internal delegate Answer Ask<T>(int r1, int c1, int r2, int c2, out T value);
        /// <summary>Asked first for every block that is visited; Uniform settles the block without halving it.</summary>
        internal delegate Answer Enter(int r1, int c1, int r2, int c2);
        /// <summary>
        /// Receives each block that answered Uniform, with the value its Ask returned.
        /// </summary>
        internal delegate void Found<T>(int r1, int c1, int r2, int c2, T value);
        /// <summary>The common value of r1..r2, c1..c2; null when the cells differ.</summary>
        internal delegate string Probe(int r1, int c1, int r2, int c2);
        /// <summary>
        /// The largest block that is read cell by cell rather than probed whole.
        /// </summary>
        internal const int SmallBlock = 16;

        /// <summary>
        /// Fill a one-based grid of values through <paramref name="probe"/>.
        ///
        /// Blocks larger than SmallBlock are probed whole and spread over their
        /// span when uniform; smaller blocks are read one cell at a time, and a
        /// cell that reads as null is stored as an empty string.
        ///
        /// Returns the number of probe calls made.
        /// </summary>
        internal static int Fill(string[,] grid, Probe probe)
        {
            // Dimension 0 is rows and dimension 1 is columns; the walk runs over one-based rows
            // 1..n and columns 1..m.
            int n = grid.GetLength(0), m = grid.GetLength(1);
            // An empty grid makes no probe and returns zero.
            if (n == 0 || m == 0) return 0;
            int reads = 0;
            // Small blocks answer Mixed without a probe, so Walk descends to them and Enter reads
            // them cell by cell; a block halves down to SmallBlock cells or fewer before Enter
            // takes it.
            Answer Ask(int r1, int c1, int r2, int c2, out string v)
            {
                v = null;
                if (SmallSpan(r1, c1, r2, c2)) return Answer.Mixed;
                reads++;
                v = probe(r1, c1, r2, c2);
                // A null probe means the cells differ, so the block is cut again; nothing is
                // written into the grid for it.
                if (v == null) return Answer.Mixed;
                for (int r = r1; r <= r2; r++)
                    for (int c = c1; c <= c2; c++)
                        grid[r - 1, c - 1] = v;
                return Answer.Uniform;
            }
            Answer Enter(int r1, int c1, int r2, int c2)
            {
                // Enter settles small blocks itself and leaves larger ones to Walk, which halves
                // them and probes the halves through Ask.
                if (!SmallSpan(r1, c1, r2, c2)) return Answer.Mixed;
                for (int r = r1; r <= r2; r++)
                    for (int c = c1; c <= c2; c++)
                    {
                        // one probe per cell; a cell that reads as null is stored empty
                        reads++;
                        // Grid indices are zero-based while probe coordinates are one-based, hence
                        // the minus one.
                        grid[r - 1, c - 1] = probe(r, c, r, c) ?? "";
                    }
                return Answer.Uniform;
            }
            // The first cut goes along the longer axis: a 100 by 4 range is cut into rows first.
            Walk<string>(1, 1, n, m, n >= m, Ask, null, Enter);
            return reads;
        }

        /// <summary>
        /// Visit a range block by block until each block is one thing, halving
        /// along <paramref name="rowsAxis"/> or along the other axis. When
        /// <paramref name="retryOtherAxis"/> is set and neither half is uniform,
        /// the whole is cut once along the other axis, and that cut is kept if
        /// either of its halves is uniform. While one half of a cut is uniform the
        /// halving stays on the same axis; otherwise it switches.
        /// <paramref name="firstHalfLarger"/> decides which half of an odd cut is
        /// the larger; both choices cover the whole range. Uniform blocks are
        /// passed to <paramref name="found"/>.
        /// Returns false once the callers answer Stop.
        /// </summary>
        internal static bool Walk<T>(int r1, int c1, int r2, int c2, bool rowsAxis,
            Ask<T> ask, Found<T> found = null, Enter enter = null,
            bool retryOtherAxis = false, bool firstHalfLarger = true)
        {
            var state = (ask, found, enter, retryOtherAxis, firstHalfLarger);
            if (enter != null)
            {
                // Enter runs before the block is cut, so it can settle or stop a block that would
                // otherwise be halved.
                Answer e = enter(r1, c1, r2, c2);
                if (e == Answer.Stop) return false;
                if (e == Answer.Uniform) return true;
            }
            // A single cell that Enter did not settle has nothing left to cut.
            if (r1 == r2 && c1 == c2) return true;
            // A block that is one row high cannot be cut along rows, so it is cut along columns; a
            // block one column wide is cut along rows. Together with the single-cell check above,
            // every cut yields two non-empty halves.
            if (rowsAxis && r1 == r2) rowsAxis = false;
            if (!rowsAxis && c1 == c2) rowsAxis = true;
            Halve(r1, c1, r2, c2, rowsAxis, firstHalfLarger,
                out (int a1, int aa1, int a2, int aa2) h1, out (int a1, int aa1, int a2, int aa2) h2);
            Answer a1 = ask(h1.a1, h1.aa1, h1.a2, h1.aa2, out T v1);
            Answer a2 = ask(h2.a1, h2.aa1, h2.a2, h2.aa2, out T v2);
            if (a1 == Answer.Stop || a2 == Answer.Stop) return false;
            // The retry needs more than one row or column along the other axis; otherwise the
            // other cut would hold an empty half.
            if (retryOtherAxis && a1 != Answer.Uniform && a2 != Answer.Uniform
                && (!rowsAxis ? r1 < r2 : c1 < c2))
            {
                Halve(r1, c1, r2, c2, !rowsAxis, firstHalfLarger,
                    out (int a1, int aa1, int a2, int aa2) o1, out (int a1, int aa1, int a2, int aa2) o2);
                Answer o11 = ask(o1.a1, o1.aa1, o1.a2, o1.aa2, out T u1);
                Answer o22 = ask(o2.a1, o2.aa1, o2.a2, o2.aa2, out T u2);
                if (o11 == Answer.Stop || o22 == Answer.Stop) return false;
                // When neither half of the other cut is uniform, it is dropped and the first cut
                // is kept, though its probes have already been made.
                if (o11 == Answer.Uniform || o22 == Answer.Uniform)
                    return Part(o1, o11, u1, !rowsAxis, ref state) && Part(o2, o22, u2, !rowsAxis, ref state);
            }
            // A uniform half keeps the next cut on this axis; two mixed halves switch it.
            bool halved = a1 == Answer.Uniform || a2 == Answer.Uniform ? rowsAxis : !rowsAxis;
            return Part(h1, a1, v1, halved, ref state) && Part(h2, a2, v2, halved, ref state);
        }

        private static void Halve(int r1, int c1, int r2, int c2, bool rowsAxis, bool firstHalfLarger,
            out (int, int, int, int) h1, out (int, int, int, int) h2)
        {
            if (rowsAxis)
            {
                // With r1=1 and r2=5 the larger first half gives m=3, so rows 1..3 and 4..5; the
                // other choice gives m=2, so rows 1..2 and 3..5. When the row count is even, both
                // choices give the same cut.
                int m = firstHalfLarger ? r1 + (r2 - r1) / 2 : r1 + (r2 - r1 + 1) / 2 - 1;
                h1 = (r1, c1, m, c2);
                h2 = (m + 1, c1, r2, c2);
            }
            else
            {
                int m = firstHalfLarger ? c1 + (c2 - c1) / 2 : c1 + (c2 - c1 + 1) / 2 - 1;
                h1 = (r1, c1, r2, m);
                h2 = (r1, m + 1, r2, c2);
            }
        }

        /// <summary>
        /// The product is taken as long, so that a range spanning a full sheet does not overflow
        /// int.
        /// </summary>
        internal static bool SmallSpan(int r1, int c1, int r2, int c2)
            => (long)(r2 - r1 + 1) * (c2 - c1 + 1) <= SmallBlock;

        private static bool Part<T>((int a1, int aa1, int a2, int aa2) h, Answer ans, T v, bool axis,
            ref (Ask<T> ask, Found<T> found, Enter enter, bool retryOtherAxis, bool firstHalfLarger) a)
        {
            // A half that is not uniform is walked again with the same callbacks; a Stop anywhere
            // returns false up the whole chain, and the && in Walk skips the second half.
            if (ans != Answer.Uniform)
                return Walk(h.a1, h.aa1, h.a2, h.aa2, axis, a.ask, a.found, a.enter, a.retryOtherAxis, a.firstHalfLarger);
            a.found?.Invoke(h.a1, h.aa1, h.a2, h.aa2, v);
            return true;
        }
    }
}
