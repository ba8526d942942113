/*
 * Wraps a recording key with Windows DPAPI, tied to the current user account and mixed with
 * caller-supplied entropy.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace PebbleTape.Storage;

[SupportedOSPlatform("windows")]
public sealed class WindowsRecordingKeyProtector : IRecordingKeyProtector
{
    public byte[] Protect(byte[] key, byte[] entropy) => ProtectedData.Protect(key, entropy, DataProtectionScope.CurrentUser);
    /// <summary>
    /// Unprotect needs the same entropy that was used to protect the key.
    /// </summary>
    public byte[] Unprotect(byte[] protectedKey, byte[] entropy) => ProtectedData.Unprotect(protectedKey, entropy, DataProtectionScope.CurrentUser);
}
