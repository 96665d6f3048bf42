/*
 * Decrypts a Base64 string that was encrypted with Rijndael in CBC mode. The key is derived from a
 * pass phrase, and the initialization vector is a fixed ASCII constant.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace GaldaTor
{
    public static class Encrypt 
    {
        /* Randomizer initialization vector value */
        private const string initVector = "IV_PLACEHOLDER16";

        /// <summary>
        /// Key length in bits; DecryptString asks the derivation for 256 / 8 = 32 bytes.
        /// </summary>
        private const int keysize = 256;

        public static string DecryptString( string cipherText, string passPhrase )
       {
          byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
          // Convert.FromBase64String throws FormatException when the input is not valid Base64,
          // and nothing in this method catches it.
          byte[] cipherTextBytes = Convert.FromBase64String( cipherText );
          using PasswordDeriveBytes password = new PasswordDeriveBytes( passPhrase, null );

          // No salt is passed, so the same pass phrase always yields the same key.
          byte[] keyBytes = password.GetBytes( keysize / 8 );

          using RijndaelManaged symmetricKey = new RijndaelManaged();
          symmetricKey.Mode = CipherMode.CBC;

          using ICryptoTransform decryptor = symmetricKey.CreateDecryptor( keyBytes, initVectorBytes );

          using MemoryStream memoryStream = new MemoryStream( cipherTextBytes );
          using CryptoStream cryptoStream = new CryptoStream( memoryStream, decryptor, CryptoStreamMode.Read );

          // Once padding is stripped, the plaintext is never longer than the ciphertext, so this
          // buffer is large enough. Only decryptedByteCount bytes are decoded.
          byte[] plainTextBytes = new byte[cipherTextBytes.Length];
          // Reads until the buffer is full or the stream ends: a single Read may return less.
          int decryptedByteCount = cryptoStream.ReadAtLeast( plainTextBytes, plainTextBytes.Length, false );

          memoryStream.Close();
          cryptoStream.Close();

          return Encoding.UTF8.GetString( plainTextBytes, 0, decryptedByteCount );
       }
    }
}
