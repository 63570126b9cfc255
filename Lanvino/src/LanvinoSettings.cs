/*
 * Holds the program's settings as one object that System.Text.Json reads and writes by property
 * name. Members with an initializer keep that value when the JSON omits them, while the rest fall
 * back to null, false or zero. Any JSON keys matching no member are kept in Extra, so a load
 * followed by a save writes them back unchanged. WithoutExtra gives a shallow copy with those
 * unknown keys removed, and ClashUnbound is runtime-only state that is never serialized.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvino
{
    internal sealed class LanvinoSettings
    {
        public List<string> TraceViews { get; set; }

        public bool SmartAnchor { get; set; }

        public bool SameEdit { get; set; }

        public int TraceLinesRestSeconds { get; set; }

        public int TraceLinesCornerRadius { get; set; }

        public bool TraceLinesStopShort { get; set; }

        public bool TraceLinesHalo { get; set; }

        public bool ForceNoWebView2 { get; set; }

        public bool ShadowUndoTakeover { get; set; }

        public bool NativeDecimals { get; set; }

        /// <summary>
        /// Nullable, so the setting can also be unset (null) when the JSON omits it or gives null,
        /// which is distinct from an explicit false.
        /// </summary>
        public bool? TrimReferenceFix { get; set; }

        public bool HeaderFooterNoPrompt { get; set; }

        public bool HeaderFooterNoPromptOverwrite { get; set; }

        public bool SafeDeleteNoPrompt { get; set; }

        public bool HardcodeNoPrompt { get; set; }

        public bool ScrubNoPrompt { get; set; }

        public bool FeedbackNoLaunch { get; set; }

        public List<string> ExportClientViewPages { get; set; }

        public string NativeCacheRoot { get; set; }

        public bool PredictConnections { get; set; }

        /// <summary>
        /// On read, every JSON property with no matching member is collected here by name. On
        /// write, each entry is emitted again as a top-level property beside the known ones.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }

        /// <summary>
        /// MemberwiseClone copies field by field, so the copy shares every list, dictionary and
        /// array with the original; changing one of those through either object changes both. Only
        /// the copy's Extra is cleared and the original keeps its entries, so serializing the copy
        /// writes the known settings alone.
        /// </summary>
        internal LanvinoSettings WithoutExtra()
        {
            var copy = (LanvinoSettings)MemberwiseClone();
            copy.Extra = null;
            return copy;
        }

        /// <summary>
        /// From here down, initializers run when the object is constructed before the JSON is
        /// applied. A key missing from the file therefore leaves the value shown here, e.g. a file
        /// without UndoMaxEntries still yields 200.
        /// </summary>
        public int Version { get; set; } = 1;

        public Dictionary<string, string> Shortcuts { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> Colors { get; set; } = new Dictionary<string, string>();

        public List<string> NumberFormatCycle { get; set; } = new List<string>();

        public List<string> PercentFormatCycle { get; set; } = new List<string>();

        public List<string> FontColorCycle { get; set; } = new List<string>();

        public List<string> DateFormatCycle { get; set; } = new List<string>();

        public Dictionary<string, int[]> PopupWindowBounds { get; set; } = new Dictionary<string, int[]>();

        /// <summary>
        /// No initializer, unlike PopupWindowBounds above, so this is null when the JSON lacks it.
        /// </summary>
        public int[] ExplorerWindowBounds { get; set; }

        public string ExplorerPark { get; set; } = "off";

        public bool ExplorerLeanBrowser { get; set; } = true;

        public Dictionary<string, string> ExplorerUi { get; set; } = new Dictionary<string, string>();

        public bool AltClickSheetNav { get; set; } = true;

        public bool TakeOverNameManager { get; set; } = true;

        public bool AltWheelScroll { get; set; } = true;

        public bool CtrlAltWheelTabs { get; set; } = true;

        public bool IdleRead { get; set; } = true;

        public bool KeepExcelActive { get; set; } = true;

        public bool TraceShowPrecedents { get; set; } = true;
        public bool TraceShowDependents { get; set; } = true;
        public bool TraceShowConditions { get; set; } = true;

        /// <summary>
        /// A single string of comma-separated tokens, not a list like the format cycles, so it
        /// serializes as one JSON string.
        /// </summary>
        public string VisualiseOn { get; set; } = "summed,hardcoded,text_number,thousands,sign,fallback,plugged,subtotal,total";

        public int HoverCardRows { get; set; } = 8;

        public int TraceLinesDotsPerLine { get; set; } = 2;
        public int TraceLinesFps { get; set; } = 30;
        public string TraceLinesRoute { get; set; } = "tree";
        public string TraceLinesAttach { get; set; } = "spread";
        public string TraceLinesRangeEnd { get; set; } = "bracket";
        public string TraceLinesStroke { get; set; } = "solid";
        public double TraceLinesWidth { get; set; } = 2.0;
        public string TraceLinesSourceEnd { get; set; } = "number";
        public string TraceLinesNumberAt { get; set; } = "edge";
        public string TraceLinesTargetEnd { get; set; } = "arrow";
        public string TraceLinesAlong { get; set; } = "none";
        public string TraceLinesMotion { get; set; } = "march";
        public int TraceLinesSpeed { get; set; } = 40;
        public string TraceLinesColour { get; set; } = "direction";

        public bool TraceLinesDimOnHover { get; set; } = true;

        public bool FormulaBarHighlight { get; set; } = true;

        public int PeekZoom { get; set; } = 100;
        public int PeekRows { get; set; } = 9;
        public int PeekCols { get; set; } = 6;
        public bool PeekSmartHeadings { get; set; } = true;

        public string PeekGridlines { get; set; } = "sheet";

        public int PeekLabelWidth { get; set; } = 300;

        public bool SlideContextMenu { get; set; } = true;
        public bool SlideDrag { get; set; } = true;

        public bool SlideKeyboard { get; set; } = true;

        public bool SlideMoves { get; set; } = true;

        public bool WatchNativeFormats { get; set; } = true;

        public int UndoMaxEntries { get; set; } = 200;
        public int UndoMemoryBudgetMB { get; set; } = 256;

        public List<HeaderFooterField> HeaderFooterFields { get; set; } = new List<HeaderFooterField>();
        public Dictionary<string, string> HeaderFooterTemplates { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Excluded from JSON, and as a field it would not be serialized by default anyway. The
        /// Ordinal comparer makes lookups case-sensitive. WithoutExtra copies the reference, so a
        /// copy shares this set with the original.
        /// </summary>
        [JsonIgnore]
        internal HashSet<string> ClashUnbound = new HashSet<string>(StringComparer.Ordinal);
    }
}
