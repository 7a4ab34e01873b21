/*
 * Encrypts and decrypts ASCII passwords with Triple DES in ECB mode, using the MD5 hash of a key
 * string from StringDecoder.Decode as the cipher key. Ciphertext travels as Base64:
 * EncryptPassword returns it, and decryptPassword expects it. When decryption raises a
 * CryptographicException, decryptPassword returns its initial Decode value instead of plaintext.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SyvoNia {
    public class SoltazoEncryption {
        private static string EncryptPassword(string pwd) {
            string encryptedpwd;
            string encryptionKey = StringDecoder.Decode("");
            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider hashMD5 = new MD5CryptoServiceProvider();
            // MD5 yields 16 bytes, which Triple DES accepts as a two-part key.
            byte[] keyval = hashMD5.ComputeHash(Encoding.ASCII.GetBytes(encryptionKey));
            hashMD5 = null;
            DES.Key = keyval;
            DES.Mode = CipherMode.ECB;
            byte[] buffer = Encoding.ASCII.GetBytes(pwd);
            // TransformFinalBlock pads the final block with the default PKCS7 padding, so a
            // 5-character password becomes one 8-byte block and 12 Base64 characters.
            encryptedpwd = Convert.ToBase64String(DES.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length));
            buffer = Convert.FromBase64String(encryptedpwd);
            DES = null;
            return encryptedpwd;
        }
        public static string decryptPassword(string pwd) {
            string decryptedpwd = StringDecoder.Decode("");
            string encryptionKey = StringDecoder.Decode("");
            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider hashMD5 = new MD5CryptoServiceProvider();
            try {
                byte[] keyval = hashMD5.ComputeHash(Encoding.ASCII.GetBytes(encryptionKey));
                DES.Key = keyval;
                DES.Mode = CipherMode.ECB;
                // Malformed Base64 raises a FormatException here, which the catch below does not
                // handle.
                byte[] buffer = Convert.FromBase64String(pwd);
                // The key derivation and mode must match EncryptPassword; otherwise the padding
                // check fails and the caught exception leaves the initial value in place.
                decryptedpwd = Encoding.ASCII.GetString(DES.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length));
                DES = null;
            } catch (System.Security.Cryptography.CryptographicException) {
            }
            return decryptedpwd;
        }
        public SoltazoEncryption() {
        }
    }
}
