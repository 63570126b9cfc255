using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lanvino
{
    /// <summary>
    /// What the EXPLORER renders is filtered by the three ribbon toggles "Traced cells",
    /// "Dependent cells" and "Decision rules" — Excel Trace Precedents/Dependents/Conditions
    /// style. The toggles only hide what is shown. Each change is saved and pushed to the open
    /// explorer (ShowChanged), so toggling never requires a press.
    /// </summary>
    internal readonly struct TraceShow
    {
        /// <summary>
        /// An immutable snapshot of the three toggles; later setting changes do not alter it.
        /// </summary>
        internal TraceShow(bool precedents, bool dependents, bool conditions)
        {
            Precedents = precedents;
            Dependents = dependents;
            Conditions = conditions;
        }

        internal bool Precedents { get; }
        internal bool Dependents { get; }
        internal bool Conditions { get; }

        /// <summary>Neither precedents nor dependents shown.</summary>
        internal bool NoCells => !Precedents && !Dependents;

        internal static TraceShow Current
        {
            get
            {
                // The cached settings object.
                var s = Settings.Current;
                // Read fresh on each access, so a snapshot taken before a Toggle does not show the
                // flip.
                return new TraceShow(s.TraceShowPrecedents, s.TraceShowDependents, s.TraceShowConditions);
            }
        }

        /// <summary>Flip one toggle, persist, and push a re-render to the open explorer.</summary>
        internal static void Toggle(TraceShowKind kind)
        {
            // One snapshot for the flip and the save.
            var s = Settings.Current;
            // The default branch handles Conditions and any other kind value as Conditions.
            bool now;
            switch (kind)
            {
                case TraceShowKind.Precedents: now = !s.TraceShowPrecedents; s.TraceShowPrecedents = now; break;
                case TraceShowKind.Dependents: now = !s.TraceShowDependents; s.TraceShowDependents = now; break;
                default: now = !s.TraceShowConditions; s.TraceShowConditions = now; break;
            }
            // A failed save still keeps the in-memory flip, and the explorer is still refreshed.
            if (!Settings.Save())
                Log.Error("Trace views: the shown-items choice could not be saved; it lasts this session only");
            string name = kind.ToString();
            Log.Info($"Trace views: {name} {(now ? "shown" : "hidden")}");
            // Pushed even when the save failed, so the panel always matches the ribbon state.
            TraceFollow.ShowChanged($"{name} {(now ? "shown" : "hidden")}");
        }

        /// <summary>Ribbon pressed state for a control id — drives all three checkboxes.</summary>
        internal static bool Pressed(string controlId)
        {
            var s = Current;
            // Unknown control ids report pressed, so a stray checkbox shows checked instead of
            // throwing.
            return controlId switch
            {
                "traceShowPrecedents" => s.Precedents,
                "traceShowDependents" => s.Dependents,
                "traceShowConditions" => s.Conditions,
                _ => true,
            };
        }
    }
}
