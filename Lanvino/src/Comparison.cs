/*
 * Holds one comparison operator found in a host formula: its operator, source text, token,
 * evaluation sheet and start offset, and whether its operand is an array or volatile.
 */
using Lanvino;

namespace Lanvino
{
    internal sealed class Comparison
    {
        internal Comparison(string op, string text, string token, string evalSheet, int start, bool array, bool volatileOp)
        { Op = op; Text = text; Token = token; EvalSheet = evalSheet; Start = start; Array = array; Volatile = volatileOp; }
        internal bool Array { get; }
        internal bool Volatile { get; }
        internal string Op { get; }
        internal string Text { get; }
        internal string Token { get; }
        internal string EvalSheet { get; }
        internal int Start { get; }
    }
}
