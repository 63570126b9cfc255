using System.Text;

namespace Lanvino
{
    internal static class ByteHex
    {
        // Two upper-case hex digits per byte, in order.
        internal static string Of(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
