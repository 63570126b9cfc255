/*
 * Runs the scroll mirror's capture thread. The loop starts or rebuilds a GPU capture of Excel's
 * main window, waits for frames, and resolves each frame's scroll placement before taking
 * DCompLayer.Gate. Under the gate it hands the texture to OnFrame, which keeps it as the newest
 * frame. OnFrame then either records the arming reference strips or passes the frame to EtwFrame,
 * which draws it or counts it through NotDrawn. When drawing sets _wantNext, the loop asks the
 * seed for the next outcome and draws it only if the engagement and the newest frame are
 * unchanged.
 */
using System;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        private static partial class Mirror
        {
            /// <summary>
            /// Each failed pass ends the engagement, flags a capture restart and waits 500 ms
            /// without leaving the thread. The loop exits on cancellation or through the break
            /// under Gate, and the capture is then disposed on this thread.
            /// </summary>
            static void CaptureLoop(CancellationToken stop)
            {
                SetThreadDpiAwarenessContext(new IntPtr(-4)); // per-monitor v2: clone coords = desktop px
                try
                {
                    // The task index goes into mmcssTask. A zero handle is only reported, and the
                    // thread keeps running at its normal priority.
                    uint mmcssTask = 0;
                    if (AvSetMmThreadCharacteristicsW("DisplayPostProcessing", ref mmcssTask) == IntPtr.Zero)
                        Rate("mmcss|" + Marshal.GetLastWin32Error(),
                            "Scroll mirror: the capture thread did not get its multimedia priority (error " +
                            Marshal.GetLastWin32Error() + ") - frames may come late under load");
                }
                catch (Exception ex) { Rate("mmcss|" + ex.GetType().Name, "Scroll mirror: the capture thread did not get its multimedia priority (" + ex.GetType().Name + ") - frames may come late under load"); }
                MirrorGpu.Capture capture = null;
                // Compared with _xlmain under Gate so that frames from a window that is no longer
                // Excel's main one are dropped, not drawn.
                IntPtr captureFor = IntPtr.Zero; // the capture exists for THIS xlmain
                string captureDiag = "disposed its capture";
                while (!stop.IsCancellationRequested)
                try
                {
                    // With no capture and no known Excel window, nothing starts; the pass just
                    // waits on Arrived and runs Tick and CalibrateStep.
                    if (_restartCapture || (capture == null && _xlmain != IntPtr.Zero))
                    {
                        _restartCapture = false;
                        if (capture != null) { capture.Dispose(); capture = null; }
                        // Capture the handle AND the device it belongs to together.
                        captureFor = _xlmain;
                        IntPtr d3dSnap = IntPtr.Zero;
                        // The device is read and AddRef'd under Gate so it stays alive while Start
                        // uses it, even if DCompLayer replaces it meanwhile. The finally drops
                        // this extra reference whether Start succeeds or throws.
                        lock (DCompLayer.Gate)
                        {
                            if (!stop.IsCancellationRequested && DCompLayer.HasGpu && DCompLayer.D3DDevice != IntPtr.Zero)
                            { d3dSnap = DCompLayer.D3DDevice; Marshal.AddRef(d3dSnap); }
                        }
                        if (captureFor != IntPtr.Zero && d3dSnap != IntPtr.Zero)
                        {
                            try { capture = MirrorGpu.Capture.Start(captureFor, d3dSnap, Arrived, out captureDiag); }
                            finally { MirrorGpu.Release(ref d3dSnap); }
                            // capture stays null, so the condition above holds again on the next
                            // pass; Start is retried every two seconds until it succeeds or stop
                            // is signalled.
                            if (capture == null) { Rate("capture|" + captureDiag, "Scroll mirror: " + captureDiag); stop.WaitHandle.WaitOne(2000); continue; }
                            Log.Info($"Scroll mirror: capturing Excel's window ({capture.Info}, {capture.PoolW}x{capture.PoolH})");
                            _capPoolW = capture.PoolW;
                            _capPoolH = capture.PoolH;
                            // Reset so the resize report compares against the new capture's
                            // counter, not the disposed one's.
                            _capRecreated = 0;
                        }
                    }
                    // The 50 ms timeout keeps Tick and CalibrateStep running when no frames
                    // arrive. Newest yields the latest texture with its QPC time and size, and tex
                    // is owned by this loop from here on.
                    if (Arrived.WaitOne(50) && capture != null &&
                        capture.Newest(out IntPtr tex, out long qpc, out int w, out int h, ref _dropped))
                    {
                        _capW = capture.Width;
                        _capH = capture.Height;
                        // Reported once per change of the counter; the pool size is copied every
                        // frame either way.
                        if (capture.Recreated != _capRecreated)
                        {
                            Rate("capture-resized", "Scroll mirror: Excel's window changed size (" +
                                _capPoolW + "x" + _capPoolH + " -> " + capture.PoolW + "x" + capture.PoolH +
                                ") - the capture follows it");
                            _capRecreated = capture.Recreated;
                        }
                        _capPoolW = capture.PoolW; _capPoolH = capture.PoolH;
                        // The ETW placement work happens BEFORE Gate.
                        EtwResult etwRes = null;
                        // _eng is read once so resolving, drawing and the follow-up all use one
                        // engagement even if another thread swaps it. The lambda lets Resolve
                        // abandon its work once _eng has moved on. Resolve takes the stop token
                        // and may wait, so running it outside Gate keeps other Gate users from
                        // blocking on it.
                        Engagement engSnap = _eng;
                        if (engSnap != null)
                        {
                            EtwPlacement seedSnap = engSnap.Seed;
                            try { etwRes = seedSnap.Resolve(qpc, stop, () => ReferenceEquals(_eng, engSnap)); }
                            catch (Exception et) { Rate("etw|" + et.GetType().Name, "Scroll mirror: placing a frame from Excel's own offset failed (" + et.GetType().Name + ") - the frame is not drawn"); etwRes = new EtwResult { Seed = seedSnap, Why = "placing it threw " + et.GetType().Name }; }
                        }
                        ZeroLagCheck(qpc, etwRes, engSnap);
                        bool want = false;
                        lock (DCompLayer.Gate)
                        {
                            // Every path here either hands tex to OnFrame, which keeps it as
                            // _newest, or releases it, so no texture leaks.
                            if (stop.IsCancellationRequested) { MirrorGpu.Release(ref tex); break; }
                            if (captureFor != _xlmain)
                                MirrorGpu.Release(ref tex); // the frame belongs to a window that is no longer Excel's main one
                            else
                            {
                                // Cleared first so that want reflects only what this frame's
                                // drawing asked for.
                                _wantNext = false;
                                OnFrame(tex, qpc, w, h, etwRes);
                                want = _wantNext;
                            }
                        }
                        // A scroll outcome just arrived - ask for the next one and draw what it returns.
                        if (want && etwRes != null && engSnap != null)
                        {
                            // Next waits outside Gate for a follow-up outcome, passing a limit of
                            // 25. Its result is drawn only if the engagement is still current and
                            // no newer frame arrived (_newestQpc equals qpc); otherwise it is
                            // stale and dropped.
                            _nextWaits++;
                            NextBurst.Clear();
                            bool gotupdate = engSnap.Seed.Next(etwRes, 25, stop, NextBurst);
                            lock (DCompLayer.Gate)
                            {
                                if (!stop.IsCancellationRequested && ReferenceEquals(_eng, engSnap) && _newestQpc == qpc)
                                    ChooseAndDraw(engSnap, etwRes, qpc, gotupdate ? NextBurst[0] : ((double, double, double, long)?)null, true);
                            }
                        }
                    }
                    Tick(stop);
                    CalibrateStep(stop);
                }
                catch (Exception ex)
                {
                    Rate("loop|" + ex.GetType().Name, "Scroll mirror: the capture loop failed (" + ex.GetType().Name + ": " + ex.Message + ") - restarting the capture");
                    // The engagement is ended under Gate unless the thread is stopping. If ending
                    // throws as well, that is reported and the loop still carries on.
                    try { lock (DCompLayer.Gate) { if (!stop.IsCancellationRequested) EndLocked("capture failed", true); } }
                    catch (Exception e2) { Rate("loop-end|" + e2.GetType().Name, "Scroll mirror: ending after a capture failure failed too (" + e2.GetType().Name + ")"); }
                    _restartCapture = true; // the capture is rebuilt by the loop it was dying in
                    // Waiting on the token lets cancellation cut the 500 ms back-off short.
                    stop.WaitHandle.WaitOne(500);
                }
                Log.Info($"Scroll mirror: the capture thread left its loop{(stop.IsCancellationRequested ? "" : " (its token was not cancelled)")} - disposing its capture");
                Log.Flush();
                captureDiag = "disposed its capture";
                try { if (capture != null) capture.Dispose(); } // close the session BEFORE the thread vanishes
                catch (Exception ex) { captureDiag = "disposing its capture threw " + ex.GetType().Name + ": " + ex.Message; }
                Log.Info($"Scroll mirror: the capture thread ended ({captureDiag})");
                Log.Flush();
            }
            // Keeps the newest arrived texture and places it against Excel's window.
            private static void OnFrame(IntPtr tex, long qpc, int w, int h, EtwResult res)
            {
                // The caller holds Gate and OnFrame takes ownership of tex, so the previous newest
                // texture is released before it is replaced.
                MirrorGpu.Release(ref _newest);
                _newest = tex; _newestQpc = qpc; _newestW = w; _newestH = h;
                Arming a = _arm;
                if (_xlmain == IntPtr.Zero || a == null)
                    return;
                MirrorGpu.RECT r;
                // A nonzero HRESULT from DWM falls back to GetWindowRect.
                if (DwmGetWindowAttribute(_xlmain, 9 /* DWMWA_EXTENDED_FRAME_BOUNDS */, out r, 16) != 0) GetWindowRect(_xlmain, out r);
                // Excel's own drawing origin inside the capture.
                _newestX = a.Gx - r.L + _calDx;
                _newestY = a.Gy - r.T + _calDy;
                Engagement eng = _eng;
                if (eng == null)
                {
                    // reference capture at arming: the first in-bounds frame after the arming.
                    if (a.Armed && _calibrated && !a.RefOk && qpc > a.Qpc &&
                        _newestX >= 0 && _newestY >= 0 && _newestX + a.Pw <= w && _newestY + a.Ph <= h && ReadStrips(a, tex, _newestX, _newestY))
                    { Array.Copy(_bufRows, _armRefRows, _bufRows.Length); Array.Copy(_bufCols, _armRefCols, _bufCols.Length); a.RefOk = true; a.RefQpc = qpc; }
                    return;
                }
                _frames++;
                // During an engagement, an area that no longer fits inside the frame ends the
                // engagement instead of drawing a clipped one.
                if (_newestX < 0 || _newestY < 0 || _newestX + a.Pw > w || _newestY + a.Ph > h)
                { EndLocked("the window moved or changed size", true); return; }
                if (res == null || !ReferenceEquals(res.Seed, eng.Seed)) { _early++; return; } // another engagement's resolve
                EtwFrame(eng, res, qpc);
            }
            // Draw one measured outcome - callers hold Gate.
            static void EtwFrame(Engagement eng, EtwResult r, long qpc)
            {
                EngageStats d = eng.Stats;
                // Until one frame time after SwapDone, frames with the overlay shown or a dirty
                // layer are skipped. Example: SwapDone 1000 and FrameTicks 166 skip only qpc below
                // 1166. The MaxValue case stays MaxValue because adding to it would overflow.
                long deadline = eng.SwapDone == long.MaxValue ? long.MaxValue : eng.SwapDone + FrameTicks();
                if (qpc < deadline && (eng.OverShown || IsDirty(qpc, eng.Arm.View.Layer))) { _dirtySkipped++; d.Dirty++; return; }
                if (r.Why == "stopped") { EndLocked("the ETW feed stopped", true); return; }
                // A real row-header width change mid-engage is recorded once per engage.
                double etwW = r.EtwW;
                // ZlWidth limits the report to one per engage, and shifts of half a unit or less
                // are ignored.
                if (!d.ZlWidth && etwW > 0d && Math.Abs(r.Seed.HeaderShift(r.Layer, etwW)) > .5)
                {
                    d.ZlWidth = true;
                    ZeroLagWidth(eng, FormattableString.Invariant(
                        $"Excel recorded the row header's width changing (grid layer viewport {r.Seed.W0(r.Layer):0.#} -> {etwW:0.#}) - zero lag's live lines cannot slide sideways with it, so the mirror shows the rest of this engage"));
                }
                // Placed, delegated and lost-display outcomes all go to ChooseAndDraw, without a
                // follow-up outcome and with false as the last argument.
                if (r.Placed || r.Fate == EtwFate.Delegated || r.Fate == EtwFate.DisplayLost)
                {
                    ChooseAndDraw(eng, r, qpc, null, false);
                    return;
                }
                // A frame nobody earns is observable, never silent.
                NotDrawn(eng, r, qpc, r.Why);
            }
            // A scroll frame nobody earns stays observable: counted by named reason,
            // reported as withheld and written to the mirror trace when it is on.
            static void NotDrawn(Engagement eng, EtwResult r, long qpc, string why, string detail = "", string code = "unplaced", double fy = double.NaN, double fx = double.NaN)
            {
                _unplaced++;
                // Counts per named reason; the first occurrence of a reason starts at 1.
                Unplaced[why] = Unplaced.TryGetValue(why, out int n) ? n + 1 : 1;
                EngageWithheld(eng, code, fy, fx);
                // Only moving outcomes refresh LastChange, so a withheld still frame does not
                // count as a change.
                if (r.Moving) eng.LastChange = Stopwatch.GetTimestamp();
                eng.LastPlacedByRecord = false;
                if (MirrorTrace.On)
                    MirrorTrace.Line("withheld", Stopwatch.GetTimestamp(), qpc, "none", TraceSx(eng), eng.Sy, r.EtwQpc, r.EtwX, r.EtwY, r.Handle,
                        "not drawn: " + why + (detail.Length > 0 ? " (" + detail + ")" : ""));
            }
            static double TraceSx(Engagement eng) { return eng.Sx - eng.Sh; }
        }
    }
}
