/*
 * Decrypts the legacy settings files. The cipher blob starts with a 16-byte IV and a 16-byte salt,
 * and the AES key is derived from the password plus that salt. The decrypted stream begins with a
 * 64-bit payload length and a 64-bit tag, which Decrypt checks to catch a wrong password or a
 * damaged file before it copies the payload.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PelbeTec.Migrator
{
    internal static class LegacyCrypto
    {
        private const int BufferSize = 131072;
        private const ulong FileTag = 18158797384510146255uL;

        /// <summary>
        /// Rijndael's default 128-bit block matches the 16-byte IV. The 32-byte key from SHA256
        /// with 1000 iterations must match what encrypted the file, or the tag check or PKCS7
        /// unpadding fails.
        /// </summary>
        private static SymmetricAlgorithm CreateRijndael(string password, byte[] salt)
        {
            PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(password, salt, "SHA256", 1000);
            SymmetricAlgorithm symmetricAlgorithm = Rijndael.Create();
            symmetricAlgorithm.KeySize = 256;
            symmetricAlgorithm.Key = passwordDeriveBytes.GetBytes(32);
            symmetricAlgorithm.Padding = PaddingMode.PKCS7;
            return symmetricAlgorithm;
        }

        public static byte[] Decrypt(byte[] cipher, string password)
        {
            using MemoryStream input = new MemoryStream(cipher);
            using MemoryStream output = new MemoryStream();
            byte[] iv = new byte[16];
            input.Read(iv, 0, 16);
            byte[] salt = new byte[16];
            input.Read(salt, 0, 16);
            SymmetricAlgorithm symmetricAlgorithm = CreateRijndael(password, salt);
            symmetricAlgorithm.IV = iv;
            using (CryptoStream stream = new CryptoStream(input, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                BinaryReader binaryReader = new BinaryReader(stream);
                // The length prefix bounds the copy below, independent of how many padded bytes
                // follow.
                long remaining = binaryReader.ReadInt64();
                if (binaryReader.ReadUInt64() != FileTag)
                    throw new InvalidDataException("File corrupted or wrong password (tag mismatch).");
                byte[] buffer = new byte[BufferSize];
                // Copies in chunks of at most BufferSize; e.g. a length of 300000 reads 131072,
                // 131072, then 37856 bytes.
                while (remaining > 0)
                {
                    int count = (int)Math.Min(remaining, buffer.Length);
                    int read = stream.Read(buffer, 0, count);
                    // If the stream ends early, the loop stops and the shorter output is returned
                    // without an error.
                    if (read <= 0)
                        break;
                    output.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
            return output.ToArray();
        }
    }
}
