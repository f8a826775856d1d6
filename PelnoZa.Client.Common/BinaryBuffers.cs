using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace PelnoZa.Client.Common
{
    // BinaryBuffers encrypts a value for storing on disk (see AppSettings.UserBearerToken): the value is written as
    // JSON, then encrypted with AES under a key and IV derived from the password and the salt.
    public static class BinaryBuffers
    {
        /// <summary>
        /// Changing this changes the derived key and IV, so previously stored values no longer
        /// decrypt.
        /// </summary>
        private const int KeyDerivationIterations = 10000;

        public static byte[] Encrypt<T>(T value, string password, string salt)
        {
            using var aes = CreateAes(password, salt);
            var plainBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            return aes.EncryptCbc(plainBytes, aes.IV);
        }

        // Gives back the plain bytes: the value's JSON. Throws CryptographicException when the password or salt differ.
        public static byte[] Decrypt(byte[] encryptedBytes, string password, string salt)
        {
            using var aes = CreateAes(password, salt);
            return aes.DecryptCbc(encryptedBytes, aes.IV);
        }

        private static Aes CreateAes(string password, string salt)
        {
            // 48 PBKDF2-SHA256 bytes: the first 32 are the AES-256 key, the remaining 16 are the
            // IV. The same password and salt always yield the same pair.
            var keyAndIv = Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes(salt), KeyDerivationIterations, HashAlgorithmName.SHA256, 48);
            var aes = Aes.Create();
            aes.Key = keyAndIv[..32];
            aes.IV = keyAndIv[32..];
            return aes;
        }
    }
}
