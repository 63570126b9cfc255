using System;
using System.Runtime.InteropServices;

namespace Lanvino
{
    /// <summary>
    /// Reading the operating system's own clocks, and nothing more.
    ///
    /// <see cref="IdleForMs"/> uses <c>GetLastInputInfo</c>, the time of the
    /// last input event.
    /// </summary>
    internal static class UserInput
    {
        /// <summary>
        /// The layout must match the native structure: a size field followed by the tick count of
        /// the last input.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        // QS_INPUT: keys, mouse movement and buttons, raw input, touch and pointer.
        private const uint QsInput = 0x0007 | 0x0400 | 0x0800 | 0x1000;

        /// <summary>
        /// The size field must be set before the call.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO p);

        // Input that has arrived but not yet been pulled off the queue by the app.
        [DllImport("user32.dll")] private static extern uint GetQueueStatus(uint flags);

        internal static uint IdleForMs()
        {
            // Without the size set, the call fails and the method returns zero.
            var i = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref i)) return 0;
            // Both values are tick counts in milliseconds that wrap about every 49.7 days;
            // unsigned subtraction still gives the right gap across a wrap, e.g. 5 - 4294967290 =
            // 11.
            return unchecked((uint)Environment.TickCount - i.dwTime);
        }

        /// <summary>True when input has arrived but not yet been pulled off the queue.</summary>
        internal static bool Waiting() => (GetQueueStatus(QsInput) >> 16 & QsInput) != 0;
    }
}
