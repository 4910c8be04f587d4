// Stand-in for Privedor's relay server (this repo does not have it): pairing, piping and UDP forwarding.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Google.Protobuf;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Relay;

namespace PrivedorRelay;

/// <summary>
/// Registers devices, passes a client's request to the host with that ID, pairs the two on accept
/// and pipes their bytes until either side closes. UDP on the same port forwards media datagrams
/// between paired devices without reading them.
/// </summary>
public sealed class Relay : IDisposable
{
    private readonly TcpListener _listener;
    private readonly UdpClient _udp;
    private readonly X509Certificate2 _certificate;
    private readonly string? _token;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, Device> _hosts = new();
    private readonly ConcurrentDictionary<string, string> _pairs = new();
    private readonly ConcurrentDictionary<string, IPEndPoint> _udpEndpoints = new();

    private sealed record Device(string Id, string Name, SslStream Stream, IPEndPoint Remote)
    {
        /// <summary>Pending requests by requester ID, completed by the host's answer.</summary>
        public ConcurrentDictionary<string, TaskCompletionSource<bool>> Answers { get; } = new();
    }

    private Relay(IPAddress bind, int port, X509Certificate2 certificate, string? token, Action<string> log)
    {
        _listener = new TcpListener(bind, port);
        _listener.Start();
        _udp = new UdpClient(new IPEndPoint(bind, ((IPEndPoint)_listener.LocalEndpoint).Port));
        _certificate = certificate;
        _token = token;
        _log = log;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static Relay Start(IPAddress bind, int port, X509Certificate2 certificate, string? token, Action<string> log)
    {
        var relay = new Relay(bind, port, certificate, token, log);
        _ = relay.AcceptLoopAsync();
        _ = relay.UdpLoopAsync();
        return relay;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_cts.Token); } catch { return; }
            _ = Task.Run(() => ServeAsync(tcp));
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        var remote = (IPEndPoint)tcp.Client.RemoteEndPoint!;
        var tls = new SslStream(tcp.GetStream());
        var keepOpen = false;
        try
        {
            await tls.AuthenticateAsServerAsync(_certificate);
            var register = (await ReadAsync(tls)).Register;
            if (register is null || string.IsNullOrEmpty(register.DeviceId))
                return;
            if (_token is not null && register.Token != _token)
            {
                await RefuseAsync(tls, "Token del relay inválido");
                return;
            }
            await WriteAsync(tls, new RelayMessage { Registered = new Registered() });
            var device = new Device(register.DeviceId, register.DeviceName, tls, remote);
            _log($"{register.Role} {device.Id} ({device.Name}) registrado desde {remote}");
            keepOpen = register.Role == "host"
                ? await ServeHostAsync(device)
                : await ServeClientAsync(device);
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or InvalidProtocolBufferException or ProtocolException or EndOfStreamException)
        {
        }
        finally
        {
            if (!keepOpen)
            {
                await tls.DisposeAsync();
                tcp.Dispose();
            }
        }
    }

    /// <summary>Reads the host's answers until one accepts; then the connection belongs to the pipe.</summary>
    private async Task<bool> ServeHostAsync(Device host)
    {
        _hosts[host.Id] = host;
        try
        {
            while (true)
            {
                var answer = (await ReadAsync(host.Stream)).Answer;
                if (answer is null || !host.Answers.TryRemove(answer.RequesterId, out var pending))
                    continue;
                pending.TrySetResult(answer.Accept);
                if (answer.Accept)
                    return true;
            }
        }
        finally
        {
            _hosts.TryRemove(new KeyValuePair<string, Device>(host.Id, host));
            foreach (var pending in host.Answers.Values)
                pending.TrySetResult(false);
        }
    }

    private async Task<bool> ServeClientAsync(Device client)
    {
        while (true)
        {
            var request = (await ReadAsync(client.Stream)).Request;
            if (request is null)
                continue;
            if (!_hosts.TryGetValue(request.TargetId, out var host))
            {
                await RefuseAsync(client.Stream, $"El equipo {request.TargetId} no está conectado");
                continue;
            }

            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            host.Answers[client.Id] = answer;
            await WriteAsync(host.Stream, new RelayMessage
            {
                Incoming = new IncomingRequest { RequesterId = client.Id, RequesterName = client.Name }
            });
            if (!await answer.Task)
            {
                await RefuseAsync(client.Stream, "El equipo remoto rechazó la sesión");
                continue;
            }

            _pairs[client.Id] = host.Id;
            _pairs[host.Id] = client.Id;
            await WriteAsync(host.Stream, new RelayMessage { Paired = new Paired { PeerEndpoint = client.Remote.ToString() } });
            await WriteAsync(client.Stream, new RelayMessage { Paired = new Paired { PeerEndpoint = host.Remote.ToString() } });
            _log($"Sesión {client.Id} -> {host.Id}");
            _ = PipeAsync(client, host);
            return true;
        }
    }

    private async Task PipeAsync(Device client, Device host)
    {
        using var done = new CancellationTokenSource();
        var up = client.Stream.CopyToAsync(host.Stream, done.Token);
        var down = host.Stream.CopyToAsync(client.Stream, done.Token);
        try { await Task.WhenAny(up, down); } catch { }
        done.Cancel();
        _pairs.TryRemove(client.Id, out _);
        _pairs.TryRemove(host.Id, out _);
        await client.Stream.DisposeAsync();
        await host.Stream.DisposeAsync();
        _log($"Sesión {client.Id} -> {host.Id} terminada");
    }

    private async Task UdpLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await _udp.ReceiveAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }

            var data = received.Buffer;
            if (data.Length < 2 || data[0] != 'N')
                continue;
            if (data[1] == 'H')
            {
                _udpEndpoints[Encoding.ASCII.GetString(data, 2, data.Length - 2)] = received.RemoteEndPoint;
            }
            else if (data[1] == 'U')
            {
                var sender = _udpEndpoints.FirstOrDefault(e => e.Value.Equals(received.RemoteEndPoint)).Key;
                if (sender is not null && _pairs.TryGetValue(sender, out var peer) && _udpEndpoints.TryGetValue(peer, out var target))
                {
                    try { await _udp.SendAsync(data, target); } catch (SocketException) { }
                }
            }
        }
    }

    private static async Task<RelayMessage> ReadAsync(Stream stream)
    {
        var frame = await Frame.ReadAsync(stream);
        return frame.Type == FrameType.Signaling ? RelayMessage.Parser.ParseFrom(frame.Payload) : new RelayMessage();
    }

    private static Task WriteAsync(Stream stream, RelayMessage message)
        => new Frame(FrameType.Signaling, 0, 0, 0, message.ToByteArray()).WriteAsync(stream);

    private static Task RefuseAsync(Stream stream, string reason)
        => WriteAsync(stream, new RelayMessage { Refused = new Refused { Reason = reason } });

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        _udp.Dispose();
        foreach (var host in _hosts.Values)
            host.Stream.Dispose();
    }
}
