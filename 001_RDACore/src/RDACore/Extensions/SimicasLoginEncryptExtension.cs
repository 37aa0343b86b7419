/*
 * Encrypts text with AES in CBC mode under a fixed key and vector and returns Base64. Null input,
 * a rejected key and a wrong-length vector each map to their own SimicasClientException.
 */
using System.Security.Cryptography;
using System.Text;
using Siemens.Welrator.Hmi.RDA.RDACore;

namespace Siemens.Welrator.Hmi.LogonClipboard
{
    internal static class SimicasLoginEncryptExtension
    {
        private const string SIMICAS_KEY = "S1m1c@sRdaL0g0nK3y#2024pcVpn!Aes";
        private const string SIMICAS_VECTOR = "Rda#Vpn!L0g0n1v6";

        /// <summary>
        /// AES-256-CBC with the platform's key, Base64
        /// </summary>
        public static string EncryptStringWithSimicasKey(this string text)
        {
            if (text == null)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.AesEncryptFailWithInvalidInput;
            }
            using var aes = Aes.Create();
            try
            {
                // The Key setter throws CryptographicException for any length other than 16, 24 or
                // 32 bytes.
                aes.Key = Encoding.UTF8.GetBytes(SIMICAS_KEY);
            }
            catch (CryptographicException)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.AesEncryptFailWithInvalidKey;
            }
            byte[] vector = Encoding.UTF8.GetBytes(SIMICAS_VECTOR);
            // The vector must be exactly one block, which is 16 bytes for AES.
            if (vector.Length != aes.BlockSize / 8)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.AesEncryptFailWithInvalidVector;
            }
            // EncryptCbc pads with PKCS7 by default, so 5 bytes of text become one 16-byte block,
            // which is 24 Base64 characters.
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), vector));
        }
    }
}
