// Stand-in for Windows DPAPI (ProtectedData, CurrentUser scope) off Windows: the key is sealed with
// AES-GCM under a random 32-byte per-user secret kept in a file that only its owner can read, and
// the entropy is the associated data, so a blob made with other entropy does not unprotect.
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace PebbleTape.Storage;

[UnsupportedOSPlatform("windows")]
public sealed class LocalRecordingKeyProtector(string secretPath) : IRecordingKeyProtector
{
    public byte[] Protect(byte[] key, byte[] entropy)
    {
        var nonce = RandomNumberGenerator.GetBytes(12); var tag = new byte[16]; var cipher = new byte[key.Length];
        using (var aes = new AesGcm(Secret(), 16)) aes.Encrypt(nonce, key, cipher, tag, entropy);
        return [.. nonce, .. tag, .. cipher];
    }
    public byte[] Unprotect(byte[] protectedKey, byte[] entropy)
    {
        if (protectedKey.Length < 28) throw new CryptographicException("Invalid protected key.");
        var key = new byte[protectedKey.Length - 28];
        using var aes = new AesGcm(Secret(), 16); aes.Decrypt(protectedKey.AsSpan(0, 12), protectedKey.AsSpan(28), protectedKey.AsSpan(12, 16), key, entropy);
        return key;
    }
    private byte[] Secret()
    {
        if (!File.Exists(secretPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(secretPath))!);
            using var stream = new FileStream(secretPath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            stream.Write(RandomNumberGenerator.GetBytes(32));
        }
        return File.ReadAllBytes(secretPath);
    }
}
