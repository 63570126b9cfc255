using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// The cymelor licence: checks a signed passcode, its expiry and the account it was issued to, and keeps
    /// the outcome of the last check. Every test of whether cymelor is allowed to run asks here.
    ///
    /// A passcode is entered in the About window's passcode box; the expiry warning and the licence request
    /// both open that window.
    /// </summary>
    internal static class Licence
    {
        // The sign-up page, where a buyer gets a passcode.
        private const string SignupUrl = "https://cymelor.example/download.html#passcode";

        // Where the licence is kept. LANVINO_LICENCE overrides the default path.
        internal static readonly string FilePath = Settings.EnvPath("LANVINO_LICENCE") ?? LicenceFormat.DefaultPath;

        // Options for the fallback deserialisation when the plain-string read does not apply.
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        };

        // The public key passcodes are verified against.
        private static string _pubX = LicenceFormat.KeyX;
        private static string _pubY = LicenceFormat.KeyY;

        private static System.Collections.Generic.IReadOnlyList<string> _identitiesForTest;

        [DllImport("secur32.dll", EntryPoint = "GetUserNameExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool NativeGetUserNameEx(int nameFormat, System.Text.StringBuilder lpNameBuffer, ref uint lpnSize);

        /// <summary>
        /// Until a real key is compiled in, RefusalReason returns null and the expiry warning stays
        /// quiet, so an unprovisioned build never refuses.
        /// </summary>
        internal static bool Provisioned { get { return _pubX != "REPLACE_ME_PUBLIC_KEY_X_BASE64"; } }

        /// <summary>The last licence check, and whether it is allowed to stand — see <see cref="Current"/>.</summary>
        private sealed class Snapshot
        {
            internal Snapshot(LicenceState state, string reason, Entitlement ent, DateTimeOffset? exp,
                              bool acceptedWithAccountsUnread = false)
            {
                State = state;
                Reason = reason;
                Ent = ent;
                Exp = exp;
                AcceptedWithAccountsUnread = acceptedWithAccountsUnread;
            }
            internal LicenceState State { get; }

            internal string Reason { get; }

            internal Entitlement Ent { get; }

            internal DateTimeOffset? Exp { get; }

            /// <summary>Valid, but taken without the account match because no account source could be read; <see cref="Recheck"/> evaluates again next time.</summary>
            internal bool AcceptedWithAccountsUnread { get; }

            /// <summary>True once a valid snapshot's expiry date has passed.</summary>
            internal bool LapsedNow => State == LicenceState.Valid && Exp is DateTimeOffset e && DateTimeOffset.UtcNow >= e;
        }

        /// <summary>
        /// Every read takes one reference to the whole snapshot, and Load and Activate replace it
        /// in one write, so readers never see state, reason and expiry from different checks.
        /// </summary>
        private static volatile Snapshot _snap = new Snapshot(LicenceState.Missing, "cymelor is not licensed yet — open Licence to enter a passcode.", null, null);

        internal static void SetPublicKeyForTest(string x, string y) { _pubX = x; _pubY = y; }

        /// <summary>
        /// Takes the identities it would read from the PC as given (not case- or space-sensitive), instead of reading
        /// the PC — so the tests exercise the real checks (signature, expiry, matching) deterministically.
        /// </summary>
        internal static void SetIdentitiesForTest(string[] ids)
        {
            _identitiesForTest = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(ids, Normalise), s => s.Length > 0)));
        }

        /// <summary>Sets which account sources the next read reports as unread, and whether any source was read.</summary>
        internal static void SetAccountsUnreadForTest(string[] unread, bool anyRead)
        {
            if (_identitiesForTest == null)
            {
                _identitiesForTest = new System.Collections.Generic.List<string>();   // none read, rather than the real PC
            }
            _unreadForTest = unread;
            _anyReadForTest = anyRead;
        }

        private static string[] _unreadForTest = new string[0];
        private static bool _anyReadForTest = true;

        /// <summary>cymelor's current idea of the licence.</summary>
        internal static LicenceState State
        {
            get
            {
                // The stored state stays Valid after the expiry passes, so the lapse is applied
                // here at read time rather than by rewriting the snapshot.
                return _snap.LapsedNow ? LicenceState.Expired : _snap.State;
            }
        }

        /// <summary>The entitlement of the last licence check, or null.</summary>
        internal static Entitlement Current => _snap.Ent;

        /// <summary>
        /// The reason cymelor is refusing, or null while it is allowed to run (or no key is provisioned). A licence
        /// that has run out while Excel is open shows as expired the moment it lapses.
        /// </summary>
        internal static string RefusalReason
        {
            get
            {
                if (!Provisioned)
                {
                    return null;
                }
                return ReasonNow(Recheck());
            }
        }

        private static Snapshot Recheck()
        {
            Snapshot snap = _snap;
            // Valid-but-lapsed snapshots and ones accepted with no account source read are
            // evaluated again; a plain valid one is reused, so a valid licence costs no file or
            // account read per ask.
            if (snap.State != LicenceState.Valid || snap.LapsedNow || snap.AcceptedWithAccountsUnread)
            {
                Load();
                snap = _snap;
            }
            return snap;
        }

        private static string ReasonNow(Snapshot s)
        {
            // A snapshot stored as Valid has a null Reason, so a lapse that happened while Excel
            // stayed open gets its own message built from Exp here.
            return s.LapsedNow
                ? "cymelor's licence expired on " + ((DateTimeOffset)s.Exp).ToString("yyyy-MM-dd") + " — open Licence to enter a new passcode."
                : s.Reason;
        }

        /// <summary>
        /// Asks again, in full, whether cymelor may run: reads the licence file and checks it against the PC.
        /// </summary>
        internal static void Load()
        {
            Snapshot snap;
            try
            {
                if (!File.Exists(FilePath))
                {
                    snap = Fail(LicenceState.Missing, "cymelor is not licensed on this PC — open Licence to enter a passcode.", "no licence.json");
                }
                else
                {
                    LicenceFile file = null;
                    try
                    {
                        file = ReadFile(File.ReadAllText(FilePath));
                    }
                    catch (Exception parse)
                    {
                        // Unreadable counts as missing, but the reason is logged.
                        Log.Error("Licence: licence.json unparseable", parse);
                    }

                    if (file == null)
                    {
                        snap = Fail(LicenceState.Missing, "cymelor's licence file could not be read — open Licence to enter your passcode again.", "licence.json unparseable");
                    }
                    else
                    {
                        snap = Evaluate(file.Ent, file.Sig);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Licence: unexpected failure evaluating the licence", e);
                snap = new Snapshot(LicenceState.Missing, "cymelor could not evaluate its licence — open Licence to enter your passcode again.", null, null);
            }
            _snap = snap;
        }

        /// <summary>Takes one passcode from the buyer's box, saves it if it is taken; the reason either way.</summary>
        internal static (bool ok, string message) Activate(string passcode)
        {
            try
            {
                string ent, sig;
                if (!LicenceFormat.TrySplit(passcode, out ent, out sig))
                {
                    return (false, "That is not a cymelor passcode — copy the whole thing from the sign-up page.");
                }

                Snapshot snap = Evaluate(ent, sig);
                if (snap.State == LicenceState.Valid)
                {
                    // The file is written before the snapshot is set, so a Save that throws leaves
                    // the previous snapshot in place and reaches the catch below.
                    LicenceFormat.Save(FilePath, ent, sig);
                    _snap = snap;
                    Log.Info("Licence: passcode activated for " + snap.Ent.Email + ", valid to " + snap.Exp?.ToString("yyyy-MM-dd"));
                    return (true, "Licensed to " + snap.Ent.Email + " until " + snap.Exp?.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + ".");
                }

                // Both states are only reached after the signature verified and the expiry is
                // still ahead, so the entitlement and Exp are set on the snapshot.
                if (snap.State == LicenceState.WrongAccount || snap.State == LicenceState.AccountsUnread)
                {
                    // The passcode verified and is not expired — only the name on it didn't match an account
                    // on this PC, or no account source could be read. Re-check the current licence first…
                    Snapshot now = Recheck();
                    // …and a working licence is not replaced by a passcode for an account that is not signed in here.
                    if (now.State == LicenceState.Valid && !now.LapsedNow)
                    {
                        // A working licence is never overwritten by a passcode whose account is
                        // absent here; the old file and snapshot stay as they were.
                        Log.Info("Licence: a passcode for " + snap.Ent.Email + " not signed in here was not saved over the working licence for " + now.Ent?.Email);
                        return (false, snap.Reason + " Your licence for " + now.Ent?.Email + " is kept; this passcode was not saved.");
                    }

                    // …otherwise it is saved anyway and starts working once that account is signed in.
                    LicenceFormat.Save(FilePath, ent, sig);
                    // The refusing snapshot is stored with its entitlement, and Recheck reloads it
                    // at each ask because its state is not Valid, so it unlocks once the account
                    // appears.
                    _snap = snap;
                    Log.Info("Licence: passcode for " + snap.Ent.Email + " saved, valid to " + snap.Exp?.ToString("yyyy-MM-dd") + ", refusing until that account is signed in (" + snap.State + ")");
                    return (true, "Saved. This passcode is for " + snap.Ent.Email + ", which cymelor did not find signed in on this PC, so cymelor stays locked for now. It starts working by itself once that account is signed in to Excel (File > Account); you won't need to paste it again.");
                }

                // Signature, base64 and expiry failures leave the saved licence untouched; nothing
                // is written unless the passcode verified.
                return (false, snap.Reason ?? "That passcode was not accepted.");
            }
            catch (Exception e)
            {
                Log.Error("Licence: could not activate the passcode", e);
                return (false, "cymelor could not save the passcode — see the log.");
            }
        }

        /// <summary>Reads the licence file's ent and sig; falls back to the serialiser when they are not plain strings.</summary>
        private static LicenceFile ReadFile(string text)
        {
            // Only plain string values are taken directly; any other shape goes to the serialiser,
            // so both readers have to agree on the same file.
            Dictionary<string, string> plain = PlainStrings(() => JsonDocument.Parse(text), "ent", "sig");
            if (plain == null)
            {
                return JsonSerializer.Deserialize<LicenceFile>(text, Compact);
            }
            return new LicenceFile { Ent = plain["ent"], Sig = plain["sig"] };
        }

        /// <summary>Reads the entitlement from its verified bytes; falls back to the serialiser when the fields are not plain strings.</summary>
        private static Entitlement ReadEntitlement(byte[] utf8)
        {
            // The parse runs over the bytes that were verified, not over a re-encoded copy, so
            // what is read is exactly what was signed.
            Dictionary<string, string> plain = PlainStrings(() => JsonDocument.Parse((ReadOnlyMemory<byte>)utf8), "email", "iss", "exp");
            if (plain == null)
            {
                return JsonSerializer.Deserialize<Entitlement>((ReadOnlySpan<byte>)utf8, Compact);
            }
            return new Entitlement { Email = plain["email"], Iss = plain["iss"], Exp = plain["exp"] };
        }

        /// <summary>
        /// The named properties of a JSON object as strings ("" when absent), or null when the document is not an
        /// object, a named property is not a string, a name appears in another casing, or the text does not parse.
        /// </summary>
        private static Dictionary<string, string> PlainStrings(Func<JsonDocument> parse, params string[] names)
        {
            try
            {
                using (JsonDocument doc = parse())
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        return null;
                    }

                    // Ordinal keys with "" defaults: an absent name reads as empty, and Evaluate
                    // turns an empty email or exp into a refusal.
                    Dictionary<string, string> values = names.ToDictionary(n => n, _ => "", StringComparer.Ordinal);
                    foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                    {
                        if (values.ContainsKey(p.Name))
                        {
                            if (p.Value.ValueKind != JsonValueKind.String)
                            {
                                return null;
                            }
                            values[p.Name] = p.Value.GetString();
                        }
                        else if (names.Any(n => string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            return null;
                        }
                    }
                    return values;
                }
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The whole check, from the passcode's parts to the decision: signature, content, expiry, then the account match.
        /// </summary>
        private static Snapshot Evaluate(string entB64, string sigB64)
        {
            // An empty ent or sig is refused before decoding, so base64 and signature checks never
            // see blank input.
            if (string.IsNullOrEmpty(entB64) || string.IsNullOrEmpty(sigB64))
            {
                return Fail(LicenceState.Missing, "cymelor's licence is incomplete — open Licence to enter your passcode again.", "missing ent/sig");
            }

            byte[] entBytes;
            try
            {
                entBytes = LicenceFormat.Base64UrlDecode(entB64);
            }
            catch (Exception e0)
            {
                Log.Error("Licence: ent/sig not base64", e0);
                return Fail(LicenceState.Missing, "That passcode is damaged — copy it again from the sign-up page.", "ent/sig not base64");
            }

            byte[] sig;
            try
            {
                sig = LicenceFormat.Base64UrlDecode(sigB64);
            }
            catch (Exception e1)
            {
                Log.Error("Licence: ent/sig not base64", e1);
                return Fail(LicenceState.Missing, "That passcode is damaged — copy it again from the sign-up page.", "ent/sig not base64");
            }

            // The signature is checked before the content is parsed, so no field of an unverified
            // entitlement is ever used.
            if (!Verify(entBytes, sig))
            {
                return Fail(LicenceState.Missing, "That passcode did not verify — copy it again from the sign-up page.", "signature check failed");
            }

            Entitlement ent = null;
            try
            {
                ent = ReadEntitlement(entBytes);
            }
            catch (Exception e)
            {
                Log.Error("Licence: verified ent bytes did not parse", e);
            }

            if (ent == null)
            {
                return Fail(LicenceState.Missing, "That passcode's content is unreadable — get a new one from the sign-up page.", "ent did not parse");
            }

            DateTimeOffset exp;
            // An exp without an offset is read as UTC; for example "2030-01-31" becomes midnight
            // UTC at the start of that day, and the licence ends then.
            if (!DateTimeOffset.TryParse(ent.Exp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out exp))
            {
                return Fail(LicenceState.Missing, "That passcode has no readable expiry — get a new one from the sign-up page.", "exp unparseable: '" + ent.Exp + "'", ent);
            }

            // Expiry is inclusive: at exactly exp the licence counts as expired, the same as
            // LapsedNow.
            if (DateTimeOffset.UtcNow >= exp)
            {
                return Fail(LicenceState.Expired, "cymelor's licence expired on " + exp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " — get a new passcode from the sign-up page.", "past expiry", ent);
            }

            string exS = exp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string emN = Normalise(ent.Email);
            System.Collections.Generic.List<string> accountReferences; bool anySourceRead;
            System.Collections.Generic.IReadOnlyList<string> ids = ReadAccounts(out accountReferences, out anySourceRead);

            // Match: the licence's email against any account read here (see ReadAccounts).
            if (emN.Length > 0 && System.Linq.Enumerable.Contains<string>(ids, emN))
            {
                Log.Info("Licence ok — " + ent.Email + ", valid to " + exS);
                return new Snapshot(LicenceState.Valid, null, ent, exp);
            }

            // Only when every source failed is the licence accepted unmatched; a single source
            // that answered, even with nothing, ends this path.
            if (emN.Length > 0 && !anySourceRead)
            {
                // No account source could be read, so the name cannot be decided: the signature and expiry
                // stand, and Recheck evaluates again at the next ask.
                Log.Warn("Licence: accepted with accounts unread — " + ent.Email + ", valid to " + exS + "; no account source could be " +
                         "read (" + string.Join("; ", accountReferences) + "), so the signature and date decide; re-read at the next ask");
                return new Snapshot(LicenceState.Valid, null, ent, exp, acceptedWithAccountsUnread: true);
            }

            // Some sources were read and some were not, so a missing match may still be an unread
            // account; this is reported apart from WrongAccount.
            if (emN.Length > 0 && accountReferences.Count > 0)
            {
                return Fail(LicenceState.AccountsUnread,
                    "This passcode is for " + ent.Email + ", which cymelor did not find on this PC, but some of its " +
                    "accounts could not be read just now. Try again in a moment, or sign in to Excel with that account (File > Account).",
                    "email not among " + ids.Count + " identit(ies) read; unread: " + string.Join("; ", accountReferences), ent, exp);
            }

            return Fail(LicenceState.WrongAccount,
                "This passcode is for " + ent.Email + ", which is not signed in on this PC. Sign in to Excel with that account (File > Account), or get a passcode for one that is.",
                "email not among " + ids.Count + " identit(ies) on this PC", ent, exp);
        }

        /// <summary>Logs the reason behind a refusal and returns the refusing snapshot.</summary>
        private static Snapshot Fail(LicenceState state, string reason, string logDetail, Entitlement ent = null, DateTimeOffset? exp = null)
        {
            Log.Info("Licence: " + state + " — " + logDetail);
            return new Snapshot(state, reason, ent, exp);
        }

        /// <summary>Verifies a licence's own bytes against the supplier's public key (<see cref="LicenceFormat.VerifySignature"/>).</summary>
        private static bool Verify(byte[] entBytes, byte[] sig)
        {
            try
            {
                return LicenceFormat.VerifySignature(entBytes, sig, _pubX, _pubY);
            }
            catch (Exception e)
            {
                Log.Error("Licence: public key could not be used to verify", e);
                return false;
            }
        }

        /// <summary>
        /// The identities on this PC, normalised for case-insensitive matching.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> ReadIdentities()
        {
            System.Collections.Generic.List<string> unread; bool anyRead;
            return ReadAccounts(out unread, out anyRead);
        }

        /// <summary>
        /// The identities read here, the sources that could not be read (<paramref name="unreadSources"/>, kept for the log
        /// and the refusal reason), and whether any source was read (<paramref name="anySourceRead"/>).
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> ReadAccounts(out System.Collections.Generic.List<string> unreadSources, out bool anySourceRead)
        {
            // The test seam returns its list directly, skipping the registry, files and native
            // call, and reports the unread sources that were set.
            unreadSources = new List<string>();
            if (_identitiesForTest != null)
            {
                unreadSources.AddRange(_unreadForTest);
                anySourceRead = _anyReadForTest;
                return _identitiesForTest;
            }

            var found = new System.Collections.Generic.List<string>();
            int sourcesRead = 0;
            Add(ReadUpn(unreadSources, ref sourcesRead), found);

            foreach (string mail in ReadOneAuthAccounts(unreadSources, ref sourcesRead))
            {
                Add(mail, found);
            }

            foreach (string mail in ReadOfficeIdentities(unreadSources, ref sourcesRead))
            {
                Add(mail, found);
            }

            // A source that answered with nothing still counts as read, so an empty list with
            // anySourceRead true means "no accounts", not "unknown".
            anySourceRead = sourcesRead > 0;
            return found;
        }

        /// <summary>Adds an identity once, normalised; blanks and values without an '@' are skipped.</summary>
        private static void Add(string value, System.Collections.Generic.List<string> found)
        {
            string n = Normalise(value);
            if (n.Length > 0 && !found.Contains(n))
            {
                found.Add(n);
            }
        }

        /// <summary>
        /// Lower-cased and trimmed, so an address matches however it was typed; empty when it has no '@' after its first character.
        /// </summary>
        private static string Normalise(string s)
        {
            string t = (s ?? "").Trim().ToLowerInvariant();
            // Index greater than zero needs at least one character before the '@'; for example
            // "@x" and "bob" both normalise to "".
            return t.IndexOf('@') > 0 ? t : "";
        }

        /// <summary>The user's Windows work account (UserPrincipalName) — empty when this PC has none (it needs one to be on a domain).</summary>
        private static string ReadUpn(System.Collections.Generic.List<string> unreadSources, ref int sourcesRead)
        {
            try
            {
                // NameUserPrincipal (8) asks for the account's sign-in name. GetUserNameEx is the
                // call that gives a UPN back at all: GetUserName hands back the old account name.
                uint size = 1024;
                var buf = new System.Text.StringBuilder((int)size);
                if (NativeGetUserNameEx(8, buf, ref size))
                {
                    sourcesRead++;
                    return buf.ToString();
                }

                int err = Marshal.GetLastWin32Error();
                // 1332 is the one error treated as an answer; any other code marks this source
                // unread.
                if (err == 1332)
                {
                    // No UPN is mapped for this account: the source answered, and the answer is empty.
                    sourcesRead++;
                }
                else
                {
                    Log.Info("Licence: the Windows work account (UPN) could not be read (win32 " + err + ") - unread");
                    unreadSources.Add("Windows work account (win32 " + err + ")");
                }
            }
            catch (Exception e)
            {
                Log.Error("Licence: UPN read failed (unread)", e);
                unreadSources.Add("Windows work account (" + e.GetType().Name + ")");
            }

            return "";
        }

        /// <summary>
        /// Accounts on record with OneAuth: one small JSON file per account under
        /// <c>.../Microsoft/OneAuth/accounts</c>, read for its email and login_name.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> ReadOneAuthAccounts(System.Collections.Generic.List<string> unreadSources, ref int sourcesRead)
        {
            var found = new System.Collections.Generic.List<string>();
            try
            {
                string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Microsoft", "OneAuth", "accounts");
                if (!System.IO.Directory.Exists(dir))
                {
                    sourcesRead++;   // the folder is simply absent: this PC has no account record, and that is what it told us
                    return found;
                }

                // files counts entries found and spoke counts the ones that parsed; a folder whose
                // files all failed does not count as read.
                int files = 0, spoke = 0;
                foreach (string path in System.IO.Directory.EnumerateFiles(dir))
                {
                    files++;
                    try
                    {
                        using (var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path)))
                        {
                            spoke++;
                            foreach (string key in new[] { "email", "login_name" })
                            {
                                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                                    && doc.RootElement.TryGetProperty(key, out System.Text.Json.JsonElement v)
                                    && v.ValueKind == System.Text.Json.JsonValueKind.String)
                                {
                                    // Raw values are collected here; Add normalises them and drops
                                    // blanks and duplicates.
                                    found.Add(v.GetString() ?? "");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Info("Licence: an Office account file could not be read (" + e.GetType().Name + ") - unread");
                        unreadSources.Add("an Office account file (" + e.GetType().Name + ")");
                    }
                }

                if (files == 0 || spoke > 0)
                {
                    sourcesRead++;   // an empty folder, or one with at least one readable file, counts as read
                }
            }
            catch (Exception e)
            {
                Log.Error("Licence: OneAuth account read failed (unread)", e);
                unreadSources.Add("Office's account list (" + e.GetType().Name + ")");
            }

            return found;
        }

        /// <summary>The identities an Office 16.0 install keeps in the registry (EmailAddress / SignInName).</summary>
        private static System.Collections.Generic.IEnumerable<string> ReadOfficeIdentities(System.Collections.Generic.List<string> unreadSources, ref int sourcesRead)
        {
            var found = new System.Collections.Generic.List<string>();
            try
            {
                using (Microsoft.Win32.RegistryKey identities = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Common\Identity\Identities"))
                {
                    if (identities == null)
                    {
                        sourcesRead++;   // no identities on record is what this hive says, not a failure
                        return found;
                    }
                    // The hive counts as read after all subkeys are walked; a subkey that cannot
                    // be opened is skipped through k?.
                    foreach (string name in identities.GetSubKeyNames())
                    {
                        using (Microsoft.Win32.RegistryKey k = identities.OpenSubKey(name))
                        {
                            foreach (string value in new[] { "EmailAddress", "SignInName" })
                            {
                                if (k?.GetValue(value) is string s)
                                {
                                    found.Add(s);
                                }
                            }
                        }
                    }
                    // Any exception thrown while walking the subkeys skips this increment, so a
                    // partial walk counts as unread.
                    sourcesRead++;
                }
            }
            catch (Exception e)
            {
                Log.Error("Licence: Office identity read failed (unread)", e);
                unreadSources.Add("Office's identity registry (" + e.GetType().Name + ")");
            }

            return found;
        }

        /// <summary>
        /// Rechecks the licence and shows the result in the About window, or only logs it when Excel is not visible.
        /// </summary>
        internal static void ShowRequest()
        {
            // Recheck runs first so the headline and the logged state reflect the current file and
            // accounts.
            Recheck();
            System.Collections.Generic.IReadOnlyList<string> ids = ReadIdentities();
            string line = Headline();

            Log.Info("request_licence — " + State + ", provisioned=" + Provisioned + ", " + ids.Count + " identit(ies) on this PC");

            bool visible = true;
            try
            {
                // If the Application cannot be reached, visible stays true and the dialog is still
                // attempted.
                visible = ((Application)ExcelDnaUtil.Application).Visible;
            }
            catch
            {
                // Not reachable — treat as an interactive session.
            }

            try
            {
                StatusBarSafe.Set((Application)ExcelDnaUtil.Application, line);
            }
            catch
            {
                // No status bar to set — the dialog below still reaches a person.
            }

            if (!visible)
            {
                Log.Info("Licence: accounts on this PC: " + (ids.Count == 0 ? "(none)" : string.Join(", ", ids)));
                return;
            }

            try
            {
                ShowDialog(line, ids);
            }
            catch (Exception e)
            {
                Log.Error("Licence: could not show the About window", e);
            }
        }

        /// <summary>Days still left inside the warning window (<see cref="WarnDays"/>), or null when there is none.</summary>
        internal static int? DaysLeftInWarning()
        {
            Snapshot snap = _snap;
            // Only a valid snapshot that has not lapsed can be in the warning window; expired and
            // refusing states return null.
            if (snap.LapsedNow || snap.State != LicenceState.Valid || snap.Exp == null)
            {
                return null;
            }

            DateTimeOffset exp = (DateTimeOffset)snap.Exp;
            TimeSpan left = exp - DateTimeOffset.UtcNow;
            // Rounds partial days up and never shows zero; for example 2.1 days left shows 3, and
            // 0.2 days left shows 1.
            return left <= TimeSpan.FromDays(WarnDays) ? (int?)Math.Max(1, (int)Math.Ceiling(left.TotalDays)) : null;
        }

        /// <summary>Warns once a day (the first time Excel runs that day) inside the <see cref="WarnDays"/>-day window.</summary>
        internal static void WarnIfExpiringSoon()
        {
            try
            {
                if (!Provisioned || DaysLeftInWarning() is null)
                {
                    return;
                }

                string today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // Compared against the local calendar day, so the warning comes back after local
                // midnight and not after 24 hours.
                if (File.Exists(WarnedPath) && File.ReadAllText(WarnedPath).Trim() == today)
                {
                    return;
                }

                // Written before the dialog, not after: if anything races this, the worst it produces is the
                // warning not coming back one more time.
                Directory.CreateDirectory(Path.GetDirectoryName(WarnedPath));
                // Written before ShowRequest; if the dialog then throws, today's warning is still
                // recorded and does not repeat.
                File.WriteAllText(WarnedPath, today);
                Log.Info("Licence: expiry warning shown — " + DaysLeftInWarning() + " day(s) left");
                ShowRequest();
            }
            catch (Exception e)
            {
                Log.Error("Licence: the expiry warning failed", e);
            }
        }

        // Once a day (the first Excel run each day), this many days before the licence runs out.
        internal const int WarnDays = 7;
        /// <summary>
        /// Kept beside the licence file, so a LANVINO_LICENCE override moves this file with it.
        /// </summary>
        private static readonly string WarnedPath = Path.Combine(Path.GetDirectoryName(FilePath), "licence-warned.txt");

        /// <summary>
        /// What the About window says at the top — the state, the expiry, or what to do next, in plain words.
        /// </summary>
        private static string Headline()
        {
            int? left = DaysLeftInWarning();
            // The expiry warning wins over the plain "licensed to" line during the last WarnDays
            // days.
            if (left is int days && _snap.Exp is DateTimeOffset en)
            {
                return "cymelor's licence ends in " + days + " day" + (days == 1 ? "" : "s") + " (" + en.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + "). "
                     + "Download the latest cymelor and get a new passcode from the page below.";
            }

            if (State == LicenceState.Valid && _snap.Ent is { } e && _snap.Exp is DateTimeOffset ex)
            {
                return "cymelor is licensed to " + e.Email + " until " + ex.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + ".";
            }

            return ReasonNow(_snap) ?? "cymelor is not licensed on this PC.";
        }

        /// <summary>Shows the About window; returns null when it opened, otherwise why it could not.</summary>
        internal static Func<AboutModel, string> ShowAboutWeb { get; set; }

        private static void ShowDialog(string headline, System.Collections.Generic.IReadOnlyList<string> ids)
        {
            // A build fingerprint that cannot be read is logged, not thrown.
            string build;
            try
            {
                build = "Version " + ProductVersion.Current + " · build " + ProductVersion.BuildIdOf(ExcelDnaUtil.XllPath);
            }
            catch (Exception e)
            {
                Log.Warn("About: the build fingerprint was unread - " + e.Message);
                build = "Version " + ProductVersion.Current + " · build unread";
            }

            string settingsUnavailable = AboutModel.ReadSettingsUnavailable();

            // The delegate is copied once so a change made during the call does not switch
            // handlers halfway.
            Func<AboutModel, string> showAbout = ShowAboutWeb;
            string fail;
            if (showAbout == null)
            {
                fail = "nothing shows the About window";
            }
            else
            {
                string result;
                try
                {
                    result = showAbout(BuildAbout(headline, ids, build, settingsUnavailable));
                }
                catch (Exception e)
                {
                    Log.Error("About: the web window failed", e);
                    result = e.GetType().Name;
                }

                // A null result means the window opened; any other text, including an exception's
                // type name, is the reason it did not.
                if (result == null)
                {
                    return;
                }
                fail = result;
            }

            Log.Error("About could not open (" + fail + "); the passcode box is in that window only, so none can be entered here", null);
            StatusBarSafe.Set("cymelor: About can't open here (" + fail + "). The settings file is " + Settings.Path_);
        }

        /// <summary>The About window's content: the licence view, the build line, the settings line and the passcode handler.</summary>
        private static AboutModel BuildAbout(string headline, System.Collections.Generic.IReadOnlyList<string> ids, string build, string settingsUnavailable)
        {
            return new AboutModel(
                View(headline, ids), build, settingsUnavailable,
                Activate,
                () => View(Headline(), ids));              // the licence view is rebuilt after an activation
        }

        private static AboutModel.LicenceView View(string headline, System.Collections.Generic.IReadOnlyList<string> ids)
            => new AboutModel.LicenceView
            {
                Headline = headline,
                Licensed = State == LicenceState.Valid,
                Identities = ids,
                SignupUrl = SignupUrl,
            };

        /// <summary>Headless seam: builds the About content and takes one passcode exactly as the open window would, for the tests.</summary>
        internal static string[] AboutForTest(string passcode, string settingsUnavailable)
        {
            var model = BuildAbout(Headline(), ReadIdentities(), "test build", settingsUnavailable);
            // A null passcode builds the window without submitting anything, so the initial view
            // can be tested on its own.
            if (passcode != null) model.TryPasscode(passcode);
            return new[] { "About", model.Licence.Headline, model.Result, model.SettingsLine ?? "" };
        }
    }
}
