/*
 * Encrypts log text with AES for SetupLogger. A key and IV are derived from two built-in strings
 * with Rfc2898DeriveBytes, the text is encrypted as UTF-16 bytes, and the ciphertext is returned
 * as Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CaltetiaSecSetupDialog
{
    public static class CaltetiaCryptography
    {
        private static readonly string AES_Key = "<AES_KEY_PLACEHOLDER>";
        private static readonly string AES_Salt = "<AES_IV_PLACEHOLDER>";

        /// <summary>
        /// Set while an encryption failure is logged: that log is encrypted too, and a second
        /// failure is not logged again.
        /// </summary>
        [ThreadStatic]
        private static bool isLoggingEncryptFailure;

        /// <summary>
        /// encrypt the dataToEncrypt using pre-defined 
        /// keys and return the encrypted string
        /// </summary>
        /// <param name="dataToEncrypt"></param>
        /// <returns>encrypted string</returns>
        public static string EncryptToString(string dataToEncrypt)
        {
            // A null result from Encrypt makes Convert.ToBase64String throw, so callers see an
            // exception rather than null.
            return Convert.ToBase64String(Encrypt(dataToEncrypt));
        }

        /// <summary>
        /// encode dataToEncrypt using Advanced encryption Standard
        /// </summary>
        /// <param name="dataToEncrypt"></param>
        /// <returns>encrypted string, 
        /// if an error occurs return null</returns>
        public static byte[] Encrypt(string dataToEncrypt)
        {
            try
            {
                // The second string, taken as UTF-16 bytes, serves as the salt, so the derivation
                // is the same on every call.
                using (var key = new Rfc2898DeriveBytes(AES_Key, Encoding.Unicode.GetBytes(AES_Salt)))
                using (var aesManaged = new AesManaged())
                {
                    // AesManaged defaults to a 256-bit key and a 128-bit block, so 32 bytes are
                    // taken for the key; the derivation then restarts, and 16 bytes are taken for
                    // the IV.
                    aesManaged.Key = key.GetBytes(aesManaged.KeySize / 8);
                    key.Reset();
                    aesManaged.IV = key.GetBytes(aesManaged.BlockSize / 8);
                    // Create a temporary MemoryStream variable
                    // to store the data as it is encrypted.
                    using (var outputStream = new MemoryStream())
                    {
                        // Create a CryptoStream to define how we will
                        // be encrypting the data.
                        using (var cryptoStream = new CryptoStream(outputStream, aesManaged.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            // Cryptostream.Write requires a byte[] value.
                            // Take our dataToEncrypt variable,
                            // convert it to a Byte Array
                            // and ask the class to encrypt the data.
                            var bytes = Encoding.Unicode.GetBytes(dataToEncrypt);
                            cryptoStream.Write(bytes, 0, bytes.Length);
                            // FlushFinalBlock writes the padded last block. With the default PKCS7
                            // padding, "ab" in UTF-16 is 4 bytes and becomes one 16-byte block,
                            // which Base64 turns into 24 characters.
                            cryptoStream.FlushFinalBlock();
                        }
                        return outputStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including null input, is logged and reported as null. When the
                // encryption of that log fails too, its exception leaves this method.
                if (!isLoggingEncryptFailure)
                {
                    isLoggingEncryptFailure = true;
                    try { SetupLogger.WriteEncryptedLog(ex.ToString()); }
                    finally { isLoggingEncryptFailure = false; }
                }
                return null;
            }
        }
    }
}
