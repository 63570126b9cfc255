using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Cymelor.Setup
{
    /// <summary>
    /// What the installer carries inside its one file besides the add-in: the setup page, unpacked
    /// to a folder the window maps, and the WebView2 assemblies, loaded from the resources when
    /// they are not beside the exe (as in the copy kept for uninstall).
    /// </summary>
    internal static class WebPayload
    {
        private const string PagePrefix = "Cymelor.Web.";
        private const string AssemblyPrefix = "Cymelor.Assemblies.";

        /// <summary>The installer's own folder under the user's temp folder.</summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "cymelor-setup");

        /// <summary>The folder holding the unpacked page, once Unpack succeeded.</summary>
        internal static string Dir { get; private set; }

        private static Assembly Self { get { return typeof(WebPayload).Assembly; } }

        public static void HookAssemblies()
        {
            // Called only for an assembly that is not found the normal way.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                using (Stream rs = Self.GetManifestResourceStream(AssemblyPrefix + new AssemblyName(e.Name).Name + ".dll"))
                    return rs == null ? null : Assembly.Load(Read(rs));
            };
        }

        /// <summary>
        /// Writes the page files to a folder named by a hash of their contents, each through a
        /// temp file and a swap, and checks them on disk. Null on success, else the reason.
        /// </summary>
        public static string Unpack()
        {
            try
            {
                var files = Self.GetManifestResourceNames().Where(n => n.StartsWith(PagePrefix, StringComparison.Ordinal))
                    .OrderBy(n => n, StringComparer.Ordinal).Select(n =>
                    {
                        using (Stream rs = Self.GetManifestResourceStream(n))
                        {
                            byte[] bytes = Read(rs);
                            return new { Name = n.Substring(PagePrefix.Length), Bytes = bytes, Sha = Hash(bytes) };
                        }
                    }).ToList();
                if (files.Count == 0) return "this setup was built without its page";

                string dir = Path.Combine(Root, Hash(Encoding.UTF8.GetBytes(string.Join("|", files.Select(f => f.Name + ":" + f.Sha)))).Substring(0, 16));
                Directory.CreateDirectory(dir);
                foreach (var f in files)
                {
                    string dest = Path.Combine(dir, f.Name);
                    if (File.Exists(dest) && Hash(File.ReadAllBytes(dest)) == f.Sha) continue;
                    string tmp = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        File.WriteAllBytes(tmp, f.Bytes);
                        if (File.Exists(dest)) File.Replace(tmp, dest, null);
                        else File.Move(tmp, dest);
                    }
                    finally { if (File.Exists(tmp)) File.Delete(tmp); }
                    if (Hash(File.ReadAllBytes(dest)) != f.Sha) return "the setup page did not write correctly to " + dir;
                }
                Dir = dir;
                return null;
            }
            catch (Exception e)
            {
                return "the setup page could not be unpacked: " + e.Message;
            }
        }

        private static byte[] Read(Stream s)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
