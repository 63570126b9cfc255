using System;
using System.Collections.Generic;
using System.Reflection;
using ExcelDna.Integration;

namespace Lanvino
{
    /// <summary>
    /// At start, the command table against what Excel can reach: every row's macro must be
    /// an [ExcelCommand] of this assembly, every row's id and default key its own, and every
    /// partOf a registered id. A broken binding is a button or key that does nothing, so each
    /// one is logged by name.
    /// </summary>
    internal static class BindingSelfCheck
    {
        internal static void Run()
        {
            var macros = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in typeof(BindingSelfCheck).Assembly.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    if (m.GetCustomAttribute<ExcelCommandAttribute>() is { } a) macros.Add(a.Name ?? m.Name);
            var problems = new List<string>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var keys = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var c in CommandRegistry.All)
            {
                if (!ids.Add(c.Id)) problems.Add($"'{c.Id}' is registered twice");
                if (!macros.Contains(c.Macro)) problems.Add($"'{c.Id}' names macro {c.Macro}, which no [ExcelCommand] defines");
                if (c.PartOf != null && CommandRegistry.ById(c.PartOf) == null) problems.Add($"'{c.Id}' is part of '{c.PartOf}', which is not registered");
                var key = KeyCodes.Canonical(c.DefaultKey);
                if (key.Length == 0) continue;
                if (keys.TryGetValue(key, out var holder)) problems.Add($"'{c.Id}' and '{holder}' share the default key {c.DefaultKey}");
                else keys[key] = c.Id;
            }
            if (problems.Count == 0)
            {
                Log.Info($"Binding self-check: {ids.Count} commands, {macros.Count} macros, {keys.Count} default keys - all bound");
                return;
            }
            Log.Error($"Binding self-check: {problems.Count} broken binding(s) - {string.Join("; ", problems)}", null);
        }
    }
}
