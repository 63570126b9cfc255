using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Lanvino;

namespace Cymelor.Setup
{
    /// The passcode step of setup: checking what was pasted and saving it. Pure
    /// logic with no UI.
    internal static class PasscodeEntry
    {
        /// The passcode file: the one the environment variable names, if set,
        /// else the default.
        public static string LicencePath
        {
            get
            {
                // GetFullPath throws on a malformed path. Any failure here falls back to the
                // default file instead of stopping setup.
                try
                {
                    string v = Environment.GetEnvironmentVariable(LicenceFormat.EnvVar);
                    if (!string.IsNullOrWhiteSpace(v))
                        return Path.GetFullPath(v.Trim());
                }
                catch { }
                return LicenceFormat.DefaultPath;
            }
        }

        /// What is already saved: nothing, something that does not read as a
        /// passcode, or a passcode.
        internal enum Saved { None, Unreadable, Readable }

        /// One decoded passcode. `Ent` and `Sig` are the two base64url halves
        /// exactly as pasted; `SameAs` compares these, not the decoded parts.
        internal sealed class Passcode
        {
            public string Ent = "";
            public string Sig = "";
            public string Email = "";
            public DateTimeOffset Exp;
            /// <summary>
            /// Exp is compared in UTC, and the passcode counts as expired at the exact instant, not
            /// the end of that day.
            /// </summary>
            public bool Expired { get { return DateTimeOffset.UtcNow >= Exp; } }
            public bool SameAs(Passcode o) { return o != null && o.Ent == Ent && o.Sig == Sig; }

            // Ends in a date because this is showing somebody their passcode, not a clock.
            public string Describe()
            {
                // The non-breaking spaces keep the date on one line. Month names follow the
                // current culture.
                return Email + (Expired ? ", expired on " : ", valid until ")
                       + Exp.ToString("d MMMM yyyy").Replace(' ', '\u00A0');
            }
        }

        /// Checks what was pasted, and says what is already there. Does not
        /// save.
        public static (bool Ok, string Message) Check(string text, string path,
                                                     out Passcode pasted, out Saved saved,
                                                     out Passcode current)
        {
            pasted = current = null;
            saved = Saved.None;
            if (string.IsNullOrWhiteSpace(text))
                return ValueTuple.Create(false, "Paste your passcode into the box first.");

            string ent, sig;
            if (!LicenceFormat.TrySplit(text, out ent, out sig))
            {
                return ValueTuple.Create(false, "That is not a cymelor passcode. Copy the whole passcode "
                    + "from the page and paste it again.");
            }
            // Item1 is true on success, so only a failure is returned here.
            ValueTuple<bool, string> bad = Decode(ent, sig, out pasted);
            if (!bad.Item1) return bad;

            // Only a new paste is refused once expired. ReadSaved still reports an expired saved
            // passcode as Readable, and Describe shows it as expired.
            if (DateTimeOffset.UtcNow >= pasted.Exp)
            {
                return ValueTuple.Create(false, string.Format(
                    "That passcode expired on {0:d MMMM yyyy}. Get a new one from the page.", pasted.Exp));
            }

            // What is already there, last, so the message can say this one
            // replaces it.
            saved = ReadSaved(path, out current);
            return ValueTuple.Create(true, "");
        }

        /// Reads whatever is already at the given path.
        public static Saved ReadSaved(string path, out Passcode current)
        {
            current = null;
            // If the file cannot even be probed, it is reported as Unreadable rather than None, so
            // it is not treated as absent.
            try { if (!File.Exists(path)) return Saved.None; }
            catch { return Saved.Unreadable; }

            LicenceFile f = null;
            try
            {
                // Invalid JSON or an I/O error leaves f null, which ends up as Unreadable.
                using (FileStream s = File.OpenRead(path))
                    f = new DataContractJsonSerializer(typeof(LicenceFile)).ReadObject(s) as LicenceFile;
            }
            catch { }
            if (f == null || string.IsNullOrEmpty(f.Ent) || string.IsNullOrEmpty(f.Sig))
                return Saved.Unreadable;

            return Decode(f.Ent, f.Sig, out current).Item1 ? Saved.Readable : Saved.Unreadable;
        }

        /// Writes the checked passcode to the given path.
        public static (bool Ok, string Message) Save(Passcode p, string path)
        {
            // An ArgumentException from Escape, or any I/O error, comes back as a message instead
            // of a crash.
            try { LicenceFormat.Save(path, p.Ent, p.Sig); }
            catch (Exception e) { return ValueTuple.Create(false, "Could not save the passcode: " + e.Message); }
            return ValueTuple.Create(true, "");
        }

        // --- decoding ---------------------------------------------------------

        [DataContract]
        private sealed class LicenceFile
        {
            [DataMember(Name="ent")] public string Ent = "";
            [DataMember(Name="sig")] public string Sig = "";
        }

        [DataContract]
        private sealed class Entitlement
        {
            [DataMember(Name="email")] public string Email = "";
            [DataMember(Name="exp")]   public string Exp = "";
        }

        /// Base64url decodes, checks the signature (once a keyed build ships),
        /// then reads the entitlement the ent half carries. Expiry stays the
        /// caller's for `Check`; `ReadSaved` uses this too, so a saved passcode
        /// that no longer verifies is reported as unreadable.
        private static ValueTuple<bool, string> Decode(string ent, string sig, out Passcode p)
        {
            p = null;
            byte[] entBytes, sigBytes;
            try
            {
                entBytes = LicenceFormat.Base64UrlDecode(ent);
                sigBytes = LicenceFormat.Base64UrlDecode(sig);
            }
            catch
            {
                return ValueTuple.Create(false, "That passcode is damaged. Copy it again from the page and paste it here.");
            }

            if (LicenceFormat.Provisioned)
            {
                bool ok;
                try { ok = LicenceFormat.VerifySignature(
                                entBytes, sigBytes, LicenceFormat.KeyX, LicenceFormat.KeyY); }
                catch { ok = false; }
                if (!ok) return ValueTuple.Create(false,
                    "That passcode did not check out. Copy it again from the page and paste it here.");
            }

            Entitlement ent_ = null;
            try
            {
                using (MemoryStream s = new MemoryStream(entBytes))
                    ent_ = new DataContractJsonSerializer(typeof(Entitlement)).ReadObject(s) as Entitlement;
            }
            catch { }
            string email = (ent_ == null ? null : ent_.Email) ?? "";
            email = email.Trim();
            // IndexOf <= 0 rejects an address with no "@" as well as one that starts with "@".
            if (ent_ == null || email.IndexOf('@') <= 0)
                return ValueTuple.Create(false, "That passcode's content is unreadable. Get a new one from the page.");

            DateTimeOffset exp;
            // A date with no offset is taken as UTC, and the result is always held at offset zero.
            if (!DateTimeOffset.TryParse(ent_.Exp, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out exp))
            {
                return ValueTuple.Create(false, "That passcode has no readable expiry date. Get a new one from the page.");
            }

            // Keeps both halves as split, with whitespace removed but not decoded, so SameAs
            // compares the strings the file stores.
            p = new Passcode { Ent = ent, Sig = sig, Email = email, Exp = exp };
            return ValueTuple.Create(true, "");
        }
    }
}
