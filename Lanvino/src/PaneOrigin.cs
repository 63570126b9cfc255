/*
 * Finds a pane's first cell in pixels by summing the sheet's row sizes above it and column sizes
 * to its left.
 */
using System;

namespace Lanvino
{
    // A pane's first cell in pixels from the sheet origin, summed from the size record.
    internal static class PaneOrigin
    {
        internal static bool Px(GridFrame f, int row, int col, out long x, out long y)
        {
            x = y = 0;
            if (f.Ws == null || f.Scale <= 0) return false;
            try
            {
                var sizes = SheetSizes.For(f);
                sizes.OpenWindow(15);
                // Rows are summed first; if that fails, columns are not summed and x stays 0.
                return sizes.Px(true, 1, row - 1, f.Scale, out y) && sizes.Px(false, 1, col - 1, f.Scale, out x);
            }
            catch (Exception ex)
            {
                // Exceptions are logged under a key per exception type and reported as false.
                OverlayHost.LogRated("pane-origin|" + ex.GetType().Name,
                    n => $"Overlay geometry: the pane origin could not be summed ({ex.GetType().Name}) (#{n})");
                return false;
            }
        }
    }
}
