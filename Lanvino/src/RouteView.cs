using System;
using System.Drawing;
using System.Globalization;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Routes and other place-onto-place links. Each hop is framed and numbered on its own cell or, when that cell is off
/// screen, pinned at the edge; hidden and unplaced hops get a label, and the links join them. The answer's pill sits
/// beside the aim cell.
/// </summary>
internal static class RouteView
{
    internal const string Slot = "route";

    /// <summary>Stacking order of the route overlay among the standalone slots.</summary>
    private const int SlotZ = 60;
    private const string EventsName = "Route";
    private static bool _closing;
    private static RouteAnswer? _a;
    private static Lanvino.DismissHooks? _hooks;

    internal static void Show(RouteAnswer a)
    {
        try
        {
            _a = a;
            _closing = false;
            // A non-empty result is a failure; one starting "n/a: " is an abstention and clears
            // quietly, without the problem message.
            var drawn = OverlayHost.ShowStandalone(Slot, SlotZ, frame => Build(frame), true);
            if (drawn.Length > 0 && !drawn.StartsWith("n/a: ", StringComparison.Ordinal))
            {
                // Clearing here drops the answer and any watch, so a later sheet switch does not
                // try again.
                Clear();
                TraceFollow.Say("cymelor: route - " + a.Pill() + ", but it could not be drawn: " + drawn, false, TraceFollow.Part.Problem);
                return;
            }
            if (drawn.Length > 0) { Clear(); return; }
            (_hooks ??= new DismissHooks(OnEsc)).Start();
            Watch();
            TraceFollow.Say(a.Sentence(), false,
                a is { Found: true, Tag: "parsed" } ? TraceFollow.Part.Preceding : TraceFollow.Part.Problem);
        }
        catch (Exception ex)
        {
            Log.Error("Route could not be drawn", ex);
            Clear();
        }
    }

    internal static void Clear()
    {
        _a = null;
        _closing = false;
        Unwatch();
        try { OverlayHost.HideStandalone(Slot); } catch { }
        _hooks?.Stop();
    }

    /// <summary>Whether the sheet- and workbook-switch handlers are attached. <c>Refresh</c> and <c>Build</c> decline to draw on any other sheet or book.</summary>
    private static bool Watching => ExcelEvents.Has(EventsName);

    private static void Watch()
    {
        if (Watching) return;
        try
        {
            ExcelEvents.SheetActivate.Add(EventOrder.Navigation, EventsName, _ => Refresh());
            ExcelEvents.WorkbookActivate.Add(EventOrder.Navigation, EventsName, _ => Refresh());
        }
        catch (Exception ex)
        {
            Log.Info($"Route: sheet-switch watch not attached ({ex.GetType().Name})");
            // A half-attached watch is removed so Watching never reports true with only one
            // handler in place.
            Unwatch();
        }
    }

    private static void Unwatch() => ExcelEvents.Remove(EventsName);

    /// <summary>Draws again after a sheet or workbook switch; the draw itself declines on any sheet or book other than the route's.</summary>
    private static void Refresh()
    {
        // Refresh can run after Esc set _closing but before the queued Clear; drawing then would
        // bring back an overlay the user dismissed.
        if (_a == null || _closing) return;
        try { OverlayHost.ShowStandalone(Slot, SlotZ, frame => Build(frame), true); }
        catch (Exception ex) { Log.Info($"Route: redraw after a sheet switch failed ({ex.GetType().Name})"); }
    }

    /// <summary>Add-in shutdown: clears the route and disposes the dismiss hooks.</summary>
    internal static void Shutdown()
    {
        Clear();
        _hooks?.Dispose();
        _hooks = null;
    }

    /// <summary>Esc: hides the overlay at once and clears the rest as a macro; the closing flag keeps Refresh from
    /// drawing again in between.</summary>
    private static void OnEsc()
    {
        if (_a == null || _closing) return;
        _closing = true;
        try { OverlayHost.HideStandalone(Slot); } catch { }
        // Clear touches Excel event handlers, so it runs as a macro; if queueing fails it runs at
        // once.
        try { ExcelAsyncUtil.QueueAsMacro(Clear); } catch { Clear(); }
    }

    /// <summary>Sheet names compare without regard to case, as Excel's do.</summary>
    private static bool SameSheet(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Builds the route's scene for the grid in view, or abstains.</summary>
    private static OverlayScene? Build(GridFrame frame)
    {
        // Read once into a local so a Clear during the build cannot null the answer midway.
        var a = _a;
        if (a == null) { OverlayKit.Abstain(EventsName, frame, "no route is open"); return null; }
        if (!frame.Usable) { OverlayKit.Abstain(EventsName, frame, "no usable grid on screen: " + frame.Note); return null; }
        if (!SameSheet(frame.Sheet, a.FromSheet)) { OverlayKit.Abstain(EventsName, frame, "the route is on sheet '" + a.FromSheet + "'; it draws again when that sheet is shown"); return null; }
        string? currentBook;
        // A null book name, when the sheet has no workbook parent, skips the workbook check rather
        // than abstaining.
        try { currentBook = (frame.Ws?.Parent as Excel.Workbook)?.Name; }
        catch (Exception ex) { OverlayKit.Abstain(EventsName, frame, "the workbook's name could not be read (" + ex.GetType().Name + ": " + NameDelete.FirstLine(ex.Message) + "), so the route cannot be told from another book's"); return null; }
        // The route belongs to one workbook; a sheet of the same name in another book is not it.
        if (currentBook != null && !string.Equals(currentBook, a.Book, StringComparison.OrdinalIgnoreCase)) { OverlayKit.Abstain(EventsName, frame, "the route is in workbook '" + a.Book + "'; it draws again when that book is shown"); return null; }

        // Label sizes follow the display's DPI; frame and link widths also follow the zoom.
        var ppd = (float)frame.Dpi / 96f;
        var textPx = 12f * ppd;
        var emPx = 10.5f * ppd;
        // At 144 DPI and 150% zoom, ppd is 1.5 and scale is 2.25.
        var scale = ppd * (float)(frame.Zoom / 100.0);

        var cells = frame.Cells;
        var route = a.Route;
        var n = route.Count;
        var sc = new OverlayScene();
        OffGridReader? far = null;
        var farTried = false;
        // The far geometry is read at most once per build, and only if some hop or part needs it;
        // a null result is remembered too.
        OffGridReader? Far() { if (!farTried) { farTried = true; far = OverlayKit.FarGeometry(frame); } return far; }
        var hidden = new OverlayKit.Shapes(frame, Far);

        // No route (or none found): the start cell in grey with the answer's pill beside it.
        if (!a.Found || n == 0)
        {
            // An opaque answer or a spent budget gets the darker orange so it reads as a stop
            // rather than an absence.
            var askColour = a.Tag == "opaque" || a.BudgetHit ? Color.FromArgb(176, 90, 0) : Grey;
            var placedAsk = false;
            foreach (var p in hidden.Cell(StartRow(a), StartCol(a)))
            {
                OverlayKit.Frame(sc, p, Grey, 2 * scale, null, true);
                if (!p.OnScreen || placedAsk) continue;
                placedAsk = true;
                var r = p.Whole;
                OverlayKit.LabelOrPin(sc, p.Clip, new PointF(r.Right + 6 * ppd, r.Top + r.Height / 2f), a.Pill(), Color.White, askColour, LabelAnchor.Right, textPx, false);
            }
            // With the start cell nowhere on screen, the pill goes in the top-left of the cell
            // area, pinned.
            if (!placedAsk) sc.Label(new PointF(cells.L + 12 * ppd, cells.T + 14 * ppd), a.Pill(), Color.White, Grey, LabelAnchor.Right, textPx, false).PinFrom(sc.Items.Count - 1);
            hidden.Finish(sc, EventsName);
            return sc;
        }

        var pt = new PointF?[n];      // screen points, where known
        var site = new PointF?[n];    // where an off-screen cell lies, read from the far geometry
        var kind = new PlaceKind?[n];
        var place = new Placement?[n];
        var off = new bool[n];
        var linksDropped = 0;
        var linksUnder = 0;

        // Numbers always count from the route's start: with n = 5 and Reversed, index 0 is hop 5.
        int HopNumber(int i) => a.Reversed ? n - i : i + 1;

        // Links to an off-screen hop end at the cell's own sheet place, not at its edge pin.
        PointF? Anchor(int k) => kind[k] == PlaceKind.OffScreen ? site[k] : pt[k];

        // The pane (clipped to the cells) that shows an off-screen hop's place, if that place lies in the cell area.
        OverlayRect? PaneOf(int k)
        {
            if (kind[k] != PlaceKind.OffScreen || site[k] is not { } at || !cells.Contains(at.X, at.Y)) return null;
            foreach (var pane in frame.Panes)
            {
                var clip = pane.Clip.Intersect(cells);
                if (!clip.IsEmpty && clip.Contains(at.X, at.Y)) return clip;
            }
            return null;
        }

        for (var k = 0; k < n; k++)
        {
            var s = route[k];
            // Hops on other sheets keep no kind and no point; Spread places them and they are
            // drawn as unplaced labels.
            if (!SameSheet(s.Sheet, frame.Sheet)) continue;   // not on the sheet in view
            var p = OverlayGeometry.Place(frame, s.Row, s.Col, true);
            place[k] = p;
            kind[k] = p.Kind;
            if (p.Kind == PlaceKind.Visible) pt[k] = new PointF(p.Rect.CX, p.Rect.CY);
            else if (p.Kind == PlaceKind.OffScreen)
            {
                pt[k] = new PointF(p.X, p.Y);
                off[k] = true;
                // The cell's own place on the sheet, for the link's end.
                var reader = Far();
                if (reader != null && reader.Rect(s.Row, s.Col, s.Row, s.Col, out var box))
                    site[k] = new PointF(box.Left + box.Width / 2f, box.Top + box.Height / 2f);
            }
            else if (p.Kind == PlaceKind.Hidden)
            {
                // A cell hidden in a row or column is placed where it lies, when that is known.
                if (p.X != 0 || p.Y != 0) pt[k] = new PointF(p.X, p.Y);
            }
        }

        // Keeps a label's centre 60 and 14 device-independent units inside the left/right and
        // top/bottom edges so the label stays in view.
        PointF ClampToCells(PointF q) => new(Math.Max(cells.L + 60 * ppd, Math.Min(cells.R - 60 * ppd, q.X)), Math.Max(cells.T + 14 * ppd, Math.Min(cells.B - 14 * ppd, q.Y)));

        void Spread()
        {
            // Each run of unplaced hops is laid out between its placed neighbours, away from a
            // single neighbour toward the centre, or stacked at the top left.
            int i = 0, j;
            while (i < n)                         // an unplaced run
            {
                if (pt[i] != null) { i++; continue; }
                for (j = i; j < n && pt[j] == null; j++) { }
                var before = i - 1; var after = j < n ? j : -1; var run = j - i;
                // A run is pinned only when every placed neighbour it has is itself pinned, so it
                // moves with the pins rather than the grid.
                var tight = (before < 0 || off[before]) && (after < 0 || off[after]);
                for (var t = 0; t < run; t++)
                {
                    PointF q;
                    // Interpolated evenly and lifted 26 units: a run of 2 sits at one third and
                    // two thirds of the way.
                    if (before >= 0 && after >= 0) { var u = (t + 1f) / (run + 1); q = new PointF(pt[before]!.Value.X + ((pt[after]!.Value.X - pt[before]!.Value.X) * u), pt[before]!.Value.Y + ((pt[after]!.Value.Y - pt[before]!.Value.Y) * u) - 26 * ppd); }
                    else if (before >= 0 || after >= 0) { var e = pt[before >= 0 ? before : after]!.Value; var dx = cells.CX - e.X; var dy = cells.CY - e.Y; var dd = (float)Math.Max(1, Math.Sqrt((dx * dx) + (dy * dy))); var step = 84 * ppd * (t + 1); q = new PointF(e.X + (dx / dd * step), e.Y + (dy / dd * step)); }
                    else q = new PointF(cells.L + 90 * ppd, cells.T + (22 + (30 * t)) * ppd);
                    pt[i + t] = ClampToCells(q);
                    off[i + t] = tight;
                }
                i = j;
            }
        }

        Spread();

        // With one pane the link may run far outside the cells; with split panes it stops just
        // past the link's width so it does not cross into the next pane.
        var leg = frame.Panes.Count == 1 ? cells.Inflate(516096) : cells.Inflate((int)Math.Ceiling((2.25f * ppd * 4) + 12));
        var exit = new PointF?[n]; var exitOut = new bool[n];
        for (var k = 1; k < n; k++)
        {
            // A link is dropped when either end has no known place; with the far geometry unread,
            // an off-screen hop has none.
            var p = Anchor(k - 1); if (p is null) { linksDropped++; continue; }
            var q = Anchor(k); if (q is null) { linksDropped++; continue; }
            var density = route[k].Via == "range" ? Ink.Dashed : Ink.Solid;
            // For a reversed route the curve runs from the later hop back, so the arc bows to the
            // same side as the route reads.
            var ends = a.Reversed ? (q.Value, p.Value) : (p.Value, q.Value);
            var path = OverlayBezier.Arc(ends.Item1, ends.Item2, 0.12f);
            var drawn = Link(sc, path, leg, Orange, density, 2.25f * scale, (PaneOf(k - 1), PaneOf(k)));
            // Counted only when an off-screen end's pane hid the whole curve, for the rate-limited
            // log below.
            if (!drawn && (PaneOf(k - 1) is not null || PaneOf(k) is not null)) linksUnder++;
            foreach (var (f, other) in new[] { (k - 1, k), (k, k - 1) })
            {
                if (kind[f] != PlaceKind.OffScreen) continue;
                var same = kind[other] == PlaceKind.Visible;      // a link back to a visible cell wins over one to another off-screen cell
                // The first link found sets the exit; a later link to a visible cell may replace
                // one to an off-screen cell, but not the other way round.
                if (exit[f] is null || (!exitOut[f] && same))
                {
                    // Where the curve enters the cell area on its way from this end.
                    if ((a.Reversed ? f == k - 1 : f == k) is var e && Exit(path, cells, e, (PaneOf(k - 1), PaneOf(k))) is { } m) { exit[f] = m; exitOut[f] = same; }
                }
            }
        }
        if (linksDropped > 0) OverlayHost.LogRated("route|link|" + frame.Sheet, k => $"Route: {linksDropped} link(s) to an off-screen hop left out on '{frame.Sheet}' - its place on the sheet could not be read exactly (#{k})");
        if (linksUnder > 0) OverlayHost.LogRated("route|under|" + frame.Sheet, k => $"Route: {linksUnder} link(s) not drawn on '{frame.Sheet}' - all of the curve lies over the pane hiding its off-screen hop, which shows other cells (#{k})");

        // The hops: numbered frames on screen, pins for off-screen ones, labels for hidden and unplaced ones.
        for (var k = 0; k < n; k++)
        {
            // Spread leaves no hop without a point, so this never reads null.
            var p = pt[k]!.Value;
            var nn = HopNumber(k);
            var first = sc.Items.Count;
            var edge = k == 0 || k == n - 1;
            if (kind[k] == PlaceKind.Visible)
            {
                foreach (var part in hidden.Cell(route[k].Row, route[k].Col))
                    OverlayKit.Frame(sc, part, Orange, (edge ? 3 : 2) * scale, Color.FromArgb(edge ? 46 : 28, Orange), false);
                sc.Label(new PointF(place[k]!.Value.Rect.L, place[k]!.Value.Rect.T), nn.ToString(CultureInfo.CurrentCulture), Color.White, Orange, LabelAnchor.Centre, emPx, false);
            }
            else if (kind[k] == PlaceKind.OffScreen)
            {
                foreach (var part in hidden.Cell(route[k].Row, route[k].Col))
                {
                    OverlayKit.Frame(sc, part, Orange, (edge ? 3 : 2) * scale, Color.FromArgb(edge ? 46 : 28, Orange), false);
                    if (part.Full is { } full) sc.Label(new PointF(full.Left, full.Top), nn.ToString(CultureInfo.CurrentCulture), Color.White, Orange, LabelAnchor.Centre, emPx, false);
                }
                // Restarting here keeps the frames and numbers on the grid out of the pin group
                // below.
                first = sc.Items.Count;   // the pin and the hop's own pill are one object
                if (exit[k] is { } q)     // the point where the link enters the cell area
                {
                    p = q;
                    // The headline below anchors to the aim's point, so it follows the pin to
                    // where the link enters.
                    pt[k] = p;            // the headline below reads pt[k]
                }
                OverlayKit.LabelOrPin(sc, cells, p, $"{nn}  {place[k]!.Value.Arrow} {route[k].Cell}", Color.White, Orange, LabelAnchor.Centre, emPx, true);
            }
            else if (kind[k] == PlaceKind.Hidden)
            {
                sc.Label(p, $"{nn}  hidden {route[k].Cell}", Color.White, Grey, LabelAnchor.Centre, emPx, false);
            }
            else
            {
                sc.Label(p, $"{nn}  -> {route[k].At}", Color.White, Navy, LabelAnchor.Centre, emPx, false);
            }
            // Visible hops are never pinned; other hops are pinned only when off-screen or in a
            // run Spread marked as pinned.
            if (kind[k] != PlaceKind.Visible && off[k]) sc.PinFrom(first);
        }

        // The headline, where the aim cell is and outward from it; pinned when that is off screen or a spread
        var ends2per = a.Reversed ? 0 : n - 1;
        var aim = pt[ends2per]!.Value;
        var standX = kind[ends2per] == PlaceKind.Visible ? place[ends2per]!.Value.Rect.R + (8 * ppd) : aim.X + (20 * ppd);
        var standY = kind[ends2per] == PlaceKind.Visible ? place[ends2per]!.Value.Rect.CY : aim.Y + (22 * ppd);
        var stand = new PointF(Math.Min(cells.R - 6 * ppd, standX), Math.Max(cells.T + 12 * ppd, Math.Min(cells.B - 12 * ppd, standY)));
        var side = stand.X + (220 * ppd) > cells.R ? LabelAnchor.Left : LabelAnchor.Right;
        var beside = kind[ends2per] == PlaceKind.Visible && side == LabelAnchor.Left;
        if (beside) stand = new PointF(place[ends2per]!.Value.Rect.L - (8 * ppd), stand.Y);   // left-anchored: the pill's own right end at the box's left edge, so the box is read first and the pill second
        // Clamping moved the pill off its natural spot, so it follows the screen rather than the
        // cell.
        var pinned = stand.Y != standY || (!beside && stand.X != standX);
        sc.Label(stand, a.Pill(), Color.White, a.Tag == "parsed" ? Orange : Color.FromArgb(176, 90, 0), side, textPx, false);
        if (pinned || kind[ends2per] != PlaceKind.Visible && off[ends2per]) sc.PinFrom(sc.Items.Count - 1);
        hidden.Finish(sc, EventsName);
        return sc;
    }

    // A link never ends on a pin: from the off-screen end the curve is walked to where it crosses into the cell area
    // (outside the panes that show the hop's place), and that point is returned.
    private static PointF? Exit(OverlayBezier path, OverlayRect cells, bool hopAtEnd, (OverlayRect? A, OverlayRect? B) holes)
    {
        // 256 samples find the last point inside; 24 halvings then narrow the crossing to well
        // under a pixel on any curve.
        const int steps = 256;
        float U(int i) => hopAtEnd ? i / (float)steps : 1 - i / (float)steps;
        bool In(float u) { var q = path.At(u); return cells.Contains(q.X, q.Y) && !InHole(holes, q); }
        var last = -1;
        for (var i = 0; i <= steps; i++)
            if (In(U(i))) last = i;
        // The crossing is between sample last and last + 1, which needs last below steps.
        if (last < 0 || last == steps) return null;   // never in, or already in at the pinned end
        float lo = U(last), hi = U(last + 1);
        for (var s = 0; s < 24; s++)  // the crossing lies between lo (in) and hi (out)
        {
            var u = (lo + hi) / 2;
            if (In(u)) lo = u; else hi = u;
        }
        return path.At(lo);
    }

    // Only the part of the curve inside the window and outside the holes is drawn; a curve with no such part is not drawn at all.
    private static bool Link(OverlayScene sc, OverlayBezier arc, OverlayRect cells, Color c, Ink ink, float width, (OverlayRect? A, OverlayRect? B) holes)
    {
        const int steps = 256;
        int first = -1, last = -1;
        for (var i = 0; i <= steps; i++)
        {
            var q = arc.At(i / (float)steps);
            if (cells.Contains(q.X, q.Y) && !InHole(holes, q)) { if (first < 0) first = i; last = i; }
        }
        if (first < 0) return false;
        // One sample is kept on each side so the cut curve reaches the edge instead of stopping
        // short of it.
        var u0 = Math.Max(0, (first - 1) / (double)steps);
        var u1 = Math.Min(1, (last + 1) / (double)steps);
        var whole = u0 <= 0 && u1 >= 1;
        // The end mark is drawn only when the curve reaches its far end at u = 1.
        sc.Curve(whole ? arc : arc.Sub(u0, u1), c, ink, width, u1 >= 1, null, false);
        return true;
    }

    private static bool InHole((OverlayRect? A, OverlayRect? B) holes, PointF q) => (holes.A is { } r && r.Contains(q.X, q.Y)) || (holes.B is { } s && s.Contains(q.X, q.Y));

    /// <summary>The cell the question started from.</summary>
    static int StartRow(RouteAnswer a) => a.FromRow;
    static int StartCol(RouteAnswer a) => a.FromCol;

    static readonly Color Orange = Color.FromArgb(253, 81, 8);
    static readonly Color Navy = Color.FromArgb(31, 42, 68);
    static readonly Color Grey = Color.FromArgb(89, 89, 89);
}
