using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lanvino
{
    /// <summary>
    /// Decides whether g.dev's commands are shown: only to the repository owner, matched
    /// by a SHA-256 of an identity's email rather than the email itself. Allows and
    /// HeldBack answer this for any command; commands that are not g.dev's are always allowed.
    /// </summary>
    internal static class DevAccess
    {
        /// <summary>
        /// Tells whether a command id is one of g.dev's own commands. Not set, no command counts as g.dev's.
        /// </summary>
        internal static Func<string, bool> IsGdevCommand { get; set; }

        static bool? _isOwner;  // null = not read yet - read once, retried while there is nothing to go on

        /// <summary>
        /// A start with no identity to read counts as not the owner, but is asked again -
        /// at most once every UnreadRetryMs after a read that gave nothing.
        /// </summary>
        static int _unreadReads;
        static readonly Stopwatch _sinceUnread = new Stopwatch();
        const int UnreadRetryMs = 30000;

        /// <summary>
        /// Called when the owner is recognised only after one or more reads that gave nothing,
        /// so what an owner start registers can still be brought in. Not set, nothing is called.
        /// </summary>
        internal static Action OwnerReadLate { get; set; }

        /// <summary>
        /// Whether g.dev belongs to this start - read once, then kept; an unread start looks
        /// again. Nothing is stored: it is one start's compare.
        /// </summary>
        internal static bool IsOwner
        {
            // Only a read that found identities stores a result; every read that found none, or
            // failed, returns false and leaves _isOwner null, so later calls read again.
            get { return _isOwner ?? ReadIsOwner(); }
        }

        /// <summary>
        /// Whether the command may be shown at all - g.dev's commands only for the owner.
        /// </summary>
        internal static bool Allows(string commandId)
        {
            // A null IsGdevCommand gives null, which is not true, so every command is allowed
            // without reading the identities; IsOwner is read only for g.dev's commands.
            return IsGdevCommand?.Invoke(commandId) != true || IsOwner;
        }

        /// <summary>
        /// Whether the command was held back in THIS start - "no" is a read that said so,
        /// not one that could not be read.
        /// </summary>
        internal static bool HeldBack(string commandId)
        {
            // _isOwner is checked after Allows, which may have just set it; a start still unread
            // keeps it null, so its hidden commands do not count as held back.
            return !Allows(commandId) && _isOwner == false;
        }

        /// <summary>Reads the identities and compares their SHA-256 hex with the owner list.</summary>
        static bool ReadIsOwner()
        {
            // After a read that gave nothing, ask again only once the retry interval has passed.
            if (_unreadReads > 0 && _sinceUnread.ElapsedMilliseconds < UnreadRetryMs) return false;
            IReadOnlyList<string> identities;
            try { identities = Licence.ReadIdentities(); }
            catch (Exception ex)
            {
                // A failed read is treated the same as nothing read at all.
                Log.Error("DevAccess: the identities could not be read - g.dev hidden until a read succeeds", ex);
                identities = Array.Empty<string>();
            }
            if (identities.Count == 0) // nothing to go on - ask again later
            {
                // The post-increment compare is true only on the first empty read, so this line is
                // logged once per start however often the read is retried.
                if (_unreadReads++ == 0) Log.Info("DevAccess: no identity read on this PC yet, g.dev hidden until one is (asked again at most every 30 s)");
                // Restarted on every empty read, so the 30 s wait counts from the latest one, not
                // the first.
                _sinceUnread.Restart();
                return false;
            }
            // Emails are compared byte for byte after UTF-8 hashing, so any case or whitespace
            // difference gives another hash and no match.
            var owner = identities.Any(e => Array.IndexOf(Owners, Sha256Hex(e)) >= 0);
            Log.Info($"DevAccess: g.dev {(owner ? "shown" : "hidden")} ({identities.Count} identities read{(_unreadReads > 0 ? $", after {_unreadReads} unread" : "")})");
            // Stored before the late owner callback, so code run from it sees IsOwner as true
            // without reading again.
            _isOwner = owner;
            // An owner recognised only after reads that gave nothing is reported, so what an
            // owner start registers can still be done in this start.
            if (owner && _unreadReads > 0)
            {
                // A throwing callback is logged and swallowed; the owner result stays stored and
                // is returned.
                try { OwnerReadLate?.Invoke(); }
                catch (Exception ex) { Log.Error("DevAccess: the late owner read could not bring g.dev's keys and views back - restart Excel for them", ex); }
            }
            return owner;
        }

        static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                // 32 hash bytes give 64 lowercase hex characters, the form the Owners entries are
                // written in.
                var sb = new StringBuilder(64);
                foreach (var b in sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>SHA-256 hex of the repository owners' emails.</summary>
        static readonly string[] Owners =
        {
            "1290126b38e944719aa04065ad4bdc5362df8e7eb83c1d46c0f9736df9ba9dda",
        };
    }
}
