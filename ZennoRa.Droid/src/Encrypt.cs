/*
 * Turns text into a Base64 string and back, keyed by a password. Each encryption draws a new salt
 * and IV, so the same text and password give a different string every time. Decryption reads the
 * salt and IV back from the front of the data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZennoRa.Droid
{
    /// <summary>
    /// Password-keyed symmetric encryption for FileHelper.EncryptString/DecryptString: AES with a
    /// key derived from the password and a random salt; the text form is Base64 of salt, IV and
    /// cipher text. DecryptString needs the password EncryptString was given.
    /// </summary>
    public static class Encrypt
    {
        const int SaltSize = 16;
        const int Iterations = 10000;

        public static string EncryptString(string value, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            using (Aes aes = Aes.Create())
            {
                // PBKDF2 with SHA-256 and 10000 rounds yields 32 bytes, which is an AES-256 key; a
                // null password counts as empty.
                aes.Key = Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, Iterations, HashAlgorithmName.SHA256, 32);
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] cipher = aes.EncryptCbc(plain, aes.IV);
                using (var output = new MemoryStream())
                {
                    output.Write(salt, 0, salt.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    output.Write(cipher, 0, cipher.Length);
                    // The layout is 16 salt bytes, then 16 IV bytes, then the cipher text padded
                    // to whole blocks: "abc" gives 16 cipher bytes, 48 bytes in all and 64 Base64
                    // characters.
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public static string DecryptString(string value, string password)
        {
            byte[] data = Convert.FromBase64String(value);
            using (Aes aes = Aes.Create())
            {
                // The IV length is the block size, 128 bits or 16 bytes, which matches what
                // EncryptString wrote after the salt.
                int ivSize = aes.BlockSize / 8;
                byte[] salt = new byte[SaltSize];
                byte[] iv = new byte[ivSize];
                Array.Copy(data, 0, salt, 0, SaltSize);
                Array.Copy(data, SaltSize, iv, 0, ivSize);
                aes.Key = Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, Iterations, HashAlgorithmName.SHA256, 32);
                byte[] plain = aes.DecryptCbc(new ReadOnlySpan<byte>(data, SaltSize + ivSize, data.Length - SaltSize - ivSize), iv);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
