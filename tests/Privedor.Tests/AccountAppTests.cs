/*
 * Drives the app's account features end to end on headless Avalonia windows, each test against its
 * own in-process relay and accounts server. A test acts on the window's controls and waits for the
 * visible result. It then logs in with a separate AccountClient to check what the service itself
 * stored. The tests cover email verification, signing out and in, a session restored at the next
 * start, recent-session history, the address book and the account's device list.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Privedor.App;
using Privedor.Core.Accounts;
using PrivedorRelay;
using static Privedor.Tests.AppHarness;

namespace Privedor.Tests;

public class AccountAppTests
{
    /// <summary>
    /// Logs in with the password clave, the one every account in these tests is given, and returns
    /// the profile as the server stores it. The server's self-signed certificate is accepted
    /// through the fingerprint it reports.
    /// </summary>
    private static async Task<ProfileResponse> ServerProfileAsync(StandInServer server, string user)
    {
        using var client = new AccountClient($"https://127.0.0.1:{server.AccountsPort}", server.Fingerprint);
        await client.LoginAsync(user, "clave");
        return await client.GetProfileAsync();
    }

    [AvaloniaFact]
    public async Task Account_is_created_verified_signed_out_and_in_and_restored_at_the_next_start()
    {
        var lines = new List<string>();
        // Log lines are collected under a lock because the server writes them from its own threads
        // while the test reads the list. The verification code is later taken from these lines.
        await using var server = await StandInServer.StartAsync("127.0.0.1", 0, 0, null,
            new ServerConfig(true, false, false, new SmtpSettings("", 0, false, "", "", "")), l => { lock (lines) lines.Add(l); });
        var config = NewFolder();
        var w = Open(config, server);
        w.UsernameBox.Text = "ana";
        w.EmailBox.Text = "ana@example.com";
        w.UserPasswordBox.Text = "clave";
        Click(w.RegisterButton);
        await Until(() => w.UserStatusText.Text == "Te enviamos un código de verificación por correo");
        // A code containing a letter is sent first, to check that a wrong code is reported before
        // the real one is entered.
        w.UserCodeBox.Text = "000000x";
        Click(w.VerifyButton);
        await Until(() => w.UserStatusText.Text == "Código de verificación incorrecto");
        lock (lines) w.UserCodeBox.Text = lines.Single(l => l.Contains("<ana@example.com>")).Split(": ").Last();
        Click(w.VerifyButton);
        await Until(() => w.AccountCard.IsVisible && w.AccountInfoText.Text == "ana");

        Click(w.LogoutButton);
        await Until(() => w.LoginCard.IsVisible);
        // Signing out leaves neither the token nor the pin in the saved file.
        var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(config, "Privedor", "account.json"))).RootElement;
        Assert.All(new[] { "Token", "Pin" }, name => Assert.Equal(System.Text.Json.JsonValueKind.Null, saved.GetProperty(name).ValueKind));
        w.UserPasswordBox.Text = "mala";
        Click(w.LoginButton);
        await Until(() => w.UserStatusText.Text == "Usuario o contraseña incorrectos");
        w.UserPasswordBox.Text = "clave";
        Click(w.LoginButton);
        await Until(() => w.AccountCard.IsVisible);
        w.Close();

        // A second window opened on the same configuration folder shows the account card at once,
        // without a login, so the session was saved to disk and read back.
        var again = Open(config, server);
        Assert.True(again.AccountCard.IsVisible);
        // The restored session reaches the service again: this device is registered under it.
        await Until(() => again.DeviceList.ItemCount == 1);
        again.Close();
    }

    [AvaloniaFact]
    public async Task Recent_sessions_are_recorded_and_connect_or_become_favourites()
    {
        // Started without a connection so the client can sign up first, and the session it then
        // opens is recorded under the account.
        await using var s = await AppSession.StartAsync(connect: false);
        await SignUpAsync(s.Client, "ana");
        await s.ConnectAsync();
        Click(s.Client.DisconnectButton);
        await Until(() => s.Client.HistoryList.ItemCount == 1 && s.HostListening);
        var record = Assert.Single((await ServerProfileAsync(s.Server, "ana")).History);
        Assert.Equal(s.HostId, record.RemoteDeviceId);

        Click(s.Client.NavRecentButton);
        var row = s.Client.HistoryList.Items.Cast<HistoryRow>().Single();
        Click(RowButton(s.Client.HistoryList, row, "Favorito"));
        await Until(() => s.Client.FavoritesList.ItemCount == 1);
        Assert.Equal(s.HostId, Assert.Single((await ServerProfileAsync(s.Server, "ana")).Favorites).DeviceId);

        // The width is reset and the remote ID cleared, so a width above zero can only come from
        // the history row's own connect, using the ID stored in that row.
        Set(s.Client, "_remoteWidth", 0);
        s.Client.RemoteIdBox.Text = "";
        Click(RowButton(s.Client.HistoryList, row, "↗  Conectar"));
        await Until(() => Get<int>(s.Client, "_remoteWidth") > 0);
        Click(s.Client.DisconnectButton);
        await Until(() => s.Client.HistoryList.ItemCount == 2 && s.HostListening);
        // The service keeps the app's order, newest first, so a refresh does not flip the list.
        var history = Get<AccountService>(s.Client, "_account").History.Select(h => h.Id).ToList();
        Assert.Equal(history, (await ServerProfileAsync(s.Server, "ana")).History.Select(h => h.Id));
    }

    [AvaloniaFact]
    public async Task Address_book_adds_lists_fills_the_remote_id_connects_and_removes()
    {
        // Only a server is started here: no running host has either favourite ID.
        await using var server = await RelayTests.StartAsync();
        var w = Open(NewFolder(), server);
        await SignUpAsync(w, "luis");
        Click(w.NavBookButton);
        w.FavoriteIdBox.Text = "123456789";
        w.PeerNameBox.Text = "Oficina";
        Click(w.SavePeerButton);
        await Until(() => w.FavoritesList.ItemCount == 1 && w.FavoriteIdBox.Text == "");
        w.FavoriteIdBox.Text = "987654321";
        Click(w.SavePeerButton);
        await Until(() => w.FavoritesList.ItemCount == 2);
        // The favourite saved without a name is shown under its ID, in the form name (ID).
        Assert.Equal(["987654321 (987654321)", "Oficina (123456789)"], w.AddressBookBox.Items.Cast<string>());

        w.AddressBookBox.SelectedIndex = 1;
        Assert.Equal("123456789", w.RemoteIdBox.Text);
        var office = w.FavoritesList.Items.Cast<FavoriteRow>().Single(r => r.Name == "Oficina");
        w.RemoteIdBox.Text = "";
        Click(RowButton(w.FavoritesList, office, "↗  Conectar"));
        // No host is online with this ID, so the row's connect fails with this error. The error
        // still shows that the row supplied the ID after the box was cleared.
        await Until(() => w.StatusText.Text == "Error: El equipo 123456789 no está conectado");

        Click(RowButton(w.FavoritesList, office, "✕"));
        await Until(() => w.FavoritesList.ItemCount == 1);
        Assert.Equal("987654321", Assert.Single((await ServerProfileAsync(server, "luis")).Favorites).DeviceId);
        w.Close();
    }

    [AvaloniaFact]
    public async Task My_devices_register_rename_show_hosting_online_connect_and_remove()
    {
        await using var s = await AppSession.StartAsync(connect: false);
        // Hosting is off during sign-up and is switched on only after the name is saved. The
        // online flag checked below therefore follows the host starting to listen.
        s.Host.HostToggle.IsChecked = false;
        await SignUpAsync(s.Host, "eva");
        s.Host.DeviceNameBox.Text = "Portátil";
        Click(s.Host.SaveDeviceNameButton);
        s.Host.HostToggle.IsChecked = true;
        await Until(() => s.HostListening);
        await Until(() => s.Host.DeviceList.Items.Cast<DeviceRow>().Any(d => d.Name == "Portátil" && d.Online));
        var mine = Assert.Single((await ServerProfileAsync(s.Server, "eva")).Devices);
        Assert.Equal(("Portátil", true), (mine.Name, mine.Online));

        s.Client.UsernameBox.Text = "eva";
        s.Client.UserPasswordBox.Text = "clave";
        Click(s.Client.LoginButton);
        // Logging in registers the client's own device too, so the account now lists two devices:
        // the host and the client.
        await Until(() => s.Client.DeviceList.ItemCount == 2);
        Click(s.Client.NavBookButton);
        var host = s.Client.DeviceList.Items.Cast<DeviceRow>().Single(d => d.Id == s.HostId);
        Assert.Equal("En línea", host.Status);
        s.Client.PasswordBox.Text = AppSession.Password;
        Click(RowButton(s.Client.DeviceList, host, "↗  Conectar"));
        await Until(() => Get<int>(s.Client, "_remoteWidth") > 0);
        Click(s.Client.DisconnectButton);

        s.Host.HostToggle.IsChecked = false;
        await Until(() => s.Host.DeviceList.Items.Cast<DeviceRow>().Single().Online == false);
        Assert.False(Assert.Single((await ServerProfileAsync(s.Server, "eva")).Devices, d => d.DeviceId == s.HostId).Online);

        // The row that is not the host is the client's own device; removing it leaves only the
        // host on the account.
        var client = s.Client.DeviceList.Items.Cast<DeviceRow>().Single(d => d.Id != s.HostId);
        Click(s.Client.NavBookButton);
        Click(RowButton(s.Client.DeviceList, client, "✕"));
        await Until(() => s.Client.DeviceList.ItemCount == 1);
        Assert.Single((await ServerProfileAsync(s.Server, "eva")).Devices);
    }
}
