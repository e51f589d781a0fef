/*
 * Encrypts a string in two layers and reverses them to decrypt. EncryptString reverses the key's
 * characters, DES-encrypts with that key, then AES-encrypts the resulting Base64 text with a key
 * derived from the same reversed key, and returns Base64. DecryptString undoes the layers in the
 * opposite order, so both calls must receive the same key.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Tools
{
    [ComVisible(true)]
    [Guid("9D0B5092-B617-4BE9-8737-147069C23806")]
    [ClassInterface(ClassInterfaceType.None)]
    public class EncryptionTool: IEncryptionTool
    {
        /// <summary>
        /// Salt for the PBKDF2 key derivation; together with the IV below, changing it makes
        /// previously encrypted text undecryptable.
        /// </summary>
        private readonly string SaltKey = "SALT_PLACEHOLDER";
        private readonly string IVKey = "IV_PLACEHOLDER16";

        [DispId(1)]
        public string EncryptString(string plainText, string key)
        {
            // For example, key "12345678" becomes "87654321", and that reversed value is what both
            // layers use.
            string newKey = new string(key.Reverse().ToArray());
            var desEncryptedText = DESEncrypt(plainText, newKey);
            return AESEncrypt(desEncryptedText, newKey);
        }

        [DispId(2)]
        public string DecryptString(string encryptedText, string key)
        {
            string newKey = new string(key.Reverse().ToArray());
            var aesDecryptedText = AESDecrypt(encryptedText, newKey);
            return DESDecrypt(aesDecryptedText, newKey);
        }

        private string AESEncrypt(string plainText, string newKey)
        {
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            // Rfc2898DeriveBytes yields 32 bytes, so the cipher runs as AES-256; the IV string
            // must encode to 16 bytes to match the 128-bit block size.
            var keyBytes = new Rfc2898DeriveBytes(newKey, System.Text.Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            // Zero padding fills the last block with 0x00 bytes, which AESDecrypt strips after
            // decrypting with no padding.
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes, System.Text.Encoding.ASCII.GetBytes(IVKey));

            byte[] cipherTextBytes;

            using (var memoryStream = new System.IO.MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // The array is taken after FlushFinalBlock so that the padded last block is
                    // included.
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }

        private string AESDecrypt(string encryptedText, string newKey)
        {
            var cipherTextBytes = Convert.FromBase64String(encryptedText);
            var keyBytes = new Rfc2898DeriveBytes(newKey, System.Text.Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };
            var decryptor = symmetricKey.CreateDecryptor(keyBytes, System.Text.Encoding.ASCII.GetBytes(IVKey));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            var plainTextBytes = new byte[cipherTextBytes.Length];
            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            // Trailing NULs are removed to undo the zero padding; the inner DES text is Base64, so
            // it never ends in a NUL itself.
            return System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }

        private string DESEncrypt(string originalString, string key)
        {
            // The ASCII key bytes serve as both DES key and IV, so the reversed key must be
            // exactly 8 ASCII characters or CreateEncryptor throws.
            byte[] bytes = Encoding.ASCII.GetBytes(key);
            // Null or empty input throws, so EncryptString cannot encrypt an empty string.
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(bytes, bytes), CryptoStreamMode.Write);
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            writer.Flush();
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            // GetBuffer can be longer than the written data, so only Length bytes are encoded.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }

        private string DESDecrypt(string cryptedString, string key)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(key);
            if (String.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException
                   ("The string which needs to be decrypted can not be null.");
            }
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(bytes, bytes), CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(cryptoStream);
            return reader.ReadToEnd();
        }
    }
}
