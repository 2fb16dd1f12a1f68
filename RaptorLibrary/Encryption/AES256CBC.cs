/*
 * Encrypts and decrypts byte arrays with AES, building a fresh cipher in CreateAes on every call
 * from the password and a salt. The same password and salt always give the same key and IV.
 * EncryptByte and DecryptByte must use the same autoSalt setting, and the same saltBytes when
 * autoSalt is false. ReadEncryptedFileReturnDecrypted reads the whole file and passes it to the
 * virtual DecryptByte.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace RaptorLibrary.Encryption
{
    /// <summary>
    /// AES-256 in CBC mode; key and IV are derived from the password and the salt (PBKDF2).
    /// With autoSalt a new random salt is stored in front of the encrypted data, else saltBytes is used and not stored.
    /// </summary>
    public class AES256CBC
    {
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        public bool autoSalt = true;
        public byte[] saltBytes = new byte[SaltSize];

        public virtual byte[] EncryptByte(byte[] data, string password)
        {
            byte[] salt = saltBytes;
            if (autoSalt)
            {
                salt = new byte[SaltSize];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            }
            using (Aes aes = CreateAes(password, salt))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                // With autoSalt, the output is 16 salt bytes and then the ciphertext; for example,
                // 20 data bytes pad to 32 ciphertext bytes, giving 48 in all.
                return autoSalt ? salt.Concat(encrypted).ToArray() : encrypted;
            }
        }

        public virtual byte[] DecryptByte(byte[] data, string password)
        {
            // This mirrors EncryptByte's layout, treating the first 16 bytes as the salt and
            // decrypting only what follows them.
            byte[] salt = autoSalt ? data.Take(SaltSize).ToArray() : saltBytes;
            int start = autoSalt ? SaltSize : 0;
            using (Aes aes = CreateAes(password, salt))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
                return decryptor.TransformFinalBlock(data, start, data.Length - start);
        }

        public byte[] ReadEncryptedFileReturnDecrypted(string path, string password)
        {
            return DecryptByte(File.ReadAllBytes(path), password);
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations))
            {
                Aes aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // Both values come from one PBKDF2 stream: the first 32 bytes become the key and
                // the next 16 the IV, so swapping these calls changes both.
                aes.Key = pbkdf2.GetBytes(32);
                aes.IV = pbkdf2.GetBytes(16);
                return aes;
            }
        }
    }
}
