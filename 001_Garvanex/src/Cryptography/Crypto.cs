using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Garvanex.Cryptography
{
    /// <summary>
    /// Symmetric encryption of configuration values. Encrypted text is Base64.
    /// </summary>
    public class Crypto
    {
        public enum Action
        {
            Encrypt,
            Decrypt
        }

        /// <summary>
        /// Encrypts or decrypts text with Rijndael (AES-256); key and IV are derived from the key
        /// text, so the same key gives back the same text.
        /// </summary>
        public string Rijndael(string text, Action action, string key)
        {
            using (RijndaelManaged rijndael = new RijndaelManaged())
            {
                rijndael.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
                rijndael.IV = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(key));

                if (action == Action.Encrypt)
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    return Convert.ToBase64String(rijndael.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
                }

                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(rijndael.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
