/*
 * Encrypts strings with AES under a key derived from a secret string and returns Base64 text. The
 * constructor fixes the key once, and each Encrypt call builds a fresh Aes instance from it.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenbeVo.Desktop.Services
{
    public class AesEncryptionDecryption
    {
        private readonly byte[] _key;
        /// <summary>
        /// The key is the first 16 bytes of the SHA-1 hash of the UTF-8 secret, a 128-bit AES key,
        /// so the same secret always yields the same key.
        /// </summary>
        public AesEncryptionDecryption(string secretKey)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(secretKey);
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hashedKey = sha1.ComputeHash(inputBytes);
                _key = new byte[16];
                Array.Copy(hashedKey, _key, 16);
            }
        }
        public string Encrypt(string strToEncrypt)
        {
            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = _key;
                    // ECB mode takes no IV, so the IV argument below has no effect, and equal
                    // plaintext under one key gives equal ciphertext.
                    aesAlg.Mode = CipherMode.ECB;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(strToEncrypt);
                        // PKCS7 padding rounds the output up to whole 16-byte blocks: 5 input
                        // bytes give 16, and 16 give 32.
                        byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                        return Convert.ToBase64String(encryptedBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null input string, is written to the console and
                // returned to the caller as null instead of thrown.
                Console.WriteLine("Error while encrypting: " + ex.Message);
                return null;
            }
        }
    }
}
