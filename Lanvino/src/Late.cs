using System;
using System.Reflection;

namespace Lanvino
{
    /// <summary>
    /// The late-binding read every Excel snapshot field goes through, by
    /// <see cref="Type.InvokeMember"/> rather than <c>dynamic</c> call sites.
    ///
    /// Outcomes: <see cref="LateOutcome.Value"/> = bound, call returned.
    /// <see cref="LateOutcome.NotApplicable"/> = the member is not on this object
    /// (a missing member, or the COM errors for an unknown name or a member not
    /// found). <see cref="LateOutcome.Failed"/> = any other failure.
    /// </summary>
    internal static class Late
    {
        internal static LateOutcome TryGet(object target, string name, out object value)
            => Invoke(target, name, BindingFlags.GetProperty, null, out value);

        internal static LateOutcome TrySet(object target, string name, object value)
        {
            object ignore;
            // A property set still returns a value from InvokeMember; it is thrown away.
            return Invoke(target, name, BindingFlags.SetProperty, new[] { value }, out ignore);
        }

        internal static LateOutcome TryCall(object target, string name, out object value, params object[] args)
            => Invoke(target, name, BindingFlags.InvokeMethod | BindingFlags.GetProperty, args, out value);

        private static LateOutcome Invoke(object target, string name, BindingFlags flags, object[] args, out object value)
        {
            try
            {
                value = target.GetType().InvokeMember(name, flags, null, target, args);
                return LateOutcome.Value;
            }
            catch (Exception ex)
            {
                value = null;
                // A failure thrown inside the member comes back wrapped, so the inner exception is
                // what gets classified.
                Exception inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                // Only these two COM results count as "member not here"; every other COM error
                // counts as Failed, so a caller can tell an absent field from a broken read.
                return inner is MissingMemberException
                    || (inner is System.Runtime.InteropServices.COMException ce && (ce.HResult == unchecked((int)0x80020006) || ce.HResult == unchecked((int)0x80020003)))
                    ? LateOutcome.NotApplicable : LateOutcome.Failed;
            }
        }
    }
}
