using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using static Lanvino.ReplyRead;

namespace Lanvino
{
    /// <summary>
    /// The detail partial_refs reply, given shape like every other reply here.
    /// The dialog builds a tree from these; the one-line summary still prints.
    /// </summary>
    internal sealed class PartialRefsReply
    {
        internal List<PartialRef> Refs = new List<PartialRef>();
        internal List<PartialSkip> Skipped = new List<PartialSkip>();
        internal bool Truncated;
        internal bool Ok;
        internal string Why;
        // Per-entry gaps ride the WHOLE reply, never an item. An empty list on a refused reply
        // (per-entry reads run only behind `ok`).
        internal List<string> RefsUnread = new List<string>();
        internal List<string> SkippedUnread = new List<string>();
        /// <summary>
        /// A fresh concatenated list each call: refs gaps come before skipped gaps, and adding to
        /// it changes neither source.
        /// </summary>
        internal List<string> Unread => RefsUnread.Concat(SkippedUnread).ToList();

        internal static Answer<PartialRefsReply> Read(string json)
            => ReplyRead.Parse("partial_refs", json, Build);
        internal static Answer<PartialRefsReply> Read(JsonElement root)
            => ReplyRead.Parse("partial_refs", root, Build);
        private static PartialRefsReply Build(JsonElement r)
        {
            // On a refused reply only Ok and Why are set; Refs and Skipped stay empty and no
            // per-entry read runs.
            var reply = new PartialRefsReply { Ok = ReplyRead.Ok(r, out var why), Why = why };
            if (!reply.Ok) return reply;
            // The empty string is the base path handed to each entry reader; entries that cannot
            // be read go to RefsUnread, not into Refs.
            reply.Refs = Each(r, "refs", "", PartialRef.Read, reply.RefsUnread);
            reply.Skipped = Each(r, "skipped", "", PartialSkip.Read, reply.SkippedUnread);
            // Truncated marks that the lists are not the full set; a missing field reads as
            // whatever Bool gives by default.
            reply.Truncated = Bool(r, "truncated");
            return reply;
        }
    }

    /// <summary>One formula containing a partial_ref match.</summary>
    internal sealed class PartialRef
    {
        internal PartialRef(string sheet, int r1, int c1, int r2, int c2, bool partial)
        { Sheet = sheet; R1 = r1; C1 = c1; R2 = r2; C2 = c2; Partial = partial; }
        internal string Sheet { get; }
        internal int R1 { get; }
        internal int C1 { get; }
        internal int R2 { get; }
        internal int C2 { get; }
        internal bool Partial { get; }
        /// <summary>
        /// The at path lets each field reader name the exact entry and field when it records a gap.
        /// </summary>
        internal static PartialRef Read(JsonElement x, string at)
            => new PartialRef(Str(x, "sheet", at), Int(x, "r1", at), Int(x, "c1", at),
                Int(x, "r2", at), Int(x, "c2", at), Bool(x, "partial", at));
    }

    /// <summary>One pruned formula and why it was skipped.</summary>
    internal sealed class PartialSkip
    {
        internal PartialSkip(string text, string why) { Text = text; Why = why; }
        internal string Text { get; }
        internal string Why { get; }
        internal static PartialSkip Read(JsonElement x, string at)
            => new PartialSkip(Str(x, "text", at), Str(x, "why", at));
    }
}
