/*
 * Provides a text hash and two pairs of symmetric encrypt/decrypt helpers that turn text into
 * Base64 and back. The static pair uses Rijndael with a 128-bit block and a 256-bit key derived
 * from fixed strings, plus a fixed IV, so Decrypt reverses only what Encrypt produced. The
 * instance pair uses DES with its own fixed key and IV, so Decrypt2 reverses only Encrypt2's
 * output.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace IxleDex.Service {
    public class Encryption {
        private static readonly string PasswordHash = "<PASSWORD_HASH>";
        private static readonly string SaltKey = "<SALT_KEY>";
        private static readonly string VIKey = "<VI_KEY_16_BYTE>";

        /// <summary>
        /// Hashes the ASCII bytes of the input and returns 128 lowercase hex characters, two per
        /// digest byte. ASCII encoding writes non-ASCII characters as '?', so inputs that differ
        /// only in such characters hash the same. A null input throws.
        /// </summary>
        public static string hashSHA512(string unhashedValue) {
            
            System.Security.Cryptography.SHA512 sha512Hash = new System.Security.Cryptography.SHA512Managed();
            byte[] bytes = sha512Hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(unhashedValue));
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int i = 0; i < bytes.Length; i++) {
                builder.AppendFormat("{0:x2}", bytes[i]);
            }
            return builder.ToString();
        }

        public static string Encrypt(string plainText) {
            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            // Rfc2898DeriveBytes (PBKDF2 with its default iteration count) turns the fixed
            // password and salt into 32 bytes, and Decrypt repeats the same derivation to get the
            // same key.
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            // Zero padding fills the last 16-byte block with zero bytes; for example, a 5-byte
            // input becomes one 16-byte block, which is 24 Base64 characters, and an input that is
            // already a multiple of 16 gets no extra block.
            symmetricKey.Padding = PaddingMode.Zeros;
            // The IV is the ASCII bytes of VIKey, which must come to 16 bytes to match the block
            // size or CreateEncryptor throws.
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            byte[] cipherTextBytes;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // Read after FlushFinalBlock, so the padded last block is included.
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }

        public static string Decrypt(string encryptedText) {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, System.Text.Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            // The cipher removes no padding here; the TrimEnd below strips the zero bytes Encrypt
            // added, along with any NUL characters the original text ended with.
            symmetricKey.Padding = PaddingMode.None;
            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Plaintext is never longer than the ciphertext, so a buffer of that length holds it.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }

        /// <summary>
        /// DES in the provider's default CBC mode with PKCS7 padding. The key is the UTF-8 bytes of
        /// the first 8 characters of strKey, which needs at least 8 characters that encode to
        /// exactly 8 bytes.
        /// </summary>
        public string Encrypt2(string str) {
            string strKey = "<DES_KEY_PLACEHOLDER>";
            byte[] key = new byte[0];
            byte[] IV = new byte[] { 0x12, 0x34, 0x56, 120, 0x90, 0xab, 0xcd, 0xef };
            key = Encoding.UTF8.GetBytes(strKey.Substring(0, 8));
            var des = new DESCryptoServiceProvider();
            byte[] inputByteArray = Encoding.UTF8.GetBytes(str);
            var ms = new MemoryStream();
            var cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            return Convert.ToBase64String(ms.ToArray());
        }

        public string Decrypt2(string str) {
            // URL form decoding turns a Base64 '+' into a space, so spaces are changed back to '+'
            // before decoding.
            str = str.Replace(" ", "+");
            string strKey = "<DES_KEY_PLACEHOLDER>";
            byte[] key = new byte[0];
            byte[] IV = new byte[] { 0x12, 0x34, 0x56, 120, 0x90, 0xab, 0xcd, 0xef };
            byte[] inputByteArray = new byte[str.Length];
            key = Encoding.UTF8.GetBytes(strKey.Substring(0, 8));
            var des = new DESCryptoServiceProvider();
            inputByteArray = Convert.FromBase64String(str.Replace(" ", "+"));
            var ms = new MemoryStream();
            var cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            Encoding encoding = Encoding.UTF8;
            return encoding.GetString(ms.ToArray());
        }
    }
}
