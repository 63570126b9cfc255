using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;
using Native = Lanvino.OverlayGeometry.Native;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        /// <summary>The hook sites whose faults are counted, in the order of HookSiteNames.</summary>
        internal enum HookSite { GridWatch, WindowHook, WindowHookOuter, KeyHook, MouseHook, PointerHook, HitTargets, HitTargetsHook, HoverHook }

        /// <summary>What Excel's scroll records say since an input; TraceFollow reads it as its Rest.</summary>
        internal enum RecordRest { NoFeed, NotRead, Nothing, Moving, Settling, Arrived }

        // SCROLLINFO, WINDOWPOS and CWPSTRUCT in their native field order.
        [StructLayout(LayoutKind.Sequential)]
        private struct ScrollInfo { public uint CbSize, Mask; public int Min, Max; public uint Page; public int Pos, TrackPos; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowPosition { public IntPtr Window, InsertAfter; public int X, Y, Width, Height; public uint Flags; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowMessageData { public IntPtr L, W; public uint Message; public IntPtr Window; }

        private delegate IntPtr WindowProc(int code, IntPtr w, IntPtr l);

        // Device loss, a bad target or no device: the view cannot draw until Recover.
        private static readonly uint[] DeviceCodes = { 0x887A0005, 0x887A0007, 0x8000FFFF, 0x80070006, 0x88980800 };

        /// <summary>
        /// Present the scenes on the grid's layer: nothing when the screen already shows them,
        /// else PresentHeld, under the gate while the mirror holds the layer. A device or target
        /// failure marks the host for recovery and hides everything. Returns "" on success.
        /// </summary>
        private static string Present(IntPtr grid, OverlayRect client, bool animate, IReadOnlyList<(string, int, OverlayScene)> scenes)
        {
            if (_shutDown) return "the add-in is closing";
            if (StillShowing(grid, client, animate, scenes)) return "";
            var retired = new List<Action>();
            var failed = new List<(string, string)>();
            string err;
            try { err = PresentHeld(grid, client, animate, scenes, MirrorEngaged, retired, failed); }
            catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; _recover = true; }
            // Old pictures go once the new ones are committed; while the mirror still holds the
            // layer they wait for the next present.
            if (MirrorEngaged) _parkedRetired.AddRange(retired);
            else
            {
                foreach (var a in _parkedRetired.Concat(retired)) { try { a(); } catch { } }
                _parkedRetired.Clear();
            }
            foreach (var (name, why) in failed)
                LogRated("slot-failed|" + name + "|" + why, k => $"Overlay slot {name}: not drawn - {why} (#{k})");
            if (err.Length > 0 && DeviceOrTargetFailed(err)) { _recover = true; HideAll(); }
            return err;
        }

        private static bool DeviceOrTargetFailed(string err)
        {
            if (err.StartsWith("DCompositionCreateDevice", StringComparison.Ordinal) || err.StartsWith("CreateTargetForHwnd", StringComparison.Ordinal)) return true;
            var m = HResultText.Match(err);
            return m.Success && DeviceCodes.Contains(uint.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        /// <summary>Hide every slot of every view and forget the frame; the next settle draws again.</summary>
        internal static void HideAll()
        {
            Frame = null;
            Active = null;
            lock (DCompLayer.Gate)
            {
                int hr = 0;
                foreach (View v in Views.Values)
                {
                    foreach (OverlaySlot s in v.Slots.Values) s.Visible = false;
                    int r = v.Layer.HideNoCommit();
                    if (hr == 0) hr = r;
                }
                if (Views.Count > 0 && (HideFlush || hr == 0)) hr = DCompLayer.Commit();
                if (hr != 0) _recover = true;
            }
        }

        /// <summary>HideAll for a catch block: never throws, and asks for recovery when it fails.</summary>
        private static void HideAllFromCatch()
        {
            try { HideAll(); } catch { _recover = true; }
        }

        /// <summary>Forget the settled frame and what is presented; the views and slots stay.</summary>
        private static void Drop()
        {
            Frame = null;
            Active = null;
            _viewport = null;
            _presenting = null;
            _activeGrid = IntPtr.Zero;
        }

        private static string Describe(object o)
        {
            if (o is Array a) return "[" + string.Join(",", a.Cast<object>().Select(Describe)) + "]";
            return Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Background fills that failed: each is queued again while its canvas allows it; a lost
        /// device asks for recovery. idle says the idle tick is the one asking.
        /// </summary>
        private static void CanvasFailures(bool idle)
        {
            _lossRun.BeginDrain(SheetCanvas.CleanFills);
            while (SheetCanvas.TakeFailure(out SheetCanvas.FillFailure f))
            {
                if (f.Job.Lost && _lossRun.Lost(f.Why, f.Job.Epoch, System.Diagnostics.Stopwatch.GetTimestamp()))
                {
                    _recover = true;
                    continue;
                }
                if (!f.Canvas.Requeue(f.Job, out int n, out string why))
                    LogRated("canvas-fill|" + why, k => $"Overlay: a background fill failed and is not tried again - {why} ({n} tries, {(idle ? "idle" : "settle")}) (#{k})");
            }
        }

        // The debounced witness: the latest reader verifies its sizes once the grid is at rest.
        private static void WitnessTick(object sender, EventArgs e)
        {
            _witnessTimer.Stop();
            OffGridReader reader = _witnessDue;
            _witnessDue = null;
            if (reader == null || _shutDown) return;
            if (!FrameCurrent(out string notNow)) { _witnessDropped++; return; }
            try
            {
                string off = reader.Verify();
                if (off.Length > 0) LogRated("witness|" + off, k => $"Overlay: the size table disagrees with Excel - {off} (#{k})");
            }
            catch (Exception ex) { LogRated("witness-threw", k => $"Overlay: the size check threw {ex.GetType().Name} ({ex.Message}) (#{k})"); }
        }

        /// <summary>The views whose way is on, and the kit test while Trace Lines is.</summary>
        private static List<IOverlayView> OnViews()
        {
            var on = Registered.Where(v => TraceFollow.IsOn(v.Way)).ToList();
            if (_test != null && TraceFollow.IsOn(TraceWay.TraceLines)) on.Add(_test);
            return on;
        }

        /// <summary>Lets the views whose way is off (every view when all) drop their slots, timers and hooks.</summary>
        private static void OffViews(bool all)
        {
            foreach (IOverlayView v in Registered)
            {
                if (!all && TraceFollow.IsOn(v.Way)) continue;
                try { Hide(v.Name); } catch { _recover = true; }
                try { (v as IOverlayViewOff)?.Off(); }
                catch (Exception ex) { Log.Error($"Overlay view {v.Name}: Off threw", ex); }
            }
        }

        /// <summary>
        /// A settle: read the grid's frame, let every view that is on build its scene for the
        /// settled cell, and present them with the standalone slots in one go.
        /// </summary>
        private static void Settle(TraceFollow.Settled s)
        {
            var views = OnViews();
            if (views.Count == 0) return;
            _presenting = s;
            try
            {
                if (TraceFollow.SaysAbstain(s)) { Abstain(TraceFollow.ReasonOf(s, null), false, s.Sheet); return; }
                SweepDeadWindows();
                if (_recover || DCompLayer.DeviceValid(out _) == false) Recover();
                if (!Grid(out IntPtr grid, out _, out _, out string fail)) { Abstain(fail, true, s.Sheet); return; }
                if (!Native.IsWindowVisible(grid)) { Abstain(NotApplicable + "the grid window is not visible on screen (a headless Excel)", false, s.Sheet); return; }
                var win = ((Excel._Application)ExcelDnaUtil.Application).ActiveWindow;
                GridFrame frame = OverlayGeometry.Read(win, grid);
                if (!frame.Usable) { Abstain(frame.Note, true, frame.Sheet); return; }
                Placement active = OverlayGeometry.Place(frame, s.Row, s.Col, true);
                Frame = frame;
                Active = active;
                FrameSeq++;
                _frameMotion = _motionSeq;
                _viewport = OverlayGeometry.Viewport(win, grid);
                NewDrawing(TakeIdleAsk());
                FrameRead?.Invoke(frame, s.Sheet);
                var ctx = new OverlayContext(s, frame, active);
                var scenes = new List<(string Slot, int Z, OverlayScene Scene)>();
                string abstained = null;
                foreach (IOverlayView v in views)
                {
                    OverlayScene scene = null;
                    long at = System.Diagnostics.Stopwatch.GetTimestamp();
                    try { scene = v.Build(ctx); }
                    catch (Exception ex) { Log.Error($"Overlay view {v.Name}: Build threw", ex); ctx.Abstain($"the overlay could not be built ({ex.GetType().Name})"); }
                    double ms = TraceFollow.MsSince(at);
                    if (ms > SlowBuildMs && _slowBuilds++ < 20) Log.Info($"Overlay view {v.Name}: built in {ms:0.#} ms");
                    string why = ctx.TakeAbstain();
                    bool drew = scene != null && !scene.IsEmpty;
                    Outcome(v.Name, frame.Sheet, why != null, drew, scene);
                    if (why != null && !drew) abstained ??= why;
                    scenes.Add((v.Name, v.Z, scene));
                    AddBehind(scenes, v.Name, v.Z, scene);
                }
                PinnedSlots(frame, scenes);
                string err = Present(grid, frame.Client, ctx.Animate, scenes);
                TraceFollow.Times.Outcome = err.Length > 0 ? "failed" : scenes.Any(x => x.Scene != null && !x.Scene.IsEmpty) ? "drew" : "empty";
                if (err.Length > 0) Abstain("the overlay could not be drawn (" + err + ")", true, frame.Sheet);
                else if (abstained != null && TraceFollow.Times.Outcome == "empty") Abstain(abstained, true, frame.Sheet);
            }
            finally { _presenting = null; }
        }

        /// <summary>The add-in is closing: every hook, timer, view and the device are let go.</summary>
        internal static void Shutdown()
        {
            if (_shutDown) return;
            _shutDown = true;
            try { WarmStop(); } catch { }
            _idle?.Stop();
            _witnessTimer?.Stop();
            _witnessDue = null;
            if (_windowHook != IntPtr.Zero) { try { UnhookWindowsHookEx(_windowHook); } catch { } _windowHook = IntPtr.Zero; }
            try { SheetCanvas.StopFill(); } catch { }
            DumpAbstentions("add-in closing");
            DumpHookFaults(false);
            try { DisposeViews(); } catch { }
            Drop();
            Standalone.Clear();
            Deferred.Clear();
            try { DCompLayer.ReleaseDevice(); } catch { }
        }
    }
}
