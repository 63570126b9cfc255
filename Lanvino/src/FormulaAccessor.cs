using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Formula2 capability, probed once per session at the first formula operation.
    //
    // When Excel does not expose Formula2, the invocation throws (a MissingMemberException or a
    // COMException for an unknown member); only that capability gap pins the plain Formula
    // property. THIS accessor catches it, and ONLY here.
    internal static class FormulaAccessor
    {
        // HRESULTs observed for "property not found" through IDispatch.
        private const int DISP_E_MEMBERNOTFOUND = unchecked((int)0x80020003);
        private const int DISP_E_UNKNOWNNAME    = unchecked((int)0x80020006);

        // null = not yet pinned. "Formula2" or "Formula"; an operation failure leaves this null and
        // is answered per call.
        private static string? _pinned;

        // Reporting handle only.
        internal static string Name => _pinned ?? "unprobed";

        // The formula of the range, read through the pinned property.
        internal static object Read(Excel.Range r)
        {
            // The first read also settles which property later calls use.
            if (_pinned is null) return Pin(r);
            if (_pinned == "Formula2")
                return Invoke(r, BindingFlags.GetProperty, null)
                    ?? throw new InvalidOperationException("Formula2 read returned nothing");
            return r.Formula ?? throw new InvalidOperationException("Formula read returned nothing");
        }

        internal static void Write(Excel.Range r, object payload)
        {
            // Counted before pinning or writing, so a failed write is still counted.
            TypedCells.Writes++;
            // The probe is a read, so the first write costs one extra read of the same range.
            if (_pinned is null) Pin(r);
            // Any value other than "Formula2" falls back to the plain Formula property.
            if (_pinned == "Formula2") Invoke(r, BindingFlags.SetProperty, new object[] { payload });
            else                       r.Formula = payload;
        }

        private static object Pin(Excel.Range r)
        {
            // Only a capability gap pins; an operation failure propagates and leaves this un-pinned.
            try
            {
                object got = Invoke(r, BindingFlags.GetProperty, null);
                // A null from Formula2 is an operation failure, not a missing member, so nothing
                // is pinned and the next call probes again.
                if (got is null) throw new InvalidOperationException("Formula2 read returned nothing");
                _pinned = "Formula2";
                return got;
            }
            catch (Exception ex) when (IsMissingMember(ex))
            {
                // Pinned for the rest of the process; it is never reset.
                _pinned = "Formula";
                Log.Info("Formula2 is not exposed by this Excel (" + Classify(ex) + ") — the Formula accessor is pinned for this session");
                return r.Formula ?? throw new InvalidOperationException("Formula read returned nothing");
            }
        }

        // Late binding against the exact member (no dynamic runtime); unwraps the reflection shell.
        private static object Invoke(Excel.Range r, BindingFlags flags, object[] args)
        {
            try
            {
                // Called by name so a Formula2-less host is reached at run time instead of failing
                // at bind time.
                return r.GetType().InvokeMember("Formula2", flags, null, r, args);
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                // Rethrows the inner COM error with its own stack trace, so IsMissingMember and
                // callers see the real HRESULT.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw; // unreachable
            }
        }

        // true ⇔ the member is not exposed by this Excel.
        internal static bool IsMissingMember(Exception ex)
        {
            for (var cur = ex; cur is not null; cur = cur.InnerException)
            {
                if (cur is MissingMemberException) return true;
                if (cur is COMException cex && (cex.HResult == DISP_E_UNKNOWNNAME || cex.HResult == DISP_E_MEMBERNOTFOUND))
                    return true;
                // Only reflection and COM wrappers are walked through; any other exception type
                // ends the search as "not missing".
                if (cur is not TargetInvocationException && cur is not COMException) break;
            }
            return false;
        }

        // Operation label ≠ failure label.
        internal static string Classify(Exception ex)
        {
            var root = ex;
            // Strips reflection wrappers so the label names the real failure and its HRESULT.
            while (root is TargetInvocationException tie && tie.InnerException is not null)
                root = tie.InnerException;
            string kind = IsMissingMember(ex) ? "capability (member missing)" : "operation failure";
            string hr = root is COMException hcex ? $" 0x{hcex.HResult:X8}" : "";
            return $"{kind}: {root.GetType().Name}{hr}";
        }
    }
}
