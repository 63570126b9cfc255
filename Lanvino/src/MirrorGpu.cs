/*
 * Drives the GPU side of a scroll mirror: it creates a hardware Direct3D 11 device, then works
 * with D3D11 textures and with DirectComposition devices, surfaces, visuals and animations by
 * calling function pointers read from each COM object's vtable, and hands the HRESULT back to the
 * caller. Vt resolves a slot to a delegate and caches one delegate per function address in Fns,
 * which is shared by all threads under a lock. Capture supplies the pixels: Start wraps the D3D
 * device for Windows.Graphics.Capture and begins a session on one window, FrameArrived only
 * signals an event, and Newest returns the newest frame's ID3D11Texture2D. From there the texture
 * can be copied with Copy, reduced to grey by ReadGrey through a staging texture, or written into
 * a composition surface between BeginDraw and EndDraw before DCommit. The static scratch buffers
 * _row and _rectBuf are reused from call to call without a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Graphics.Capture;

namespace Lanvino
{
    // Scroll mirror: GPU image path (DirectComposition + Direct3D 11 + Windows.Graphics.Capture).
    // COM objects are called through their vtable slots; the delegate for each function pointer
    // is created once and cached.
    internal static partial class MirrorGpu
    {
        /// <summary>
        /// Every texture, surface and capture pool here uses this format, so each pixel takes 4
        /// bytes in B, G, R, A order; ReadGrey depends on this when it reads bytes 0 to 2 as the
        /// colour channels.
        /// </summary>
        internal const int DXGI_FORMAT_B8G8R8A8_UNORM = 87;
        // DXGI_ALPHA_MODE values (enum DXGI_ALPHA_MODE)
        internal const int DXGI_ALPHA_MODE_IGNORE = 3;
        /// <summary>
        /// DCreateVirtualSurface and DCreateSurfacePremultiplied use PREMULTIPLIED, while
        /// DCreateSurface uses IGNORE and so gives an opaque surface.
        /// </summary>
        internal const int DXGI_ALPHA_MODE_PREMULTIPLIED = 1;

        /// <summary>
        /// The key is the native function address, not the interface and slot, so objects that
        /// share an implementation also share one delegate. A given address must therefore always
        /// be requested with the same delegate type, or the cast in Vt fails.
        /// </summary>
        private static readonly Dictionary<nint, Delegate> Fns = new Dictionary<nint, Delegate>();
        /// <summary>
        /// Scratch row for ReadGrey, shared by every call; it only grows, to the widest row read so
        /// far.
        /// </summary>
        private static byte[] _row = Array.Empty<byte>();
        /// <summary>
        /// Passed to BeginDraw and to GetInterface so that both return ID3D11Texture2D pointers.
        /// </summary>
        private static readonly Guid IID_ID3D11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        /// <summary>
        /// Unmap returns void, so ReadGrey's finally has no HRESULT to check.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UnmapFn(nint self, nint res, uint sub);
        [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
        private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
            nint levels, uint nLevels, uint sdk, out nint device, out int level, out nint context);
        /// <summary>
        /// Wraps an IDXGIDevice as a WinRT Direct3D device and returns a raw pointer that
        /// Capture.Start turns into an IDirect3DDevice object and then releases.
        /// </summary>
        [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

        /// <summary>
        /// Passing a null level list with a count of 0 lets the runtime choose its default feature
        /// levels, and the level it reaches is discarded. On failure both outs are zeroed so the
        /// caller can test them against zero. On success the caller owns both references and frees
        /// them with Release.
        /// </summary>
        internal static int CreateDevice(out nint device, out nint context)
        {
            int hr = D3D11CreateDevice(IntPtr.Zero, 1/*HARDWARE*/, IntPtr.Zero,
                0x20/*BGRA_SUPPORT*/, IntPtr.Zero, 0, 7/*SDK_VERSION*/, out device, out _, out context);
            if (hr != 0) device = context = IntPtr.Zero;
            return hr;
        }

        // the function pointer in the object's vtable at the given slot, as a cached delegate
        private static T Vt<T>(nint obj, int slot) where T : Delegate
        {
            // Reads the vtable pointer stored at offset 0 of the object, then the entry at slot
            // times pointer size; on 64-bit, slot 5 reads bytes 40 to 47 of the vtable.
            nint fn = Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size);
            // Fns is shared static state, so the lookup and the insert run together under the
            // lock, and GetDelegateForFunctionPointer runs at most once per address.
            lock (Fns)
            {
                if (Fns.TryGetValue(fn, out var d)) return (T)d;
                var f = Marshal.GetDelegateForFunctionPointer<T>(fn);
                Fns[fn] = f;
                return f;
            }
        }

        // ID3D11Device::CreateTexture2D (slot 5), B8G8R8A8_UNORM: a STAGING texture is CPU-readable
        // with no bind flags, a DEFAULT one binds as a shader resource.
        internal static nint NewTexture(nint device, int w, int h, bool staging, out int hr)
        {
            var d = new TexDesc { W = (uint)w, H = (uint)h, Mips = 1, Array = 1,
                                  Format = DXGI_FORMAT_B8G8R8A8_UNORM, SCount = 1,
                                  Usage = (uint)(staging ? 3/*STAGING*/ : 0/*DEFAULT*/),
                                  Bind = (uint)(staging ? 0 : 8/*SHADER_RESOURCE*/),
                                  Cpu = (uint)(staging ? 0x20000/*READ*/ : 0) };
            // A zero initial-data pointer creates the texture with undefined contents, which is
            // enough for a copy target or a staging buffer.
            int r = Vt<CreateTex2DFn>(device, 5)(device, ref d, IntPtr.Zero, out var tex);
            hr = r;
            // On failure this returns zero and the HRESULT goes out through hr. On success the
            // caller owns the texture reference.
            return r == 0 ? tex : IntPtr.Zero;
        }

        // ID3D11DeviceContext::CopySubresourceRegion (slot 46): the region l,t,r,b of src into dst at (x, y)
        internal static void Copy(nint context, nint dst, int x, int y,
                                  nint src, int l, int t, int r, int b)
        {
            // An empty or inverted region never reaches D3D; for example l=10, r=10 copies
            // nothing.
            if (r <= l || b <= t) return;
            // Right and bottom are exclusive, so l=0, r=100 copies 100 columns. Front 0 and Back 1
            // select the single depth slice of a 2D texture.
            var box = new Box { L = (uint)l, T = (uint)t, R = (uint)r, B = (uint)b, Front = 0, Back = 1 };
            // Source and destination both use subresource 0, the top mip, and z is 0.
            Vt<CopyRegionFn>(context, 46)(context, dst, 0, (uint)x, (uint)y, 0, src, 0, ref box);
        }

        // grey (r+g+b)/3 out of the staging texture
        internal static int ReadGrey(nint context, nint staging, int w, int h, float[] into)
        {
            int hr;
            // Map type 1 (READ) with flags 0 blocks until the GPU has finished with the staging
            // texture. If mapping fails, the HRESULT comes back at once, into is left untouched
            // and no Unmap is needed.
            hr = Vt<MapFn>(context, 14)(context, staging, 0, 1/*READ*/, 0, out var m);
            if (hr != 0) return hr;
            try
            {
                // RowPitch may be larger than w*4 because of row padding, so each row is copied on
                // its own from y*RowPitch and only its first w*4 bytes are used.
                int rowBytes = w * 4;
                if (_row.Length < rowBytes) _row = new byte[rowBytes];
                var row = _row;
                for (int y = 0; y < h; y++)
                {
                    // The multiplication is done in long so that large rows do not overflow before
                    // the offset is added to the mapped pointer.
                    Marshal.Copy(m.Data + (int)((long)y * m.RowPitch), row, 0, rowBytes);
                    for (int x = 0; x < w; x++)
                        into[y * w + x] = (row[x * 4] + row[x * 4 + 1] + row[x * 4 + 2]) / 3f;
                }
                return 0;
            }
            finally { Vt<UnmapFn>(context, 15)(context, staging, 0); }
        }

        // IDCompositionSurface::BeginDraw (slot 3) over the whole surface; the offset tells where
        // the update sits inside the returned texture
        internal static int BeginDraw(nint surface, out nint texture, out int ox, out int oy)
        {
            var iid = IID_ID3D11Texture2D;
            // A zero rect pointer asks for the whole surface. Writes into the returned texture
            // must be moved by ox, oy, and under COM rules the caller owns the returned texture
            // reference.
            int hr = Vt<BeginDrawFn>(surface, 3)(surface, IntPtr.Zero, ref iid, out texture, out var o);
            ox = o.X; oy = o.Y;
            return hr;
        }
        // IDCompositionSurface::EndDraw (slot 4)
        internal static int EndDraw(nint surface)
            => Vt<NoArgFn>(surface, 4)(surface);
        /// <summary>
        /// Allocated on the first call to the rectangle overload of BeginDraw; it holds four Int32
        /// values in 16 bytes.
        /// </summary>
        private static nint _rectBuf;                   // one reusable RECT (BeginDraw copies it)

        /// <summary>
        /// Slot 9 of the composition device creates a virtual surface of w by h in premultiplied
        /// alpha; it can later be resized and trimmed through VsResize and VsTrim.
        /// </summary>
        internal static int DCreateVirtualSurface(nint device, int w, int h, out nint surface)
            => Vt<CreateSurfaceFn>(device, 9)(device, (uint)w, (uint)h, DXGI_FORMAT_B8G8R8A8_UNORM,
                                              DXGI_ALPHA_MODE_PREMULTIPLIED, out surface);
        /// <summary>
        /// Calls the same slot 8 as DCreateSurface and differs from it only in asking for
        /// premultiplied alpha instead of IGNORE.
        /// </summary>
        internal static int DCreateSurfacePremultiplied(nint device, int w, int h, out nint surface)
            => Vt<CreateSurfaceFn>(device, 8)(device, (uint)w, (uint)h, DXGI_FORMAT_B8G8R8A8_UNORM,
                                              DXGI_ALPHA_MODE_PREMULTIPLIED, out surface);
        /// <summary>
        /// Draws only the given area, written as a RECT in left, top, right, bottom order; for
        /// example 0,0,256,128 asks for the 256 by 128 block at the top-left.
        /// </summary>
        internal static int BeginDraw(nint surface, int l, int t, int r, int b,
                                      out nint texture, out int ox, out int oy)
        {
            // The buffer is created once and then overwritten on every call; it is not locked, so
            // calls that overlap would share it.
            if (_rectBuf == IntPtr.Zero) _rectBuf = Marshal.AllocHGlobal(16);
            Marshal.WriteInt32(_rectBuf, 0, l); Marshal.WriteInt32(_rectBuf, 4, t);
            Marshal.WriteInt32(_rectBuf, 8, r); Marshal.WriteInt32(_rectBuf, 12, b);
            var iid = IID_ID3D11Texture2D;
            int hr = Vt<BeginDrawFn>(surface, 3)(surface, _rectBuf, ref iid, out texture, out var o);
            ox = o.X; oy = o.Y;
            return hr;
        }
        // ID3D11DeviceContext::UpdateSubresource (slot 48): write pixels into a box of the texture.
        internal static void Upload(nint context, nint texture, int x, int y, int w, int h,
                                    nint data, int stride)
        {
            // The box is built from a position and a size, so x=10, w=20 gives L=10 and R=30, with
            // the right edge exclusive.
            var box = new Box { L = (uint)x, T = (uint)y, Front = 0, R = (uint)(x + w), B = (uint)(y + h), Back = 1 };
            // stride is the byte distance between rows in data, and a depth pitch of 0 is enough
            // for a single slice. UpdateSubresource returns void, so no error comes back from
            // here.
            Vt<UpdateFn>(context, 48)(context, texture, 0, ref box, data, (uint)stride, 0);
        }

        internal static int VsResize(nint virtualSurface, int w, int h)
            => Vt<ResizeFn>(virtualSurface, 8)(virtualSurface, (uint)w, (uint)h);
        /// <summary>
        /// Calls Trim with no rectangles to keep, so nothing of the virtual surface is kept.
        /// </summary>
        internal static int VsTrimAll(nint virtualSurface)
            => Vt<TrimFn>(virtualSurface, 9)(virtualSurface, IntPtr.Zero, 0);
        // Trim to the given rectangles (RECT left, top, right, bottom each); none trims everything.
        internal static int VsTrim(nint virtualSurface, IReadOnlyList<Rectangle> keep)
        {
            // An empty list goes through VsTrimAll, so no zero-length buffer is allocated.
            if (keep.Count == 0) return VsTrimAll(virtualSurface);
            // Each RECT takes 16 bytes. Rectangle.Right is X+Width, so Rectangle(0,0,100,50) is
            // written as 0,0,100,50.
            var buf = Marshal.AllocHGlobal(16 * keep.Count);
            try
            {
                for (int i = 0; i < keep.Count; i++)
                {
                    var k = keep[i];
                    Marshal.WriteInt32(buf, i * 16, k.Left); Marshal.WriteInt32(buf, i * 16 + 4, k.Top);
                    Marshal.WriteInt32(buf, i * 16 + 8, k.Right); Marshal.WriteInt32(buf, i * 16 + 12, k.Bottom);
                }
                // The buffer is freed in the finally once Trim returns, whether it succeeded or
                // not.
                return Vt<TrimFn>(virtualSurface, 9)(virtualSurface, buf, (uint)keep.Count);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        /// <summary>
        /// Passes the six floats by reference in M11, M12, M21, M22, M31, M32 order.
        /// </summary>
        internal static int VMatrix(nint visual, Matrix3x2 m) => Vt<MatrixFn>(visual, 8)(visual, ref m);
        internal static int DCommit(nint device)
        {
            // The stamp is taken before slot 3 is called, so LastCommit records when the commit
            // began, not when it finished.
            long t0 = Stopwatch.GetTimestamp();
            int hr = Vt<NoArgFn>(device, 3)(device);
            // Only a successful commit updates LastCommit.
            if (hr == 0) NoteCommit(t0);
            return hr;
        }

        // The newest successful commit's start stamp (Stopwatch ticks); never regresses.
        internal static long LastCommit;
        /// <summary>
        /// Keeps the larger of the stored stamp and the one given, so a stamp of 900 arriving after
        /// 1000 is ignored.
        /// </summary>
        internal static void NoteCommit(long at)
        {
            // Volatile read and write let other threads see the newest stamp without taking a
            // lock.
            if (at > Volatile.Read(ref LastCommit)) Volatile.Write(ref LastCommit, at);
        }

        /// <summary>
        /// The third argument, 1, goes into the topmost flag of CreateTargetFn.
        /// </summary>
        internal static int DCreateTarget(nint device, nint hwnd, out nint target)
            => Vt<CreateTargetFn>(device, 6)(device, hwnd, 1, out target);
        internal static int DCreateVisual(nint device, out nint visual)
            => Vt<CreateVisualFn>(device, 7)(device, out visual);
        /// <summary>
        /// IGNORE alpha gives an opaque surface, unlike DCreateSurfacePremultiplied, which calls
        /// the same slot.
        /// </summary>
        internal static int DCreateSurface(nint device, int w, int h, out nint surface)
            => Vt<CreateSurfaceFn>(device, 8)(device, (uint)w, (uint)h,
                                              DXGI_FORMAT_B8G8R8A8_UNORM, DXGI_ALPHA_MODE_IGNORE, out surface);
        internal static int TSetRoot(nint target, nint visual)
            => Vt<PtrFn>(target, 3)(target, visual);
        internal static int VOffset(nint visual, float x, float y)
        {
            // Y is set only if setting X succeeded, and the first failing HRESULT is returned, so
            // a failure on X leaves Y as it was.
            int hr = Vt<FloatFn>(visual, 4)(visual, x);              // SetOffsetX
            return hr == 0 ? Vt<FloatFn>(visual, 6)(visual, y) : hr; // SetOffsetY
        }
        internal static int VClip(nint visual, float l, float t, float r, float b)
        {
            // The clip is given as float edges, left, top, right, bottom.
            var rc = new DCompLayer.RectF { Left = l, Top = t, Right = r, Bottom = b };
            return Vt<ClipRectFn>(visual, 14)(visual, ref rc);       // SetClip(D2D_RECT_F)
        }
        internal static int VContent(nint visual, nint content)
            => Vt<PtrFn>(visual, 15)(visual, content);               // SetContent(IUnknown*)
        internal static int VInterpolation(nint visual, int mode)
            => Vt<IntFn>(visual, 11)(visual, mode);                  // SetBitmapInterpolationMode
        internal static int VBorder(nint visual, int mode)
            => Vt<IntFn>(visual, 12)(visual, mode);                  // SetBorderMode
        /// <summary>
        /// Adds the child with insertAbove 0 and no reference visual.
        /// </summary>
        internal static int VAdd(nint parent, nint child)
            => Vt<AddVisualFn>(parent, 16)(parent, child, 0, IntPtr.Zero);
        internal static int VRemoveAll(nint visual)
            => Vt<NoArgFn>(visual, 18)(visual);
        /// <summary>
        /// Slot 17 removes one child; VRemoveAll, at slot 18, clears every child.
        /// </summary>
        internal static int VRemove(nint parent, nint child)
            => Vt<PtrFn>(parent, 17)(parent, child);
        internal static int DCreateAnimation(nint device, out nint animation)
            => Vt<CreateAnimFn>(device, 25)(device, out animation);
        /// <summary>
        /// The start time is a Stopwatch (QPC) timestamp in ticks, the same unit that Newest
        /// produces for frames.
        /// </summary>
        internal static int ABegin(nint animation, long qpc) => Vt<LongFn>(animation, 4)(animation, qpc);
        /// <summary>
        /// Only the constant term is set and the other three are 0, so the value jumps to value at
        /// offsetS and holds there; AStep(a, 0.5, 100) keeps 100 from 0.5 s until the next segment.
        /// </summary>
        internal static int AStep(nint animation, double offsetS, float value)
            => Vt<CubicFn>(animation, 5)(animation, offsetS, value, 0, 0, 0);
        /// <summary>
        /// Ends the animation at endOffset seconds with endValue as its last value.
        /// </summary>
        internal static int AEnd(nint animation, double offsetS, float value)
            => Vt<EndFn>(animation, 8)(animation, offsetS, value);
        internal static int VOffsetXAnim(nint visual, nint animation)
            => Vt<PtrFn>(visual, 3)(visual, animation);              // SetOffsetXAnimation
        internal static int VOffsetYAnim(nint visual, nint animation)
            => Vt<PtrFn>(visual, 5)(visual, animation);              // SetOffsetYAnimation
        internal static int VOffsetX(nint visual, float x)           // static offset = animation start value
            => Vt<FloatFn>(visual, 4)(visual, x);

        /// <summary>
        /// A zero pointer is a no-op, and the pointer is zeroed after release, so a second Release
        /// on the same field returns early. Exceptions from Marshal.Release are swallowed.
        /// </summary>
        internal static void Release(ref nint p)
        {
            if (p == IntPtr.Zero) return;
            try { Marshal.Release(p); } catch { }
            p = IntPtr.Zero;
        }

        /// <summary>
        /// Each delegate matches one native signature: self is the COM object passed first, and an
        /// int return is the HRESULT.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int FloatFn(nint self, float v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int AddVisualFn(nint self, nint visual, int insertAbove, nint reference);
        /// <summary>
        /// rect may be zero to mean the whole surface, and offset receives where the drawable area
        /// starts.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int BeginDrawFn(
            nint self, nint rect, ref Guid iid, out nint obj, out POINT offset);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateAnimFn(nint self, out nint animation);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateSurfaceFn(
            nint self, uint w, uint h, int fmt, int alpha, out nint surface);
        // IDCompositionDevice: CreateSurface slot 8, CreateVirtualSurface slot 9;
        // IDCompositionVirtualSurface: Resize slot 8, Trim slot 9.
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ResizeFn(nint self, uint w, uint h);
        /// <summary>
        /// rects points to count RECT structures packed one after another; a zero pointer goes with
        /// a count of 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TrimFn(nint self, nint rects, uint count);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTargetFn(nint self, nint hwnd, int topmost, out nint target);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateVisualFn(nint self, out nint visual);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PtrFn(nint self, nint p);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ClipRectFn(nint self, ref DCompLayer.RectF r);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int IntFn(nint self, int v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int LongFn(nint self, long v);
        /// <summary>
        /// beginOffset is in seconds, and the four coefficients define the segment's polynomial
        /// from that offset on.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CubicFn(nint self, double beginOffset,
            float constant, float linear, float quadratic, float cubic);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EndFn(nint self, double endOffset, float endValue);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MatrixFn(nint self, ref Matrix3x2 m);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int NoArgFn(nint self);
        // ID3D11Device::CreateTexture2D, slot 5: (desc*, initialData*/0, out texture)
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTex2DFn(
            nint self, ref TexDesc d, nint init, out nint tex);
        // ID3D11DeviceContext::CopySubresourceRegion, slot 46
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyRegionFn(nint self, nint dst, uint dstSub, uint x, uint y, uint z, nint src, uint srcSub, ref Box box);
        // Map slot 14: D3D11_MAPPED_SUBRESOURCE { void* pData; UINT RowPitch; UINT DepthPitch; }
        private struct Mapped { public nint Data; public uint RowPitch; public uint DepthPitch; }
        /// <summary>
        /// type is the map type and flags the map flags; the mapped pointer and pitches come back
        /// in m.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MapFn(nint self, nint res, uint sub, int type, uint flags, out Mapped m);
        // D3D11_BOX
        internal struct Box { public uint L, T, Front, R, B, Back; }
        // D3D11_TEXTURE2D_DESC, in the native order
        private struct TexDesc
        {
            /// <summary>
            /// The field order and the use of uint match the native layout, 11 values in 44 bytes;
            /// SQuality and Misc stay 0 here.
            /// </summary>
            public uint W, H, Mips, Array, Format, SCount, SQuality, Usage, Bind, Cpu, Misc;
        }
        /// <summary>
        /// A 2x3 affine matrix in which M31 and M32 hold the translation.
        /// </summary>
        internal struct Matrix3x2 { public float M11, M12, M21, M22, M31, M32; }
        internal struct RECT { public int L, T, R, B; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UpdateFn(
            nint self, nint dst, uint sub, ref Box box, nint src, uint rowPitch, uint depthPitch);
        /// <summary>
        /// Receives the offset that BeginDraw returns.
        /// </summary>
        internal struct POINT { public int X, Y; }

        // ─── Windows capture half of the GPU path ──────────────────────────────────────────────
        [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDirect3DDxgiInterfaceAccess
        {
            /// <summary>
            /// The returned pointer carries a reference that the receiver must release.
            /// </summary>
            nint GetInterface([In] ref Guid iid);
        }
        // windows.graphics.capture.interop.h
        [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop
        {
            nint CreateForWindow([In] nint window, [In] ref Guid iid);           // IID_IGraphicsCaptureItem
            nint CreateForMonitor([In] nint monitor, [In] ref Guid iid);
        }

        // Capture of one window into a free-threaded frame pool. FrameArrived only signals the
        // caller's AutoResetEvent; Newest drains the pool for the latest frame.
        internal sealed partial class Capture : IDisposable
        {
            /// <summary>
            /// The item for the target window; its Size sets the first size of the pool.
            /// </summary>
            private Windows.Graphics.Capture.GraphicsCaptureItem _item;
            private Windows.Graphics.Capture.Direct3D11CaptureFramePool _pool;
            private Windows.Graphics.Capture.GraphicsCaptureSession _session;
            private Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice _device;
            /// <summary>
            /// Set by OnArrived for each frame; the caller waits on it and then calls Newest.
            /// </summary>
            private readonly AutoResetEvent _arrived;
            internal int Width, Height;                    // CONTENT size of the captured window
            internal int PoolW, PoolH;                     // frame size the pool currently delivers
            /// <summary>
            /// Set by Start to describe the frame-rate mode that was obtained.
            /// </summary>
            internal string Info = "";

            /// <summary>
            /// Two frame buffers, used both when the pool is created and when it is recreated.
            /// </summary>
            private const int Buffers = 2;
            /// <summary>
            /// Counts the pool recreations that succeeded after a change in content size.
            /// </summary>
            internal int Recreated;

            /// <summary>
            /// Private, so Start is the only way to build an instance.
            /// </summary>
            private Capture(AutoResetEvent arrived) { _arrived = arrived; }

            /// <summary>
            /// Returns null and fills error on any failure, disposing the partly built object. The
            /// steps run in order: support check, device wrap, item, pool, handler, session
            /// settings, and StartCapture last, so no frame arrives before the handler is attached.
            /// </summary>
            internal static Capture Start(nint hwnd, nint d3dDevice, AutoResetEvent arrived, out string error)
            {
                error = "";
                var c = new Capture(arrived);
                try
                {
                    if (!GraphicsCaptureSession.IsSupported())
                    {
                        error = "window capture is not supported on this Windows";
                        return null;
                    }
                    var dxgiIid = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");  // IDXGIDevice
                    // The QueryInterface reference is released in the outer finally, even when the
                    // wrap fails.
                    int hr = Marshal.QueryInterface(d3dDevice, ref dxgiIid, out var dxgiDevice);
                    if (hr != 0) { error = $"IDXGIDevice 0x{hr:X8}"; return null; }
                    try
                    {
                        hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var gfx);
                        if (hr != 0) { error = $"CreateDirect3D11DeviceFromDXGIDevice 0x{hr:X8}"; return null; }
                        // The runtime wrapper keeps its own reference, so the raw gfx pointer is
                        // released at once.
                        try { c._device = (Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice)Marshal.GetObjectForIUnknown(gfx); }
                        finally { Marshal.Release(gfx); }
                    }
                    finally { Marshal.Release(dxgiDevice); }

                    // The activation factory for GraphicsCaptureItem is cast to the interop
                    // interface to reach CreateForWindow.
                    var acq = (IGraphicsCaptureItemInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
                    // The interface id handed to CreateForWindow.
                    var iid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
                    var raw = acq.CreateForWindow(hwnd, ref iid);
                    try { c._item = (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(raw); }
                    finally { Marshal.Release(raw); }                 // the RCW holds its own reference
                    // The first content size comes from the item, and the pool is sized to match
                    // it, so PoolW and PoolH start equal to Width and Height.
                    c.Width = c._item.Size.Width;
                    c.Height = c._item.Size.Height;
                    c.PoolW = c.Width; c.PoolH = c.Height;
                    c._pool = Direct3D11CaptureFramePool.CreateFreeThreaded(c._device,
                        (Windows.Graphics.DirectX.DirectXPixelFormat)DXGI_FORMAT_B8G8R8A8_UNORM, Buffers, c._item.Size);
                    // The handler is attached before the session exists, so no frame goes
                    // unsignalled.
                    c._pool.FrameArrived += c.OnArrived;
                    c._session = c._pool.CreateCaptureSession(c._item);
                    // If the border cannot be turned off, capture is given up and error names the
                    // type of the exception.
                    try { c._session.IsBorderRequired = false; }
                    catch (Exception ex)
                    {
                        error = $"this Windows draws a capture border ({ex.GetType().Name})";
                        c.Dispose();
                        return null;
                    }
                    // Excluding the cursor is best effort, and a failure is ignored.
                    try { c._session.IsCursorCaptureEnabled = false; } catch { }
                    try
                    {
                        // A 1 ms minimum interval asks for every frame; if the property throws,
                        // Info records the fallback and capture still starts.
                        c._session.MinUpdateInterval = TimeSpan.FromMilliseconds(1);
                        c.Info = "every frame";
                    }
                    catch { c.Info = "default frame rate (no MinUpdateInterval before Windows 11 24H2)"; }
                    c._session.StartCapture();
                    return c;
                }
                catch (Exception ex)
                {
                    error = $"window capture could not start ({ex.GetType().Name}: {ex.Message})";
                    c.Dispose();
                    return null;
                }
            }

            private void OnArrived(Direct3D11CaptureFramePool sender, object args)
            {
                // Only the event is set; frames stay in the pool until Newest collects them. An
                // exception from Set is swallowed.
                try { _arrived.Set(); } catch { }
            }

            // Newest frame's texture (QI'd off the surface through IDirect3DDxgiInterfaceAccess).
            // On a content-size change the pool is Recreated AFTER the frame is disposed.
            internal bool Newest(out nint texture, out long qpc, out int w, out int h, ref int dropped)
            {
                // Every out is zeroed first, so any false return leaves them all at zero.
                texture = IntPtr.Zero; qpc = 0; w = h = 0;
                if (_pool == null) return false;
                // SystemRelativeTime is in 100-ns units; qpc is in Stopwatch ticks
                double toSwTicks = Stopwatch.Frequency / 10000000.0;
                // drain the pool: only the newest frame is kept, the others count as dropped
                Direct3D11CaptureFrame last = null;
                // TryGetNextFrame returns null once the pool is empty. Each earlier frame is
                // disposed at once to free its buffer, so three queued frames give dropped += 2
                // and keep the third. dropped adds up across calls because it is passed by ref.
                for (var f = _pool.TryGetNextFrame(); f != null; f = _pool.TryGetNextFrame())
                {
                    if (last != null) { last.Dispose(); dropped++; }
                    last = f;
                }
                // No queued frame: false, and nothing is disposed.
                if (last == null) return false;
                Windows.Graphics.SizeInt32? newSize = null;
                try
                {
                    // The surface's IUnknown carries a reference that the inner finally releases.
                    var unk = Marshal.GetIUnknownForObject(last.Surface);
                    try
                    {
                        var access = new Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
                        // If QueryInterface fails, the result is false; the outer finally still
                        // disposes the frame.
                        if (Marshal.QueryInterface(unk, ref access, out var acc) != 0) return false;
                        try
                        {
                            var da = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(acc);
                            var ID3D11Texture2D = IID_ID3D11Texture2D; texture = da.GetInterface(ref ID3D11Texture2D);
                        }
                        finally { Marshal.Release(acc); }
                    }
                    finally { Marshal.Release(unk); }
                    // SystemRelativeTime counts 100 ns ticks. With a Stopwatch.Frequency of
                    // 3,000,000 the factor is 0.3, so 1 s (10,000,000 ticks) becomes 3,000,000.
                    qpc = (long)(last.SystemRelativeTime.Ticks * toSwTicks);
                    // ContentSize follows the window and can differ from the pool's buffer size
                    // after a resize.
                    int cw = last.ContentSize.Width, ch = last.ContentSize.Height;
                    Width = cw; Height = ch;
                    // The reported size is clamped to the pool buffer: content of 1200x800 in a
                    // 1000x800 pool gives w=1000, and content of 900 wide gives 900.
                    w = Math.Min(cw, PoolW);
                    h = Math.Min(ch, PoolH);
                    // queue the resize, act after Dispose
                    if ((cw != PoolW || ch != PoolH) && cw > 0 && ch > 0) newSize = last.ContentSize;
                    return texture != IntPtr.Zero;
                }
                finally
                {
                    // Runs on every path, including the early false return, so the frame is always
                    // given back to the pool.
                    last.Dispose();
                    if (newSize != null && _device != null && _pool != null)
                    {
                        var sz = newSize.Value;
                        try
                        {
                            // Keeps the same format and buffer count. PoolW and PoolH change only
                            // on success, so after a failure the size still differs and a new
                            // resize is queued on the next frame.
                            _pool.Recreate(_device, (Windows.Graphics.DirectX.DirectXPixelFormat)DXGI_FORMAT_B8G8R8A8_UNORM, Buffers, sz);
                            PoolW = sz.Width; PoolH = sz.Height;
                            Recreated++;
                        }
                        catch (Exception ex) { OverlayHost.LogRated("mirror|pool-recreate|" + ex.GetType().Name, n => $"Scroll mirror: the capture could not follow Excel's window to {sz.Width}x{sz.Height} ({ex.GetType().Name}: {ex.Message}) - frames stay {PoolW}x{PoolH} (#{n})"); }
                    }
                }
            }
        }
    }
}
