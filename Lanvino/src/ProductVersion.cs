using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Lanvino;

// The add-in's version as its assembly states it, and a short build id for a given .xll file.
internal static class ProductVersion
{
    internal static readonly string Current = Read();

    // The first 12 hex digits of the file's SHA-256, followed by its last write time.
    internal static string BuildIdOf(string xllPath)
    {
        // FileShare allows Read, Write and Delete, so hashing works even while Excel holds the
        // .xll open or another process replaces it.
        using var stream = new FileStream(xllPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var sha = SHA256.Create();
        var hash = ByteHex.Of(sha.ComputeHash(stream)).ToLowerInvariant();
        // The last write time is local and formatted to the minute, so one id looks like twelve
        // hex digits followed by a bracketed date and time.
        return string.Format("{0} ({1:yyyy-MM-dd HH:mm})", hash.Substring(0, 12), File.GetLastWriteTime(xllPath));
    }

    /// <summary>
    /// Any failure, or a missing or blank attribute, yields "unknown", so Current is never null.
    /// </summary>
    private static string Read()
    {
        try
        {
            var attribute = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
                typeof(ProductVersion).Assembly, typeof(AssemblyInformationalVersionAttribute));
            return string.IsNullOrWhiteSpace(attribute?.InformationalVersion) ? "unknown" : attribute.InformationalVersion;
        }
        catch
        {
            return "unknown";
        }
    }
}
