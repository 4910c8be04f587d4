/*
 * Sets up a session over the relay stream first, then, when allowed, tries to move it to a direct
 * TCP connection. On any failure it falls back to the relay session. The host listens on a free
 * port and sends its address candidates as a P2P message through the encrypted relay. The client
 * tries those candidates in order. Once a TCP link exists, both sides exchange Ready over the
 * relay and run a fresh SecureSession handshake on the direct stream with the same identity and
 * password.
 */
using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Privedor.Core.Crypto;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.P2P;

namespace Privedor.Core.Networking;

public static class SessionNegotiation
{
    public static async Task<SecureSession> EstablishSessionAsync(Stream relayStream, DeviceIdentity identity,
        bool isInitiator, string password, string? peerPublicEndpoint, TimeSpan directTimeout, bool allowDirect,
        Action<string>? log = null, CancellationToken ct = default)
    {
        var relaySession = await SecureSession.EstablishAsync(relayStream, identity, isInitiator, password, ct);
        if (!allowDirect) return relaySession;

        var direct = await TryEstablishDirectAsync(relaySession, identity, isInitiator, password,
            peerPublicEndpoint, directTimeout, log, ct);
        if (direct is not null)
        {
            log?.Invoke("Conexión P2P directa establecida.");
            return direct;
        }

        log?.Invoke("P2P no disponible; usando el relay.");
        return relaySession;
    }

    /// <summary>
    /// Catching Exception also catches OperationCanceledException and protobuf parse errors. So
    /// even cancellation of ct ends in a null result and the relay fallback.
    /// </summary>
    private static async Task<SecureSession?> TryEstablishDirectAsync(SecureSession relaySession,
        DeviceIdentity identity, bool isInitiator, string password, string? peerPublicEndpoint,
        TimeSpan timeout, Action<string>? log, CancellationToken ct)
    {
        try
        {
            return isInitiator
                ? await ClientSideAsync(relaySession, identity, password, peerPublicEndpoint, timeout, ct)
                : await HostSideAsync(relaySession, identity, password, timeout, ct);
        }
        catch (Exception ex)
        {
            log?.Invoke("P2P directo falló: " + ex.Message);
            return null;
        }
    }

    private static async Task<SecureSession?> HostSideAsync(SecureSession relaySession, DeviceIdentity identity,
        string password, TimeSpan timeout, CancellationToken ct)
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint before it
        // is advertised.
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        TcpClient? accepted = null;
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            await SendAsync(relaySession, new P2PMessage
            {
                Candidates = new CandidatesMessage { Endpoints = { GetCandidates(port) } }
            }, ct);

            using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout bounds only the wait for an incoming connection; the later steps use
            // their own limits or ct.
            acceptCts.CancelAfter(timeout);
            try
            {
                accepted = await listener.AcceptTcpClientAsync(acceptCts.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            // Both sides send Ready and wait up to 2 seconds for the other's Ready, so the direct
            // handshake starts only once both ends have a TCP link.
            await SendAsync(relaySession, new P2PMessage { Ready = new DirectReady() }, ct);
            if (!await WaitForReadyAsync(relaySession, TimeSpan.FromSeconds(2), ct)) return null;

            // The host takes the responder role and the client the initiator role, matching the
            // read and write order that EstablishAsync needs.
            var session = await SecureSession.EstablishAsync(accepted.GetStream(), identity, false, password, ct);
            // Clearing the variable hands the TcpClient to the session, so the finally block does
            // not dispose it. The listener is stopped in every case.
            accepted = null;
            return session;
        }
        finally
        {
            accepted?.Dispose();
            listener.Stop();
        }
    }

    private static async Task<SecureSession?> ClientSideAsync(SecureSession relaySession, DeviceIdentity identity,
        string password, string? peerPublicEndpoint, TimeSpan timeout, CancellationToken ct)
    {
        var candidates = await ReadCandidatesAsync(relaySession, timeout, ct);
        if (candidates is null) return null;
        // The public endpoint is added only when it is not already listed. It goes after the
        // host's own candidates, so it is tried last.
        if (!string.IsNullOrEmpty(peerPublicEndpoint) && !candidates.Contains(peerPublicEndpoint))
            candidates.Add(peerPublicEndpoint);

        var direct = await ConnectToAnyAsync(candidates, ct);
        if (direct is null) return null;

        try
        {
            await SendAsync(relaySession, new P2PMessage { Ready = new DirectReady() }, ct);
            if (!await WaitForReadyAsync(relaySession, TimeSpan.FromSeconds(2), ct)) return null;

            var session = await SecureSession.EstablishAsync(direct.GetStream(), identity, true, password, ct);
            direct = null;
            return session;
        }
        finally
        {
            direct?.Dispose();
        }
    }

    /// <summary>
    /// Tries candidates in list order with a 2-second limit each and returns the first one that
    /// connects. Unparseable entries and failed connects are skipped. For example, three
    /// unreachable candidates can take about 6 seconds before null is returned.
    /// </summary>
    private static async Task<TcpClient?> ConnectToAnyAsync(List<string> candidates, CancellationToken ct)
    {
        foreach (var candidate in candidates)
        {
            if (!TryParseEndpoint(candidate, out var endpoint)) continue;
            try
            {
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(TimeSpan.FromSeconds(2));
                var client = new TcpClient();
                await client.ConnectAsync(endpoint.Address, endpoint.Port, connectCts.Token);
                return client;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Reads relay messages until a P2P Candidates message arrives; every other message read in the
    /// meantime is consumed and lost. A timeout returns null.
    /// </summary>
    private static async Task<List<string>?> ReadCandidatesAsync(SecureSession relaySession, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            while (true)
            {
                var (type, payload) = await relaySession.ReceiveAsync(cts.Token);
                if (type != MessageType.P2P) continue;
                var message = P2PMessage.Parser.ParseFrom(payload);
                if (message.MsgCase != P2PMessage.MsgOneofCase.Candidates) continue;
                return message.Candidates.Endpoints.ToList();
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Like ReadCandidatesAsync, this discards non-P2P messages, and it also skips any P2P message
    /// other than Ready. A timeout yields false.
    /// </summary>
    private static async Task<bool> WaitForReadyAsync(SecureSession relaySession, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            while (true)
            {
                var (type, payload) = await relaySession.ReceiveAsync(cts.Token);
                if (type != MessageType.P2P) continue;
                var message = P2PMessage.Parser.ParseFrom(payload);
                if (message.MsgCase == P2PMessage.MsgOneofCase.Ready) return true;
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private static Task SendAsync(SecureSession session, P2PMessage message, CancellationToken ct)
        => session.SendAsync(MessageType.P2P, message.ToByteArray(), ct: ct);

    /// <summary>
    /// Lists each non-loopback IPv4 address of the host with the port, then always appends the
    /// loopback address last. This keeps the list non-empty even if the DNS lookup throws. With two
    /// LAN addresses and port 50000, this gives three entries.
    /// </summary>
    private static IEnumerable<string> GetCandidates(int port)
    {
        var list = new List<string>();
        try
        {
            foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                    list.Add($"{ip}:{port}");
            }
        }
        catch
        {
        }

        list.Add($"127.0.0.1:{port}");
        return list;
    }

    private static bool TryParseEndpoint(string value, out IPEndPoint endpoint)
    {
        endpoint = null!;
        var parts = value.Split(':');
        // Only the "address:port" form is accepted. An IPv6 literal contains colons, so it splits
        // into more than two parts and is rejected.
        if (parts.Length != 2 || !int.TryParse(parts[1], out var port)) return false;
        if (!IPAddress.TryParse(parts[0], out var address)) return false;
        endpoint = new IPEndPoint(address, port);
        return true;
    }
}
