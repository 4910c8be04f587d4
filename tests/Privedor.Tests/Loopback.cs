/*
 * Helpers shared by the network tests: a connected TCP pair on the loopback interface, a pair of
 * secure sessions set up over that pair, and a small in-process UDP relay. UdpForwarder records
 * which endpoint each device says hello from and passes media datagrams on to the other device.
 * Its Drop hook lets a test choose which forwarded datagrams to lose. The relay runs its receive
 * loop in the background from construction until Dispose.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Privedor.Core.Crypto;
using Privedor.Core.Networking;

namespace Privedor.Tests;

/// <summary>Connected loopback sockets and E2E sessions over them.</summary>
public static class Loopback
{
    public static async Task<(Stream A, Stream B)> StreamPairAsync()
    {
        // Port 0 lets the system pick any free port, so tests can run side by side.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // Accepting starts before connecting so the incoming connection is picked up while
        // ConnectAsync is still pending.
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await accept;
        // Stopping the listener closes only the listening socket; the accepted connection stays
        // open.
        listener.Stop();
        return (client.GetStream(), server.GetStream());
    }

    public static async Task<(SecureSession Client, SecureSession Host)> SessionPairAsync(
        DeviceIdentity? client = null, DeviceIdentity? host = null, string password = "pw")
    {
        var (a, b) = await StreamPairAsync();
        // The client side is the initiator (true) and the host the responder; both handshakes are
        // started before the first await because each waits on the other.
        var c = SecureSession.EstablishAsync(a, client ?? DeviceIdentity.Create("client"), true, password);
        var h = SecureSession.EstablishAsync(b, host ?? DeviceIdentity.Create("host"), false, password);
        return (await c, await h);
    }
}

/// <summary>
/// The relay's UDP forwarding for two devices: 'N','H' + id records an endpoint; 'N','U'
/// datagrams go to the other device. Drop decides which forwarded datagrams are lost.
/// </summary>
public sealed class UdpForwarder : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Device ids mapped to the endpoint of each one's latest hello; a repeat hello from the same
    /// id replaces the endpoint.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPEndPoint> _devices = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Counts forwarding attempts; Drop receives the value after incrementing, so the first
    /// forwarded datagram is number 1, and dropped datagrams are counted too.
    /// </summary>
    private int _forwarded;

    public Func<int, byte[], bool> Drop { get; set; } = (_, _) => false;
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>Waits until both devices have said hello.</summary>
    public async Task BothRegisteredAsync()
    {
        // Polls every 10 ms with no timeout, so it waits forever if a device never says hello.
        while (_devices.Count < 2)
            await Task.Delay(10);
    }

    /// <summary>
    /// The receive loop starts as soon as the relay is built, so Port can be handed out straight
    /// away.
    /// </summary>
    public UdpForwarder() => _ = Task.Run(LoopAsync);

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            // A cancelled receive or a disposed socket throws, and the loop simply ends.
            try { r = await _udp.ReceiveAsync(_cts.Token); } catch { return; }
            var d = r.Buffer;
            if (d.Length > 2 && d[0] == 'N' && d[1] == 'H')
                _devices[System.Text.Encoding.ASCII.GetString(d, 2, d.Length - 2)] = r.RemoteEndPoint;
            else if (d.Length > 2 && d[0] == 'N' && d[1] == 'U')
            {
                // The target is the first registered endpoint other than the sender; when only the
                // sender has registered nothing is sent.
                var peer = _devices.Values.FirstOrDefault(e => !e.Equals(r.RemoteEndPoint));
                if (peer != null && !Drop(Interlocked.Increment(ref _forwarded), d))
                    await _udp.SendAsync(d, peer);
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
    }
}
