using System;
using System.Security.Cryptography;
using System.Text;

namespace Elnerex.Denali.X5Support
{
    /// <summary>
    /// Provides utility methods for calculating hashes.
    /// </summary>
    public static class HashUtilityExtensions
    {
        /// <summary>
        /// Calculates the hash for given byte array.
        /// </summary>
        /// <param name="bytes">Bytes to calculate has for.</param>
        public static String CalculateHash(this byte[] bytes)
        {
            // The result is the SHA-256 digest as 64 uppercase hex characters with the dashes
            // removed. For example, "AB-01-..." becomes "AB01...".
            StringBuilder value = new StringBuilder(BitConverter.ToString(SHA256.HashData(bytes)));
            value.Replace("-", String.Empty);
            return (value.ToString());
        }
    }
}
