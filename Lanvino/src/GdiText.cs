using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Lanvino
{
    /// <summary>What Windows' font linking names for a family it stands in for.</summary>
    internal static class GdiText
    {
        private const string SystemLink = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\FontLink\SystemLink";

        /// <summary>The linked families for a face, in the order the system tries them; none when the face has no link.</summary>
        internal static IEnumerable<string> Closest(string family)
        {
            var found = new List<string>();
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(SystemLink))
                {
                    // Each entry reads "file.ttc,Family[,scale...]"; the family is the second field.
                    if (k?.GetValue(family) is string[] links)
                        foreach (var l in links)
                        {
                            var parts = l.Split(',');
                            if (parts.Length > 1 && parts[1].Trim().Length > 0 && !found.Contains(parts[1].Trim())) found.Add(parts[1].Trim());
                        }
                }
            }
            catch (Exception) { }
            return found;
        }
    }
}
