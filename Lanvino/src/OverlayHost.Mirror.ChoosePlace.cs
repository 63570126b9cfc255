/*
 * Chooses where a captured settle sits among Excel's recorded grid positions and then either draws
 * the scroll mirror there, reports why it isn't drawn, re-seeds the reference, asks for another
 * pass with the next record, or ends the mirror. ChooseAndDraw scores the settle's own record,
 * earlier records, the next record and the next burst against the header strips with FitAt and
 * ToSettle, and the strongest candidate is accepted. Accept then moves the engagement's reference
 * position and copies the current strip buffers into the reference buffers. ProbeShift and
 * ViewportNow only serve the last-resort check for a grid shift that no record explains. The
 * static lists (Cands, Hs, Places, Labels, Pairs, Older, RowMemo) are shared scratch state, so
 * each one is cleared before it is refilled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using static Lanvino.LanvinoNative;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        // ============================================================== Mirror
        private static partial class Mirror
        {
            /// <summary>Draws the mirror for one captured settle.</summary>
            private static void ChooseAndDraw(Engagement eng, EtwResult r, long qpc, (double sx, double sy, double w, long qpc)? next, bool nextTried)
            {
                var stats = eng.Stats;
                Arming arm = eng.Arm;
                // With no own record, ox and oy are NaN so they never match a label within 0.5 px
                // further down.
                double ox = r.Placed ? r.Sx : double.NaN;
                double oy = r.Placed ? r.Sy : double.NaN;
                string ownKind = r.Placed && r.Fate == EtwFate.Held ? "held" : "etw";
                // A missing reference or unreadable strips stops the frame before any scoring,
                // because every FitAt call below compares against the strips that ReadStrips
                // fills.
                if (!eng.RefOk || !ReadStrips(arm, _newest, _newestX, _newestY)) {
                    _pictureUnread++;
                    NotDrawn(eng, r, qpc, "the header strips could not be read", r.Why, "unread", double.NaN, double.NaN);
                    return;
                }
                // The start timestamp feeds the millisecond figures appended to the notes of the
                // frames that are drawn.
                long t0 = Stopwatch.GetTimestamp();
                // When nextTried is true this is a repeat pass over the same settle, so it isn't
                // counted a second time.
                if (!nextTried) _pictureChecked++;
                var seed = r.Seed;
                RowCheckBegin(eng, seed, r);
                Cands.Clear();
                seed.Earlier(r, CandidateMs, Cands);
                Hs.Clear();
                RowMemo.Clear();
                NoteHeader(eng.Sh);
                // A record with a positive width gets its own header value from HeaderFor, and
                // otherwise the engagement's Sh is used. The same rule is repeated for every place
                // scored below.
                double ownH = r.EtwW > 0 ? HeaderFor(r.EtwW) : eng.Sh;
                NoteHeader(ownH);
                // Each record that will be scored has its header value passed through NoteHeader,
                // including the own record and the next burst. The Hs list built this way is later
                // used by the width check in the probe.
                foreach (var (_, _, candW) in Cands) {
                    if (candW > 0) NoteHeader(HeaderFor(candW));
                }
                if (next.HasValue && next.Value.w > 0) NoteHeader(HeaderFor(next.Value.w));
                // NextBurst is only consulted when a next record exists. Its entries are read from
                // index 1 on, because the next record itself is handled through the next
                // parameter.
                int burst = next.HasValue ? NextBurst.Count : 0;
                for (int i = 1; i < burst; i++) {
                    if (NextBurst[i].Item3 > 0) NoteHeader(HeaderFor(NextBurst[i].Item3));
                }

                (double mad, double rows, double cols, bool far, double hx) ownFit = r.Placed
                    ? FitAt(ox, oy, ownH)
                    : (double.PositiveInfinity, double.NaN, double.NaN, true, ownH);
                (double mad, double rows, double cols, bool far) own = ToSettle(ownFit);
                string note = r.Placed
                    ? FormattableString.Invariant($"own {oy:0.##}/{ox:0.##} {own.rows:0.##}/{own.cols:0.##}")
                    : "no own record";
                // The growths are only written when Hs holds more than one value. For example,
                // values 0 and 12 give "header growths 0/+12".
                if (Hs.Count > 1) {
                    string growths = string.Join("/", Hs.Select(h => h.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture)));
                    note += FormattableString.Invariant($"; header growths {growths}");
                }

                // Places is ordered own first, then earlier records, the next record and the
                // burst. When the settle is held, the own record is therefore at index 0, which
                // the ownLabel test relies on.
                Places.Clear();
                if (r.Placed) Places.Add((ox, oy, r.EtwW, ownKind));
                foreach (var (candX, candY, candW) in Cands) Places.Add((candX, candY, candW, "earlier"));
                if (next.HasValue) {
                    var nextRec = next.Value;
                    Places.Add((nextRec.sx, nextRec.sy, nextRec.w, "next"));
                }
                for (int i = 1; i < burst; i++) {
                    Places.Add((NextBurst[i].Item1, NextBurst[i].Item2, NextBurst[i].Item3, "next"));
                }

                // When the reference was re-seeded on an axis, that reference is itself
                // unconfirmed. Every nearby reference record (label) is therefore tried against
                // every place, and a single consistent pairing is required.
                if (eng.RefFreshY || eng.RefFreshX) {
                    int rowCheck = CheckRowLines();
                    // A result of 1 from CheckRowLines returns with nothing reported here. A
                    // result of 3 means ambiguous, and 2 only matters below when exactly one fit
                    // remains.
                    if (rowCheck == 1) return;
                    if (rowCheck == 3) {
                        NotDrawn(eng, r, qpc, "more than one of Excel's records fits the row lines and numbers", note + RowLineNote(), "rowline-ambiguous", own.rows, own.cols);
                        return;
                    }
                    Labels.Clear();
                    seed.Between(r.Layer, eng.RefLabLo, eng.RefLabHi, MaxLabels, Labels);
                    double primaryY = eng.RefSy;
                    double primarySx = eng.RefSx;
                    // A label's first item is a right edge, so the primary label's edge is RefSx
                    // plus RefHCols. For example, 80 + 40 gives 120.
                    double primaryRight = eng.RefSx + eng.RefHCols;
                    // The primary reference is added as a label unless it is already present to
                    // within 1e-6, so it is always tried.
                    if (!Labels.Any(l => System.Math.Abs(l.Item2 - primaryY) < 1e-6 && System.Math.Abs(l.Item1 - primaryRight) < 1e-6)) {
                        Labels.Add((primaryRight, primaryY, 0d));
                    }
                    bool held = r.Placed && r.Fate == EtwFate.Held;
                    // Labels count as the same when they agree within 0.5 px on every fresh axis.
                    // Axes that aren't fresh are ignored, so two labels that differ only in x
                    // count once when only y is fresh.
                    int distinct = 0;
                    for (int li = 0; li < Labels.Count; li++) {
                        bool seen = false;
                        for (int lj = 0; lj < li; lj++) {
                            if ((!eng.RefFreshY || System.Math.Abs(Labels[li].Item2 - Labels[lj].Item2) < 0.5)
                                && (!eng.RefFreshX || System.Math.Abs(Labels[li].Item1 - Labels[lj].Item1) < 0.5)) {
                                seen = true;
                                break;
                            }
                        }
                        if (!seen) distinct++;
                    }
                    bool single = distinct == 1;
                    // A held own record is also tried as a label, so the settle can confirm
                    // itself.
                    if (held && !Labels.Any(IsOwnLabel)) Labels.Add((ox, oy, r.EtwW));

                    Pairs.Clear();
                    int samePicture = 0;
                    bool labelRows = false, labelCols = false;
                    // For each label, the reference is temporarily moved onto it on each fresh
                    // axis, and RowMemo is cleared with every such change.
                    for (int li = 0; li < Labels.Count; li++) {
                        if (eng.RefFreshY) eng.RefSy = Labels[li].Item2;
                        if (eng.RefFreshX) eng.RefSx = Labels[li].Item1 - eng.RefHCols;
                        RowMemo.Clear();
                        for (int pi = 0; pi < Places.Count; pi++) {
                            var (px, py, pw, _) = Places[pi];
                            double ph = pw > 0 ? HeaderFor(pw) : eng.Sh;
                            (double mad, double rows, double cols, bool far, double hx) placeFit = FitAt(px, py, ph);
                            labelRows |= !double.IsNaN(placeFit.rows);
                            labelCols |= !double.IsNaN(placeFit.cols);
                            // Places that don't pass Fits at 4.0 under this label are skipped. The
                            // fit flags above are still set for them, because they track whether
                            // rows and columns could be measured at all.
                            if (!Fits(ToSettle(placeFit), 4.0)) continue;
                            // A pair where the place didn't move from this label (under 0.5 px on
                            // each fresh axis) can't tell labels apart. Such a pair is only
                            // counted as samePicture unless it is the held own label or there is a
                            // single distinct label.
                            bool moved = (eng.RefFreshY && System.Math.Abs(py - eng.RefSy) >= 0.5)
                                || (eng.RefFreshX && System.Math.Abs(px - placeFit.hx - eng.RefSx) >= 0.5);
                            bool ownLabel = held && pi == 0 && System.Math.Abs(Labels[li].Item2 - oy) < 0.5 && System.Math.Abs(Labels[li].Item1 - ox) < 0.5;
                            if (!moved && !ownLabel && !single) {
                                samePicture++;
                                continue;
                            }
                            Pairs.Add((li, pi, placeFit.mad, placeFit.rows, placeFit.cols, placeFit.hx));
                        }
                    }
                    // The primary reference is restored after the search, and RowMemo is cleared
                    // again so that the following steps see the original reference.
                    eng.RefSy = primaryY;
                    eng.RefSx = primarySx;
                    RowMemo.Clear();

                    var fits = new List<(int label, int place, double mad, double rows, double cols, double hx)>();
                    foreach (var (pLabel, pPlace, pMad, pRows, pCols, pHx) in Pairs) {
                        bool dup = false;
                        foreach (var kept in fits) {
                            // Pairs that name the same label position and the same grid origin
                            // (place y, and place x minus its header) collapse into one answer.
                            // Two records giving one picture therefore don't count as ambiguity.
                            if (System.Math.Abs(Labels[kept.label].Item2 - Labels[pLabel].Item2) < 0.5
                                && System.Math.Abs(Labels[kept.label].Item1 - Labels[pLabel].Item1) < 0.5
                                && System.Math.Abs(Places[kept.place].Item2 - Places[pPlace].Item2) < 0.5
                                && System.Math.Abs(Places[kept.place].Item1 - kept.hx - (Places[pPlace].Item1 - pHx)) < 0.5) {
                                dup = true;
                                break;
                            }
                        }
                        if (!dup) fits.Add((pLabel, pPlace, pMad, pRows, pCols, pHx));
                    }

                    string labelList = string.Join("/", Labels.Select(l => l.Item2.ToString("0.##", CultureInfo.InvariantCulture)));
                    string sameNote = samePicture > 0 ? string.Format(", {0} only as the same picture", samePicture) : "";
                    string reseedNote = FormattableString.Invariant($"; re-seeded reference: {Labels.Count} records in its window ({labelList}), the primary {primaryY:0.##}")
                        + FormattableString.Invariant($"; {fits.Count} label-place answers fit with the picture moved{sameNote}")
                        + (fits.Count > 0
                            ? "; " + string.Join(" ", fits.Take(4).Select(f => FormattableString.Invariant($"{Labels[f.label].Item2:0.##}->{Places[f.place].Item2:0.##}@{f.rows:0.##}/{f.cols:0.##}")))
                            : "");

                    // A single fit is still rejected when CheckRowLines returned 2.
                    if (fits.Count == 1 && rowCheck == 2) {
                        stats.RowRefuted++;
                        NotDrawn(eng, r, qpc, "the re-seeded reference's one fit is refuted by the row lines and numbers", note + reseedNote + RowLineNote(), "rowline-refuted", fits[0].rows, fits[0].cols);
                        return;
                    }
                    if (fits.Count == 1) {
                        var chosen = fits[0];
                        var (labelRight, labelY, _) = Labels[chosen.label];
                        var (placeX, placeY, placeW, placeKind) = Places[chosen.place];
                        // A fit is primary when the chosen label lies within 0.5 px of the
                        // reference the engagement started this frame with, and the primary and
                        // other counters are split on that.
                        bool primary = System.Math.Abs(labelY - primaryY) < 0.5 && System.Math.Abs(labelRight - primaryRight) < 0.5;
                        if (primary) {
                            _labelPrimary++;
                            stats.LabelPrimary++;
                        } else {
                            _labelOther++;
                            stats.LabelOther++;
                        }
                        // The accepted label becomes the reference on each fresh axis before
                        // Accept, so Accept compares the place against the confirmed label and not
                        // against the primary one.
                        if (eng.RefFreshY) eng.RefSy = labelY;
                        if (eng.RefFreshX) eng.RefSx = labelRight - eng.RefHCols;
                        RowMemo.Clear();
                        double placeH = placeW > 0 ? HeaderFor(placeW) : eng.Sh;
                        r.Sx = placeX;
                        r.Sy = placeY;
                        r.Placed = true;
                        // Taking an earlier or next record means the own record wasn't used, so
                        // the frame is marked as moving.
                        r.Moving = r.Moving || placeKind == "earlier" || placeKind == "next";
                        r.Hx = chosen.hx;
                        if (placeKind == "next") _pictureNext++;
                        else if (placeKind == "earlier") _pictureEarlier++;
                        else _pictureOwn++;
                        // The far flag is passed as false because a pair only reaches fits after
                        // passing Fits at 4.0.
                        Accept(eng, placeX, placeY, chosen.hx, (chosen.mad, chosen.rows, chosen.cols, false));
                        string settledNote = FormattableString.Invariant($"; the reference's record settled at {labelY:0.##}/{labelRight:0.##} ({(primary ? "its own" : "not its own")}); {Ms(Stopwatch.GetTimestamp() - t0):0.###} ms");
                        Draw(eng, r, qpc, placeKind, note + reseedNote + settledNote, chosen.rows, chosen.cols, placeH);
                        return;
                    }
                    if (fits.Count > 1) {
                        // When several answers fit, the one with the lowest mad supplies the rows
                        // and columns that are reported.
                        var closest = fits.OrderBy(q => q.mad).First();
                        NotDrawn(eng, r, qpc, "the re-seeded reference's record is not settled: more than one of Excel's records fits", note + reseedNote + RowLineNote(), "label-ambiguous", closest.rows, closest.cols);
                        return;
                    }
                    if (samePicture > 0) {
                        NotDrawn(eng, r, qpc, "the picture is the re-seeded reference's own - it cannot say which record that is", note + reseedNote + RowLineNote(), "same-picture", own.rows, own.cols);
                        return;
                    }
                    // On a first pass where the settle has a non-zero WindowEnd, _wantNext is set
                    // and nothing is drawn or reported. A pass with nextTried true skips this
                    // branch.
                    if (!nextTried && r.WindowEnd != 0) {
                        _wantNext = true;
                        return;
                    }
                    note = note + reseedNote + RowLineNote();
                    if (r.Placed || next.HasValue) {
                        // The re-seed text and kind depend on whether some place could be measured
                        // on both axes under any label. An axis that was never measured is
                        // re-seeded even if it wasn't fresh.
                        bool uncomparable = !labelRows || !labelCols;
                        if (uncomparable) _pictureUncomparable++;
                        Reseed(eng.RefFreshY || !labelRows, eng.RefFreshX || !labelCols,
                            uncomparable
                                ? "no record of Excel's own can be compared with the re-seeded reference (a jump past its overlap) - re-seeded from this frame"
                                : "the re-seeded reference was not confirmed - re-seeded from this frame",
                            uncomparable ? "reseeded" : "reseeded-again");
                        return;
                    }
                    _reseedNone++;
                    NotDrawn(eng, r, qpc, "nothing fits the re-seeded reference and no record of Excel's own can re-seed it", note, "no-reseed", own.rows, own.cols);
                    return;
                }

                // On a confirmed reference, an own record passing the stricter 2.0 fit is drawn
                // immediately without looking at other records.
                if (r.Placed && Fits(own, 2.0)) {
                    _pictureOwn++;
                    Accept(eng, ox, oy, ownFit.hx, own);
                    r.Hx = ownFit.hx;
                    Draw(eng, r, qpc, ownKind, note, own.rows, own.cols, ownH);
                    return;
                }

                // anyNear, rowsSeen and colsSeen collect over every record scored below whether
                // any of them lay near the strips and whether rows or columns were measurable.
                // This decides the jump handling later on.
                bool anyNear = r.Placed && !own.far;
                bool rowsSeen = r.Placed && !double.IsNaN(own.rows);
                bool colsSeen = r.Placed && !double.IsNaN(own.cols);
                double bestX = 0, bestY = 0;
                double bestHx = eng.Sh, bestH = eng.Sh;
                (double mad, double rows, double cols, bool far) best = (double.PositiveInfinity, 0d, 0d, true);
                bool fromNext = false;
                // The candidate that passes Fits at 4.0 with the lowest mad wins. Ties keep the
                // earlier one, because the comparison is strict.
                foreach (var (candX, candY, candW) in Cands) {
                    double candH = candW > 0 ? HeaderFor(candW) : eng.Sh;
                    (double mad, double rows, double cols, bool far, double hx) candFit = FitAt(candX, candY, candH);
                    (double mad, double rows, double cols, bool far) cand = ToSettle(candFit);
                    anyNear |= !cand.far;
                    rowsSeen |= !double.IsNaN(cand.rows);
                    colsSeen |= !double.IsNaN(cand.cols);
                    if (Fits(cand, 4.0) && cand.mad < best.mad) {
                        best = cand;
                        bestX = candX;
                        bestY = candY;
                        bestHx = candFit.hx;
                        bestH = candH;
                    }
                }
                // The lost flags come from the own record, or from the next record when there is
                // no own record.
                bool ownRowsLost = r.Placed && double.IsNaN(own.rows);
                bool ownColsLost = r.Placed && double.IsNaN(own.cols);
                if (next.HasValue) {
                    var nextRec = next.Value;
                    double nextH = nextRec.w > 0 ? HeaderFor(nextRec.w) : eng.Sh;
                    (double mad, double rows, double cols, bool far, double hx) nextFit = FitAt(nextRec.sx, nextRec.sy, nextH);
                    (double mad, double rows, double cols, bool far) nextSettle = ToSettle(nextFit);
                    if (!r.Placed) {
                        ownRowsLost = double.IsNaN(nextSettle.rows);
                        ownColsLost = double.IsNaN(nextSettle.cols);
                    }
                    anyNear |= !nextSettle.far;
                    rowsSeen |= !double.IsNaN(nextSettle.rows);
                    colsSeen |= !double.IsNaN(nextSettle.cols);
                    if (Fits(nextSettle, 4.0) && nextSettle.mad < best.mad) {
                        best = nextSettle;
                        bestX = nextRec.sx;
                        bestY = nextRec.sy;
                        bestHx = nextFit.hx;
                        bestH = nextH;
                        fromNext = true;
                    }
                }
                for (int i = 1; i < burst; i++) {
                    var (burstX, burstY, burstW, _) = NextBurst[i];
                    double burstH = burstW > 0 ? HeaderFor(burstW) : eng.Sh;
                    (double mad, double rows, double cols, bool far, double hx) burstFit = FitAt(burstX, burstY, burstH);
                    (double mad, double rows, double cols, bool far) burstSettle = ToSettle(burstFit);
                    anyNear |= !burstSettle.far;
                    rowsSeen |= !double.IsNaN(burstSettle.rows);
                    colsSeen |= !double.IsNaN(burstSettle.cols);
                    if (Fits(burstSettle, 4.0) && burstSettle.mad < best.mad) {
                        best = burstSettle;
                        bestX = burstX;
                        bestY = burstY;
                        bestHx = burstFit.hx;
                        bestH = burstH;
                        fromNext = true;
                    }
                }

                // A candidate replaces a passing own record only if its mad is at most half of the
                // own record's mad. For example, an own mad of 3 is beaten by a best of 1.4 but
                // not by 1.6, and in the second case the branch at 305 draws the own record.
                bool useBest = !double.IsInfinity(best.mad) && (!r.Placed || !Fits(own, 4.0) || best.mad <= 0.5 * own.mad);
                note = note
                    + FormattableString.Invariant($"; {Cands.Count} earlier")
                    + (next.HasValue ? "; the next record" : "")
                    + (double.IsInfinity(best.mad) ? "" : FormattableString.Invariant($"; best {bestY:0.##}/{bestX:0.##} {best.rows:0.##}/{best.cols:0.##}"));
                if (useBest) {
                    if (fromNext) _pictureNext++;
                    else _pictureEarlier++;
                    r.Sx = bestX;
                    r.Sy = bestY;
                    r.Placed = true;
                    r.Moving = true;
                    r.Hx = bestHx;
                    Accept(eng, bestX, bestY, bestHx, best);
                    Draw(eng, r, qpc, fromNext ? "next" : "earlier", note + FormattableString.Invariant($"; {Ms(Stopwatch.GetTimestamp() - t0):0.###} ms"), best.rows, best.cols, bestH);
                    return;
                }
                if (r.Placed && Fits(own, 4.0)) {
                    _pictureOwn++;
                    Accept(eng, ox, oy, ownFit.hx, own);
                    r.Hx = ownFit.hx;
                    Draw(eng, r, qpc, ownKind, note, own.rows, own.cols, ownH);
                    return;
                }

                // The row-line check only runs when no record fits, and its codes have the same
                // meaning as in the fresh path.
                int rowLines = CheckRowLines();
                if (rowLines == 1) return;
                if (rowLines == 3) {
                    NotDrawn(eng, r, qpc, "more than one of Excel's records fits the row lines and numbers", note + RowLineNote(), "rowline-ambiguous", own.rows, own.cols);
                    return;
                }
                if (!nextTried && r.WindowEnd != 0) {
                    _wantNext = true;
                    return;
                }
                note += RowLineNote();
                bool stillChanged = false;
                bool widthExplained = false;
                // Probing is limited to four times per engagement's stats, and only applies when
                // an own record exists and ShouldProbe agrees for an axis.
                if (r.Placed && stats.Probes < 4) {
                    bool probeX = ShouldProbe(true);
                    bool probeY = ShouldProbe(false);
                    if (probeX || probeY) {
                        stats.Probes++;
                        (double mad, int dir, double second) shiftX = probeX ? ProbeShift(eng, true) : (double.NaN, 0, double.NaN);
                        (double mad, int dir, double second) shiftY = probeY ? ProbeShift(eng, false) : (double.NaN, 0, double.NaN);
                        // An axis counts as shifted when its unshifted strip differs by more than
                        // 4 while some shift fits at 2 or less. If every shift gave NaN, second
                        // stays infinite and the test fails.
                        bool movedX = shiftX.mad > 4 && shiftX.second <= 2 && shiftX.second <= 0.5 * shiftX.mad;
                        bool movedY = shiftY.mad > 4 && shiftY.second <= 2 && shiftY.second <= 0.5 * shiftY.mad;
                        if (movedX) {
                            // The shift is explained when the reference header minus a noted
                            // header equals dir within 0.5. For example, RefHCols 40, a noted 25
                            // and dir 15 match.
                            foreach (double recordedH in Hs) {
                                if (System.Math.Abs(eng.RefHCols - recordedH - shiftX.dir) < 0.5) {
                                    widthExplained = true;
                                    break;
                                }
                            }
                        }
                        if (widthExplained && !movedY) {
                            note += FormattableString.Invariant($"; x {-shiftX.dir:+0;-0} px explained by a recorded row-header width (strip {shiftX.second:0.##} there), the rows fit no record");
                            movedX = false;
                        }
                        // stillChanged marks an axis whose strip differs by more than 4 in place
                        // with no shift explaining it. An axis that wasn't probed has a NaN mad
                        // and never counts.
                        stillChanged = (!movedX && !widthExplained && shiftX.mad > 4) || (!movedY && shiftY.mad > 4);
                        if (movedX || movedY) {
                            var shift = movedX ? shiftX : shiftY;
                            string axis = movedX ? "x" : "y";
                            // The reported pixel count is the negated dir. For example, dir -12 on
                            // x reads "+12 px" and "right".
                            string direction = movedX ? (shift.dir < 0 ? "right" : "left") : (shift.dir < 0 ? "down" : "up");
                            string viewportNow = ViewportNow(r.Handle);
                            stats.ShiftDetail = FormattableString.Invariant($"{axis} {-shift.dir:+0;-0} px (strip {shift.second:0.##} there - {shift.mad:0.##} at the records - layer viewport {stats.ArmVp} at the engage - {viewportNow} now - no recorded width explains it)");
                            _unrecordedShifts++;
                            if (stats.ShiftQpc == 0) stats.ShiftQpc = qpc;
                            if (movedX) stats.WidthUnexplained++;
                            note += "; " + stats.ShiftDetail;
                            NotDrawn(eng, r, qpc, "Excel moved the grid with no record of its own - the mirror ends", note, "unrecorded-shift", own.rows, own.cols);
                            int shiftPx = System.Math.Abs(shift.dir);
                            Rate("shift|" + axis + "|" + shift.dir.ToString(),
                                FormattableString.Invariant($"Scroll mirror: Excel moved the grid {shiftPx} px {direction} with no record of its own (the header strip fits {shift.second:0.##} there, {shift.mad:0.##} where Excel's records put it; the grid layer's viewport {stats.ArmVp} at the engage, {viewportNow} now, and no row-header width in Excel's records explains it) - the mirror ends, the lines hide until the settle draws them"));
                            // An unexplained shift ends the engagement: the frame is reported as
                            // not drawn, a rated message is raised, the lock ends and the arming
                            // is cleared.
                            EndLocked("Excel moved the grid with no record (no recorded width explains it)", true);
                            arm.Armed = false;
                            return;
                        }
                    }
                }

                // Without any own, earlier or next record there is nothing to draw from or to
                // re-seed with.
                if (!r.Placed && !next.HasValue && Cands.Count == 0) {
                    _noRecordAfterNext++;
                    NotDrawn(eng, r, qpc, "Excel wrote no record for a moving frame (none before it, none after the capture)", note, "no-record", double.NaN, double.NaN);
                    return;
                }
                bool rowsLost = !rowsSeen || ownRowsLost;
                bool colsLost = !colsSeen || ownColsLost;
                // When nothing lay near the strips and an axis was never measurable, or when the
                // own or next record lost an axis, the picture is treated as having jumped past
                // the reference's overlap.
                if ((!anyNear && (!rowsSeen || !colsSeen)) || ownRowsLost || ownColsLost) {
                    Older.Clear();
                    // A wider lookback than CandidateMs is searched, with a window of 1000.
                    seed.Earlier(r, 1000.0, Older);
                    foreach (var (olderX, olderY, olderW) in Older) {
                        double olderH = olderW > 0 ? HeaderFor(olderW) : eng.Sh;
                        NoteHeader(olderH);
                        (double mad, double rows, double cols, bool far, double hx) olderFit = FitAt(olderX, olderY, olderH);
                        (double mad, double rows, double cols, bool far) olderSettle = ToSettle(olderFit);
                        // Far records are skipped. The first near record then decides on its own:
                        // it is drawn if it passes Fits at 4.0, and otherwise the search stops.
                        if (olderSettle.far) continue;
                        if (!Fits(olderSettle, 4.0)) break;
                        _pictureBeforeJump++;
                        r.Sx = olderX;
                        r.Sy = olderY;
                        r.Placed = true;
                        r.Moving = true;
                        r.Hx = olderFit.hx;
                        Accept(eng, olderX, olderY, olderFit.hx, olderSettle);
                        Draw(eng, r, qpc, "before-jump", note + FormattableString.Invariant($"; the record before the jump {olderY:0.##}/{olderX:0.##} {olderSettle.rows:0.##}/{olderSettle.cols:0.##}"), olderSettle.rows, olderSettle.cols, olderH);
                        return;
                    }
                    // When no older record helps, the axes that were never seen or were lost get
                    // re-seeded. This happens only if an own or next record exists to re-seed
                    // from.
                    _pictureUncomparable++;
                    if (r.Placed || next.HasValue) {
                        Reseed(rowsLost, colsLost, "no record of Excel's own can be compared with the reference strip (a jump past its overlap) - the reference re-seeded from this frame", "reseeded");
                        return;
                    }
                    _reseedNone++;
                    NotDrawn(eng, r, qpc, "no record of Excel's own can be compared with the reference strip (a jump past its overlap), and none to re-seed from", note, "no-reseed", own.rows, own.cols);
                    return;
                }
                // If the strips stayed comparable and nothing fit, the reason reported depends on
                // whether the probe saw an axis change in place.
                _pictureNone++;
                NotDrawn(eng, r, qpc,
                    stillChanged ? "a still axis's strip changed in place (no shift fits)" : "the picture fits none of Excel's records",
                    note, stillChanged ? "still-changed" : "fits-none", own.rows, own.cols);
            }

            /// <summary>Compares one axis' header strip with the reference unshifted and at every shift up to
            ///   64 px each way: returns the unshifted difference, the best shift and that shift's difference.</summary>
            private static (double mad, int dir, double second) ProbeShift(Engagement eng, bool header)
            {
                // The header argument selects the column strip and buffers when it is true, and
                // the row strip and buffers when it is false.
                Arming a = eng.Arm;
                MirrorStrip st = header ? a.Cols : a.Rows;
                float[] buf = header ? _bufCols : _bufRows;
                float[] refBuf = header ? _refCols : _refRows;
                // The phase comes from the reference position on the same axis, so each comparison
                // lines up with the reference's sub-pixel offset.
                double phase = MirrorStrip.Phase(header ? eng.RefSx : eng.RefSy);
                double mad0 = st.MadAt(buf, refBuf, 0, 0, phase);
                // A NaN or already matching (4 or less) unshifted difference returns dir 0 with
                // the same value as second, so the caller never sees a shift.
                if (double.IsNaN(mad0) || mad0 <= 4.0) return (mad0, 0, mad0);
                int dir = 0;
                double second = double.PositiveInfinity;
                // All 128 non-zero shifts are scored, and the lowest non-NaN difference wins. Ties
                // keep the more negative shift, because the comparison is strict.
                for (int to = -64; to <= 64; to++) {
                    if (to == 0) continue;
                    double val = st.MadAt(buf, refBuf, to, 0, phase);
                    if (!double.IsNaN(val) && val < second) {
                        second = val;
                        dir = to;
                    }
                }
                return (mad0, dir, second);
            }

            private static string ViewportNow(uint handle)
            {
                // The result is the last sample's width by height for this handle, "?" when there
                // is no feed or no sample, or the exception's type name when reading fails.
                try {
                    ScrollFeed feed = ScrollFeed.Current;
                    return feed != null && feed.TryLast(handle, out EtwSample last, out long _)
                        ? FormattableString.Invariant($"{last.W:0.#}x{last.H:0.#}")
                        : "?";
                } catch (Exception ex) {
                    return ex.GetType().Name;
                }
            }

            private static void Accept(Engagement eng, double x, double y, double h, (double mad, double second, double scrollY, bool flipped) settle)
            {
                // Callers pass (mad, rows, cols, far), so second holds the row value and scrollY
                // holds the column value. The row reference moves only on a row value of 2 or less
                // at a whole-pixel y, and only if y or the header changed by more than 0.5.
                if (!double.IsNaN(settle.second) && settle.second <= 2.0 && System.Math.Abs(y - System.Math.Round(y)) < 0.05) {
                    if (System.Math.Abs(y - eng.RefSy) > 0.5 || System.Math.Abs(h - eng.RefHRows) > 0.5)
                    {
                        // The current row strip becomes the reference strip at the same moment the
                        // row reference position changes, so later comparisons use a matching
                        // pair.
                        System.Array.Copy(_bufRows, 0, _refRows, 0, _bufRows.Length);
                        eng.RefSy = System.Math.Round(y); eng.RefHRows = h;
                    }
                }
                // The grid's x origin is the place x minus its header. For example, x 120 and h 40
                // give 80, and a reference at 79 is moved to 80 with the column strip copied.
                double scrollSx = x - h;
                if (!double.IsNaN(settle.scrollY) && settle.scrollY <= 2.0 && System.Math.Abs(scrollSx - System.Math.Round(scrollSx)) < 0.05) {
                    if (System.Math.Abs(scrollSx - eng.RefSx) > 0.5) { System.Array.Copy(_bufCols, 0, _refCols, 0, _bufCols.Length); eng.RefSx = System.Math.Round(scrollSx); }
                    // The column header is updated whenever the column value qualifies, even when
                    // the origin stays within 0.5 px.
                    eng.RefHCols = h;
                }
            }
        }
    }
}
