using System;
using System.Runtime.InteropServices;

namespace Lanvino
{
    /// <summary>
    /// Per-monitor-v2 DPI awareness for a window's HANDLE CREATION. Bracketing the handle creation
    /// with the setting gives the new HWND per-monitor-v2 awareness, so its client rect is in true
    /// pixels on a scaled monitor. Every failure degrades to the OS behaviour it had before.
    /// </summary>
    internal static class PerMonitorDpi
    {
        /// <summary>
        /// The value of the Win32 constant named beside it, handed to the user32 call.
        /// </summary>
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4); // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

        internal static void CreateHandle(Action createHandle, string who)
        {
            // Zero stands for "nothing to restore": the call failed, or the OS refused the
            // context.
            IntPtr prev = IntPtr.Zero;
            // On systems without this export the call throws and the handle is made under the
            // thread's existing awareness.
            try { prev = SetThreadDpiAwarenessContext(PerMonitorAwareV2); } catch { /* pre-Win10: OS default */ }
            // The awareness only needs to hold while the HWND is created; the window keeps what it
            // had at creation.
            try { createHandle(); }
            finally
            {
                // The previous context is put back even when createHandle throws, so later windows
                // on this thread are not affected.
                if (prev != IntPtr.Zero)
                    try { SetThreadDpiAwarenessContext(prev); }
                    catch (Exception e) { Log.Error(who + ": restoring the thread's DPI context failed", e); }
            }
        }
    }
}
