// What the engine answers to a rewrite request — shape only.
using System;
using System.Collections.Generic;
using ST = System.Text.Json;

namespace Lanvino
{
    internal sealed class RewriteReply
    {
        internal bool Ok;
        internal string Why;
        internal List<RewriteItem> Items = new List<RewriteItem>();
        internal List<string> Unread = new List<string>();

        internal static Answer<RewriteReply> Read(string json)
        {
            return ReplyRead.Parse("rewrite", json, Build);
        }

        internal static Answer<RewriteReply> Read(ST.JsonElement root)
        {
            return ReplyRead.Parse("rewrite", root, Build);
        }

        static RewriteReply Build(ST.JsonElement r)
        {
            string why;
            var a = new RewriteReply { Ok = ReplyRead.Ok(r, out why), Why = why };
            // When the engine refuses, Build returns here without reading "items", so Items keeps
            // the empty list from its initializer and Why carries the refusal. Callers should test
            // Ok before relying on Items.
            if (!a.Ok) return a;
            // Each element of "items" goes through RewriteItem.Read with the same empty location
            // prefix that Single uses. Unread is handed along to be filled.
            a.Items = ReplyRead.Each(r, "items", "", RewriteItem.Read, a.Unread);
            return a;
        }
    }

    internal sealed class RewriteItem
    {
        /// <summary>
        /// Ok is true only when the item's own "ok" flag was true. On a refused item only Reason is
        /// set, and Formula, Changed, ValueExp and Parity stay at their defaults.
        /// </summary>
        internal bool Ok;
        internal string Formula = "";
        internal string Reason = "";
        internal bool Changed;
        internal int? ValueExp;
        internal string Parity;          // "odd" | "even" | "unknown", or null

        internal static Answer<RewriteItem> ReadOne(string json)
        {
            return ReplyRead.Parse("rewrite", json, Single);
        }

        internal static Answer<RewriteItem> ReadOne(ST.JsonElement root)
        {
            return ReplyRead.Parse("rewrite", root, Single);
        }

        static RewriteItem Single(ST.JsonElement r)
        {
            string why;
            // A refusal of the whole reply becomes one failed item. When the engine sent no
            // reason, a fixed text is used so that Reason is not left null.
            if (!ReplyRead.Ok(r, out why))
                return new RewriteItem { Reason = why ?? "the engine gave no reason" };
            return Read(r, "");
        }

        internal static RewriteItem Read(ST.JsonElement x, string at)
        {
            // A failed item takes only "reason". The formula, change flag, value_exp and parity
            // fields are not read at all.
            if (!ReplyRead.Bool(x, "ok", at))
                return new RewriteItem { Reason = ReplyRead.Str(x, "reason", at) };
            return new RewriteItem
            {
                Ok = true,
                Formula = ReplyRead.Str(x, "formula", at),
                Changed = ReplyRead.Bool(x, "changed", at),
                ValueExp = ReplyRead.OptInt(x, "value_exp", at),
                Parity = ReplyRead.OptOneOf(x, "parity", at, "odd", "even", "unknown"),
            };
        }
    }
}
