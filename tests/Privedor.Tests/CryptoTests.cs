/*
 * Checks the cryptographic building blocks one at a time: device identities kept on disk, password
 * hashing, the encrypted session over a loopback TCP pair, the lower-level handshake objects with
 * their replay and forgery checks, and the frame wire format. Each test makes its own keys, files
 * and sockets, so the tests share no state. The session tests get their connected sockets from
 * Loopback and start both ends of a handshake before awaiting either one.
 */
using Privedor.Core.Crypto;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;

namespace Privedor.Tests;

public class CryptoTests
{
    [Fact]
    public void Identity_is_created_saved_and_reloaded_with_the_same_id()
    {
        // A fresh random directory that does not exist yet, so the first call below finds no key
        // file and the second call finds the one the first wrote.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "identity.key");
        using var first = IdentityStore.LoadOrCreate(path, "pc");
        using var again = IdentityStore.LoadOrCreate(path, "pc");
        // The device id is exactly nine decimal digits and comes only from the public key, so
        // reloading the same key file gives the same id.
        Assert.Matches("^[0-9]{9}$", first.DeviceId);
        Assert.Equal(first.DeviceId, again.DeviceId);
        Assert.Equal(DeviceIdentity.DeriveDeviceId(first.IdentityPublicKey), first.DeviceId);
        // The private key file is its owner's alone.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        // The signature is made by the reloaded instance and checked by the first one, which shows
        // both hold the same key pair.
        var signature = again.Sign("hola"u8);
        Assert.True(first.Verify("hola"u8, signature));
        Assert.False(first.Verify("adios"u8, signature));

        // Three bytes cannot be a valid key file, so the next load replaces it with a new identity
        // rather than throwing.
        File.WriteAllBytes(path, [1, 2, 3]);
        using var regenerated = IdentityStore.LoadOrCreate(path, "pc");
        Assert.NotEqual(first.DeviceId, regenerated.DeviceId);
    }

    [Fact]
    public void Argon2id_hash_verifies_only_the_same_password_and_salt()
    {
        var salt = PasswordHasher.GenerateSalt();
        var hash = PasswordHasher.HashPassword("secreto", salt);
        // The hash length is fixed whatever the password, and Verify only succeeds when both the
        // password and the salt match; changing the case of one letter or the salt makes it fail.
        Assert.Equal(PasswordHasher.DefaultHashSize, hash.Length);
        Assert.True(PasswordHasher.Verify("secreto", salt, hash));
        Assert.False(PasswordHasher.Verify("Secreto", salt, hash));
        Assert.False(PasswordHasher.Verify("secreto", PasswordHasher.GenerateSalt(), hash));
    }

    [Fact]
    public async Task Secure_session_carries_messages_both_ways()
    {
        // SecureSession.EstablishAsync is given the client's name, which the host learns during
        // the handshake and exposes as Peer.PeerDeviceName.
        var (client, host) = await Loopback.SessionPairAsync(DeviceIdentity.Create("alice"));
        Assert.Equal("alice", host.Peer.PeerDeviceName);
        await client.SendAsync(MessageType.Chat, [1, 2, 3]);
        // Stream id 2 is set only on the host's message, which checks that a non-default stream id
        // still reaches the other side.
        await host.SendAsync(MessageType.Ping, [9], streamId: 2);
        var (type, payload) = await host.ReceiveAsync();
        Assert.Equal(MessageType.Chat, type);
        Assert.Equal([1, 2, 3], payload);
        (type, payload) = await client.ReceiveAsync();
        Assert.Equal(MessageType.Ping, type);
        Assert.Equal([9], payload);
    }

    [Fact]
    public async Task Wrong_password_ends_the_handshake()
    {
        var (a, b) = await Loopback.StreamPairAsync();
        // Both handshakes start before either is awaited, because each side blocks on the other's
        // messages; the two passwords differ.
        var client = SecureSession.EstablishAsync(a, DeviceIdentity.Create("c"), true, "uno");
        var host = SecureSession.EstablishAsync(b, DeviceIdentity.Create("h"), false, "dos");
        await Assert.ThrowsAsync<ProtocolException>(() => client);
        // The host waits for the client's confirmation until the client drops the stream.
        a.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => host);
    }

    [Fact]
    public async Task Handshake_pair_decrypts_once_in_order_and_rejects_forgery()
    {
        var (a, b) = await Loopback.StreamPairAsync();
        var (initiator, responder) = await PeerHandshake.CompleteAsync(
            DeviceIdentity.Create("c"), a, DeviceIdentity.Create("h"), b, "pw");
        Assert.True(initiator.HandshakeComplete && responder.HandshakeComplete);
        // The initiator's media send key must equal the responder's media receive key, otherwise
        // media encrypted by one side could not be opened by the other.
        Assert.Equal(initiator.MediaSendKey, responder.MediaRecvKey);

        var first = initiator.Encrypt(MessageType.Input, [1]);
        var second = initiator.Encrypt(MessageType.Input, [2]);
        // Decrypting out of order: the later message is accepted first, and then the earlier one
        // is refused as stale and the same message as a replay.
        Assert.True(responder.TryDecrypt(second, out _, out var data));
        Assert.Equal([2], data);
        Assert.False(responder.TryDecrypt(first, out _, out _));
        Assert.False(responder.TryDecrypt(second, out _, out _));

        var third = initiator.Encrypt(MessageType.Input, [3]);
        // Flipping one bit of the payload must make authentication fail, so TryDecrypt returns
        // false.
        third.Payload[0] ^= 1;
        Assert.False(responder.TryDecrypt(third, out _, out _));
        // A second key exchange after the handshake has finished is refused with an exception
        // instead of being silently accepted.
        Assert.Throws<ProtocolException>(() => responder.ProcessKeyExchange(initiator.CreateKeyExchange()));
    }

    [Fact]
    public async Task Frames_round_trip_and_bad_headers_are_refused()
    {
        var stream = new MemoryStream();
        // Arguments are type, flags 7, stream id 3 and sequence id 42; the assert below reads them
        // back in that order.
        await new Frame(FrameType.Data, 7, 3, 42, [5, 6]).WriteAsync(stream);
        stream.Position = 0;
        var frame = await Frame.ReadAsync(stream);
        Assert.Equal((FrameType.Data, (ushort)7, (ushort)3, 42u), (frame.Type, frame.Flags, frame.StreamId, frame.SequenceId));
        Assert.Equal([5, 6], frame.Payload);
        // The first two bytes of every written frame are a fixed pair, and ReadHeader refuses a
        // header whose first byte differs.
        Assert.Equal([0x44, 0x4E], stream.ToArray()[..2]);
        // The stream now sits after the only frame, so a second read finds no header and throws
        // EndOfStreamException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Frame.ReadAsync(stream));

        var header = new byte[FrameCodec.HeaderSize];
        // A declared length one byte over MaxPayloadSize is refused from the header alone, before
        // any payload is read.
        FrameCodec.WriteHeader(header, FrameType.Data, 0, 0, 1, FrameCodec.MaxPayloadSize + 1);
        Assert.Throws<ProtocolException>(() => FrameCodec.ReadHeader(header));
        FrameCodec.WriteHeader(header, FrameType.Data, 0, 0, 1, 0);
        // With a valid zero-length header, changing byte 2 alone is enough to make the header
        // invalid.
        header[2] = 2;
        Assert.Throws<ProtocolException>(() => FrameCodec.ReadHeader(header));
        header[0] = 0;
        Assert.Throws<ProtocolException>(() => FrameCodec.ReadHeader(header));
    }
}
