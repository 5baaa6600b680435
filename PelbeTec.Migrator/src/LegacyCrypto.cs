using System;
using System.IO;
using System.Security.Cryptography;

namespace PelbeTec.Migrator
{
    internal static class LegacyCrypto
    {
        private const int BufferSize = 131072;
        private const ulong FcTag = 18158797384510146255uL;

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
            using MemoryStream memoryStream = new MemoryStream(cipher);
            using MemoryStream memoryStream2 = new MemoryStream();
            byte[] array = new byte[16];
            memoryStream.Read(array, 0, 16);
            byte[] array2 = new byte[16];
            memoryStream.Read(array2, 0, 16);
            SymmetricAlgorithm symmetricAlgorithm = CreateRijndael(password, array2);
            symmetricAlgorithm.IV = array;
            using (CryptoStream stream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                BinaryReader binaryReader = new BinaryReader(stream);
                long num = binaryReader.ReadInt64();
                if (binaryReader.ReadUInt64() != FcTag)
                    throw new InvalidDataException("File corrupted or wrong password (tag mismatch).");
                long num2 = num;
                byte[] buffer = new byte[BufferSize];
                while (num2 > 0)
                {
                    int num3 = (int)Math.Min(num2, buffer.Length);
                    int num4 = stream.Read(buffer, 0, num3);
                    if (num4 <= 0)
                        break;
                    memoryStream2.Write(buffer, 0, num4);
                    num2 -= num4;
                }
            }
            return memoryStream2.ToArray();
        }
    }
}
