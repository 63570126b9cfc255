// Stand-in for the WinRT window-capture API (Windows.Graphics.Capture and the types it uses) on a
// machine that has no window capture: IsSupported is false and creating a frame pool throws.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics
{
    public struct SizeInt32 { public int Width; public int Height; }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { Unknown = 0, B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;

    internal static class NoCapture
    {
        internal static PlatformNotSupportedException Error() =>
            new PlatformNotSupportedException("Windows.Graphics.Capture is not available on this machine.");
    }

    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem() { }
        public SizeInt32 Size => throw NoCapture.Error();
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        private GraphicsCaptureSession() { }
        /// <summary>
        /// This stub always returns false, whereas Windows returns true where window capture is
        /// supported.
        /// </summary>
        public static bool IsSupported() => false;
        public bool IsBorderRequired { get => throw NoCapture.Error(); set => throw NoCapture.Error(); }
        public bool IsCursorCaptureEnabled { get => throw NoCapture.Error(); set => throw NoCapture.Error(); }
        public TimeSpan MinUpdateInterval { get => throw NoCapture.Error(); set => throw NoCapture.Error(); }
        public void StartCapture() => throw NoCapture.Error();
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        private Direct3D11CaptureFrame() { }
        public IDirect3DSurface Surface => throw NoCapture.Error();
        public TimeSpan SystemRelativeTime => throw NoCapture.Error();
        public SizeInt32 ContentSize => throw NoCapture.Error();
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private Direct3D11CaptureFramePool() { }
        /// <summary>
        /// This stub always throws PlatformNotSupportedException, where WinRT returns a
        /// free-threaded frame pool, and it never raises FrameArrived.
        /// </summary>
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) =>
            throw NoCapture.Error();
        public event TypedEventHandler<Direct3D11CaptureFramePool, object> FrameArrived;
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw NoCapture.Error();
        public Direct3D11CaptureFrame TryGetNextFrame() => throw NoCapture.Error();
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) => throw NoCapture.Error();
        public void Dispose() { }
    }
}
