/*
 * Formats bytes as lowercase hex, two digits each, so {0x0A, 0xFF} becomes "0aff"; hashes and
 * signatures elsewhere are compared in this form.
 */
using System.Text;

namespace Melnotro.Infrastructure.Extensions
{
    internal static class ByteArrayExtensions
    {
        public static string ToHexString(this byte[] data)
        {
            var result = new StringBuilder(data.Length * 2);
            foreach (var b in data)
                result.Append(b.ToString("x2"));
            return result.ToString();
        }
    }
}
