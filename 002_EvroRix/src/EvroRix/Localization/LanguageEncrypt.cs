using System.Security.Cryptography;
using System.Text;

namespace EvroRix.Localization
{
    /// <summary>
    /// Encryption of stored languages: AES-256-CBC with the SHA-256 of the salt as key, zero IV,
    /// PKCS7 padding. The application uses the device serial as salt.
    /// </summary>
    public static class LanguageEncrypt
    {
        public static string EncryptionSalt { get; set; }

        public static byte[] Encrypt(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (Aes aes = Create())
            using (ICryptoTransform transform = aes.CreateEncryptor())
            {
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static string Decrypt(byte[] data)
        {
            using (Aes aes = Create())
            using (ICryptoTransform transform = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes Create()
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(EncryptionSalt));
            }
            aes.IV = new byte[16];
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
