/*
 * Runs a StandInServer on loopback and tests its two services against it. The first test uses the
 * relay port: a host and a client meet through the relay, set up a SecureSession and agree on a
 * media path. The second test uses the HTTPS accounts port, and the server's log callback supplies
 * the email verification code. Both connections pin the server's certificate fingerprint.
 */
using Privedor.Core.Accounts;
using Privedor.Core.Crypto;
using Privedor.Core.Media;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;
using PrivedorRelay;

namespace Privedor.Tests;

public class RelayTests
{
    /// <summary>
    /// Port arguments of 0 leave the choice to the server. Tests read the real ports back from
    /// RelayPort and AccountsPort. The log callback discards every line.
    /// </summary>
    public static Task<StandInServer> StartAsync(string? token = null, bool verification = false)
        => StandInServer.StartAsync("127.0.0.1", 0, 0, token,
            new ServerConfig(verification, false, false, new SmtpSettings("", 0, false, "", "", "")), _ => { });

    /// <summary>
    /// Each connection trusts only the relay whose fingerprint matches server.Fingerprint. The role
    /// string decides which side of the pairing the connection takes.
    /// </summary>
    private static Task<RelayConnection> ConnectAsync(StandInServer server, DeviceIdentity identity, string role, string? token = null)
        => RelayConnection.ConnectAsync("127.0.0.1", server.RelayPort, identity.DeviceId, identity.DeviceName, role,
            RelayTrust.Create(server.Fingerprint), relayToken: token);

    [Fact]
    public async Task Client_and_host_pair_through_the_relay_and_choose_udp_media()
    {
        // The server is started with token "t0k", and both connections send that same token.
        await using var server = await StartAsync(token: "t0k");
        using var hostId = DeviceIdentity.Create("host");
        using var clientId = DeviceIdentity.Create("client");
        await using var host = await ConnectAsync(server, hostId, "host", "t0k");
        await using var client = await ConnectAsync(server, clientId, "client", "t0k");

        // The request is started but not awaited yet. Its task only completes after the host,
        // which has to see the request first, answers it.
        var requested = client.RequestSessionAsync(hostId.DeviceId);
        var incoming = await host.WaitForRequestAsync();
        Assert.Equal((clientId.DeviceId, "client"), (incoming.RequesterId, incoming.RequesterName));
        var hostStream = await host.AnswerAsync(incoming, accept: true);
        var clientStream = await requested;
        Assert.NotNull(client.ObservedPeerEndpoint);

        // Each side's handshake needs the other side's messages, so both run at once. The
        // true/false flag marks the requesting side, and both ends use the same password "pw".
        var sessions = await Task.WhenAll(
            SecureSession.EstablishAsync(clientStream, clientId, true, "pw"),
            SecureSession.EstablishAsync(hostStream!, hostId, false, "pw"));
        var media = await Task.WhenAll(
            MediaPathNegotiator.NegotiateAsync(sessions[0], "127.0.0.1", server.RelayPort, clientId.DeviceId, true, TimeSpan.FromSeconds(3)),
            MediaPathNegotiator.NegotiateAsync(sessions[1], "127.0.0.1", server.RelayPort, hostId.DeviceId, false, TimeSpan.FromSeconds(3)));
        // Both ends are on loopback, so each of them must choose UDP.
        Assert.True(media[0].UseUdp && media[1].UseUdp);
        var got = new TaskCompletionSource<byte[]>();
        // The handler is attached before the frame is sent. The TaskCompletionSource holds the
        // first payload that arrives, and the wait on it is capped at 5 seconds.
        media[0].Channel!.FrameReceived += (_, _, data) => got.TrySetResult(data);
        media[1].Channel!.SendFrame(UdpMediaChannel.StreamVideo, 0, true, new byte[] { 1, 2 });
        Assert.Equal([1, 2], await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        // The secure session is still usable for messages after the media path has been set up.
        await sessions[1].SendAsync(MessageType.Chat, [3]);
        Assert.Equal([3], (await sessions[0].ReceiveAsync()).Payload);
        media[0].Channel!.Dispose();
        media[1].Channel!.Dispose();
    }

    [Fact]
    public async Task Account_registers_verifies_logs_in_and_syncs_its_profile()
    {
        var codes = new List<string>();
        // The first argument turns email verification on. Server log lines can arrive from other
        // threads, so the list is locked on every write and read.
        await using var server = await StandInServer.StartAsync("127.0.0.1", 0, 0, null,
            new ServerConfig(true, false, false, new SmtpSettings("", 0, false, "", "", "")), line => { lock (codes) codes.Add(line); });
        var url = $"https://127.0.0.1:{server.AccountsPort}";
        using var accounts = new AccountClient(url, server.Fingerprint);

        // With verification on, registering returns a message but no token and does not log in.
        var registered = await accounts.RegisterAsync("ana", "ana@example.com", "clave");
        Assert.Null(registered.Token);
        Assert.NotNull(registered.Message);
        Assert.False(accounts.IsLoggedIn);
        var unverified = await Assert.ThrowsAsync<AccountException>(() => accounts.LoginAsync("ana", "clave"));
        Assert.Equal("La cuenta no está verificada", unverified.Message);
        string code;
        // The verification code is whatever follows the last ": " in the single log line that
        // mentions "ana".
        lock (codes) code = codes.Single(l => l.Contains("ana")).Split(": ").Last();
        // A successful verification logs the account in without a separate LoginAsync call.
        await accounts.VerifyEmailAsync("ana", code);
        Assert.True(accounts.IsLoggedIn);
        accounts.Logout();

        await accounts.LoginAsync("ana", "clave");
        Assert.Equal("ana", accounts.User!.Username);

        await accounts.SaveFavoritesAsync([new FavoriteDevice("123456789", "Oficina", 1)]);
        await accounts.AddHistoryAsync(new SessionRecord("s1", "123456789", "Oficina", 1, 2, "ok"));
        await accounts.RegisterDeviceAsync("987654321", "Portátil", hosting: true);
        // The same device ID is registered a second time. The profile below shows that this
        // replaces the name instead of adding a second entry.
        await accounts.RegisterDeviceAsync("987654321", "Portátil 2");
        await accounts.RegisterDeviceAsync("555555555", "Otro", hosting: false);
        await accounts.RemoveDeviceAsync("555555555");
        var profile = await accounts.GetProfileAsync();
        Assert.Equal("Oficina", Assert.Single(profile.Favorites).Name);
        Assert.Equal("s1", Assert.Single(profile.History).Id);
        var device = Assert.Single(profile.Devices);
        // The device still reports Online after the second registration, even though that call did
        // not pass hosting.
        Assert.Equal(("Portátil 2", true), (device.Name, device.Online));
        // Removing a device that was already removed throws an AccountException.
        await Assert.ThrowsAsync<AccountException>(() => accounts.RemoveDeviceAsync("555555555"));

        accounts.Logout();
        await Assert.ThrowsAsync<AccountException>(() => accounts.GetProfileAsync());
        // The pinned fingerprint is changed in its first two characters. The TLS connection is
        // then refused before any account logic runs, so the error is an HttpRequestException and
        // not an AccountException.
        using var wrongPin = new AccountClient(url, "00" + server.Fingerprint[2..]);
        await Assert.ThrowsAsync<HttpRequestException>(() => wrongPin.LoginAsync("ana", "clave"));
    }
}
