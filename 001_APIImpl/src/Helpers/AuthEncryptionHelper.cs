/*
 * Protects a user's password in two layers. The password is AES-encrypted under a fresh random
 * 32-byte key, the seed. The seed is then passed through Encryption.I.EncryptByteArray and Base64
 * encoded. EncryptUserPassword returns both pieces as a tuple, seed first and password second.
 * DecryptUserPassword needs the same two strings in the same order and undoes the steps in
 * reverse. The password string is the Base64 IV followed directly by the Base64 ciphertext, with
 * no separator.
 */
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Zentevik.GALNENIA.SpeechExec;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace API.Impl.Helpers
{
    public class AuthEncryptionHelper
    {
        public static Tuple<string, string> EncryptUserPassword(string password)
        {
            Trace.LogEnter("AuthEncryptionHelper", "EncryptUserPassword");
            // The 32 random bytes become the AES-256 key, matching the KeySize set in GetAes.
            byte[] seed = new byte[32];
            Array.Clear(seed, 0, seed.Length);
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(seed);
            }

            string encryptedPassword = encryptValue(password, seed);
            // Item1 is the protected seed and Item2 the IV-prefixed ciphertext; a caller must keep
            // both to decrypt later.
            return new Tuple<string, string>(Convert.ToBase64String(Encryption.I.EncryptByteArray(seed)), encryptedPassword);
        }

        public static string DecryptUserPassword(string encryptedSeed, string encryptedPassword)
        {
            Trace.LogEnter("AuthEncryptionHelper", "DecryptUserPassword");
            //step 1: Decryption of the random seed with the private key coded-into the system
            byte[] seed = System.Convert.FromBase64String(encryptedSeed);
            byte[] decodedSeed = Encryption.I.DecryptByteArray(seed);

            //step 2: Decryption of the encrypted password with the decrypted seed
            return decryptValue(encryptedPassword, decodedSeed);
        }

        private static string encryptValue(string plainText, byte[] encKeySourceBytes)
        {
            Trace.LogEnter("AuthEncryptionHelper", "encryptValue");
            // Each call draws a new 16-byte IV, one AES block, so encrypting the same password
            // twice gives different strings.
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(iv);
            }
            string ivasBase64String = Convert.ToBase64String(iv);
            Console.WriteLine("IV as b64:" + ivasBase64String);

            byte[] encrypted = new byte[] { };
            using (var msEncrypt = new MemoryStream())
            {
                using (var encryptor = createEncCipherWithIV(encKeySourceBytes, iv))
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Convert string to bytes and write to the crypto stream
                        byte[] toEncrypt = Encoding.UTF8.GetBytes(plainText);
                        csEncrypt.Write(toEncrypt, 0, toEncrypt.Length);
                        // FlushFinalBlock writes the PKCS7-padded last block: a 5-byte UTF-8
                        // password yields 16 bytes of ciphertext, and a 16-byte one yields 32.
                        csEncrypt.FlushFinalBlock();
                    }
                }
                encrypted = msEncrypt.ToArray();
            }
            // Sixteen IV bytes always encode to 24 Base64 characters ending in "==", and
            // decryptValue relies on that to split the string; a 5-byte password gives 24 + 24 =
            // 48 characters.
            return ivasBase64String + Convert.ToBase64String(encrypted);
        }

        private static string decryptValue(string secretString, byte[] decryptKeySourceBytes)
        {
            Trace.LogEnter("AuthEncryptionHelper", "decryptValue");
            // A string shorter than 24 characters makes Substring throw
            // ArgumentOutOfRangeException.
            string ivasBase64String = secretString.Substring(0, 24); //IV is b64 encoded string with length of 24 char -max 16 byte is 24 char with base 64!
            string encryptedData = secretString.Substring(24);
            if (secretString != ivasBase64String + encryptedData)
            {
                throw new ApplicationException("decryptValue");
            }
            byte[] iv = Convert.FromBase64String(ivasBase64String);
            byte[] encrypted = Convert.FromBase64String(encryptedData);

            string clearTextValue;
            using (var msDecrypt = new MemoryStream())
            {
                using (var decryptor = createDecrCipherWithIV(decryptKeySourceBytes, iv))
                {
                    // Decryption also uses a write-mode CryptoStream: ciphertext goes in and
                    // plaintext collects in msDecrypt. A wrong seed or altered data usually
                    // surfaces as a CryptographicException from FlushFinalBlock.
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
                    {
                        csDecrypt.Write(encrypted, 0, encrypted.Length);
                        csDecrypt.FlushFinalBlock();
                    }
                }
                // ToArray still works after the CryptoStream has closed the MemoryStream, and
                // UnicodeEncoding.UTF8 is the same UTF-8 encoding used to encrypt.
                clearTextValue = UnicodeEncoding.UTF8.GetString(msDecrypt.ToArray());
            }
            return clearTextValue;
        }


        private static ICryptoTransform createEncCipherWithIV(byte[] key, byte[] iv)
        {
            Trace.LogEnter("AuthEncryptionHelper", "createEncCipherWithIV");
            return GetAes().CreateEncryptor(key, iv);
        }

        private static ICryptoTransform createDecrCipherWithIV(byte[] key, byte[] iv)
        {
            Trace.LogEnter("AuthEncryptionHelper", "createDecrCipherWithIV");
            return GetAes().CreateDecryptor(key, iv);

        }

        private static RijndaelManaged GetAes()
        {
            Trace.LogEnter("AuthEncryptionHelper", "GetAes");
            // RijndaelManaged with a 128-bit block is AES. CBC needs the 16-byte IV that callers
            // supply, and the key passed to CreateEncryptor or CreateDecryptor must be 32 bytes to
            // match KeySize.
            return new RijndaelManaged
            {
                KeySize = 256,
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
        }
    }
}
