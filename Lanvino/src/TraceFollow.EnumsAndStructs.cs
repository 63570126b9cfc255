using System;
using System.Runtime.InteropServices;

namespace Lanvino
{
    /// <summary>
    /// Keeps the trace drawing in step with the selected cell while the Trace Explorer window
    /// holds the working window focus: selecting another cell in the sheet redraws the panel
    /// beside it.
    /// </summary>
    internal static partial class TraceFollow
    {
        private enum RecordJudge { None, Wait, Still }
        private enum StillLook { Settle, Wait, Edit, Held, Every, CalcWait, NotReady }

        /// <summary>The pane's parts a written sentence can speak for.</summary>
        internal enum Part { Reason, Problem, Summary, Preceding }

        /// <summary>What accompanies a motion. Scroll: the pane swings past between
        /// pictures. Selection: another cell was selected. Other: the drawing moves on its
        /// own, for instance while a calculation runs. One kind per hold, never merged.</summary>
        internal enum MotionKind { Scroll, Selection, Other, WheelBoundary, None }

        /// <summary>
        /// Native callback and message shapes for the Win32 hooks and window enumeration; nint
        /// keeps handles pointer-sized in both 32- and 64-bit Excel.
        /// </summary>
        private delegate bool EnumChildProc(nint hwnd, nint lParam);
        private delegate nint HookProc(int nCode, nint wParam, nint lParam);

        /// <summary>
        /// Field order matches the native MSG layout, which the marshaller relies on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct NativeMsg
        { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; }

        private struct POINT { public int X; public int Y; }

        private struct SbRect { public int Left; public int Top; public int Right; public int Bottom; }

        private struct MOUSEHOOKSTRUCT
        { public POINT pt; public nint hwnd; public uint wHitTestCode; public nint dwExtraInfo; }

        /// <summary>
        /// Same leading fields as MOUSEHOOKSTRUCT, plus mouseData, in the native order.
        /// </summary>
        private struct MOUSEHOOKSTRUCTEX
        { public POINT pt; public nint hwnd; public uint wHitTestCode; public nint dwExtraInfo; public uint mouseData; }
    }
}
