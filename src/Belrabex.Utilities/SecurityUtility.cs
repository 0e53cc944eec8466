using System;
using System.Security.Cryptography;
using System.Text;

namespace Belrabex.Utilities
{
    public static class SecurityUtility
    {
        /// <summary>
        /// Returns the MD5 of the UTF-8 text as 32 uppercase hex characters, like FileHasher does
        /// for a file.
        /// </summary>
        public static string CalculateStringChecksum(string text)
        {
            byte[] hashBytes = MD5.HashData(Encoding.UTF8.GetBytes(text));
            return BitConverter.ToString(hashBytes).Replace("-", string.Empty);
        }
    }
}
