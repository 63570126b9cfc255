/*
 * Ends the scroll mirror's engagement, releases its GPU objects on shutdown, and calibrates how
 * the newest capture frame lines up with the live screen. End takes DCompLayer.Gate and calls
 * EndLocked, which removes the visual trees, drops every pane's copies through DropCopies and
 * commits. Tick calls EndLocked when the engagement has been idle for 1.5 s with no button down.
 * Shutdown cancels the capture thread, ends and logs the session under the gate, and releases the
 * tree and strip textures. CalibrateStep snapshots state under the gate, reads the screen and a
 * padded strip of the capture, searches small offsets outside the gate, and re-checks the snapshot
 * before adopting the best offset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using static Lanvino.LanvinoNative;
using Pt = Lanvino.MirrorGpu.POINT;
using BitmapInfoHeader = Lanvino.GridWitness.BitmapInfoHeader;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        private static partial class Mirror
        {
            /// <summary>
            /// Each pane's holder, bodies and mover have their children removed before the copies
            /// and bodies they showed are released, so no visual still points at a released
            /// texture. Groups, Tops and CarriedSlots are emptied after the loop, with
            /// ZeroLagDropCopies in between. Panes themselves are kept; ClearPanes drops them too.
            /// </summary>
            private static void DropCopies()
            {
                // Every held copy of every pane, every capture body published for them to draw
                // from, and every pane's two moving views. The CAPTURE is not dropped here.
                foreach (List<PaneVis> stack in Groups)
                {
                    foreach (PaneVis r in stack)
                    {
                        if (r.Holder != IntPtr.Zero)
                        {
                            // Each removal is wrapped on its own so a failure on one visual does
                            // not stop the rest of the teardown.
                            try { MirrorGpu.VRemoveAll(r.Holder); } catch { }
                        }
                        foreach (IntPtr b in r.Bodies) { try { MirrorGpu.VRemoveAll(b); } catch { } }
                        if (r.Mover != IntPtr.Zero) { try { MirrorGpu.VRemoveAll(r.Mover); } catch { } }
                        // A foreach variable cannot be passed by ref, so each texture is copied to
                        // a local before Release takes it.
                        foreach (List<IntPtr> cs in r.Copies.Values)
                            foreach (IntPtr t in cs) { IntPtr p = t; MirrorGpu.Release(ref p); }
                        foreach (IntPtr body in r.Bodies) { IntPtr bp = body; MirrorGpu.Release(ref bp); }
                        r.Copies.Clear();
                        r.Taken.Clear();
                        r.Pins.Clear();
                        r.Sharp.Clear();
                        r.Bodies.Clear();
                        r.Under.Clear();
                        MirrorGpu.Release(ref r.Mover);
                        MirrorGpu.Release(ref r.Holder);
                    }
                }
                Groups.Clear();
                ZeroLagDropCopies();
                Tops.Clear();
                CarriedSlots.Clear();
            }

            /// <summary>
            /// Drops everything DropCopies does and then forgets the panes, so nothing from the
            /// current arm survives.
            /// </summary>
            private static void ClearPanes()
            {
                DropCopies();
                Panes.Clear();
            }

            /// <summary>
            /// Entry point that serialises the teardown with every other mirror path through
            /// DCompLayer.Gate; an exception is logged here and not passed to the caller.
            /// </summary>
            internal static void End(string why, bool commit = true)
            {
                try
                {
                    lock (DCompLayer.Gate) EndLocked(why, commit);
                }
                catch (Exception ex) { Log.Error("Scroll mirror: ending failed", ex); }
            }

            /// <summary>
            /// The caller must hold DCompLayer.Gate. When no engagement is live it returns at once,
            /// so a second end finds _eng null and does nothing.
            /// </summary>
            private static void EndLocked(string why, bool commit = true)
            {
                Engagement e = _eng;
                if (e == null) return;
                EngageSummary(e, why);
                // Cleared before the teardown's try block, so the engagement is gone even if the
                // teardown throws.
                _eng = null;
                ScrollFeed.MirroredGlide = false;
                // With commit = false the teardown's edits are applied but not committed here.
                try
                {
                    ZeroLagEnd(e);
                    if (_root != IntPtr.Zero) MirrorGpu.VRemoveAll(_root);
                    if (_mir != IntPtr.Zero) MirrorGpu.VRemoveAll(_mir);
                    DropCopies();
                    // The commit needs a live device. A non-zero HRESULT goes through Rate keyed
                    // by its hex code, so each distinct code has its own rated log entry.
                    if (commit && DCompLayer.RawDevice != IntPtr.Zero)
                    {
                        int cc = MirrorGpu.DCommit(DCompLayer.RawDevice);
                        if (cc != 0)
                            Rate("end-commit|" + cc.ToString("X8", CultureInfo.InvariantCulture),
                                 string.Format("Scroll mirror: the end's commit failed (0x{0:X8}{1}) - the mirror may stand until the next commit", cc, DCompLayer.Explain(cc)));
                    }
                }
                catch (Exception ex) { Rate("end|" + ex.GetType().Name, "Scroll mirror: ending the mirror threw (" + ex.GetType().Name + ": " + ex.Message + ") - its tree may stand until the next commit"); }
                // Runs after the try block whatever happened inside it, so the layer is released
                // from its hold even when the teardown failed.
                e.Arm.View.Layer.Held = false;
                // End reasons are counted by their first 60 characters, so longer reasons that
                // share those 60 characters share one count.
                string key = why.Length > 60 ? why.Substring(0, 60) : why;
                // Counts per reason: two ends "at rest with no settle" leave Ends at 2 for that
                // key.
                int c; Ends[key] = Ends.TryGetValue(key, out c) ? c + 1 : 1;
                if (MirrorTrace.On) { MirrorTrace.Line("end", Stopwatch.GetTimestamp(), 0, "none", TraceSx(e), e.Sy, 0, 0, 0, 0, why); MirrorTrace.Flush(); }
            }

            // The safety net: if the mouse is up and nothing has moved for 1.5 s the gesture
            // is over even if nothing arrived to say so. It never runs while a button is down.
            private static void Tick(CancellationToken stop)
            {
                // Under the mirror gate, like every other path that ends the engagement.
                lock (DCompLayer.Gate)
                {
                    // Checked after taking the gate, so a stop requested while this thread waited
                    // for the gate is still seen.
                    if (stop.IsCancellationRequested) return;
                    Engagement e = _eng;
                    if (e == null) return;
                    // Example: with LastChange 1600 ms ago and no button down the engagement ends;
                    // with the left button held it stays however long the pause lasts.
                    if (Ms(Stopwatch.GetTimestamp() - e.LastChange) > 1500 && !MouseDown())
                        EndLocked("at rest with no settle");
                }
            }

            // Any button down is a buttons-down gesture: a click is never a scroll.
            private static bool MouseDown()
            {
                // The high bit 0x8000 of GetAsyncKeyState is set while the key is physically down.
                return (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0
                    || (GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0
                    || (GetAsyncKeyState(VK_MBUTTON) & 0x8000) != 0;
            }

            // Switching off. The two threads are told to stop and are then NOT WAITED
            // FOR - each logs its own end as it actually finds one, so this reports what it
            // asked for, not what has happened yet.
            internal static void Shutdown()
            {
                try
                {
                    // Cancel comes first so that whatever the wake below releases sees the stop.
                    _capStop?.Cancel();
                    Arrived.Set();   // wakes the feed thread out of its wait so it sees the stop
                    // The thread's state is read before the references are dropped; once
                    // _capThread is null, EnsureThreads would start a fresh thread.
                    bool cap = _capThread?.IsAlive == true;
                    _capThread = null; _capStop = null;
                    bool feed = ScrollFeed.Current != null;
                    if (cap || feed)
                        Log.Info("Scroll mirror: switching off - the capture thread (" + (cap ? "running" : "not running") + ") and the feed reader (" + (feed ? "running" : "not running") + ") are told to stop and not waited for; each logs its own end");
                    // EndLocked runs before DumpCounts so this "switched off" end is counted in
                    // the Ends summary. Copies and panes are dropped before the tree, then the
                    // strip textures and newest frame are released.
                    lock (DCompLayer.Gate)
                    {
                        EndLocked("switched off", commit: true);
                        DumpCounts();
                        ClearPanes();
                        DropTree();
                        MirrorGpu.Release(ref _newest);
                        MirrorGpu.Release(ref _stRows);
                        MirrorGpu.Release(ref _stCols);
                        // Zeroed sizes make ReadStrips' size check fail until new strips are made.
                        _stRowsW = _stRowsH = _stColsW = _stColsH = 0;
                        // Clearing _calibrated makes calibration start again on the next arm.
                        _arm = null; _calibrated = false; _xlmain = IntPtr.Zero;
                        _geomKey = ""; _rec = null;
                    }
                    // The window handle is destroyed outside the gate.
                    _window?.DestroyHandle();
                    _window = null;
                    ScrollFeed.Shutdown();
                    MirrorTrace.Close();
                }
                catch (Exception ex) { Log.Error("Scroll mirror: shutdown failed", ex); }
            }

            /// <summary>
            /// Detaches the root from the target and commits, so the display drops the tree before
            /// its objects are released; failures there are swallowed so the releases still run.
            /// </summary>
            private static void DropTree()
            {
                if (_target != IntPtr.Zero) { try { MirrorGpu.TSetRoot(_target, IntPtr.Zero); MirrorGpu.DCommit(DCompLayer.RawDevice); } catch { } }
                MirrorGpu.Release(ref _pic);
                MirrorGpu.Release(ref _surface);
                MirrorGpu.Release(ref _mir);
                MirrorGpu.Release(ref _root);
                MirrorGpu.Release(ref _target);
                _surfW = _surfH = 0;
            }

            /// <summary>
            /// Returns without logging or resetting when the session had neither an engagement nor
            /// a refusal. Refusals are listed top 8 by count, undrawn reasons top 12, end reasons
            /// all.
            /// </summary>
            private static void DumpCounts()
            {
                if (_engages == 0 && _refusals == 0) return;
                string stragglers = ""; ZeroLagCounts(ref stragglers);
                string engageDetail = string.Join(", ",
                    new[] { EngageWait.Describe("waiting for the gate"), EngageWork.Describe("the swap's work"), EngageFlush.Describe("its DWM flush") }.Where(x => x.Length > 0));
                Log.Info(string.Format("Scroll mirror: this session engaged {0}, refused {1}", _engages, _refusals)
                    + (Refused.Count > 0 ? " (" + string.Join(" ; ", Refused.OrderByDescending(kv => kv.Value).Take(8).Select(kv => string.Format("{0}x {1}", kv.Value, kv.Key))) + ")" : "")
                    + (engageDetail.Length > 0 ? "; engage cost inside Excel's input hook: " + engageDetail : "")
                    + string.Format("; frames {0}: placed from Excel's own record {1} (of which held at rest {2}), not drawn {3}, taken before the swap {4}, resolved before the engage {5}, dropped by the capture {6}",
                        _frames, _placed, _etwHeld, _unplaced, _dirtySkipped, _early, _dropped)
                    + (Unplaced.Count > 0 ? "; not drawn: " + string.Join(" ; ", Unplaced.OrderByDescending(kv => kv.Value).Take(12).Select(kv => string.Format("{0}x {1}", kv.Value, kv.Key))) : "")
                    + (ScrollFeed.Current is ScrollFeed f ? string.Format("; ETW feed ({0}): {1} offsets on {2}/{3} layers ({4} evicted), {5} destinations, {6} glide starts, {7} flushes, {8} flush stalls over 20 ms, {9} buffers lost, {10} events lost, {11} failed read passes, {12} listener errors",
                        f.Pacing, f.Records275, f.HandleCount, 64, f.HandlesEvicted, f.Records283, f.Records509, f.Flushes, f.FlushStalls, f.BuffersLost, f.EventsLostEtw, f.ReaderErrors, f.ListenerErrors) : "")
                    + string.Format("; placed after waiting for a late record {0}, past its window {1}; pictures checked {2}: their own record {3}, an earlier record {4}, the record after the capture {5} (fetched {6}x), none fits - not drawn {7}, none comparable - not drawn {8} (the reference re-seeded from it {9}, nothing to re-seed from {10}; a re-seed's record settled by the pictures after it at its own {11}, at another record of its window {12}), a jump drawn at the record before it {13}, Excel moved the grid with no record - the mirror ended {14}, moving with no record even after the capture - not drawn {15}, strips unread - not drawn {16}; copies into the surface failed - not drawn {17}, commits failed {18}; slots taken out mid-scroll by their owners {19}",
                        EtwPlacement.Waited, EtwPlacement.Late, _pictureChecked, _pictureOwn, _pictureEarlier, _pictureNext, _nextWaits, _pictureNone, _pictureUncomparable, _reseeds, _reseedNone, _labelPrimary, _labelOther, _pictureBeforeJump, _unrecordedShifts, _noRecordAfterNext, _pictureUnread, _drawFailed, _commitFailed, _slotDrops)
                    + stragglers
                    + (Ends.Count > 0 ? "; ended: " + string.Join(" ; ", Ends.OrderByDescending(kv => kv.Value).Select(kv => string.Format("{0}x {1}", kv.Value, kv.Key))) : "")
                    + SessionFrames());
                // The counters zeroed here start the next session's summary from zero.
                _refusals = _engages = _frames = _placed = _etwHeld = _unplaced = _dirtySkipped = _early = _dropped = _slotDrops = 0;
                _pictureChecked = _pictureOwn = _pictureEarlier = _pictureNext = _nextWaits = _pictureNone = _pictureUncomparable = _pictureUnread = 0;
                _reseeds = _reseedNone = 0; _noRecordAfterNext = 0;
                _labelPrimary = _labelOther = _drawFailed = _commitFailed = 0;
                EngageWait.Clear(); EngageWork.Clear(); EngageFlush.Clear();
                Ends.Clear(); Refused.Clear(); Unplaced.Clear();
            }

            // Was the layer showing at this instant, give or take one 60 Hz frame? Only when
            // it has been shown, the instant is not a frame before that, and it was not hidden
            // again before the instant.
            private static bool IsDirty(long qpc, DCompLayer layer)
            {
                // Ticks in one 60 Hz frame, e.g. 166,666 at a 10 MHz frequency. Example: shown at
                // 1,000,000 and never hidden after it gives dirty for any qpc from 833,334; hidden
                // later at 2,000,000 also needs qpc below 2,166,666.
                long frame = Stopwatch.Frequency / 60;
                long shown = layer.ShownAt;
                long hidden = layer.HiddenAt;
                // A layer never shown is never dirty.
                if (shown == 0) return false;
                bool afterShow = qpc + frame >= shown;
                bool notHidden = hidden < shown || qpc - frame < hidden;
                return afterShow & notHidden;
            }

            /// <summary>
            /// Returns false without copying unless both staging strips exist and their sizes and
            /// all three buffers match the arm's current dimensions. x and y place the picture
            /// inside tex.
            /// </summary>
            private static bool ReadStrips(Arming arm, IntPtr tex, int x, int y)
            {
                if (_stRows == IntPtr.Zero || _stCols == IntPtr.Zero
                    || _stRowsW != arm.RowW || _stRowsH != arm.Ph
                    || _stColsW != arm.Pw || _stColsH != arm.ColH
                    || _bufRows.Length != arm.Ph * arm.RowW || _bufCols.Length != arm.Pw * arm.ColH
                    || _tmpCols.Length != arm.Pw * arm.ColH) return false;
                IntPtr ctx = DCompLayer.D3DContext;
                // Rows: the row-header strip. Columns: the full width, read row by row and
                // then transposed so each column's pixels lie together.
                MirrorGpu.Copy(ctx, _stRows, 0, 0, tex, x + arm.RowX, y, x + arm.RowX + arm.RowW, y + arm.Ph);
                MirrorGpu.Copy(ctx, _stCols, 0, 0, tex, x, y + arm.ColY, x + arm.Pw, y + arm.ColY + arm.ColH);
                // A non-zero readback result leaves the strips unread and returns false.
                if (MirrorGpu.ReadGrey(ctx, _stRows, arm.RowW, arm.Ph, _bufRows) != 0) return false;
                float[] tc = _tmpCols;
                if (MirrorGpu.ReadGrey(ctx, _stCols, arm.Pw, arm.ColH, tc) != 0) return false;
                for (int i = 0; i < arm.ColH; i++)
                    for (int j = 0; j < arm.Pw; j++) _bufCols[j * arm.ColH + i] = tc[i * arm.Pw + j];
                return true;
            }

            // Which small displacement of the newest capture frame best matches the live
            // screen. Fail-safe: an unclear result leaves the capture uncalibrated.
            private static void CalibrateStep(CancellationToken stop)
            {
                int gx, gy, rowX, rowW, ph, cw, ch, px, py;
                Arming arm;
                IntPtr xl, mv;
                string gk; long nq;
                int attempt;
                // Everything read under ONE gate hold, so the snapshot agrees with itself.
                lock (DCompLayer.Gate)
                {
                    // No calibration while an engagement is live.
                    if (stop.IsCancellationRequested || _eng != null) return;
                    arm = _arm;
                    // Stops once the attempt count passes MaxRowPlaces or the capture is already
                    // calibrated.
                    if (arm == null || !arm.Armed || _calibrated
                        || _newest == IntPtr.Zero || _calTries > MaxRowPlaces) return;
                    // The same capture is not tried again before CalRetryMs has passed.
                    long _sw = Stopwatch.GetTimestamp();
                    // Example: if the newest frame is the one tried last and fewer than CalRetryMs
                    // have passed, this call does nothing.
                    if (_newestQpc == _calTriedQpc && Ms(_sw - _calTriedAt) < CalRetryMs) return;
                    _calTriedQpc = _newestQpc; _calTriedAt = _sw;
                    attempt = ++_calTries;
                    gx = arm.Gx; gy = arm.Gy; rowX = arm.RowX; rowW = arm.RowW; ph = arm.Ph;
                    cw = _newestW; ch = _newestH;
                    // px and py place the row-header strip inside the capture frame: the picture's
                    // position plus the strip's x offset.
                    px = _newestX + arm.RowX; py = _newestY;
                    xl = _xlmain;
                    mv = _window?.Handle ?? IntPtr.Zero;
                    gk = _geomKey; nq = _newestQpc;
                }
                // Up to 6 pixels of search room on each side, clamped at the frame edges; px 3
                // gives pad 3, so dx runs from -3. A negative pad means the strip lies partly
                // outside the frame.
                int pad = Math.Min(6, px), padB = Math.Min(6, cw - (px + rowW));
                int padT = Math.Min(6, py), padS = Math.Min(6, ch - (py + ph));
                // Read from the screen by GDI outside the gate, at the strip's on-screen position.
                float[] scr = ScreenGrey(gx + rowX, gy, rowW, ph);
                if (scr == null) { Rate("cal|screen", "Scroll mirror: calibration - the screen read failed"); return; }
                if (pad < 0 || padB < 0 || padT < 0 || padS < 0)
                { Rate("cal|bounds", string.Format("Scroll mirror: calibration - the strip ({0},{1} {2}x{3}) falls outside the captured frame ({4}x{5}; grid {6},{7} {8}x{9})", px, py, rowW, ph, cw, ch, gx, gy, arm.Pw, ph));
                    // The give-up messages are logged only on the attempt equal to MaxRowPlaces;
                    // earlier ones go only through Rate.
                    if (attempt == MaxRowPlaces) Log.Info("Scroll mirror: the capture never lined up with the screen (the strip is outside the captured frame) - " + CalState(arm, null, 0, 0));
                    return; }
                // Row headers covered (a zoom box, a dialog)? Say so rather than report bad lineups, then try
                // again.
                bool[] seen = SeenRows(gx, gy, rowX, rowW, ph, xl, mv, out int nSeen, out int nChk, out string cover);
                // Example: ph 400 gives 50 sample points, so at least max(12, 16) = 16 must show
                // Excel or our window.
                if (nSeen < Math.Max(12, nChk / 3))
                { Rate("cal|covered", "Scroll mirror: calibration - the row headers are covered (" + cover + ") - waiting");
                    if (attempt == MaxRowPlaces) Log.Info(string.Format("Scroll mirror: the capture never lined up with the screen (the row headers are covered: {0} of {1} points) - ", nChk - nSeen, nChk) + CalState(arm, seen, 0, 0));
                    return; }
                // The padded box: rowW 30 with pads 6 and 6 gives BW 42.
                int BW = rowW + pad + padB, BH = ph + padT + padS;
                int ox = px - pad, oy = py - padT;
                // The buffer only grows and is reused between attempts.
                if (_calBuf.Length < BW * BH) _calBuf = new float[BW * BH];
                float[] big = _calBuf;
                // Under the gate again: if the frame or geometry changed since the snapshot, drop this attempt.
                IntPtr stag; int stagDev;
                lock (DCompLayer.Gate)
                {
                    // Compared with the snapshot's geometry key and frame stamp, so a change while
                    // the screen was read drops this attempt.
                    if (stop.IsCancellationRequested || _eng != null || _calibrated
                        || _geomKey != gk || _newestQpc != nq || _newest == IntPtr.Zero || DCompLayer.D3DDevice == IntPtr.Zero) return;
                    // The staging texture lives only inside this gate hold; the finally releases
                    // it even when the readback fails.
                    stag = MirrorGpu.NewTexture(DCompLayer.D3DDevice, BW, BH, staging: true, out stagDev);
                    if (stag == IntPtr.Zero) { Rate("cal|tex", "Scroll mirror: calibration - no staging texture"); return; }
                    try
                    {
                        MirrorGpu.Copy(DCompLayer.D3DContext, stag, 0, 0, _newest, ox, oy, ox + BW, oy + BH);
                        if (MirrorGpu.ReadGrey(DCompLayer.D3DContext, stag, BW, BH, big) != 0) { Rate("cal|read", "Scroll mirror: calibration - the strip readback failed"); return; }
                    }
                    finally { MirrorGpu.Release(ref stag); }
                }
                // The search itself is local work, outside the gate.
                double best = double.MaxValue, second = double.MaxValue;
                int bestX = 0, bestY = 0;
                // Each offset is scored by the mean absolute grey difference over seen rows, every
                // second row, skipping 20 rows at each end. dy = -padT maps a screen row to the
                // same row at the top of the padded box.
                for (int dy = -padT; dy <= padS; dy++)
                    for (int dx = -pad; dx <= padB; dx++)
                    {
                        double sum = 0; int n = 0;
                        for (int r = 20; r < ph - 20; r += 2)
                            if (seen[r])
                                for (int c = 0; c < rowW; c++)
                                { sum += Math.Abs(scr[r * rowW + c] - big[(r + dy + padT) * BW + c + dx + pad]); n++; }
                        // With no seen rows in range n is 0, every offset scores 0, and the second
                        // > 0.2 test below fails, so nothing is adopted.
                        sum /= Math.Max(1, n);
                        // An equal or worse score can still become the runner-up, so a tie with
                        // the best blocks adoption.
                        if (sum < best) { second = best; best = sum; bestX = dx; bestY = dy; }
                        else if (sum < second) second = sum;
                    }
                // Adopt the displacement only when the best lineup is clearly ahead of the next.
                bool calibrated = false; int applyDx = 0, applyDy = 0;
                // Example: best 0.4 needs the runner-up above 1.4 before the offset is taken.
                if (best < 1.0 && second > 3 * best + 0.2)
                {
                    lock (DCompLayer.Gate)
                    {
                        // Re-checked once more under the gate before anything shared is written.
                        if (stop.IsCancellationRequested || _eng != null || _calibrated || _geomKey != gk || _newestQpc != nq) return;
                        // Offsets accumulate across calibrations, and the newest frame's position
                        // moves by the same step so later reads use the corrected place.
                        _calDx += bestX; _calDy += bestY;
                        _newestX += bestX; _newestY += bestY;
                        _calibrated = true;
                        calibrated = true; applyDx = _calDx; applyDy = _calDy;
                    }
                    Log.Info("Scroll mirror: the capture lines up with the screen at (" + applyDx + "," + applyDy + ") (mean difference " + best.ToString("F2") + ", next " + second.ToString("F2") + ", try " + attempt + ")");
                }
                else if (attempt % 10 == 1 || attempt == MaxRowPlaces)
                    Log.Info("Scroll mirror: calibration try " + attempt + " - best " + best.ToString("F2") + " at (" + bestX + "," + bestY + "), next " + second.ToString("F2"));
                if (!calibrated && attempt == MaxRowPlaces) Log.Info(string.Format("Scroll mirror: the capture never lined up with the screen (best {0:F2} at ({1},{2}), next {3:F2}) - no mirror on this window until it moves; ", best, bestX, bestY, second) + CalState(arm, seen, best, second));
            }

            // Which rows of the strip's centre column show Excel's window (or our own),
            // checked every 8 rows.
            private static bool[] SeenRows(int gx, int gy, int rowX, int rowW, int ph, IntPtr xlmain, IntPtr mine,
                out int nSeen, out int nChecked, out string cover)
            {
                // Samples the strip's centre column at the middle of each 8-row band and marks the
                // whole band; ph 20 samples rows 4, 12 and 20, the last band covering rows 16 to
                // 19.
                bool[] seen = new bool[ph];
                nSeen = nChecked = 0; cover = "";
                int x = gx + rowX + rowW / 2;
                for (int r = 0; r < ph; r += 8)
                {
                    IntPtr w = WindowFromPoint(new Pt { X = x, Y = gy + r + 4 });
                    // A point counts as seen when its root window is Excel's main window or, if
                    // given, our own window.
                    IntPtr root = w == IntPtr.Zero ? IntPtr.Zero : GetAncestor(w, GA_ROOT);
                    bool ours = (root == xlmain || (mine != IntPtr.Zero && root == mine));
                    nChecked++;
                    if (ours) nSeen++;
                    else if (cover.Length == 0) cover = Describe(w);
                    for (int i = r; i < Math.Min(ph, r + 8); i++) seen[i] = ours;
                }
                return seen;
            }

            /// <summary>
            /// Class name, the root's class when it differs, and the process name; a failed process
            /// lookup leaves "?".
            /// </summary>
            private static string Describe(IntPtr h)
            {
                if (h == IntPtr.Zero) return "nothing";
                var cls = new StringBuilder(64); GetClassName(h, cls, 64);
                string who = "?";
                try { GetWindowThreadProcessId(h, out uint p); using (var proc = Process.GetProcessById((int)p)) who = proc.ProcessName + ((int)p == Process.GetCurrentProcess().Id ? " (Excel itself)" : ""); }
                catch { }
                IntPtr root = GetAncestor(h, GA_ROOT);
                var rootCls = new StringBuilder(64); if (root != IntPtr.Zero && root != h) GetClassName(root, rootCls, 64);
                return string.Format("class {0}{1}, process {2}", cls, rootCls.Length > 0 ? " in " + rootCls : "", who);
            }

            // The numbers a diagnostic can be built from: where the windows are, their states, how much
            // of the row headers was visible, and what currently has the foreground.
            private static string CalState(Arming arm, bool[] seen, double best, double second)
            {
                try
                {
                    var s = new StringBuilder(400);
                    MirrorGpu.RECT g, xl, ex; GetWindowRect(arm.Grid, out g); GetWindowRect(_xlmain, out xl);
                    // Falls back to the plain window rectangle when the DWM frame bounds cannot be
                    // read.
                    if (DwmGetWindowAttribute(_xlmain, DWMWA_EXTENDED_FRAME_BOUNDS, out ex, Marshal.SizeOf(typeof(MirrorGpu.RECT))) != 0) ex = xl;
                    // -1 means no row check was done and is shown as "?".
                    int nSeen = seen == null ? -1 : seen.Count(b => b);
                    IntPtr fg = GetForegroundWindow();
                    s.Append(string.Format("grid {0},{1},{2},{3}; XLMAIN {4},{5},{6},{7} (frame {8},{9},{10},{11})",
                        g.L, g.T, g.R, g.B, xl.L, xl.T, xl.R, xl.B, ex.L, ex.T, ex.R, ex.B));
                    s.Append(string.Format(" {0}, dpi {1}", IsIconic(_xlmain) ? "minimised" : IsZoomed(_xlmain) ? "maximised" : "restored", GetDpiForWindow(arm.Grid)));
                    s.Append(string.Format("; picture {0},{1} {2}x{3}, strip x+{4} w{5}, rows seen {6}", arm.Gx, arm.Gy, arm.Pw, arm.Ph, arm.RowX, arm.RowW, nSeen < 0 ? "?" : nSeen + "/" + arm.Ph));
                    s.Append(string.Format("; capture content {0}x{1}, pool {2}x{3} (recreated {4}), picture at {5},{6} in {7}x{8}, offset {9},{10}",
                        _capW, _capH, _capPoolW, _capPoolH, _capRecreated, _newestX, _newestY, _newestW, _newestH, _calDx, _calDy));
                    s.Append("; foreground: " + (fg == IntPtr.Zero ? "none" : GetAncestor(fg, GA_ROOT) == _xlmain ? "Excel" : Describe(fg)));
                    return s.ToString();
                }
                catch (Exception ex) { return "state unreadable (" + ex.GetType().Name + ")"; }
            }

            /// <summary>
            /// A new thread only when none exists or the last one has ended. Each gets its own
            /// cancellation source, captured by the lambda, so it keeps its token after Shutdown
            /// nulls _capStop; it is a background thread, so it does not keep the process alive.
            /// </summary>
            private static void EnsureThreads()
            {
                if (_capThread == null || !_capThread.IsAlive)
                {
                    var cts = new CancellationTokenSource(); _capStop = cts;
                    _capThread = new Thread(() => CaptureLoop(cts.Token)) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "cymelor scroll mirror capture" };
                    _capThread.Start();
                }
            }

            /// <summary>
            /// Refusals are counted by their first 100 characters and logged through Rate under the
            /// same key.
            /// </summary>
            private static void Refuse(string why, string evidence = "")
            {
                _refusals++;
                string key = why.Length > 100 ? why.Substring(0, 100) : why;
                int c; Refused[key] = Refused.TryGetValue(key, out c) ? c + 1 : 1;
                Rate("refuse|" + key, "Scroll mirror: not used - " + why + (evidence.Length > 0 ? " (" + evidence + ")" : "") + " - the lines hide while the grid moves and the next settle draws them");
            }

            /// <summary>
            /// The first occurrence of a key logs the line as is; the n-th logs it with "(#n)"
            /// appended, e.g. "(#3)".
            /// </summary>
            private static void Rate(string key, string line)
            {
                LogRated("mirror|" + key, n => n == 1 ? line : string.Format("{0} (#{1})", line, n));
            }

            // Real time between two Stopwatch stamps, in milliseconds.
            private static double Ms(long dq) { return dq * 1000.0 / Stopwatch.Frequency; }

            // A small screen patch, read back as grey so it can be compared with a
            // capture frame. Null when the display cannot be read.
            private static float[] ScreenGrey(int x, int y, int w, int h)
            {
                // Returns null when the screen DC, memory DC, DIB or blit fails.
                IntPtr dc = GetDC(IntPtr.Zero);
                if (dc == IntPtr.Zero) return null;
                IntPtr mem = IntPtr.Zero, dib = IntPtr.Zero, old = IntPtr.Zero;
                try
                {
                    mem = CreateCompatibleDC(dc);
                    // A negative height makes the DIB top-down, so row 0 of the buffer is the
                    // patch's top row.
                    var bmi = new BitmapInfoHeader { Size = 40, Width = w, Height = -h, Planes = 1, BitCount = 32 };
                    dib = CreateDIBSection(dc, ref bmi, DIB_RGB_COLORS, out IntPtr bits, IntPtr.Zero, 0);
                    if (mem == IntPtr.Zero || dib == IntPtr.Zero) return null;
                    old = SelectObject(mem, dib);
                    if (!BitBlt(mem, 0, 0, w, h, dc, x, y, SRCCOPY)) return null;
                    byte[] px = new byte[w * h * 4];
                    Marshal.Copy(bits, px, 0, px.Length);
                    float[] g = new float[w * h];
                    // Grey is the plain mean of the first three bytes of each pixel: bytes 30, 60
                    // and 90 give 60.
                    for (int i = 0; i < w * h; i++) g[i] = (px[i * 4] + px[i * 4 + 1] + px[i * 4 + 2]) / 3f;
                    return g;
                }
                finally
                {
                    // The old bitmap is selected back before the DIB is deleted, then the memory
                    // DC is deleted and the screen DC released.
                    if (old != IntPtr.Zero) SelectObject(mem, old);
                    if (dib != IntPtr.Zero) DeleteObject(dib);
                    if (mem != IntPtr.Zero) DeleteDC(mem);
                    ReleaseDC(IntPtr.Zero, dc);
                }
            }

            // The sheet's row layout at arm time. A failure leaves it null (the row check is
            // off until the next arm) rather than blocking the arm.
            private static void RowLayoutAtArm(Arming arm, GridFrame frame)
            {
                // SizeKey and Scale come from the frame taken at arm time.
                try { arm.RowLayout = SheetSizes.RowLayoutFor(frame.SizeKey, frame.Scale); }
                catch (Exception ex) { arm.RowLayout = null; Rate("rowlayout|" + ex.GetType().Name, "Scroll mirror: the row layout could not be read (" + ex.GetType().Name + ": " + ex.Message + ") - the row check is off until the next arm"); }
            }
        }
    }
}
