/*
 * Covers how sessions and media paths are chosen on the network: a relayed session that moves over
 * to a direct connection, or stays on the relay when the host does not offer a direct path; media
 * falling back to TCP when the UDP probes are lost; the UDP channel's reassembly, parity recovery
 * and loss counting; and the relay certificate check. Sessions come from
 * SessionNegotiation.EstablishSessionAsync started on both ends before either is awaited. UDP
 * tests send through a UdpForwarder whose Drop predicate is changed between steps to lose chosen
 * datagrams.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Privedor.Core.Crypto;
using Privedor.Core.Media;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;

namespace Privedor.Tests;

public class NetworkingTests
{
    private static async Task<(SecureSession Client, SecureSession Host)> NegotiateAsync(bool hostAllowsDirect)
    {
        var (a, b) = await Loopback.StreamPairAsync();
        // The client always allows a direct path; only the host's last flag varies, and both sides
        // give up after two seconds.
        var client = SessionNegotiation.EstablishSessionAsync(a, DeviceIdentity.Create("c"), true, "pw", null,
            TimeSpan.FromSeconds(2), true);
        var host = SessionNegotiation.EstablishSessionAsync(b, DeviceIdentity.Create("h"), false, "pw", null,
            TimeSpan.FromSeconds(2), hostAllowsDirect);
        return (await client, await host);
    }

    [Fact]
    public async Task Relayed_session_upgrades_to_a_direct_connection()
    {
        var (a, b) = await Loopback.StreamPairAsync();
        var logs = new List<string>();
        var client = SessionNegotiation.EstablishSessionAsync(a, DeviceIdentity.Create("c"), true, "pw", null,
            TimeSpan.FromSeconds(3), true, logs.Add);
        var host = SessionNegotiation.EstablishSessionAsync(b, DeviceIdentity.Create("h"), false, "pw", null,
            TimeSpan.FromSeconds(3), true);
        var (c, h) = (await client, await host);
        // The log line is matched exactly, so its text must stay the same.
        Assert.Contains("Conexión P2P directa establecida.", logs);
        // The relay stream is no longer used: closing it leaves the direct session working.
        a.Dispose();
        b.Dispose();
        await c.SendAsync(MessageType.Chat, [7]);
        Assert.Equal([7], (await h.ReceiveAsync()).Payload);
    }

    [Fact]
    public async Task Relay_session_is_kept_when_the_direct_path_is_not_offered()
    {
        var (c, h) = await NegotiateAsync(hostAllowsDirect: false);
        await h.SendAsync(MessageType.Chat, [8]);
        Assert.Equal([8], (await c.ReceiveAsync()).Payload);
    }

    private static async Task<(MediaPathResult Client, MediaPathResult Host)> MediaPathAsync(UdpForwarder relay)
    {
        var (c, h) = await Loopback.SessionPairAsync();
        // Device ids differ so the relay can tell the two ends apart.
        var client = MediaPathNegotiator.NegotiateAsync(c, "127.0.0.1", relay.Port, "111111111", true, TimeSpan.FromSeconds(2));
        var host = MediaPathNegotiator.NegotiateAsync(h, "127.0.0.1", relay.Port, "222222222", false, TimeSpan.FromSeconds(2));
        return (await client, await host);
    }

    [Fact]
    public async Task Media_path_is_tcp_when_udp_is_lost()
    {
        // Every forwarded datagram is dropped, so no UDP probe gets through and both sides must
        // settle on TCP with no channel.
        using var relay = new UdpForwarder { Drop = (_, _) => true };
        var (client, host) = await MediaPathAsync(relay);
        Assert.False(client.UseUdp || host.UseUdp);
        Assert.Null(client.Channel);
        Assert.Null(host.Channel);
    }

    private static (UdpMediaChannel A, UdpMediaChannel B) ChannelPair(UdpForwarder relay)
    {
        // Fresh random keys, swapped between the two ends so each one's send key is the other's
        // receive key.
        byte[] k1 = RandomNumberGenerator.GetBytes(32), k2 = RandomNumberGenerator.GetBytes(32);
        var a = new UdpMediaChannel("127.0.0.1", relay.Port, "111111111", k1, k2);
        var b = new UdpMediaChannel("127.0.0.1", relay.Port, "222222222", k2, k1);
        return (a, b);
    }

    [Fact]
    public async Task Udp_channel_reassembles_recovers_a_lost_fragment_and_counts_lost_frames()
    {
        using var relay = new UdpForwarder();
        var (a, b) = ChannelPair(relay);
        using var _a = a;
        using var _b = b;
        // Frames sent before both hellos reach the relay would have no peer and be lost.
        await relay.BothRegisteredAsync();
        var got = new System.Collections.Concurrent.BlockingCollection<(uint Id, byte[] Data)>();
        b.FrameReceived += (_, id, data) => got.Add((id, data));
        var big = RandomNumberGenerator.GetBytes(4000);

        // Frame 0: 4 fragments + parity, fragment index 1 lost and rebuilt from the parity.
        relay.Drop = (_, d) => d[3] == 1 && d[5] == 1 && (d[4] & 2) == 0;
        // 4000 bytes needs four fragments; the frame must still arrive intact after one fragment
        // is rebuilt from the parity.
        a.SendFrame(1, 0, true, big);
        Assert.True(got.TryTake(out var first, 5000));
        Assert.Equal(0u, first.Id);
        Assert.Equal(big, first.Data);

        // Frame 1 is lost whole: 2 and 3 wait, then delivery skips ahead in order.
        relay.Drop = (_, d) => d[3] == 1 && d[10] == 1;
        a.SendFrame(1, 1, false, [1]);
        a.SendFrame(1, 2, false, [2]);
        await Task.Delay(100);
        a.SendFrame(1, 3, false, [3]);
        Assert.True(got.TryTake(out var f2, 5000));
        Assert.True(got.TryTake(out var f3, 5000));
        Assert.Equal([2u, 3u], new[] { f2.Id, f3.Id });
        // 250 per mille is one lost frame, frame 1, out of the four frame ids 0 to 3 seen so far.
        Assert.Equal(250, b.LossPermille);

        // Frame 4 loses one of its two fragments: once delivery has moved past it, its partial
        // assembly is let go.
        relay.Drop = (_, d) => d[3] == 1 && d[10] == 4 && d[5] == 1;
        a.SendFrame(1, 4, false, RandomNumberGenerator.GetBytes(2000));
        a.SendFrame(1, 5, false, [5]);
        await Task.Delay(100);
        a.SendFrame(1, 6, false, [6]);
        a.SendFrame(1, 7, false, [7]);
        for (var id = 5u; id <= 7; id++)
            Assert.True(got.TryTake(out var f, 5000) && f.Id == id);
        // No partial assembly may be left behind for the skipped frame 4.
        Assert.Empty(AppHarness.Get<System.Collections.ICollection>(b, "_assemblies"));
    }

    [Fact]
    public void Relay_trust_pins_validates_or_allows_insecure()
    {
        using var key = RSA.Create(2048);
        var cert = new CertificateRequest("CN=relay", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var fp = RelayTrust.Fingerprint(cert);
        // The same fingerprint written as lowercase hex pairs separated by colons; the pin still
        // has to match.
        var spaced = string.Join(":", fp.Chunk(2).Select(c => new string(c))).ToLowerInvariant();
        var chainError = SslPolicyErrors.RemoteCertificateChainErrors;

        // A matching pin is accepted even when the chain does not validate.
        Assert.True(RelayTrust.Create(spaced)(this, cert, null, chainError));
        // Changing the first byte of the pin makes the check fail even though there are no policy
        // errors.
        Assert.False(RelayTrust.Create("00" + fp[2..])(this, cert, null, SslPolicyErrors.None));
        Assert.False(RelayTrust.Create(null)(this, cert, null, chainError));
        // A pin made only of spaces and colons, with no policy errors, passes.
        Assert.True(RelayTrust.Create(" :: ")(this, cert, null, SslPolicyErrors.None));
        Assert.True(RelayTrust.Create(null, allowInsecure: true)(this, cert, null, chainError));
        // allowInsecure accepts a chain error, but a missing certificate is still refused.
        Assert.False(RelayTrust.Create(null, allowInsecure: true)(this, null, null, SslPolicyErrors.None));
    }
}
