using System.Security.Cryptography;
using System.Text;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Helper
{
    public static class HashEncryptionHelper
    {
        /// <summary>
        /// lower-case hex of the SHA-512 digest of the UTF-8 text
        /// </summary>
        public static string SHA_512(string text)
        {
            return Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
