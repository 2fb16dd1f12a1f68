/*
 * Adds an integrity check on top of the base cipher. EncryptByte puts the 32-byte SHA-256 hash in
 * front of the plaintext and encrypts both together. DecryptByte decrypts, splits the hash from
 * the content and compares them. The file-copy helpers get this check too, because
 * ReadEncryptedFileReturnDecrypted calls the overridden DecryptByte. Both helpers return false on
 * any exception.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace RaptorLibrary.Encryption
{
    /// <summary>
    /// AES256CBC with a SHA-256 hash of the data encrypted in front of it, so that a wrong password or an altered file is always told.
    /// </summary>
    public class AES256CBC_Hashed : AES256CBC
    {
        private const int HashSize = 32;

        public override byte[] EncryptByte(byte[] data, string password)
        {
            using (SHA256 sha = SHA256.Create())
                return base.EncryptByte(sha.ComputeHash(data).Concat(data).ToArray(), password);
        }

        public override byte[] DecryptByte(byte[] data, string password)
        {
            byte[] decrypted = base.DecryptByte(data, password);
            // When fewer than 32 bytes come back, Skip gives an empty array, and the length test
            // below rejects the data before any hash is compared.
            byte[] content = decrypted.Skip(HashSize).ToArray();
            using (SHA256 sha = SHA256.Create())
                if (decrypted.Length < HashSize || !sha.ComputeHash(content).SequenceEqual(decrypted.Take(HashSize)))
                    throw new CryptographicException("Wrong password or altered data.");
            return content;
        }

        public bool EncryptFileCopy(string source, string target, string password)
        {
            try
            {
                // Both files are read and written whole in memory, and an existing target file is
                // overwritten.
                File.WriteAllBytes(target, EncryptByte(File.ReadAllBytes(source), password));
                return true;
            }
            catch { return false; }
        }

        public bool DecryptFileCopy(string source, string target, string password)
        {
            try
            {
                File.WriteAllBytes(target, ReadEncryptedFileReturnDecrypted(source, password));
                return true;
            }
            catch { return false; }
        }
    }
}
