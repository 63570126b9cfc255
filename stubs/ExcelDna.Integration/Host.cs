// Stands in for Excel opening an add-in built with Excel-DNA: the host program calls Host.Load, which registers
// the [ExcelCommand]/[ExcelFunction] methods, runs AutoOpen and loads the ribbon XML, then runs macros by name
// and ribbon callbacks for the controls the host presses.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;

namespace ExcelDna.Integration
{
    public static class Host
    {
        public static LoadedAddIn Load(Assembly addIn, object excelApplication, string xllPath, IntPtr windowHandle = default)
        {
            ExcelDnaUtil.Application = excelApplication;
            ExcelDnaUtil.XllPath = xllPath;
            ExcelDnaUtil.WindowHandle = windowHandle;
            ExcelAsyncUtil.Main = SynchronizationContext.Current;
            return new LoadedAddIn(addIn);
        }

        // Runs the queued macros now (for a host with no message loop); returns how many ran.
        public static int Pump() => ExcelAsyncUtil.Drain();
    }

    public sealed class LoadedAddIn
    {
        readonly Dictionary<string, MethodInfo> _macros = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        readonly List<IExcelAddIn> _addIns = new List<IExcelAddIn>();
        readonly List<(ExcelRibbon Ribbon, XDocument Xml)> _ribbons = new List<(ExcelRibbon, XDocument)>();
        readonly List<string> _invalidations = new List<string>();

        internal LoadedAddIn(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            // Only public static methods marked with ExcelCommand or ExcelFunction are registered
            // here. Excel-DNA, unless exports are explicit, also registers other public static
            // methods whose signatures it supports.
            foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            {
                var command = m.GetCustomAttribute<ExcelCommandAttribute>();
                var function = m.GetCustomAttribute<ExcelFunctionAttribute>();
                if (command == null && function == null) continue;
                var name = command?.Name ?? function?.Name ?? m.Name;
                if (_macros.ContainsKey(name)) ExcelIntegration.TraceError($"Registration: '{name}' is registered twice; {m.DeclaringType}.{m.Name} is skipped");
                else _macros[name] = m;
            }
            foreach (var t in types.Where(t => !t.IsAbstract && typeof(IExcelAddIn).IsAssignableFrom(t)))
            {
                try
                {
                    var addIn = (IExcelAddIn)Activator.CreateInstance(t);
                    _addIns.Add(addIn);
                    addIn.AutoOpen();
                }
                catch (Exception ex) { ExcelIntegration.TraceError($"Initialization: {t}.AutoOpen failed: {Inner(ex)}"); }
            }
            foreach (var t in types.Where(t => !t.IsAbstract && typeof(ExcelRibbon).IsAssignableFrom(t)))
            {
                try
                {
                    var ribbon = (ExcelRibbon)Activator.CreateInstance(t);
                    var xml = ribbon.GetCustomUI("Microsoft.Excel.Workbook");
                    if (string.IsNullOrEmpty(xml)) continue;
                    var doc = XDocument.Parse(xml);
                    _ribbons.Add((ribbon, doc));
                    var onLoad = (string)doc.Root.Attribute("onLoad");
                    if (onLoad != null) Call(ribbon, onLoad, new RibbonUI(_invalidations), new object[0]);
                }
                catch (Exception ex) { ExcelIntegration.TraceError($"COM add-in: ribbon {t} failed to load: {Inner(ex)}"); }
            }
        }

        public IEnumerable<string> MacroNames => _macros.Keys;

        // The customUI XML each ribbon gave.
        public IEnumerable<XDocument> CustomUI => _ribbons.Select(r => r.Xml);

        // What the add-in asked of the ribbon: "Invalidate", "InvalidateControl id", "ActivateTab id", in order.
        public IList<string> Invalidations { get { lock (_invalidations) return _invalidations.ToList(); } }

        // Application.Run: the registered macro or function by name, its arguments converted from text as needed.
        public object Run(string name, params object[] args)
        {
            if (!_macros.TryGetValue(name, out var m))
                throw new ArgumentException($"Cannot run the macro '{name}'. The macro may not be available.");
            var ps = m.GetParameters();
            // Parameters with no argument get their default value, or else the type's zero value
            // or null.
            try { return m.Invoke(null, ps.Select((p, i) => i < args.Length ? To(args[i], p.ParameterType) : Missing(p)).ToArray()); }
            catch (Exception ex) { return ExcelIntegration.Escaped(ex, "macro " + name); }
        }

        // A press of a control: its onAction callback.
        public object Press(string controlId, params object[] args) => Invoke(controlId, "onAction", args);

        // Calls the callback a control's XML names under the attribute (onAction, getPressed, getImage, ...).
        // The arguments after the control follow Office's order (pressed, selectedId, index); a missing
        // cancelDefault starts true. A void callback with cancelDefault answers its final value.
        public object Invoke(string controlId, string attribute, params object[] args)
        {
            foreach (var (ribbon, xml) in _ribbons)
            {
                var element = xml.Descendants().FirstOrDefault(e =>
                    ((string)e.Attribute("id") ?? (string)e.Attribute("idMso")) == controlId && e.Attribute(attribute) != null);
                if (element != null)
                    return Call(ribbon, (string)element.Attribute(attribute), new RibbonControl(controlId, (string)element.Attribute("tag")), args);
            }
            throw new ArgumentException($"No ribbon control '{controlId}' has {attribute}");
        }

        // Excel is closing: each ribbon's OnBeginShutdown.
        public void BeginShutdown()
        {
            foreach (var (ribbon, _) in _ribbons)
            {
                Array custom = new object[0];
                try { ribbon.OnBeginShutdown(ref custom); }
                catch (Exception ex) { ExcelIntegration.TraceError($"COM add-in: OnBeginShutdown failed: {Inner(ex)}"); }
            }
        }

        // The add-in is unloaded: each AutoClose.
        public void AutoClose()
        {
            foreach (var addIn in _addIns)
            {
                try { addIn.AutoClose(); }
                catch (Exception ex) { ExcelIntegration.TraceError($"Initialization: AutoClose failed: {Inner(ex)}"); }
            }
        }

        object Call(ExcelRibbon ribbon, string callback, object first, object[] args)
        {
            var m = ribbon.GetType().GetMethod(callback, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMethodException(ribbon.GetType().FullName, callback);
            var ps = m.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                var type = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                values[i] = i == 0 ? first : i <= args.Length ? To(args[i - 1], type) : type == typeof(bool) && ps[i].ParameterType.IsByRef ? true : Missing(ps[i]);
            }
            try
            {
                var result = m.Invoke(ribbon, values);
                int cancel = Array.FindLastIndex(ps, p => p.ParameterType.IsByRef);
                return m.ReturnType == typeof(void) && cancel > 0 ? values[cancel] : result;
            }
            catch (TargetInvocationException ex)
            {
                ExcelIntegration.TraceError($"Ribbon callback {callback} failed: {ex.InnerException}");
                return null;
            }
        }

        static object To(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value) || type == typeof(object)) return value;
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        static object Missing(ParameterInfo p) =>
            p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;

        static Exception Inner(Exception ex) => ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;

        sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
            public string Id { get; }
            public string Tag { get; }
        }

        /// <summary>
        /// The calls are only recorded for Invalidations. Unlike Office, which calls the
        /// invalidated controls' get callbacks again, nothing is re-queried here.
        /// </summary>
        sealed class RibbonUI : IRibbonUI
        {
            readonly List<string> _log;
            public RibbonUI(List<string> log) => _log = log;
            public void Invalidate() => Add("Invalidate");
            public void InvalidateControl(string ControlID) => Add("InvalidateControl " + ControlID);
            public void ActivateTab(string ControlID) => Add("ActivateTab " + ControlID);
            void Add(string what) { lock (_log) _log.Add(what); }
        }
    }
}
