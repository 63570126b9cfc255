using System;
using System.Drawing;
using System.Linq;

namespace Lanvino;

internal static partial class SmartAnchor
{
    /// <summary>
    /// The offer's outline: every range a lock anchors framed on its own cells (a fill's whole
    /// band, dashed), and the pill below the offer's cell, or below the first outline on screen.
    /// </summary>
    private static OverlayScene? Scene(GridFrame frame, Rec rec)
    {
        if (!frame.Usable) { OverlayKit.Abstain(Label, frame, "no usable grid on screen: " + frame.Note); return null; }
        // Sheet names compare without regard to case, as Excel's do.
        bool Here(string sheet) => string.Equals(sheet, frame.Sheet, StringComparison.OrdinalIgnoreCase);
        if (!Here(rec.SheetName)) { OverlayKit.Abstain(Label, frame, "the offer belongs to sheet '" + rec.SheetName + "'"); return null; }
        var sc = new OverlayScene { CutsAtFrozen = true };
        OffGridReader? far = null;
        var farTried = false;
        var hidden = new OverlayKit.Shapes(frame, () => { if (!farTried) { farTried = true; far = OverlayKit.FarGeometry(frame); } return far; });

        float Px(float dip) => dip * (float)frame.Dpi / 96f;
        var width = Px(1.5f) * (float)(frame.Zoom / 100.0);
        OverlayKit.PanePart? first = null;
        void Outline(int r1, int c1, int r2, int c2, bool dashed)
        {
            foreach (var p in hidden.Range(r1, c1, r2, c2))
            {
                OverlayKit.Frame(sc, p, Ink, width, Color.FromArgb(24, Ink), dashed);
                if (p.OnScreen) first ??= p;
            }
        }
        // A lock whose range the engine did not place (0,0,0,0) or that sits on another sheet is
        // named in the toast only.
        foreach (var l in rec.Locks.Where(l => l.R1 > 0 && l.C1 > 0 && (l.Sheet.Length == 0 || Here(l.Sheet))))
            Outline(l.R1, l.C1, l.R2, l.C2, false);
        if (rec.Fill is { } fill) Outline(fill.R1, fill.C1, fill.R2, fill.C2, true);

        var home = hidden.Cell(rec.Row, rec.Col).FirstOrDefault(p => p.OnScreen) ?? first;
        if (home is null) { OverlayKit.Abstain(Label, frame, "neither the offer's cell nor a range it locks is on screen"); return null; }
        var r = home.Whole;
        OverlayKit.LabelOrPin(sc, home.Clip, new PointF(r.Left + r.Width / 2f, r.Bottom + Px(3)), rec.Pill, Color.White, Ink, LabelAnchor.Below, Px(11), false);
        hidden.Finish(sc, Label);
        return sc;
    }
}
