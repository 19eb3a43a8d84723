using System.Security.Cryptography;

namespace iolib.Cryptography
{
    /// <summary>
    /// The AES state of the device link: the secret key and default salt the application gives,
    /// the random init data sent to the device, and the key derived from them.
    /// </summary>
    public static class CyvotroAes
    {
        public static byte[] AesKey { get; set; }
        public static byte[] AesSecretData { get; private set; }
        public static byte[] AesDefaultSalt { get; private set; }
        public static byte[] AesInitData { get; private set; }

        public static void Init(byte[] key, byte[] defaultSalt)
        {
            AesSecretData = key;
            AesDefaultSalt = defaultSalt;
            AesInitData = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(AesInitData);
            }
        }
    }
}
