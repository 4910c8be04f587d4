/*
 * Holds a device's Ed25519 signing key and derives a nine-digit device id from its public key.
 * Create makes a fresh key, and FromPrivateKey rebuilds one from raw private key bytes. Both
 * routes export the raw public key and hash it into the id, so the same key always yields the same
 * id. The instance signs data, checks signatures against its own public key, and owns the key
 * until it is disposed.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using NSec.Cryptography;

namespace Privedor.Core.Crypto;

public sealed class DeviceIdentity : IDisposable
{
    private readonly Key _signingKey;

    public string DeviceId { get; }
    public string DeviceName { get; }
    public byte[] IdentityPublicKey { get; }

    private DeviceIdentity(Key signingKey, string deviceId, string deviceName)
    {
        _signingKey = signingKey;
        DeviceId = deviceId;
        DeviceName = deviceName;
        IdentityPublicKey = signingKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    /// <summary>
    /// Keys cannot be exported unless the caller asks for it. IdentityStore passes exportable: true
    /// because it saves the raw private key through ExportPrivateKey.
    /// </summary>
    public static DeviceIdentity Create(string deviceName, bool exportable = false)
    {
        var parameters = exportable
            ? new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport }
            : default;

        var key = Key.Create(SignatureAlgorithm.Ed25519, parameters);
        var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        return new DeviceIdentity(key, DeriveDeviceId(publicKey), deviceName);
    }

    public static DeviceIdentity FromPrivateKey(ReadOnlySpan<byte> privateKey, string deviceName)
    {
        var key = Key.Import(SignatureAlgorithm.Ed25519, privateKey, KeyBlobFormat.RawPrivateKey);
        var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        return new DeviceIdentity(key, DeriveDeviceId(publicKey), deviceName);
    }

    public byte[] ExportPrivateKey() => _signingKey.Export(KeyBlobFormat.RawPrivateKey);

    public static string DeriveDeviceId(ReadOnlySpan<byte> identityPublicKey)
    {
        var hash = SHA256.HashData(identityPublicKey);
        // Reads the first eight hash bytes as a big-endian number and keeps its last nine decimal
        // digits. A remainder of 42 prints as 000000042.
        var number = BinaryPrimitives.ReadUInt64BigEndian(hash) % 1_000_000_000UL;
        return number.ToString("D9");
    }

    public byte[] Sign(ReadOnlySpan<byte> data) => SignatureAlgorithm.Ed25519.Sign(_signingKey, data);

    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
        => SignatureAlgorithm.Ed25519.Verify(_signingKey.PublicKey, data, signature);

    public void Dispose() => _signingKey.Dispose();
}
