/*
 * Checks the QuickSupport window from start to close against a local relay server. The window's
 * relay fields are pointed at that server before it is shown, and the test waits until the host
 * service listens. A client window then connects twice with the displayed ID and password: the
 * first prompt is rejected and the second accepted. After the client disconnects, the test checks
 * that the log has scrolled to its end and that closing the window stops the host.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Privedor.App;
using Privedor.App.Host;
using Privedor.Core.Crypto;
using static Privedor.Tests.AppHarness;

namespace Privedor.Tests;

public class QuickSupportTests
{
    [AvaloniaFact]
    public async Task QuickSupport_shows_its_id_and_password_and_hosts_confirmed_sessions_until_closed()
    {
        await using var server = await RelayTests.StartAsync();
        // Set before the window is constructed, so the value is already in place when the window
        // starts up.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        var qs = new Privedor.QuickSupport.MainWindow();
        // These private fields are set before Show, because the host only starts listening once
        // the window is shown.
        Set(qs, "_relayHost", "127.0.0.1");
        Set(qs, "_relayPort", server.RelayPort);
        Set(qs, "_relayFingerprint", server.Fingerprint);
        var prompts = new List<SessionPromptWindow>();
        // Every SessionPromptWindow that opens is added to prompts, in the order it opened.
        // Disposing the handle at the end of the test removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<SessionPromptWindow>((w, _) => prompts.Add(w));
        qs.Show();
        var host = Get<HostService>(qs, "_host");
        await Until(() => host.IsListening);
        var id = Get<DeviceIdentity>(qs, "_identity").DeviceId;
        // The ID is shown with spaces between groups, so the spaces are removed before it is
        // compared with the identity's raw DeviceId.
        Assert.Equal(id, qs.IdText.Text!.Replace(" ", ""));
        Assert.Matches("^[A-HJ-NP-Z2-9]{8}$", qs.PasswordBox.Text);

        var client = Open(NewFolder(), server);
        client.RemoteIdBox.Text = id;
        client.PasswordBox.Text = qs.PasswordBox.Text;
        Click(client.ConnectButton);
        await Until(() => prompts.Count == 1);
        Click(prompts[0].RejectButton);
        // A rejection must do two things: show the error on the client and put the host back to
        // listening, so a second attempt can reach it.
        await Until(() => client.StatusText.Text == "Error: El equipo remoto rechazó la sesión" && host.IsListening);
        Click(client.ConnectButton);
        await Until(() => prompts.Count == 2);
        Assert.False(prompts[1].TrustButton.IsVisible);
        Click(prompts[1].AcceptButton);
        // A _remoteWidth above zero means the client has received the remote screen size.
        await Until(() => Get<int>(client, "_remoteWidth") > 0 && qs.StatusText.Text == "Sesión remota activa");
        Assert.Contains("Sesión iniciada", qs.LogBox.Text);

        Click(client.DisconnectButton);
        await Until(() => client.ConnectButton.IsEnabled && host.IsListening);
        // The log keeps its newest line in view once it outgrows its box.
        var log = qs.LogBox.GetVisualDescendants().OfType<ScrollViewer>().Single();
        await Until(() => log.Extent.Height > log.Viewport.Height && log.Offset.Y + log.Viewport.Height >= log.Extent.Height - 1);
        qs.Close();
        // Checked right after Close with no waiting, so closing the window stops the host
        // synchronously.
        Assert.False(host.IsListening);
        await Task.Delay(300);
        client.Close();
    }
}
