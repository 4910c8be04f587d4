/*
 * Exercises the desktop app through headless Avalonia windows. Most tests run an AppSession with a
 * host window, a client window and a server, act on the client and read the result on both sides,
 * often through the host's log, its listening flag or private fields read with Get. AppTests
 * covers connecting, refusals and prompts; AppSessionToolTests covers the in-session tools;
 * AppWindowTests covers single-window features.
 */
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
        // The password is ten characters from A–Z and 2–9, without I, O, 0 or 1. It must be found
        // in settings.json, and a newly generated one replaces it there.
        Assert.Matches("^[A-HJ-NP-Z2-9]{10}$", password);
        Assert.Contains(password, File.ReadAllText(settings));

        Click(window.GenerateHostPasswordButton);
        Assert.NotEqual(password, window.HostPasswordBox.Text);
        Assert.Contains(window.HostPasswordBox.Text!, File.ReadAllText(settings));
        Click(window.CopyHostIdButton);
        // Awaits once before the clipboard is read, so the copy started by the click can finish.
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
        // The remote picture takes the size of the host's first X11 monitor, read here from the
        // same display.
        Assert.Equal((screen.Width, screen.Height), (Get<int>(s.Client, "_remoteWidth"), Get<int>(s.Client, "_remoteHeight")));
        Assert.NotNull(s.Client.RemoteImage.Source);
        await Until(() => s.HostLog.Contains("Sesión iniciada") && s.Client.CursorImage.IsVisible);
        s.Client.ShowCursorToggle.IsChecked = false;
        Assert.False(s.Client.CursorImage.IsVisible);
        Assert.True(InsideWindow(s.Client.OpenFilesButton) && InsideWindow(s.Client.DisconnectButton));
        Assert.StartsWith("Sesión de host activa", s.Host.StatusText.Text);
        Assert.True(Get<HostWindow>(s.Host, "_chatWindow").IsVisible);

        Click(s.Client.DisconnectButton);
        await Until(() => s.Client.DashboardPanel.IsVisible && s.Client.ConnectButton.IsEnabled);
        Assert.False(Get<HostWindow>(s.Client, "_sessionWindow").IsVisible);
        // After disconnecting, the host must be listening again and show its idle status, and its
        // chat window is hidden.
        await Until(() => s.HostListening && s.HostLog.Contains("Sesión terminada"));
        await Until(() => s.Host.StatusText.Text!.StartsWith("Host a la escucha"));
        Assert.False(Get<HostWindow>(s.Host, "_chatWindow").IsVisible);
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
        // Every SessionPromptWindow opened anywhere is collected. Disposing the subscription at
        // the end keeps the handler from outliving the test.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<SessionPromptWindow>((w, _) => prompts.Add(w));
        async Task<SessionPromptWindow> PromptAsync()
        {
            // The count is taken before connecting, so the wait ends only on a prompt opened by
            // this attempt, and that prompt is returned.
            var count = prompts.Count;
            await s.ConnectAsync(waitForPicture: false);
            await Until(() => prompts.Count > count);
            return prompts[^1];
        }

        var prompt = await PromptAsync();
        // The prompt names the requester by its ID without the grouping spaces. That ID is the one
        // the client window shows as its own.
        Assert.Contains(s.Client.HostIdText.Text!.Replace(" ", ""), prompt.RequesterText.Text);
        Click(prompt.RejectButton);
        await Until(() => s.Client.StatusText.Text == "Error: El equipo remoto rechazó la sesión" && s.Client.ConnectButton.IsEnabled);

        Click((await PromptAsync()).TrustButton);
        await Until(() => Get<int>(s.Client, "_remoteWidth") > 0);
        Click(s.Client.DisconnectButton);
        await Until(() => s.HostListening);
        // The width is reset so the next session's picture can be told apart. The count staying at
        // 2 shows that the trusted device got in without a third prompt.
        Set(s.Client, "_remoteWidth", 0);
        await s.ConnectAsync();
        Assert.Equal(2, prompts.Count);
    }

    [AvaloniaFact]
    public async Task Pointer_clicks_wheel_and_keys_in_the_viewer_act_on_the_host()
    {
        using var x = new XScreen();
        // Creates a 200×200 window at (400, 300) on the host's display. Its X11 event mask is
        // KeyPressMask (1) and ButtonPressMask (4).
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
        // X11 reports the press as event type 4, ButtonPress, in window-relative coordinates, so
        // the window's middle is about (100, 100). The range allows for rounding of the scale.
        var press = x.NextEvent();
        Assert.Equal(4, press.Type);
        Assert.InRange(press.X, 95, 105);
        Assert.InRange(press.Y, 95, 105);
        viewer.MouseWheel(at, new Vector(0, 1));
        // A wheel step up reaches X11 as button 4.
        Assert.Equal(4, x.NextEvent().Detail);
        viewer.KeyPress(Key.Q, RawInputModifiers.None, PhysicalKey.Q, "q");
        viewer.KeyRelease(Key.Q, RawInputModifiers.None, PhysicalKey.Q, "q");
        var key = x.NextEvent();
        // Type 2 is KeyPress, carrying the host's keycode for q.
        Assert.Equal((2, x.Keycode('q')), (key.Type, key.Detail));
    }
}

public class AppSessionToolTests
{
    [AvaloniaFact]
    public async Task Quality_monitor_and_privacy_choices_reach_the_host()
    {
        await using var s = await AppSession.StartAsync();
        // The fourth quality preset asks the host for 20 fps, and the host logs its bitrate as
        // adapted to 2500 kbps.
        s.Client.QualityBox.SelectedIndex = 3;
        await Until(() => s.HostLog.Contains("Calidad: 20 fps") && s.HostLog.Contains("Bitrate adaptado a 2500 kbps"));
        // The monitor list must match the host's X11 monitors before Apply is pressed; applying
        // selects monitor 0 at 1280×800.
        await Until(() => s.Client.MonitorBox.Items.Count == X11Monitors.List().Count && s.Client.MonitorApplyButton.IsEnabled);
        Click(s.Client.MonitorApplyButton);
        await Until(() => s.HostLog.Contains("Monitor cambiado a 0: 1280x800"));
        s.Client.PrivacyToggle.IsChecked = true;
        await Until(() => s.HostLog.Contains("Privacidad activada"));
        s.Client.PrivacyToggle.IsChecked = false;
        await Until(() => s.HostLog.Contains("Privacidad desactivada"));
    }

    [AvaloniaFact]
    public async Task Chat_sent_with_enter_or_the_button_reaches_the_host()
    {
        await using var s = await AppSession.StartAsync();
        s.Client.ChatInputBox.Text = "hola";
        s.Client.ChatInputBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Until(() => s.HostLog.Contains("Chat: hola"));
        // The host reads it in its chat window, shown when the session started.
        Assert.True(Get<HostWindow>(s.Host, "_chatWindow").IsVisible);
        // The sender's own line appears in its output prefixed with '<', and the input box is
        // emptied after sending.
        Assert.Contains("< hola", s.Client.ChatOutputBox.Text);
        Assert.Equal("", s.Client.ChatInputBox.Text);
        s.Client.ChatInputBox.Text = "adiós";
        Click(s.Client.ChatSendButton);
        await Until(() => s.HostLog.Contains("Chat: adiós"));
    }

    [AvaloniaFact]
    public async Task Files_download_a_remote_path_into_downloads_and_an_empty_path_is_refused()
    {
        await using var s = await AppSession.StartAsync();
        Click(s.Client.OpenFilesButton);
        Click(s.Client.DownloadButton);
        Assert.Equal("Indica la ruta remota", s.Client.FileStatusText.Text);
        Assert.True(InsideWindow(s.Client.UploadButton) && InsideWindow(s.Client.FileStatusText));
        // Host and client share one file system, so a file written in a new folder can be fetched
        // by its path. The download lands in the client's download directory under the same name.
        var remote = Path.Combine(NewFolder(), "informe.txt");
        File.WriteAllText(remote, "contenido");
        s.Client.RemoteFileBox.Text = remote;
        Click(s.Client.DownloadButton);
        var local = Path.Combine(Get<string>(s.Client, "_downloadDirectory"), "informe.txt");
        // The transfer's own event and the download call each report success; either may come last.
        await Until(() => s.Client.FileStatusText.Text == "Transferencia completada" || s.Client.FileStatusText.Text == "Descargado a " + local);
        Assert.Equal("contenido", File.ReadAllText(local));
    }

    [AvaloniaFact]
    public async Task Host_sound_is_played_on_the_client()
    {
        var input = Path.Combine(NewFolder(), "in.wav");
        // Writes three seconds of a 440 Hz tone at amplitude 12,000 on the left channel only, with
        // silence on the right, as 48 kHz 16-bit stereo.
        using (var wav = new NAudio.Wave.WaveFileWriter(input, new NAudio.Wave.WaveFormat(48000, 16, 2)))
            for (var i = 0; i < 48000 * 3; i++)
                wav.WriteSamples([(short)(12000 * Math.Sin(i * 2 * Math.PI * 440 / 48000)), 0], 0, 2);
        var output = Path.Combine(NewFolder(), "out.wav");
        // The variables point the app's sound input and output at these files. They are cleared in
        // finally, so they do not reach later tests whatever happens here.
        Environment.SetEnvironmentVariable("PRIVEDOR_AUDIO_IN", input);
        Environment.SetEnvironmentVariable("PRIVEDOR_AUDIO_OUT", output);
        try
        {
            await using var s = await AppSession.StartAsync();
            int Peak()
            {
                if (!File.Exists(output)) return 0;
                using var file = File.Open(output, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var bytes = new byte[file.Length];
                file.ReadExactly(bytes);
                // Skips the first 22 16-bit values, the 44-byte WAV header, and takes the largest
                // absolute sample. A file no longer than the header gives an empty range; the
                // nullable Max then returns null and the peak is 0.
                return Enumerable.Range(22, Math.Max(0, bytes.Length / 2 - 22)).Max(i => (int?)Math.Abs((int)BitConverter.ToInt16(bytes, i * 2))) ?? 0;
            }
            // 6000 is half the 12,000 written, so some loss of level on the way is tolerated.
            await Until(() => Peak() > 6000, seconds: 20);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRIVEDOR_AUDIO_IN", null);
            Environment.SetEnvironmentVariable("PRIVEDOR_AUDIO_OUT", null);
        }
    }

    [AvaloniaFact]
    public async Task Clipboard_text_goes_both_ways_without_echo()
    {
        var window = Open(NewFolder());
        // Creates two connected session ends: the app's side is bound to the window's clipboard,
        // and the test plays the peer.
        var (local, peer) = await Loopback.SessionPairAsync();
        using var cts = new CancellationTokenSource();
        var sync = new Privedor.App.Clipboard.ClipboardSync(local, window);
        var dispatcher = new Privedor.Core.Networking.SessionDispatcher(local);
        sync.AttachTo(dispatcher);
        _ = dispatcher.RunAsync(cts.Token);
        // Text set before the monitor starts must not be sent, so the first message the peer
        // receives below can only be the later local change.
        await window.Clipboard!.SetTextAsync("ya estaba");
        _ = sync.RunMonitorAsync(cts.Token);

        await peer.SendAsync(Privedor.Core.Protocol.MessageType.Clipboard, "remoto"u8.ToArray());
        string? text = null;
        await Until(() => (text = window.Clipboard.TryGetTextAsync().Result) == "remoto");
        // Waits long enough for the monitor to see remoto on the clipboard. Remoto must not be
        // sent back, so the peer's first message has to be local.
        await Task.Delay(1200);
        await window.Clipboard.SetTextAsync("local");
        var (type, payload) = await peer.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((Privedor.Core.Protocol.MessageType.Clipboard, "local"), (type, System.Text.Encoding.UTF8.GetString(payload)));
        cts.Cancel();
        window.Close();
    }
}

public class AppWindowTests
{
    [AvaloniaFact]
    public async Task Hosting_at_start_follows_the_setting_and_unticking_stops_it()
    {
        // The saved setting AutoHost true starts hosting with the window: the toggle is ticked and
        // a host service exists.
        var window = Open(NewFolder(), settings: """{"AutoHost":true}""");
        Assert.True(window.HostToggle.IsChecked);
        Assert.NotNull(Get<Privedor.App.Host.HostService>(window, "_hostService"));
        window.HostToggle.IsChecked = false;
        await Until(() => window.StatusText.Text!.StartsWith("Host detenido"));
        Assert.False(Get<Privedor.App.Host.HostService>(window, "_hostService").IsListening);
        window.Close();
    }

    [AvaloniaFact]
    public void Trusted_devices_window_lists_and_removes_them()
    {
        var window = Open(NewFolder());
        var trusted = Get<TrustedDevices>(window, "_trustedDevices");
        trusted.Add("222222222");
        trusted.Add("111111111");
        TrustedDevicesWindow? list = null;
        using var opened = Window.WindowOpenedEvent.AddClassHandler<TrustedDevicesWindow>((w, _) => list = w);
        Click(window.TrustedButton);
        Assert.NotNull(list);
        Assert.Equal(["111111111", "222222222"], list.DevicesList.Items.Cast<string>().Order());
        list.DevicesList.SelectedItem = "111111111";
        Click(list.RemoveButton);
        Assert.Equal(["222222222"], list.DevicesList.Items.Cast<string>());
        Assert.False(trusted.Contains("111111111"));
        Click(list.CloseButton);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Wake_on_lan_needs_a_valid_mac_and_sends_the_magic_packet()
    {
        var window = Open(NewFolder());
        Click(window.WolButton);
        await Until(() => window.StatusText.Text == "Indica una MAC para WOL");
        window.WolMacBox.Text = "00:11:22:zz";
        Click(window.WolButton);
        await Until(() => window.StatusText.Text == "WOL: MAC no válida: 00:11:22:zz");

        using var listener = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        var mac = Privedor.Core.Network.WakeOnLan.ParseMac("00-11-22-AA-bb-CC");
        Privedor.Core.Network.WakeOnLan.Send(mac, "127.0.0.1", ((System.Net.IPEndPoint)listener.Client.LocalEndPoint!).Port);
        var packet = (await listener.ReceiveAsync()).Buffer;
        // A magic packet is six 0xFF bytes followed by the MAC sixteen times, 102 bytes in all.
        // ParseMac accepts dashes and mixed case.
        Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(m => m)), packet);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Update_check_without_a_server_says_so_and_apply_update_swaps_and_relaunches()
    {
        var window = Open(NewFolder());
        Click(window.CheckUpdateButton);
        // With no update server reachable, the check can take a while to fail, so up to 40 seconds
        // are allowed.
        await Until(() => window.StatusText.Text == "No se pudo consultar el servidor de actualizaciones", seconds: 40);
        window.Close();

        var dir = NewFolder();
        string pending = Path.Combine(dir, "Privedor.upd"), target = Path.Combine(dir, "Privedor"), marker = Path.Combine(dir, "started");
        // The pending update is a shell script that touches the marker file when run, so the
        // marker proves the swapped program was launched.
        File.WriteAllText(pending, $"#!/bin/sh\ntouch '{marker}'\n");
        File.WriteAllText(target, "old");
        // The pending file is written without the execute bit; the program keeps its own.
        File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Runs the app's own assembly in a separate process with --apply-update, the pending file
        // and the target. After it exits, the target holds the script and the pending file is
        // gone.
        using var process = System.Diagnostics.Process.Start("dotnet", [typeof(MainWindow).Assembly.Location, "--apply-update", pending, target]);
        await process.WaitForExitAsync();
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(target));
        Assert.False(File.Exists(pending));
        // The relaunched program runs on its own after the updater exits, so the marker is waited
        // for rather than checked at once.
        await Until(() => File.Exists(marker));
    }

    [AvaloniaFact]
    public void Settings_are_kept_across_restarts_and_start_with_windows_needs_windows()
    {
        var config = NewFolder();
        var window = Open(config);
        window.AllowAllBox.IsChecked = true;
        window.RemoteIdBox.Text = "123456789";
        window.DeviceNameBox.Text = "Oficina";
        window.AutoStartBox.IsChecked = true;
        var password = window.HostPasswordBox.Text;
        window.Close();

        var again = Open(config);
        // AutoHost was never ticked and must stay false; the other four values come back from the
        // saved settings.
        Assert.Equal((true, false, "123456789", "Oficina", password),
            (again.AllowAllBox.IsChecked, again.AutoHostBox.IsChecked, again.RemoteIdBox.Text, again.DeviceNameBox.Text, again.HostPasswordBox.Text));
        // Start with Windows keeps its tick only where the app runs on Windows.
        Assert.Equal(OperatingSystem.IsWindows(), again.AutoStartBox.IsChecked);
        again.Close();
    }

    [AvaloniaFact]
    public void Sidebar_shows_one_section_at_a_time()
    {
        var w = Open(NewFolder());
        Control[] panels = [w.DashboardPanel, w.RecentPanel, w.FavoritesPanel, w.UserPanel, w.SettingsPanel, w.HelpPanel];
        // Each click must leave exactly its own panel visible. Home comes last, so the window ends
        // on the dashboard.
        foreach (var (button, panel) in new (Button, Control)[] { (w.NavRecentButton, w.RecentPanel), (w.NavBookButton, w.FavoritesPanel),
                     (w.NavUserButton, w.UserPanel), (w.NavSettingsButton, w.SettingsPanel), (w.NavHelpButton, w.HelpPanel), (w.NavHomeButton, w.DashboardPanel) })
        {
            Click(button);
            Assert.Equal([panel], panels.Where(p => p.IsVisible));
        }
        w.Close();
    }
}
