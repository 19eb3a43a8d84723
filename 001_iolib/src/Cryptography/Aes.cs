/*
 * Derives the link key and encrypts or decrypts data blocks for the device protocol. GenerateKey
 * hashes its four inputs into a 32-byte value, which fits the 256-bit key that Create sets.
 * Encrypt and Decrypt each build a fresh cipher through Create and transform the whole buffer in
 * one call.
 */
using System.Linq;
using System.Security.Cryptography;

namespace iolib.Cryptography
{
    /// <summary>
    /// Key derivation and the block cipher of the device link: AES-256-CBC, PKCS7 padding, a zero
    /// IV.
    /// </summary>
    public static class Aes
    {
        /// <summary>
        /// SHA-256 of the four arrays concatenated in argument order.
        /// </summary>
        public static byte[] GenerateKey(byte[] initData, byte[] secretData, byte[] salt, byte[] defaultSalt)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The argument order is part of the key, so swapping any two arrays gives a
                // different key. Concat throws if any array is null.
                return sha.ComputeHash(initData.Concat(secretData).Concat(salt).Concat(defaultSalt).ToArray());
            }
        }

        public static byte[] Encrypt(byte[] data, byte[] key)
        {
            using (System.Security.Cryptography.Aes aes = Create(key))
            using (ICryptoTransform transform = aes.CreateEncryptor())
            {
                // PKCS7 always pads, so the output is the next multiple of 16 above the input
                // length: 20 bytes give 32, and 16 bytes also give 32.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static byte[] Decrypt(byte[] data, byte[] key)
        {
            using (System.Security.Cryptography.Aes aes = Create(key))
            using (ICryptoTransform transform = aes.CreateDecryptor())
            {
                // Throws CryptographicException when the padding does not check out, such as after
                // a wrong key or input whose length is not a multiple of 16.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private static System.Security.Cryptography.Aes Create(byte[] key)
        {
            System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // The Key setter rejects lengths other than 16, 24 or 32 bytes.
            aes.Key = key;
            // Encrypt and Decrypt both get this same fixed IV, so they agree with each other.
            aes.IV = new byte[16];
            return aes;
        }
    }
}
