/*
 * Encrypts and decrypts text with AES-256 in CBC mode. The passphrase's UTF-8 bytes are hashed
 * with SHA-256 and fed with the _salt bytes into Rfc2898DeriveBytes for 1000 iterations, which
 * yields both key and IV. DecryptText and EncryptText handle the Base64 and UTF-8 conversions and
 * turn errors into an empty result. AES_Encrypt and AES_Decrypt do the byte work with identical
 * key setup, so text encrypted by one decrypts with the other under the same password and salt.
 * The configuration loader calls DecryptText with the public password field to read activation
 * keys.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace MetaCleanForExchange
{
    public class GeneralTools
    {
        /// <summary>
        /// Read as ASCII for key derivation; changing it changes every derived key, so text
        /// encrypted before the change no longer decrypts.
        /// </summary>
        private string _salt = "SALT_PLACEHOLDER";   //Custommize for each client
        /// <summary>
        /// Callers pass this as the password argument; changing it likewise invalidates existing
        /// ciphertext.
        /// </summary>
        public string password = "PASSWORD_PLACEHOLDER";       //Custommize for each client
        public bool isTrial = true;

        /// <summary>
        /// Decrypt text using a custom password
        /// </summary>
        /// <param name="input"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public string DecryptText(string input, string password)
        {
            string outString = "";
            try
            {
                byte[] decryptedBytes = Convert.FromBase64String(input);
                byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
                // SHA-256 turns a password of any length into 32 bytes before key derivation.
                passwordBytes = SHA256.Create().ComputeHash(passwordBytes);
                byte[] bytesDecrypted = AES_Decrypt(decryptedBytes, passwordBytes);

                outString = Encoding.UTF8.GetString(bytesDecrypted);
            }
            catch (Exception e)
            {
                MetaClean.Messaging.Attachments.MyGlobals.WriteLog("Error al validar el codigo de activacion :::: Excepcion ::::" + e.Message, true); ;
            }
            return outString;
        }

        /// <summary>
        /// Encrypt text with a custom password
        /// </summary>
        /// <param name="input"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public string EncryptText(string input, string password)
        {
            string outString = "";
            try
            {
                byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(input);
                byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
                passwordBytes = SHA256.Create().ComputeHash(passwordBytes);
                outString = Convert.ToBase64String(AES_Encrypt(bytesToBeEncrypted, passwordBytes));
            }
            catch (Exception ex)
            {
                MetaClean.Messaging.Attachments.MyGlobals.WriteLog("Error al validar su licencia :::: " + ex.Message, true); ;
            }
            return outString;
        }

        /// <summary>
        /// Internal encryption engine
        /// </summary>
        /// <param name="bytesToBeEncrypted"></param>
        /// <param name="passwordBytes"></param>
        /// <returns></returns>
        public byte[] AES_Encrypt(byte[] bytesToBeEncrypted, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            // The salt bytes must be at least 8 bytes.
            byte[] saltBytes = Encoding.ASCII.GetBytes(this._salt);

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    // One generator yields 32 key bytes and then the next 16 as IV, so AES_Decrypt
                    // must request them in the same order.
                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Closing the CryptoStream writes the final padded block, so ms.ToArray
                        // must come after it.
                        cs.Close();
                    }
                    encryptedBytes = ms.ToArray();
                }
            }

            return encryptedBytes;
        }

        /// <summary>
        /// Internal decryption engine
        /// </summary>
        /// <param name="bytesToBeDecrypted"></param>
        /// <param name="passwordBytes"></param>
        /// <returns></returns>
        public byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;

            // The salt bytes must be at least 8 bytes.
            byte[] saltBytes = Encoding.ASCII.GetBytes(this._salt);

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        // Closing flushes the last block and strips the padding; a wrong key or
                        // damaged input usually throws here.
                        cs.Close();
                    }
                    decryptedBytes = ms.ToArray();
                }
            }

            return decryptedBytes;
        }
    }
}
