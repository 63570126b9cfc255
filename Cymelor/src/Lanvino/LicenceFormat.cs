using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Lanvino
{
    /// Reads and checks cymelor passcodes, and writes the file they are
    /// saved in.
    internal static class LicenceFormat
    {
        // A passcode is two strings joined by a dot: ent.sig. Two dots cannot
        // appear, because base64url uses only letters, digits, "-" and "_".
        // The signature is ECDSA P-256 (raw r||s) over the decoded bytes of ent.

        internal const string PlaceholderKey = "REPLACE_ME_PUBLIC_KEY_X_BASE64";

        // x and y halves of the attestation public key: 32 bytes each, base64.
        // Keyless builds show a placeholder; keyed builds write the real key here.
        private const string PublicKeyX = "nxbShWTjoBQdLOqqG9spytqf/jnTPQhPbvU9okXK0GY=";
        private const string PublicKeyY = "0mt8LQVzxbMrZvCHEs1aBU/fFEzmVyQftMEJ7+K7YTI=";

        // When set, names the file the passcode is kept in.
        internal const string EnvVar = "LANVINO_LICENCE";

        /// <summary>
        /// Exposed so callers can pass the key halves to VerifySignature without reaching the
        /// private constants.
        /// </summary>
        internal static string KeyX { get { return PublicKeyX; } }
        internal static string KeyY { get { return PublicKeyY; } }

        // A keyless build (PlaceholderKey in place) accepts any passcode that
        // parses; a keyed build verifies the signature against the real key.
        internal static bool Provisioned { get { return KeyX != PlaceholderKey; } }

        /// Where the passcode is stored by default, if nothing else is set.
        internal static string DefaultPath
        {
            // Resolves to %APPDATA%\Lanvino\licence.json, the same folder the uninstall message
            // says is kept.
            get { return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Lanvino", "licence.json"); }
        }

        /// Splits "ent.sig" on its only dot, ignoring whitespace anywhere in the
        /// text. Pasting from a mail client picks up spaces and line breaks.
        internal static bool TrySplit(string passcode, out string ent, out string sig)
        {
            ent = sig = "";
            // Null becomes empty, and an empty string splits into one part, so it is rejected
            // below.
            string s = new string((passcode ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            String[] parts = s.Split('.');
            // "a.b.c" gives three parts, while ".b" and "a." leave an empty half; all of these
            // fail.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
            ent = parts[0]; sig = parts[1];
            return true;
        }

        internal static byte[] Base64UrlDecode(string s)
        {
            // Example: "ab-_cd" becomes "ab+/cd", and length 6 % 4 = 2 adds "==". A remainder of 1
            // gets no padding, so FromBase64String throws a FormatException.
            string t = s.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
            }
            return Convert.FromBase64String(t);
        }

        /// ECDSA P-256 with SHA-256, raw 64-byte signature over the given bytes.
        internal static bool VerifySignature(byte[] entBytes, byte[] sig,
                                             string keyX, string keyY)
        {
            // Each half must decode to the 32 bytes a P-256 coordinate needs. Any other length
            // makes ImportParameters throw, and Decode counts that as a failed check.
            ECParameters pub = new ECParameters {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint {
                    X = Convert.FromBase64String(keyX),
                    Y = Convert.FromBase64String(keyY) } };
            using (ECDsa ecdsa = ECDsa.Create())
            {
                ecdsa.ImportParameters(pub);
                // VerifyData does the SHA-256 hashing itself. The signature is the 64-byte r||s
                // form, not DER.
                return ecdsa.VerifyData(entBytes, sig, HashAlgorithmName.SHA256);
            }
        }

        /// The JSON of the saved passcode file.
        internal static string FileJson(string ent, string sig)
        {
            // Escape throws on any character outside base64, so no quote or backslash can reach
            // this JSON.
            return "{\"ent\":\"" + Escape(ent) + "\",\"sig\":\"" + Escape(sig) + "\"}";
        }

        // The standard base64/base64url alphabets are enough; anything else
        // means the fields were not base64.
        private static string Escape(string s)
        {
            StringBuilder b = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                bool base64 = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                              (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=' ||
                              c == '-' || c == '_';
                if (!base64)
                    throw new ArgumentException("not a base64 character: U+" +
                                                ((int)c).ToString("X4",
                                                 System.Globalization.CultureInfo.InvariantCulture));
                if (c == '+') b.Append("\\u002B"); else b.Append(c);
            }
            return b.ToString();
        }

        /// Writes the passcode atomically: a tmp file in the same directory,
        /// then a move - last write wins, reader never sees a part-written file.
        internal static void Save(string path, string ent, string sig)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file sits in the same folder, so Replace or Move stays on one volume. A
            // leftover .tmp from a failed run is simply overwritten.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, FileJson(ent, sig));
            // File.Replace needs the destination to exist, and File.Move fails if it does, hence
            // the branch.
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);   // keeps no backup of the old one
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }
}
