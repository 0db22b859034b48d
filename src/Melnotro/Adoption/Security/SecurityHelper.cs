/*
 * Computes an HMAC-SHA256 over request bytes with a fixed built-in key; the update server compares
 * the hex form of the result with the request's Signature header.
 */
using System.Security.Cryptography;
using System.Text;

namespace Melnotro.Adoption.Security
{
    internal static class SecurityHelper
    {
        private static readonly byte[] signatureKey = Encoding.UTF8.GetBytes("Melnotro.Adoption.Update.Signature");

        public static byte[] SignData(byte[] data)
        {
            using (var hmac = new HMACSHA256(signatureKey))
                return hmac.ComputeHash(data);
        }
    }
}
