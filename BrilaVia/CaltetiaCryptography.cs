using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrilaVia
{
  public class CaltetiaCryptography
  {
    private static readonly string sharedSecret = Constants.CryptographySecret; // <-- Usually should be stored in a separate, encrypted config file.

    /// <summary>
    /// The salt used to derive the key and the initialization vector.
    /// </summary>
    private static readonly string saltValue = Constants.CryptographySalt; // <-- Usually should be stored in a separate, encrypted config file.

    /// <summary>
    /// Set while an encryption failure is logged: that log is encrypted too, and a second failure is not logged again.
    /// </summary>
    [ThreadStatic]
    private static bool isLoggingEncryptFailure;

    /// <summary>
    /// Encrypts the specified string.
    /// </summary>
    /// <param name="dataToEncrypt">The data to encrypt.</param>
    /// <returns></returns>
    public static string EncryptToString(string dataToEncrypt)
    {
      var encryptedData = Encrypt(dataToEncrypt);
      return encryptedData == null ? null : Convert.ToBase64String(encryptedData);
    }

    /// <summary>
    /// Encrypts the specified string.
    /// </summary>
    /// <param name="dataToEncrypt">The data to encrypt.</param>
    /// <returns>The encrypted string</returns>
    public static byte[] Encrypt(string dataToEncrypt)
    {
      try
      {
        var pdb = new Rfc2898DeriveBytes(sharedSecret, Encoding.Unicode.GetBytes(saltValue));

        using (AesManaged AESProvider = new AesManaged())
        {
          AESProvider.Key = pdb.GetBytes(AESProvider.KeySize / 8);
          pdb.Reset();
          AESProvider.IV = pdb.GetBytes(AESProvider.BlockSize / 8);

          using (MemoryStream outputStream = new MemoryStream())
          {
            using (CryptoStream cryptoStream = new CryptoStream(outputStream, AESProvider.CreateEncryptor(), CryptoStreamMode.Write))
            {
              var byteValue = Encoding.Unicode.GetBytes(dataToEncrypt);
              cryptoStream.Write(byteValue, 0, byteValue.Length);
              cryptoStream.FlushFinalBlock();
            }

            return outputStream.ToArray();
          }
        }
      }
      catch (Exception ex)
      {
        if (!isLoggingEncryptFailure)
        {
          isLoggingEncryptFailure = true;
          Logger.LogInternOrEncryptedDebug(ex.ToString());
          isLoggingEncryptFailure = false;
        }
        return null;
      }
    }

    /// <summary>
    /// Decrypts the from string.
    /// </summary>
    /// <param name="dataToDecrypt">The cryptography string.</param>
    /// <returns></returns>
    public static string DecryptFromString(string dataToDecrypt)
    {
      return Decrypt(Convert.FromBase64String(dataToDecrypt));
    }
    /// <summary>
    /// Decrypts the specified cryptography string.
    /// </summary>
    /// <param name="dataToDecrypt">The cryptography string.</param>
    /// <returns>The decrypted string, or null if the decryption is not possible.</returns>
    public static string Decrypt(byte[] dataToDecrypt)
    {
      string decryptedString = string.Empty;

      try
      {
        var pdb = new Rfc2898DeriveBytes(sharedSecret, Encoding.Unicode.GetBytes(saltValue));

        using (AesManaged AESProvider = new AesManaged())
        {
          AESProvider.Key = pdb.GetBytes(AESProvider.KeySize / 8);
          pdb.Reset();
          AESProvider.IV = pdb.GetBytes(AESProvider.BlockSize / 8);

          using (MemoryStream outputStream = new MemoryStream())
          {
            using (CryptoStream cryptoStream = new CryptoStream(outputStream, AESProvider.CreateDecryptor(), CryptoStreamMode.Write))
            {
              cryptoStream.Write(dataToDecrypt, 0, dataToDecrypt.Length);
              cryptoStream.FlushFinalBlock();
            }

            var resultByteValue = outputStream.ToArray();
            decryptedString = Encoding.Unicode.GetString(resultByteValue, 0, resultByteValue.Length);
          }
        }
      }
      //We have no decryption possibility
      catch (Exception ex)
      {
        Logger.LogInternOrEncryptedDebug(ex.ToString());
        return null;
      }

      return decryptedString;
    }

    /// <summary>
    /// Gets the hashed string using sha256.
    /// </summary>
    /// <param name="stringToHash"></param>
    /// <returns></returns>
    public static string GetHashedString(string stringToHash)
    {
      // If we have no string return the same
      if (string.IsNullOrEmpty(stringToHash)) { return string.Empty; }

      using (var sha256CryptoProvider = new SHA256Managed())
      {
        byte[] byteStringToHash = Encoding.UTF8.GetBytes(stringToHash);
        byte[] hashResult = sha256CryptoProvider.ComputeHash(byteStringToHash);

        // We need the string for further processing
        return Encoding.Unicode.GetString(hashResult, 0, hashResult.Length);
      }
    }
  }
}
