/*
 * Checks a licence passcode offline and stores it. A passcode is split into two dot-separated
 * parts, each part is decoded from base64url, and the signature is checked with ECDSA P-256 over
 * SHA-256 against a fixed public point. The pair is then written as a small JSON file under the
 * user's application data folder. Save builds the JSON through Escape before it touches the disk,
 * so text that is rejected leaves no file behind.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lanvino
{
    /// <summary>Offline licence verification. A passcode is "ent.sig"; the signature is ECDSA P-256 over
    /// the entitlement bytes, checked against the pinned public key (raw x and y, base64).</summary>
    internal static class LicenceFormat
    {
        /// <summary>
        /// Provisioned compares the pinned x coordinate against this exact string.
        /// </summary>
        internal const string PlaceholderKey = "REPLACE_ME_PUBLIC_KEY_X_BASE64";

        private const string PublicKeyX = "nxbShWTjoBQdLOqqG9spytqf/jnTPQhPbvU9okXK0GY=";
        private const string PublicKeyY = "0mt8LQVzxbMrZvCHEs1aBU/fFEzmVyQftMEJ7+K7YTI=";

        internal const string EnvVar = "LANVINO_LICENCE";
        internal static string KeyX { get { return PublicKeyX; } }
        internal static string KeyY { get { return PublicKeyY; } }
        /// <summary>
        /// False only when KeyX equals PlaceholderKey character for character.
        /// </summary>
        internal static bool Provisioned { get { return KeyX != PlaceholderKey; } }

        internal static string DefaultPath
        {
            get
            {
                // The result is the ApplicationData folder followed by Lanvino\licence.json; Save
                // creates the Lanvino folder when it is absent.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Lanvino", "licence.json");
            }
        }

        internal static bool TrySplit(string passcode, out string ent, out string sig)
        {
            ent = sig = "";
            // Every whitespace character is stripped, including inner ones, so a passcode pasted
            // with line breaks still splits. A null passcode becomes empty and fails the check
            // below.
            string s = new string((passcode ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            var parts = s.Split('.');
            // "a.b.c" gives three parts and ".b" gives an empty first part; both return false and
            // leave ent and sig as empty strings.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
            ent = parts[0];
            sig = parts[1];
            return true;
        }

        internal static byte[] Base64UrlDecode(string s)
        {
            // Maps the URL-safe alphabet back to standard base64 and drops any padding, so the
            // padding can be rebuilt from the length. Example: "QUI" has length 3, so one '=' is
            // added to give "QUI=".
            string t = s.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            // A length of 1 mod 4 gets no padding, so Convert.FromBase64String throws a
            // FormatException.
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
            }
            return Convert.FromBase64String(t);
        }

        internal static bool VerifySignature(byte[] entBytes, byte[] sig, string keyX, string keyY)
        {
            // Only the public point Q is set, with no private scalar D, so this key can verify but
            // cannot sign.
            var p = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Convert.FromBase64String(keyX), Y = Convert.FromBase64String(keyY) }
            };
            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportParameters(p);
                // VerifyData hashes entBytes with SHA-256 itself. It expects the signature in the
                // fixed r||s layout, which is 64 bytes for P-256.
                return ecdsa.VerifyData(entBytes, sig, HashAlgorithmName.SHA256);
            }
        }

        /// <summary>The licence file: payload '+' written as \u002B and nothing else changed. Any character
        /// outside the base64 alphabets makes it throw and write nothing.</summary>
        internal static string FileJson(string ent, string sig)
        {
            // The JSON is built by string concatenation, so it depends on Escape letting through
            // only characters that need no JSON escaping.
            return "{\"ent\":\"" + Escape(ent) + "\",\"sig\":\"" + Escape(sig) + "\"}";
        }

        private static string Escape(string s)
        {
            var b = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '+') b.Append("\\u002B");
                else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                         c == '-' || c == '_' || c == '/' || c == '=') b.Append(c);
                else throw new ArgumentException("not a base64 character: U+" + ((int)c).ToString("X4",
                    CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        internal static void Save(string path, string ent, string sig)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            // The new content goes to a sibling .tmp file first, so the licence at path is
            // replaced only after the write has finished. If FileJson throws, no file is touched.
            // A leftover .tmp file is overwritten.
            File.WriteAllText(tmp, FileJson(ent, sig));
            // File.Replace requires the destination to exist, hence the branch; a null backup name
            // means no backup copy is kept.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
