using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Lanvino
{
    /// <summary>
    /// Our own window: a DirectComposition visual tree over Excel's cell grid.
    /// Every pixel DirectComposition draws is composited after — above — Excel's
    /// own surface, proven by above_grid_probe. Nothing here touches Excel's
    /// window, message queue, z-order or input: the only lifetime obligation is
    /// that the grid window we attach to must never be destroyed.
    /// </summary>
    internal sealed class DCompLayer : IDisposable
    {
        // COM interfaces for DirectComposition, declared per Microsoft's spec
        // (dcomp.h). Vtable order is the ABI, so every method a caller actually
        // invokes is declared, in order, even where its signature is a guess we
        // will never call.

        [ComImport, Guid("C37EA93A-E7AA-450D-B16F-9746CB0407F3"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDCompositionDevice
        {
            /// <summary>
            /// Declaration order is the vtable order: moving, adding or removing any method shifts
            /// every later slot and calls the wrong function.
            /// </summary>
            [PreserveSig] int Commit();
            [PreserveSig] int WaitForCommitCompletion();
            [PreserveSig] int GetFrameStatistics(IntPtr statistics);
            [PreserveSig] int CreateTargetForHwnd(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool topmost,
                out IDCompositionTarget target);
            [PreserveSig] int CreateVisual(out IDCompositionVisual visual);
            [PreserveSig] int CreateSurface(uint w, uint h, int fmt, int alphaMode, out IntPtr surface);
            [PreserveSig] int CreateVirtualSurface(uint w, uint h, int fmt, int alphaMode, out IntPtr surface);
            [PreserveSig] int CreateSurfaceFromHandle(IntPtr handle, [MarshalAs(UnmanagedType.IUnknown)] out object surface);
            [PreserveSig] int CreateSurfaceFromHwnd(IntPtr hwnd, [MarshalAs(UnmanagedType.IUnknown)] out object surface);
            [PreserveSig] int CreateTranslateTransform(out IntPtr t);
            [PreserveSig] int CreateScaleTransform(out IntPtr t);
            [PreserveSig] int CreateRotateTransform(out IntPtr t);
            [PreserveSig] int CreateSkewTransform(out IntPtr t);
            [PreserveSig] int CreateMatrixTransform(out IntPtr t);
            [PreserveSig] int CreateTransformGroup(IntPtr transforms, uint elements, out IntPtr group);
            [PreserveSig] int CreateTranslateTransform3D(out IntPtr t);
            [PreserveSig] int CreateScaleTransform3D(out IntPtr t);
            [PreserveSig] int CreateRotateTransform3D(out IntPtr t);
            [PreserveSig] int CreateMatrixTransform3D(out IntPtr t);
            [PreserveSig] int CreateTransform3DGroup(IntPtr transforms, uint elements, out IntPtr group);
            [PreserveSig] int CreateEffectGroup(out IntPtr group);
            [PreserveSig] int CreateRectangleClip(out IDCompositionRectangleClip clip);
            [PreserveSig] int CreateAnimation(out IDCompositionAnimation animation);
            [PreserveSig] int CheckDeviceState([MarshalAs(UnmanagedType.Bool)] out bool valid);
        }

        [ComImport, Guid("eacdd04c-117e-4e17-88f4-d1b12b0e3d89"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDCompositionTarget
        {
            [PreserveSig] int SetRoot(IDCompositionVisual visual);
        }

        [ComImport, Guid("4d93059d-097b-4651-9a60-f0f25116e2f3"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDCompositionVisual
        {
            /// <summary>
            /// The animated overload comes before the scalar one in the vtable, and so it is
            /// declared first here.
            /// </summary>
            [PreserveSig] int SetOffsetXAnim(IDCompositionAnimation animation);
            [PreserveSig] int SetOffsetX(float offsetX);
            [PreserveSig] int SetOffsetYAnim(IDCompositionAnimation animation);
            [PreserveSig] int SetOffsetY(float offsetY);
            [PreserveSig] int SetTransformObj(IntPtr transform);
            [PreserveSig] int SetTransformMatrix(IntPtr matrix);
            [PreserveSig] int SetTransformParent(IntPtr visual);
            [PreserveSig] int SetEffect(IntPtr effect);
            [PreserveSig] int SetBitmapInterpolationMode(int mode);
            [PreserveSig] int SetBorderMode(int mode);
            [PreserveSig] int SetClipObj(IDCompositionRectangleClip clip);
            [PreserveSig] int SetClipRect(ref RectF rect);
            [PreserveSig] int SetContent([MarshalAs(UnmanagedType.IUnknown)] object content);
            [PreserveSig] int AddVisual(IDCompositionVisual visual, [MarshalAs(UnmanagedType.Bool)] bool insertAbove, IDCompositionVisual referenceVisual);
            [PreserveSig] int RemoveVisual(IDCompositionVisual visual);
            [PreserveSig] int RemoveAllVisuals();
            [PreserveSig] int SetCompositeMode(int mode);
        }

        // An animation that plays. The effect lives on this object, not on our
        // thread: the animation carries its own state and is evaluated by the
        // composition device. That is what lets an ease keep moving while
        // Excel waits on the user.
        [ComImport, Guid("CBFD91D9-51B2-45e4-B3DE-D19CCFB863C5"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDCompositionAnimation
        {
            [PreserveSig] int Reset();
            [PreserveSig] int SetAbsoluteBeginTime(long beginTime);
            [PreserveSig] int AddCubic(double beginOffset, float constant, float linear, float quadratic, float cubic);
            [PreserveSig] int AddSinusoidal(double beginOffset, float bias, float amplitude, float frequency, float phase);
            // Repeats the last segment forever.
            [PreserveSig] int AddRepeat(double beginOffset, double duration);
            [PreserveSig] int End(double endOffset, float endValue);
        }

        [ComImport, Guid("9842AD7D-D9CF-4908-AED7-48B51DA5E7C2"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDCompositionRectangleClip
        {
            [PreserveSig] int SetLeftAnim(IntPtr a);
            [PreserveSig] int SetLeft(float v);
            [PreserveSig] int SetTopAnim(IntPtr a);
            [PreserveSig] int SetTop(float v);
            [PreserveSig] int SetRightAnim(IntPtr a);
            [PreserveSig] int SetRight(float v);
            [PreserveSig] int SetBottomAnim(IntPtr a);
            [PreserveSig] int SetBottom(float v);
            [PreserveSig] int SetTopLeftRadiusXAnim(IntPtr a);
            [PreserveSig] int SetTopLeftRadiusX(float v);
            [PreserveSig] int SetTopLeftRadiusYAnim(IntPtr a);
            [PreserveSig] int SetTopLeftRadiusY(float v);
            [PreserveSig] int SetTopRightRadiusXAnim(IntPtr a);
            [PreserveSig] int SetTopRightRadiusX(float v);
            [PreserveSig] int SetTopRightRadiusYAnim(IntPtr a);
            [PreserveSig] int SetTopRightRadiusY(float v);
            [PreserveSig] int SetBottomLeftRadiusXAnim(IntPtr a);
            [PreserveSig] int SetBottomLeftRadiusX(float v);
            [PreserveSig] int SetBottomLeftRadiusYAnim(IntPtr a);
            [PreserveSig] int SetBottomLeftRadiusY(float v);
            [PreserveSig] int SetBottomRightRadiusXAnim(IntPtr a);
            [PreserveSig] int SetBottomRightRadiusX(float v);
            [PreserveSig] int SetBottomRightRadiusYAnim(IntPtr a);
            [PreserveSig] int SetBottomRightRadiusY(float v);
        }

        /// <summary>
        /// Four floats in sequence, matching the native rectangle layout passed by reference to
        /// SetClipRect.
        /// </summary>
        internal struct RectF { public float Left, Top, Right, Bottom; }

        private static class Native
        {
            /// <summary>
            /// Returns an HRESULT; the device comes back as a raw pointer that the caller wraps and
            /// must release.
            /// </summary>
            [DllImport("dcomp.dll", EntryPoint = "DCompositionCreateDevice")]
            internal static extern int DCompositionCreateDevice(IntPtr dxgiDevice, ref Guid iid, out IntPtr device);
        }

        private IDCompositionTarget _target;
        private IDCompositionVisual _root;
        /// <summary>
        /// Null after Dispose or before Bind succeeds.
        /// </summary>
        internal IDCompositionVisual Root { get { return _root; } }

        // Our window holds the composition layer as long as the scroll physics
        // owns the screen, instead of being on and off around every animation.
        internal bool Held { get; set; }

        // The cost model relies on it: a scroll session is not a sum of costs
        // measured in isolation, it is what coexists for the whole session, so
        // the mirror's lifetime has to be recorded rather than assumed.
        internal long ShownAt { get; private set; }
        internal long HiddenAt { get; private set; }

        /// <summary>
        /// Starts true because a new layer has its root unattached until Show.
        /// </summary>
        internal bool Hidden { get; private set; } = true;

        /// <summary>Guards the shared composition device and target: the grid
        /// pass runs on Excel's thread, the reshape on the span swap's task.
        /// One gate, not one per layer — two layers each with their own could
        /// still touch the same device concurrently.</summary>
        internal static readonly object Gate = new object();

        /// <summary>
        /// Binds a layer to Excel's own cell-grid window (EXCEL7). Topmost, so
        /// it composites over the grid's surface. Returns null with a reason
        /// rather than throwing, because "DirectComposition unavailable" is an
        /// answerable state and the caller reports it instead of dying.
        /// </summary>
        internal static DCompLayer Bind(IntPtr gridHwnd, out string error)
        {
            error = "";
            // The out error is set on every path, empty on success, so callers can log it without
            // checking for null.
            if (gridHwnd == IntPtr.Zero) { error = "no grid window (EXCEL7 not found)"; return null; }
            var device = Device(out error);
            if (device == null) return null;

            IDCompositionTarget target;
            int hr = device.CreateTargetForHwnd(gridHwnd, true, out target);
            if (hr != 0 || target == null)
            { error = $"CreateTargetForHwnd(topmost) 0x{hr:X8}{Explain(hr)}"; return null; }

            IDCompositionVisual root;
            hr = device.CreateVisual(out root);
            if (hr != 0 || root == null)
            {
                // The target is released if the root cannot be made, so a failed Bind holds no
                // composition object.
                try { Marshal.ReleaseComObject(target); } catch { }
                error = $"CreateVisual(root) 0x{hr:X8}{Explain(hr)}"; return null;
            }

            // The layer starts Hidden and unheld; nothing is visible until Show attaches the root.
            return new DCompLayer { _target = target, _root = root };
        }

        /// <summary>
        /// Makes the layer's entire content one visual per item, so a tick
        /// changes only the items whose drawing changed. bottomToTop gives the
        /// stacking order: later visuals composite above earlier ones.
        /// </summary>
        internal int SetChildren(IReadOnlyList<IDCompositionVisual> bottomToTop)
        {
            if (_root == null) return E_NOTBOUND;
            // Clearing first makes the list passed in the whole content. If an AddVisual fails
            // partway, the root keeps only the items added before it.
            int hr = _root.RemoveAllVisuals();
            if (hr != 0) return hr;
            foreach (var v in bottomToTop)
            {
                // With no reference visual and insertAbove false, each visual goes above all its
                // current siblings, so iterating bottomToTop leaves the last item on top.
                hr = _root.AddVisual(v, false, null);
                if (hr != 0) return hr;
            }
            return 0;
        }

        internal int Hide()
        {
            lock (Gate)
            {
                if (Hidden) return 0;      // already detached — no commit needed
                // HideNoCommit sets Hidden before detaching, so a failed SetRoot still counts as
                // hidden; the first failure, detach before commit, is what is returned.
                int r = HideNoCommit();
                int c = Commit();
                return r != 0 ? r : c;
            }
        }

        /// <summary>
        /// Detaches without committing, so several layers can be hidden in one batch. The caller
        /// must call Commit and hold Gate.
        /// </summary>
        internal int HideNoCommit()
        {
            if (Hidden) return 0;
            Hidden = true;
            HiddenAt = Stopwatch.GetTimestamp();
            return _target != null ? _target.SetRoot(null) : 0;
        }

        internal int Show()
        {
            if (_target == null || _root == null) return E_NOTBOUND;
            lock (Gate)
            {
                // A scroll manipulation already holds the window: this is a
                // tick of an animation while the hold is up, and detaching here
                // would put the mirror back for the rest of the scroll.
                if (Held) return Commit();
                Hidden = false;
                int r = _target.SetRoot(_root);
                int c = Commit();
                // Stamped after the commit, so ShownAt marks when the attach was submitted, not
                // when it was requested.
                ShownAt = Stopwatch.GetTimestamp();
                return r != 0 ? r : c;
            }
        }

        /// <summary>
        /// The same code Explain reports as "no device or visual".
        /// </summary>
        internal const int E_NOTBOUND = unchecked((int)0x8000FFFF);

        /// <summary>
        /// Submits changes to the composition device as a batch. Cheap and
        /// idempotent; changes are invisible until the next commit.
        /// </summary>
        // Excel's thread (the scroll render loop) and the async clip-task's
        // Task.Run thread both call this; an interface call racing itself is
        // exactly the kind of intermittent heap damage that is hard to chase.
        // Serialised; CheckDeviceState remains the guard that makes
        // commit-while-rebuild impossible.
        internal static int Commit()
        {
            // The device is read once before the lock, so a concurrent ReleaseDevice cannot null
            // it between the check and the call. The call still goes to the snapshot.
            var d = _device;
            if (d == null) return E_NOTBOUND;
            lock (Gate)
            {
                long t0 = Stopwatch.GetTimestamp();
                try
                {
                    // Timing starts at t0 before the lock is taken, so the time reported for a
                    // commit includes any wait on Gate.
                    int hr = d.Commit();
                    // The gate wait belongs to the cost of GIVING UP while a
                    // render tick holds the device, but not to the composition
                    // verb, which has not started.
                    if (hr == 0) MirrorGpu.NoteCommit(t0);
                    return hr;
                }
                catch (Exception e) { return e.HResult != 0 ? e.HResult : E_NOTBOUND; }
            }
        }

        public void Dispose()
        {
            // Order is deliberate: knock the layer off the window first, then
            // the visual, then the target. The grid window is never destroyed.
            try { _target?.SetRoot(null); } catch (Exception e) { Log.Error("Overlay layer: SetRoot(null) failed", e); }
            try { _root?.RemoveAllVisuals(); } catch { }
            // The commit result is ignored; the release below happens either way.
            Commit();
            // Held is cleared so a later Show on this instance does not skip the attach.
            Held = false;
            Release(_root); Release(_target);
            _root = null; _target = null;
            Hidden = true;
        }

        // A failed disposal is not "nothing was created": the release cascade
        // would orphan the layer Excel is compositing with and leak the memory
        // behind it, once per refusal, over a session lived under real memory
        // pressure.
        internal static void Release(object o)
        {
            // Null is accepted so Dispose can pass fields that were never set.
            if (o == null) return;
            try { Marshal.ReleaseComObject(o); }
            catch (Exception e) { Log.Error("Overlay layer: releasing a composition object failed", e); }
        }

        // The shared DirectComposition device. There is normally exactly one —
        // the only one composited above Excel. Creation is lazy so the session
        // works where DirectComposition does not exist at all.
        static IDCompositionDevice _device;

        // Whether the shared device is backed by a Direct3D device. Without one
        // DirectComposition refuses to hand out a visual that presents straight
        // from an HWND ('Invalid Composition device'), and the mirrored window
        // cannot be drawn at all. A plain device works for everything this
        // session already does, so this is the difference between having the
        // camera and not.
        static IntPtr _d3d, _d3dContext;
        /// <summary>
        /// True only for a composition device built on a Direct3D device; a plain fallback device
        /// reports false.
        /// </summary>
        internal static bool HasGpu { get { return _device != null && _d3d != IntPtr.Zero; } }
        internal static IntPtr D3DDevice { get { return _d3d; } }
        internal static IntPtr D3DContext { get { return _d3dContext; } }

        /// <summary>The raw IDCompositionDevice pointer the device wraps — the
        /// parent a noredirectionbitmap surface is created against.</summary>
        internal static IntPtr RawDevice { get { return _rawDevice; } }
        static IntPtr _rawDevice;

        /// <summary>Bumped each time the composition device is (re)created. A
        /// surface made against the previous device's pointer is dead;
        /// ReleaseComObject on it later throws. Callers drop their cached
        /// surface when this moves rather than protecting every Release
        /// against a throw that, hit on the wrong thread, tears down the
        /// session with no trace.</summary>
        internal static int DeviceEpoch;

        // The Direct3D and composition devices can be built up front, by the
        // prewarm worker that ran alongside Excel's own startup, so the full
        // CreateDevice round-trip never lands in the scroll's cost instead.
        // Everything the scroll path measures stays measured: a prepared device
        // is used as-is, and only a scroll that arrives first falls back to
        // creating it there.
        static IntPtr _preparedD3d, _preparedContext;

        /// <summary>
        /// Lazily creates the shared device, preferring a Direct3D-backed one. Returns null with a
        /// reason, never throws on an HRESULT failure.
        /// </summary>
        static IDCompositionDevice Device(out string error)
        {
            error = "";
            if (_device != null) return _device;

            // DirectComposition only serves multi-window (composition swap
            // chain) content off a device backed by Direct3D. Ask for one
            // explicitly — without this, CreateSurfaceFromHwnd on a window we
            // commit to fails with 'Invalid Composition device', which stops
            // the mirrored window from ever being drawn. Where no Direct3D
            // device can be made, the plain device path is the fallback.
            var iid = IID_IDCompositionDevice;
            IntPtr dxgi = IntPtr.Zero;
            bool fromPrepared = false;
            try
            {
                lock (Gate)
                {
                    // The handoff happens under Gate so PrepareGpu cannot park a second device in
                    // the slot while it is being taken.
                    if (_preparedD3d != IntPtr.Zero)
                    { _d3d = _preparedD3d; _d3dContext = _preparedContext;
                      _preparedD3d = _preparedContext = IntPtr.Zero; fromPrepared = true; }
                }
                // When the handoff happened, CreateDevice is skipped: the prepared device is used
                // as it stands.
                if (fromPrepared || MirrorGpu.CreateDevice(out _d3d, out _d3dContext) == 0)
                {
                    var dxgiIid = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c"); // IDXGIDevice
                    // A failed QueryInterface is treated the same as having no Direct3D device;
                    // line 370 then releases it.
                    if (Marshal.QueryInterface(_d3d, ref dxgiIid, out dxgi) != 0) dxgi = IntPtr.Zero;
                }
            }
            catch { dxgi = IntPtr.Zero; }
            if (dxgi == IntPtr.Zero) ReleaseD3D();

            IntPtr raw;
            int ch = Native.DCompositionCreateDevice(dxgi, ref iid, out raw);
            // A D3D-backed device is the prize, not a requirement. DirectComposition
            // will refuse it outright on a box whose DWM runs without a hardware
            // adapter — a Remote Desktop session is the common case — and a scroll
            // must still work in one, with the mirror falling back the same way
            // enrolment does. Retry on a plain device rather than abandoning.
            if ((ch != 0 || raw == IntPtr.Zero) && dxgi != IntPtr.Zero && fromPrepared)
            {
                // The prepared device is worthless on a machine that refuses it:
                // release it rather than handing a dead one back to the next call
                // to trip over — and drop what it has built since.
                Marshal.Release(dxgi);
                ReleaseD3D();
                // Recursing rather than continuing gives a freshly created Direct3D device one
                // chance of its own before the plain device is tried.
                return Device(out error);
            }
            // Here the Direct3D device was created on this call, so there is no second chance:
            // drop it and retry once with no DXGI device, which yields a device for which HasGpu
            // reports false.
            if ((ch != 0 || raw == IntPtr.Zero) && dxgi != IntPtr.Zero)
            {
                Log.Info($"Overlay: a D3D-backed composition device was refused (0x{ch:X8}) - " +
                         "the scroll mirror is unavailable");
                Marshal.Release(dxgi); dxgi = IntPtr.Zero;
                ReleaseD3D();
                ch = Native.DCompositionCreateDevice(IntPtr.Zero, ref iid, out raw);
            }
            // DCompositionCreateDevice holds its own reference on success, so the QueryInterface
            // reference is returned here on both outcomes.
            if (dxgi != IntPtr.Zero) Marshal.Release(dxgi);   // CreateDevice took its own AddRef
            if (ch != 0 || raw == IntPtr.Zero)
            { error = $"DCompositionCreateDevice 0x{ch:X8} — DirectComposition unavailable"; ReleaseD3D(); return null; }
            try
            {
                // If wrapping throws, the raw pointer is released and _rawDevice stays unset, so a
                // later call starts over rather than half-building.
                _device = (IDCompositionDevice)Marshal.GetObjectForIUnknown(raw);
                _rawDevice = raw;
                // Bumped only after _device is set, so a caller that sees the new epoch also finds
                // the new device.
                DeviceEpoch++;
            }
            catch { Marshal.Release(raw); throw; }
            // Any prepared device sits unused now.
            DropPrepared();
            return _device;
        }

        /// <summary>
        /// Builds the Direct3D and composition devices ahead of the first
        /// scroll. Safe to call repeatedly: when a device already exists it
        /// returns at once, and when one is already prepared it keeps that one.
        /// </summary>
        internal static void PrepareGpu()
        {
            if (_device != null) return;
            IntPtr d, c;
            // Created outside the lock, because creation is slow; only the parking step below is
            // guarded.
            if (MirrorGpu.CreateDevice(out d, out c) != 0) return;
            lock (Gate)
            {
                // Losing the race, whether to a created device or to an already prepared one,
                // means this pair is surplus and is released below.
                if (_device == null && _preparedD3d == IntPtr.Zero)
                { _preparedD3d = d; _preparedContext = c; return; }
            }
            // Releasing happens outside the lock; the slot no longer refers to this pair.
            MirrorGpu.Release(ref c); MirrorGpu.Release(ref d);
        }

        internal static void DropPrepared()
        {
            lock (Gate)
            {
                MirrorGpu.Release(ref _preparedContext);
                MirrorGpu.Release(ref _preparedD3d);
            }
        }

        /// <summary>
        /// Visuals are made on the shared device, so they stop working when the device is rebuilt
        /// and DeviceEpoch moves.
        /// </summary>
        internal static IDCompositionVisual NewVisual(out string error)
        {
            var d = Device(out error);
            if (d == null) return null;
            IDCompositionVisual v; int hr = d.CreateVisual(out v);
            if (hr != 0 || v == null) { error = $"CreateVisual 0x{hr:X8}{Explain(hr)}"; return null; }
            return v;
        }

        /// <summary>
        /// Wraps another process's own window in a composition surface. The
        /// surface draws that window's client area on every commit — Excel
        /// need not cooperate, and no z-order or input is touched.
        /// </summary>
        internal static object WrapWindow(IntPtr hwnd, out string error)
        {
            var d = Device(out error);
            if (d == null) return null;
            // The surface belongs to the current device; callers keep it only while DeviceEpoch is
            // unchanged.
            object surface; int hr = d.CreateSurfaceFromHwnd(hwnd, out surface);
            if (hr != 0 || surface == null)
            { error = $"CreateSurfaceFromHwnd 0x{hr:X8}{Explain(hr)}"; return null; }
            return surface;
        }

        /// <summary>A fresh animation, populated by the caller and set on a
        /// visual's OffsetX/OffsetY. It plays inside the composition device,
        /// so it survives whatever Excel is busy with.</summary>
        internal static IDCompositionAnimation NewAnimation(out string error)
        {
            var d = Device(out error);
            if (d == null) return null;
            IDCompositionAnimation a; int hr = d.CreateAnimation(out a);
            if (hr != 0 || a == null) { error = $"CreateAnimation 0x{hr:X8}{Explain(hr)}"; return null; }
            return a;
        }

        /// <summary>A fresh animation as a raw pointer on the shared device, for MirrorGpu's
        /// key calls; zero when there is no device.</summary>
        internal static IntPtr CreateAnimation()
        {
            if (Device(out _) == null) return IntPtr.Zero;
            return MirrorGpu.DCreateAnimation(_rawDevice, out IntPtr a) == 0 ? a : IntPtr.Zero;
        }

        /// <summary>Test hook: the next DeviceValid reports lost, once. This is
        /// the only way a trial can reach the rebuild arm — the real device is
        /// normally healthy for the whole process.</summary>
        internal static bool TestLost;

        /// <summary>False when a device exists but its state check says it is
        /// lost. A device that was never created is not "lost" — it simply has
        /// not come to life yet — so that case reports null.</summary>
        internal static bool? DeviceValid(out int hr)
        {
            hr = 0;
            if (_device == null) return null;
            if (TestLost)
            {
                // Cleared before returning, so exactly one check reports lost per set.
                TestLost = false; // once, so the rebuild itself is not also failed
                return false;
            }
            try
            {
                bool valid; hr = _device.CheckDeviceState(out valid);
                // A failing call counts as lost even when valid came back true.
                return hr == 0 && valid;
            }
            catch (Exception e) { hr = e.HResult; return false; }
        }

        internal static void ReleaseDevice()
        {
            // This unlocked check only skips the work when nothing is held; every release below
            // happens under Gate.
            if (_device == null && _rawDevice == IntPtr.Zero && _d3d == IntPtr.Zero
                && _d3dContext == IntPtr.Zero && _preparedD3d == IntPtr.Zero) return;
            lock (Gate)
            {
                if (_device != null) { try { Marshal.ReleaseComObject(_device); } catch { } }
                _device = null;
                MirrorGpu.Release(ref _preparedContext);
                MirrorGpu.Release(ref _preparedD3d);
                // The raw pointer is released separately from the wrapper, so both references
                // taken at creation are returned.
                MirrorGpu.Release(ref _rawDevice);
                ReleaseD3D();
            }
        }

        private static void ReleaseD3D()
        {
            MirrorGpu.Release(ref _d3dContext);
            MirrorGpu.Release(ref _d3d);
        }

        internal static string DescribeDevice()
        { return _device != null ? (_d3d != IntPtr.Zero ? "device=ok (D3D)" : "device=ok (no D3D)") : "device=none"; }

        /// <summary>
        /// Tries to bind a topmost visual root to EACH host window the grid
        /// might stand for, under the shared device, and reports which the
        /// composition stack composites. This is the whole question the
        /// above-vs-beneath decision turns on.
        /// </summary>
        internal static string SurveyLayers(IntPtr xlmain, IntPtr xldesk, IntPtr grid)
        {
            IDCompositionDevice d = Device(out string err); if (d == null) return err;
            var sb = new System.Text.StringBuilder();
            // Checked from the grid outward; a missing handle is reported rather than skipped, so
            // the result always names all three windows.
            foreach (var (name, h) in new[] { ("EXCEL7", grid), ("XLDESK", xldesk), ("XLMAIN", xlmain) })
            {
                if (h == IntPtr.Zero) { sb.Append($" {name}=missing"); continue; }
                foreach (bool topmost in new[] { true, false })
                {
                    int hr = d.CreateTargetForHwnd(h, topmost, out var t);
                    sb.Append($" {name}/{(topmost ? "topmost" : "under")}=" +
                              (hr == 0 ? "S_OK" : $"0x{hr:X8}{Explain(hr)}"));
                    // Each successful target is released at once, so the survey leaves no window
                    // bound and does not block a later Bind.
                    if (hr == 0 && t != null) { try { Marshal.ReleaseComObject(t); } catch { } }
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Unknown codes yield an empty string, so the caller's message keeps just the hex value.
        /// </summary>
        internal static string Explain(int hr)
        {
            uint u = (uint)hr;
            if (u == 0x80004005) return "(E_FAIL)";
            if (u == 0x80070005) return "(E_ACCESSDENIED)";
            if (u == 0x8000FFFF) return "(no device or visual)";
            if (u == 0x80070006) return "(E_HANDLE — bad hwnd)";
            if (u == 0x887A0005) return "(DXGI_ERROR_DEVICE_REMOVED)";
            if (u == 0x887A0007) return "(DXGI_ERROR_DEVICE_RESET)";
            if (u == 0x88980801) return "(DCOMPOSITION_ERROR_SURFACE_BEING_RENDERED)";
            // Reported when a window already has a target of that kind, as when a probe or another
            // layer is still bound to it.
            if (u == 0x88980800) return "(WINDOW_ALREADY_COMPOSED — Excel holds this layer)";
            if (u == 0x88980802) return "(DCOMPOSITION_ERROR_SURFACE_NOT_BEING_RENDERED)";
            if (u == 0x8898040A) return "(ACCESS_DENIED — cross-process)";
            return "";
        }

        static readonly Guid IID_IDCompositionDevice =
            new Guid("C37EA93A-E7AA-450D-B16F-9746CB0407F3");
    }
}
