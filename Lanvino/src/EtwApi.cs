/*
 * Wraps the Win32 and DWM calls behind the scroll feed's waits and display timing: a waitable
 * timer with a multi-handle wait, the compositor's last vblank and refresh period, and a monitor's
 * refresh rate. DwmGrid and MonitorPeriod both return false on failure, leave their outputs at
 * zero, and give periods in Stopwatch ticks so callers can compare them with performance-counter
 * times.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lanvino
{
    /// <summary>The waits and display timings the scroll feed and its placements use.</summary>
    internal static class EtwApi
    {
        /// <summary>
        /// Returns IntPtr.Zero on failure; SetLastError lets the caller read the Win32 error
        /// afterwards.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, string name, uint flags, uint access);

        /// <summary>
        /// due is passed by reference as the timer's due time; Win32 reads a negative value as
        /// relative, in 100-nanosecond units.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetWaitableTimer(IntPtr timer, ref long due, int period, IntPtr completion, IntPtr arg, bool resume);

        /// <summary>
        /// The result is the index of the signalled handle when one fires, or a timeout or failure
        /// code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForMultipleObjects(uint count, IntPtr[] handles, bool all, uint ms);

        // DWM_TIMING_INFO is packed to one byte: 292 bytes, the refresh period at 12, the last vblank at 28.
        private const int TimingSize = 292;

        /// <summary>
        /// The structure is passed as raw bytes, so the fields are read out at fixed offsets rather
        /// than through a marshalled struct.
        /// </summary>
        [DllImport("dwmapi.dll")] private static extern int DwmGetCompositionTimingInfo(IntPtr hwnd, byte[] info);

        /// <summary>The compositor's last vblank and its refresh period, both in performance-counter ticks.</summary>
        internal static bool DwmGrid(out long vblank, out long period)
        {
            var t = new byte[TimingSize];
            // The first four bytes carry the structure's size, which the call expects to be filled
            // in before it writes anything.
            BitConverter.GetBytes(TimingSize).CopyTo(t, 0);
            // Both outputs are zeroed first, so every false return leaves them at zero.
            vblank = period = 0;
            // Any nonzero HRESULT is a failure.
            if (DwmGetCompositionTimingInfo(IntPtr.Zero, t) != 0) return false;
            period = BitConverter.ToInt64(t, 12);
            vblank = BitConverter.ToInt64(t, 28);
            // A call that succeeds but reports a period of zero still counts as failure.
            return period > 0;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MonitorInfoEx
        {
            internal int Size;
            internal OverlayGeometry.Native.RECT Monitor, Work;
            internal uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string Device;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string DeviceName;
            internal short SpecVersion, DriverVersion, Size, DriverExtra;
            internal int Fields, PositionX, PositionY, Orientation, FixedOutput;
            internal short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string FormName;
            internal short LogPixels;
            internal int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        }

        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(IntPtr monitor, ref MonitorInfoEx info);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode dm);

        /// <summary>The refresh period of the monitor showing the window, in performance-counter ticks.</summary>
        internal static bool MonitorPeriod(IntPtr hwnd, out long period, out string refused)
        {
            period = 0;
            IntPtr mon = MonitorFromWindow(hwnd, 2);
            // Size has to be set before the call, so GetMonitorInfoW fills the extended form that
            // carries the Device name.
            var mi = new MonitorInfoEx { Size = Marshal.SizeOf(typeof(MonitorInfoEx)) };
            if (mon == IntPtr.Zero || !GetMonitorInfoW(mon, ref mi)) { refused = "no monitor for the window"; return false; }
            var dm = new DevMode { Size = (short)Marshal.SizeOf(typeof(DevMode)) };
            // The device name from the monitor info selects which display's settings are read.
            if (!EnumDisplaySettingsW(mi.Device, -1, ref dm)) { refused = "the display settings of " + mi.Device + " cannot be read"; return false; }
            // A frequency of 0 or 1 gives no real rate, so no period is derived from it.
            if (dm.DisplayFrequency <= 1) { refused = "the display reports the hardware default rate"; return false; }
            // Integer division: with a Stopwatch frequency of 10,000,000 and a 60 Hz display, the
            // period is 166,666 ticks.
            period = Stopwatch.Frequency / dm.DisplayFrequency;
            refused = "";
            return true;
        }
    }
}
