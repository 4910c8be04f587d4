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
