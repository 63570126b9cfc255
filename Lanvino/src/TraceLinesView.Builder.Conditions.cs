using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Lanvino
{
    internal sealed partial class TraceLinesView
    {
        private sealed partial class Builder
        {
            /// <summary>
            /// The panel: one pill per line, stacked down from the view's top-left corner clear of the obstacles
            /// (the Hover Card among them), then the edge labels moved clear of it. Returns how many lines did
            /// not fit, placing nothing; folding puts those in one last pill instead.
            /// </summary>
            private long StackLines(List<(string Text, Color Colour, long Count, string Jump, PeekRef Peek, string Reveal)> lines, RectangleF? keepOut, bool fold)
            {
                float gap = 3f * _ui, x = _labelClient.L + 4f * _ui, y = _labelClient.T + 12f * _ui;
                var grey = Color.FromArgb(SpreadMax, SpreadMax, SpreadMax);
                // A pill at the next free height; null when the view has no room left below.
                Label Pill(string text, Color colour)
                {
                    while (true)
                    {
                        var l = FitLabel(new PointF(x, y), LabelAnchor.Right, text, colour);
                        if (l.Pinned) return null;
                        var hit = _obstacles.Where(o => Overlaps(o, l.Bounds)).Select(o => o.Bottom).DefaultIfEmpty(float.NaN).Max();
                        if (float.IsNaN(hit)) { y = l.Bounds.Bottom + gap + l.Bounds.Height / 2; return l; }
                        y = Math.Max(y + 1, hit + gap + l.Bounds.Height / 2);
                    }
                }
                var placed = new List<Label>();
                long rest = 0;
                foreach (var (text, colour, count, jump, peek, reveal) in lines)
                {
                    var l = rest == 0 ? Pill(text, colour) : null;
                    if (l == null) { rest += Math.Max(1, count); continue; }
                    l.Jump = jump; l.Peek = peek; l.Reveal = reveal;
                    placed.Add(l);
                }
                if (rest > 0 && !fold) return rest;
                if (rest > 0)
                {
                    // The omission notice takes the place of the last pills until it fits.
                    Label note = null;
                    while (note == null && placed.Count > 0)
                    {
                        rest += Math.Max(1, lines[placed.Count - 1].Count);
                        y = placed[placed.Count - 1].At.Y;
                        placed.RemoveAt(placed.Count - 1);
                        note = Pill($"+{rest:N0} more - no room", grey);
                    }
                    if (note == null) _stackBlocked += (int)Math.Min(int.MaxValue, rest);
                    else placed.Add(note);
                }
                _scene.Labels.AddRange(placed);
                foreach (var edge in _stubLabels.Concat(_asleepLabels))
                {
                    if (FitEdge(edge, gap) is { } l) _scene.Labels.Add(l);
                    else _labelMore++;
                }
                if (_labelMore > 0)
                {
                    if (Pill($"+{_labelMore} label{(_labelMore == 1 ? "" : "s")} - no room", grey) is { } more) _scene.Labels.Add(more);
                    else _stackBlocked++;
                }
                return rest;
            }

            /// <summary>
            /// The condition answers, evaluated in one batch: each comparison of the formula, up to CmpCap,
            /// met, not met or another value, laid beside the first cell it tests that shows.
            /// </summary>
            internal void Conditions()
            {
                var all = _refSlots.Comparisons;
                if (!_show.Conditions || Evaluate == null || all.Count == 0 || _precRefused != null) return;
                var tests = all.Take(CmpCap).ToList();
                _cmpMore = all.Count - tests.Count;
                var a1 = CellGeometry.A1(_s.Row, _s.Col, _s.Row, _s.Col);
                var answers = Evaluate(tests.Select(c => new Evaluator.EvalItem
                { Sheet = c.EvalSheet ?? _s.Sheet, Expr = c.Text, HomeSheet = _s.Sheet, HomeA1 = a1, HomeRow = _s.Row, HomeCol = _s.Col, Token = c.Token }).ToList());
                if (answers == null) { _notes.Add("conditions not checked - the selection moved on"); return; }
                for (int i = 0; i < tests.Count; i++)
                {
                    var c = tests[i];
                    var got = i < answers.Length ? answers[i] : null;
                    if (got == null || got.StartsWith("unevaluated", StringComparison.Ordinal))
                    {
                        _cmpAbstain++;
                        var why = got == null || got.Length <= 13 ? "no answer" : got.Substring(13).TrimEnd(')');
                        if (!_cmpReasons.Contains(why)) _cmpReasons.Add(why);
                        continue;
                    }
                    var state = got == "TRUE" ? "met" : got == "FALSE" ? "not met" : "other";
                    if (state == "met") _cmpMet++; else if (state == "not met") _cmpNotMet++; else _cmpOther++;
                    if (c.Volatile) _cmpVolatile++;
                    // The box stands beside the first shown cell the comparison reads, else beside the selected cell.
                    var at = _scene.TargetRect.IsEmpty ? new PointF(_labelClient.R - 4f * _ui, _labelClient.T + 12f * _ui)
                        : new PointF(_scene.TargetRect.R, _scene.TargetRect.CY);
                    foreach (var n in _precNodes)
                        if (n.Tokens.Any(t => t.StartsWith(c.Token + ".", StringComparison.Ordinal)) && TryPlace(n.R1, n.C2, out var pl) && pl.Kind == PlaceKind.Visible)
                        { at = new PointF(pl.Clipped.R, pl.Clipped.CY); break; }
                    _cmps.Add(new CmpBox { Expr = Trim(c.Text, 48), Result = Trim(got, 32), State = state, Bounds = new RectangleF(at, SizeF.Empty) });
                }
            }

            /// <summary>Lays each condition box at its anchor, stepping down past labels, obstacles and the boxes before it.</summary>
            private void LayoutConditions()
            {
                float pad = 3f * _ui;
                foreach (var cm in _cmps)
                {
                    var m = OverlayScene.Measure(cm.Expr + " = " + cm.Result, CmpText * _ui);
                    var at = cm.Bounds.Location;
                    RectangleF r = default;
                    int step = 0;
                    for (; step < 8; step++)
                    {
                        r = new RectangleF(at.X + pad, at.Y - m.Height / 2 - pad + step * (m.Height + 3 * pad), m.Width + 2 * pad, m.Height + 2 * pad);
                        if (Fits(r, _labelClient) && !_scene.Labels.Any(l => Overlaps(l.Bounds, r)) && !_obstacles.Any(o => Overlaps(o, r))
                            && !_scene.Cmps.Any(o => Overlaps(o.Bounds, r))) break;
                    }
                    if (step == 8) { _cmpNoRoom++; continue; }
                    cm.Bounds = r;
                    cm.Pinned = step > 0;
                    _scene.Cmps.Add(cm);
                    _obstacles.Add(r);
                }
            }
        }
    }
}
