/*
 * Keeps one device identity across runs in a single key file. LoadOrCreate rebuilds the identity
 * from the file. If the file is missing, or reading or importing it throws, it makes a new
 * exportable key and overwrites the file. On Windows the key bytes are wrapped with DPAPI, tied to
 * the current user; elsewhere they are written raw.
 */
using System.Security.Cryptography;

namespace Privedor.Core.Crypto;

public static class IdentityStore
{
    public static DeviceIdentity LoadOrCreate(string filePath, string deviceName)
    {
        if (File.Exists(filePath))
        {
            try
            {
                var protectedKey = File.ReadAllBytes(filePath);
                // Unprotect must mirror Protect. A file written on another platform or by another
                // Windows user fails here and falls through to a new identity, which gives the
                // device a new id.
                return DeviceIdentity.FromPrivateKey(Unprotect(protectedKey), deviceName);
            }
            catch
            {
                // Corrupted file, regenerate identity.
            }
        }

        var identity = DeviceIdentity.Create(deviceName, exportable: true);
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // Off Windows the key is stored as is, so the file is made readable by its owner alone, as
        // an SSH key is, before the key is written to it.
        if (!OperatingSystem.IsWindows())
        {
            File.Create(filePath).Dispose();
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        File.WriteAllBytes(filePath, Protect(identity.ExportPrivateKey()));
        return identity;
    }

    private static byte[] Protect(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            return data;
        }
        return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    }

    private static byte[] Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            return data;
        }
        return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }
}
