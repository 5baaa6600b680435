using System.Security.Cryptography;
using System.Text;

namespace PelbeTec.Core.Services;

/// <summary>
/// AES-GCM with a key derived (HKDF-SHA256) from a random key file in the given folder and this
/// machine's and user's names, so a copied session file does not open elsewhere. Output:
/// nonce (12 bytes) | tag (16) | cipher text. Unprotect throws CryptographicException for data
/// it did not protect or that was changed.
/// </summary>
public sealed class LocalKeySecretProtector : ISecretProtector
{
    public const string KeyFileName = "session.key";

    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string _keyFile;
    private byte[]? _key;

    public LocalKeySecretProtector(string folder) => _keyFile = Path.Combine(folder, KeyFileName);

    public byte[] Protect(byte[] data)
    {
        var output = new byte[NonceSize + TagSize + data.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(create: true), TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public byte[] Unprotect(byte[] data)
    {
        if (data.Length < NonceSize + TagSize)
            throw new CryptographicException("Protected data is too short.");
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(create: false), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private byte[] Key(bool create)
    {
        if (_key is not null) return _key;
        byte[] secret;
        if (File.Exists(_keyFile))
            secret = File.ReadAllBytes(_keyFile);
        else if (create)
        {
            secret = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(_keyFile)!);
            File.WriteAllBytes(_keyFile, secret);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(_keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        else
            throw new CryptographicException("The key file is missing: " + _keyFile);
        var salt = Encoding.UTF8.GetBytes(Environment.MachineName + "\0" + Environment.UserName);
        return _key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, "PelbeTec session"u8.ToArray());
    }
}
