/*
 * Wraps a stream in an end-to-end encrypted session. EstablishAsync runs a key exchange and a
 * SessionReady handshake over raw frames. After that, SendAsync and ReceiveAsync move encrypted
 * Data frames through the shared PeerSession. A semaphore lets only one send run at a time, while
 * receives skip non-Data frames and frames that do not decrypt. Dispose releases the peer and the
 * lock but not the stream, so the stream stays owned by the caller.
 */
using Google.Protobuf;
using Privedor.Core.Crypto;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Session;

namespace Privedor.Core.Networking;

public sealed class SecureSession : IDisposable
{
    private readonly Stream _stream;
    private readonly PeerSession _peer;
    /// <summary>
    /// Allows one sender at a time, so whole frames never interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private SecureSession(Stream stream, PeerSession peer)
    {
        _stream = stream;
        _peer = peer;
    }

    public PeerSession Peer => _peer;

    /// <summary>
    /// The two roles mirror each other. The initiator writes its KeyExchange first and the
    /// responder reads first, so neither side waits on the other. Then the responder sends
    /// SessionReady first, and the initiator verifies it before answering. If both sides passed the
    /// same isInitiator value, both would start by reading and the exchange would stall.
    /// </summary>
    public static async Task<SecureSession> EstablishAsync(Stream stream, DeviceIdentity identity,
        bool isInitiator, string? password = null, CancellationToken ct = default)
    {
        var peer = new PeerSession(identity, isInitiator, password);
        try
        {
            if (isInitiator)
            {
                await WriteKeyExchangeAsync(stream, peer.CreateKeyExchange(), ct);
                peer.ProcessKeyExchange(await ReadKeyExchangeAsync(stream, ct));
                var ready = await ReadDataFrameAsync(stream, ct);
                if (!peer.TryDecrypt(ready, out var messageType, out var payload) || messageType != MessageType.SessionReady || !peer.VerifySessionReady(payload))
                    throw new ProtocolException("Handshake E2E fallido (iniciador)");
                await SendFrameAsync(stream, peer.Encrypt(MessageType.SessionReady, peer.CreateSessionReady()), ct);
            }
            else
            {
                peer.ProcessKeyExchange(await ReadKeyExchangeAsync(stream, ct));
                await WriteKeyExchangeAsync(stream, peer.CreateKeyExchange(), ct);
                await SendFrameAsync(stream, peer.Encrypt(MessageType.SessionReady, peer.CreateSessionReady()), ct);
                var ready = await ReadDataFrameAsync(stream, ct);
                if (!peer.TryDecrypt(ready, out var messageType, out var payload) || messageType != MessageType.SessionReady || !peer.VerifySessionReady(payload))
                    throw new ProtocolException("Handshake E2E fallido (respondedor)");
            }

            return new SecureSession(stream, peer);
        }
        catch
        {
            // Any failure, including cancellation, disposes the peer before rethrowing. On success
            // the peer passes to the new session instead.
            peer.Dispose();
            throw;
        }
    }

    public async Task SendAsync(MessageType type, byte[] payload, ushort streamId = 0, CancellationToken ct = default)
    {
        await _sendLock.WaitAsync(ct);
        try
        {
            // Encrypting inside the lock keeps frames on the stream in the same order they were
            // encrypted.
            await SendFrameAsync(_stream, _peer.Encrypt(type, payload, streamId), ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock. Frames that are not Data, or that fail to decrypt, are dropped and reading
    /// continues.
    /// </summary>
    public async Task<(MessageType Type, byte[] Payload)> ReceiveAsync(CancellationToken ct = default)
    {
        while (true)
        {
            var frame = await Frame.ReadAsync(_stream, ct);
            if (frame.Type != FrameType.Data) continue;
            if (_peer.TryDecrypt(frame, out var type, out var payload))
                return (type, payload);
        }
    }

    public void Dispose()
    {
        _peer.Dispose();
        _sendLock.Dispose();
    }

    private static async Task SendFrameAsync(Stream stream, Frame frame, CancellationToken ct)
    {
        await frame.WriteAsync(stream, ct);
    }

    private static async Task WriteKeyExchangeAsync(Stream stream, KeyExchange keyExchange, CancellationToken ct)
    {
        // Only the type and payload carry content here; the numeric header fields are left at
        // zero.
        var frame = new Frame(FrameType.KeyExchange, 0, 0, 0, keyExchange.ToByteArray());
        await frame.WriteAsync(stream, ct);
    }

    private static async Task<KeyExchange> ReadKeyExchangeAsync(Stream stream, CancellationToken ct)
    {
        var frame = await Frame.ReadAsync(stream, ct);
        if (frame.Type != FrameType.KeyExchange)
            throw new ProtocolException("Se esperaba un frame KeyExchange");
        return KeyExchange.Parser.ParseFrom(frame.Payload);
    }

    /// <summary>
    /// During the handshake, frames of any non-Data type are skipped until a Data frame arrives.
    /// </summary>
    private static async Task<Frame> ReadDataFrameAsync(Stream stream, CancellationToken ct)
    {
        while (true)
        {
            var frame = await Frame.ReadAsync(stream, ct);
            if (frame.Type == FrameType.Data) return frame;
        }
    }
}
