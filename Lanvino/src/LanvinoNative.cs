namespace Lanvino
{
    /// <summary>The Win32 constants the overlay's native calls share.</summary>
    internal static class LanvinoNative
    {
        internal const uint GA_ROOT = 2;
        internal const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02, VK_MBUTTON = 0x04;
        internal const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        internal const uint DIB_RGB_COLORS = 0;
        internal const int SRCCOPY = 0x00CC0020;
    }
}

