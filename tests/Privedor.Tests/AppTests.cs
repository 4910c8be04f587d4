using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Privedor.App;
using Privedor.Host.X11;
using static Privedor.Tests.AppHarness;

namespace Privedor.Tests;

public class AppTests
{
    [AvaloniaFact]
    public async Task Start_shows_the_grouped_id_a_saved_password_and_the_version()
    {
        var config = NewFolder();
        var window = Open(config);
        var settings = Path.Combine(config, "Privedor", "settings.json");
        Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3}$", window.HostIdText.Text);
        Assert.Equal("v1.0.0", window.VersionText.Text);
        var password = window.HostPasswordBox.Text!;
        Assert.Matches("^[A-HJ-NP-Z2-9]{10}$", password);
        Assert.Contains(password, File.ReadAllText(settings));

        Click(window.GenerateHostPasswordButton);
        Assert.NotEqual(password, window.HostPasswordBox.Text);
        Assert.Contains(window.HostPasswordBox.Text!, File.ReadAllText(settings));
        Click(window.CopyHostIdButton);
        await Until(() => true);
        Assert.Equal(window.HostIdText.Text, await window.Clipboard!.TryGetTextAsync());
        Click(window.CopyHostPasswordButton);
        await Until(() => true);
        Assert.Equal(window.HostPasswordBox.Text, await window.Clipboard!.TryGetTextAsync());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Connect_shows_the_remote_screen_and_cursor_and_disconnect_returns_to_the_dashboard()
    {
        await using var s = await AppSession.StartAsync();
        var screen = X11Monitors.List()[0];
        Assert.Equal((screen.Width, screen.Height), (Get<int>(s.Client, "_remoteWidth"), Get<int>(s.Client, "_remoteHeight")));
        Assert.NotNull(s.Client.RemoteImage.Source);
        await Until(() => s.HostLog.Contains("Sesión iniciada") && s.Client.CursorImage.IsVisible);
        s.Client.ShowCursorToggle.IsChecked = false;
        Assert.False(s.Client.CursorImage.IsVisible);

        Click(s.Client.DisconnectButton);
        await Until(() => s.Client.DashboardPanel.IsVisible && s.Client.ConnectButton.IsEnabled);
        Assert.False(Get<HostWindow>(s.Client, "_sessionWindow").IsVisible);
        await Until(() => s.HostListening && s.HostLog.Contains("Sesión terminada"));
    }

    [AvaloniaFact]
    public async Task Connect_refuses_an_empty_id_and_a_wrong_password_gives_no_session()
    {
        await using var s = await AppSession.StartAsync(connect: false);
        Click(s.Client.ConnectButton);
        await Until(() => s.Client.StatusText.Text == "Indica el ID remoto");

        await s.ConnectAsync("otra", waitForPicture: false);
        await Until(() => s.Client.StatusText.Text!.StartsWith("Error:") && s.Client.ConnectButton.IsEnabled);
        Assert.Equal(0, Get<int>(s.Client, "_remoteWidth"));
        // The host is left free for the next client.
        await Until(() => s.HostListening);
        await s.ConnectAsync();
    }

    [AvaloniaFact]
    public async Task Host_asks_before_accepting_and_trusted_devices_skip_the_question()
    {
        await using var s = await AppSession.StartAsync(allowAll: false, connect: false);
        var prompts = new List<SessionPromptWindow>();
        using var opened = Window.WindowOpenedEvent.AddClassHandler<SessionPromptWindow>((w, _) => prompts.Add(w));
        async Task<SessionPromptWindow> PromptAsync()
        {
            var count = prompts.Count;
            await s.ConnectAsync(waitForPicture: false);
            await Until(() => prompts.Count > count);
            return prompts[^1];
        }

        var prompt = await PromptAsync();
        Assert.Contains(s.Client.HostIdText.Text!.Replace(" ", ""), prompt.RequesterText.Text);
        Click(prompt.RejectButton);
        await Until(() => s.Client.StatusText.Text == "Error: El equipo remoto rechazó la sesión" && s.Client.ConnectButton.IsEnabled);

        Click((await PromptAsync()).TrustButton);
        await Until(() => Get<int>(s.Client, "_remoteWidth") > 0);
        Click(s.Client.DisconnectButton);
        await Until(() => s.HostListening);
        Set(s.Client, "_remoteWidth", 0);
        await s.ConnectAsync();
        Assert.Equal(2, prompts.Count);
    }

    [AvaloniaFact]
    public async Task Pointer_clicks_wheel_and_keys_in_the_viewer_act_on_the_host()
    {
        using var x = new XScreen();
        x.Window(400, 300, 200, 200, 0x00FF00, events: 1 | 4);
        await using var s = await AppSession.StartAsync();
        var viewer = Get<HostWindow>(s.Client, "_sessionWindow");
        var viewport = s.Client.Viewport;
        await Until(() => viewport.Bounds.Width > 0);
        // The middle of the host's green window, in the viewer's coordinates.
        var scale = Math.Min(viewport.Bounds.Width / 1280, viewport.Bounds.Height / 800);
        var inside = new Point((viewport.Bounds.Width - 1280 * scale) / 2 + 500 * scale, (viewport.Bounds.Height - 800 * scale) / 2 + 400 * scale);
        var at = viewport.TranslatePoint(inside, viewer)!.Value;

        viewer.MouseMove(at);
        viewer.MouseDown(at, MouseButton.Left);
        viewer.MouseUp(at, MouseButton.Left);
        var press = x.NextEvent();
        Assert.Equal(4, press.Type);
        Assert.InRange(press.X, 95, 105);
        Assert.InRange(press.Y, 95, 105);
        viewer.MouseWheel(at, new Vector(0, 1));
        Assert.Equal(4, x.NextEvent().Detail);
        viewer.KeyPress(Key.Q, RawInputModifiers.None, PhysicalKey.Q, "q");
        viewer.KeyRelease(Key.Q, RawInputModifiers.None, PhysicalKey.Q, "q");
        var key = x.NextEvent();
        Assert.Equal((2, x.Keycode('q')), (key.Type, key.Detail));
    }
}
