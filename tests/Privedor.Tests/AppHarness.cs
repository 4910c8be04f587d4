using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Privedor.App;
using Privedor.App.Host;
using Privedor.Core.Crypto;
using PrivedorRelay;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Privedor.Tests.AppHarness))]

namespace Privedor.Tests;

/// <summary>
/// Privedor's windows as Program builds them, on Avalonia's headless platform. Each window gets its
/// own settings folder (XDG_CONFIG_HOME) and is pointed at the stand-in server the way --relay and
/// --trust would point it.
/// </summary>
public static class AppHarness
{
    public static AppBuilder BuildAvaloniaApp() => Privedor.App.Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "privedor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A window whose settings live in <paramref name="config"/>; hosting at start is off unless the settings say otherwise.</summary>
    public static MainWindow Open(string config, StandInServer? server = null, string settings = """{"AutoHost":false}""")
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("HOME", config);
        var settingsFile = Path.Combine(config, "Privedor", "settings.json");
        if (!File.Exists(settingsFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
            File.WriteAllText(settingsFile, settings);
        }
        var window = new MainWindow();
        if (server is not null)
        {
            Set(window, "_relayHost", "127.0.0.1");
            Set(window, "_relayPort", server.RelayPort);
            Set(window, "_relayFingerprint", server.Fingerprint);
            Set(window, "_accountUrl", $"https://127.0.0.1:{server.AccountsPort}");
        }
        window.Show();
        return window;
    }

    public static void Set(object target, string field, object value)
        => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    public static T Get<T>(object target, string field)
        => (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The button with this text in one list's rows, once the list's section is shown.</summary>
    public static Button RowButton(ItemsControl list, object row, string text)
    {
        Avalonia.LogicalTree.LogicalExtensions.FindLogicalAncestorOfType<Window>(list)!.UpdateLayout();
        return list.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.DataContext, row) && (string?)b.Content == text);
    }

    /// <summary>Whether the control lies wholly inside its window.</summary>
    public static bool InsideWindow(Control control)
    {
        var window = TopLevel.GetTopLevel(control)!;
        window.UpdateLayout();
        return control.TranslatePoint(new Point(control.Bounds.Width, control.Bounds.Height), window) is { } corner
            && corner.X <= window.Bounds.Width && corner.Y <= window.Bounds.Height;
    }

    /// <summary>Creates an account from the window's Usuario section (the service asks no code).</summary>
    public static async Task SignUpAsync(MainWindow window, string user)
    {
        window.UsernameBox.Text = user;
        window.EmailBox.Text = user + "@example.com";
        window.UserPasswordBox.Text = "clave";
        Click(window.RegisterButton);
        await Until(() => window.AccountCard.IsVisible && window.AccountInfoText.Text == user);
    }

    /// <summary>Lets the UI thread run until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }
}

/// <summary>A host window and a client window joined through the stand-in server.</summary>
public sealed class AppSession : IAsyncDisposable
{
    public const string Password = "clave-host";
    public required StandInServer Server { get; init; }
    public required MainWindow Host { get; init; }
    public required MainWindow Client { get; init; }
    public string HostId => AppHarness.Get<DeviceIdentity>(Host, "_identity").DeviceId;
    public string HostLog => Host.ChatOutputBox.Text ?? "";
    public bool HostListening => AppHarness.Get<HostService>(Host, "_hostService")?.IsListening == true;

    public static async Task<AppSession> StartAsync(bool allowAll = true, bool connect = true)
    {
        var server = await RelayTests.StartAsync();
        var host = AppHarness.Open(AppHarness.NewFolder(), server);
        host.HostPasswordBox.Text = Password;
        host.AllowAllBox.IsChecked = allowAll;
        host.HostToggle.IsChecked = true;
        var session = new AppSession { Server = server, Host = host, Client = AppHarness.Open(AppHarness.NewFolder(), server) };
        await AppHarness.Until(() => session.HostListening);
        if (connect)
            await session.ConnectAsync();
        return session;
    }

    /// <summary>Asks for the host from the client window; waits for the first picture unless told not to.</summary>
    public async Task ConnectAsync(string password = Password, bool waitForPicture = true)
    {
        // As the window shows and copies it: grouped.
        Client.RemoteIdBox.Text = MainWindow.FormatId(HostId);
        Client.PasswordBox.Text = password;
        AppHarness.Click(Client.ConnectButton);
        if (waitForPicture)
            await AppHarness.Until(() => AppHarness.Get<int>(Client, "_remoteWidth") > 0);
    }

    public async ValueTask DisposeAsync()
    {
        if (Client.DisconnectButton.IsEnabled)
            AppHarness.Click(Client.DisconnectButton);
        Host.HostToggle.IsChecked = false;
        // The windows close once the disconnect has run its course on the UI thread.
        await AppHarness.Until(() => Client.ConnectButton.IsEnabled);
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Client.Close();
        Host.Close();
        await Server.DisposeAsync();
    }
}
