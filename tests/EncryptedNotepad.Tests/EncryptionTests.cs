/*
 * Tests drive RaptorLibrary's AES256CBC and AES256CBC_Hashed the way the app uses them: byte round
 * trips, refusal of altered data, a fixed-salt default password file and encrypted zip packages.
 * xUnit builds a new class instance for each test, so each test gets its own temporary folder,
 * which Dispose deletes along with everything written into it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using RaptorLibrary.Encryption;
using Xunit;

namespace EncryptedNotepad.Tests
{
    public class EncryptionTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // MainWindow: Save writes EncryptByte's bytes to the .enc file, Open reads them with the password typed in PasswordDialog
        [Fact]
        public void EncDocumentOpensWithItsPasswordOnly()
        {
            string path = Path.Combine(dir, "note.enc");
            byte[] rtf = Encoding.UTF8.GetBytes(@"{\rtf1 secret note}");
            File.WriteAllBytes(path, new AES256CBC_Hashed().EncryptByte(rtf, "pass"));

            Assert.Equal(rtf, new AES256CBC_Hashed().ReadEncryptedFileReturnDecrypted(path, "pass"));
            // A wrong password must make the read throw; ThrowsAny accepts any exception type, so
            // the test does not fix which one.
            Assert.ThrowsAny<Exception>(() => new AES256CBC_Hashed().ReadEncryptedFileReturnDecrypted(path, "wrong"));
        }

        // An altered first block leaves the padding intact: only the stored hash can tell
        [Fact]
        public void AlteredEncFileIsRefusedThoughItsPaddingHolds()
        {
            string path = Path.Combine(dir, "note.enc");
            byte[] bytes = new AES256CBC_Hashed().EncryptByte(new byte[100], "pass");
            // Flips the lowest bit of byte 16, far from the end of an output that holds 100
            // plaintext bytes.
            bytes[16] ^= 1;
            File.WriteAllBytes(path, bytes);

            Assert.ThrowsAny<Exception>(() => new AES256CBC_Hashed().ReadEncryptedFileReturnDecrypted(path, "pass"));
        }

        // PasswordDialog: "Set default password" saves .backup.enf, "Use default" reads it (autoSalt off, zero salt, the dialog's key)
        [Fact]
        public void DefaultPasswordReadsBackWithTheZeroSaltOnly()
        {
            const string key = "DEFAULT_PASSWORD_KEY_PLACEHOLDER";
            string path = Path.Combine(dir, ".backup.enf");
            // Turns a CryptographicException into null, so a salt mismatch becomes a failed
            // comparison; any other exception still fails the test.
            string ReadAsUseDefault()
            {
                try { return Encoding.UTF8.GetString(new AES256CBC { autoSalt = false, saltBytes = new byte[8] }.ReadEncryptedFileReturnDecrypted(path, key)); }
                catch (CryptographicException) { return null; }
            }

            // Writing and reading use the same fixed salt, so both sides derive the same key and
            // the text reads back.
            File.WriteAllBytes(path, new AES256CBC { autoSalt = false, saltBytes = new byte[8] }.EncryptByte(Encoding.UTF8.GetBytes("my default"), key));
            Assert.Equal("my default", ReadAsUseDefault());

            // Written with a different salt, the zero-salt read either throws (null) or yields
            // other bytes; NotEqual covers both outcomes.
            File.WriteAllBytes(path, new AES256CBC { autoSalt = false, saltBytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } }.EncryptByte(Encoding.UTF8.GetBytes("my default"), key));
            Assert.NotEqual("my default", ReadAsUseDefault());
        }

        // PackageManager: Save ENA zips the temp folder and encrypts the zip; Open ENA decrypts it and unpacks it into a temp folder
        [Fact]
        public void EnaSavedAndOpenedGivesBackTheSameFiles()
        {
            string folder = Path.Combine(dir, "file"), zip = Path.Combine(dir, "new-enc-file.zip"), ena = Path.Combine(dir, "saved.ena");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "hello");
            // The zip holds the folder's contents, so the entry is sub/a.txt with no "file"
            // prefix.
            ZipFile.CreateFromDirectory(folder, zip);
            AES256CBC_Hashed enc = new AES256CBC_Hashed();
            Assert.True(enc.EncryptFileCopy(zip, ena, "pw"));

            string opened = Directory.CreateDirectory(Path.Combine(dir, "opened")).FullName, openedZip = Path.Combine(opened, "file.zip");
            // A failed decryption returns false and must leave no output file behind.
            Assert.False(enc.DecryptFileCopy(ena, openedZip, "wrong"));
            Assert.False(File.Exists(openedZip));
            Assert.True(enc.DecryptFileCopy(ena, openedZip, "pw"));
            ZipFile.ExtractToDirectory(openedZip, Path.Combine(opened, "file"));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(opened, "file", "sub", "a.txt")));

            // A missing source file gives false instead of an exception.
            Assert.False(enc.EncryptFileCopy(Path.Combine(dir, "missing.zip"), ena, "pw"));
        }
    }
}
