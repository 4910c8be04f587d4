using System.Net.Security;
using System.Net.Sockets;
using Google.Protobuf;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Relay;

namespace Privedor.Core.Networking;

/// <summary>The relay refused a registration or a session; the message is the relay's reason.</summary>
public sealed class RelayException : Exception
{
    public RelayException(string message) : base(message) { }
}

/// <summary>
/// One TLS connection to the relay, registered under this device's ID. Signalling goes in
/// Signaling frames; once paired, the same stream carries the peer's bytes unchanged.
/// </summary>
public sealed class RelayConnection : IAsyncDisposable
{
    private readonly TcpClient _tcp;
    private readonly SslStream _tls;

    private RelayConnection(TcpClient tcp, SslStream tls)
    {
        _tcp = tcp;
        _tls = tls;
    }

    /// <summary>The peer's address as the relay saw it, known once paired.</summary>
    public string? ObservedPeerEndpoint { get; private set; }

    public static async Task<RelayConnection> ConnectAsync(string host, int port, string deviceId, string deviceName,
        string role, RemoteCertificateValidationCallback validator, CancellationToken ct = default, string? relayToken = null)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(host, port, ct);
            var tls = new SslStream(tcp.GetStream(), false, validator);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
            var relay = new RelayConnection(tcp, tls);
            await relay.SendAsync(new RelayMessage
            {
                Register = new Register { DeviceId = deviceId, DeviceName = deviceName, Role = role, Token = relayToken ?? "" }
            }, ct);
            await relay.ReceiveAsync(RelayMessage.MsgOneofCase.Registered, ct);
            return relay;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>Client side: asks the relay for the device with <paramref name="remoteId"/>.</summary>
    public async Task<Stream> RequestSessionAsync(string remoteId, CancellationToken ct = default)
    {
        await SendAsync(new RelayMessage { Request = new SessionRequest { TargetId = remoteId } }, ct);
        ObservedPeerEndpoint = (await ReceiveAsync(RelayMessage.MsgOneofCase.Paired, ct)).Paired.PeerEndpoint;
        return _tls;
    }

    /// <summary>Host side: waits for the next client that asks for this device.</summary>
    public async Task<IncomingRequest> WaitForRequestAsync(CancellationToken ct = default)
        => (await ReceiveAsync(RelayMessage.MsgOneofCase.Incoming, ct)).Incoming;

    /// <summary>
    /// Host side: answers a request. On accept returns the stream paired with the client; on
    /// refusal returns null and stays registered.
    /// </summary>
    public async Task<Stream?> AnswerAsync(IncomingRequest request, bool accept, CancellationToken ct = default)
    {
        await SendAsync(new RelayMessage { Answer = new SessionAnswer { RequesterId = request.RequesterId, Accept = accept } }, ct);
        if (!accept) return null;
        ObservedPeerEndpoint = (await ReceiveAsync(RelayMessage.MsgOneofCase.Paired, ct)).Paired.PeerEndpoint;
        return _tls;
    }

    private Task SendAsync(RelayMessage message, CancellationToken ct)
        => new Frame(FrameType.Signaling, 0, 0, 0, message.ToByteArray()).WriteAsync(_tls, ct);

    private async Task<RelayMessage> ReceiveAsync(RelayMessage.MsgOneofCase expected, CancellationToken ct)
    {
        while (true)
        {
            var frame = await Frame.ReadAsync(_tls, ct);
            if (frame.Type != FrameType.Signaling) continue;
            var message = RelayMessage.Parser.ParseFrom(frame.Payload);
            if (message.MsgCase == RelayMessage.MsgOneofCase.Refused)
                throw new RelayException(message.Refused.Reason);
            if (message.MsgCase == expected) return message;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _tls.DisposeAsync();
        _tcp.Dispose();
    }
}
