using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Privedor.App;
using Privedor.App.Host;
using Privedor.Core.Crypto;
using Privedor.Core.Protocol.Relay;

namespace Privedor.QuickSupport;

/// <summary>
/// One window for the person who asks for help: this device's ID and a session password made at
/// start, hosting through the relay while the window is open.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DeviceIdentity _identity;
    private readonly HostService _host;
    private string _relayHost = "relay.example";
    private int _relayPort = 5000;
    private string? _relayFingerprint;
    private string? _relayToken;
    private bool _insecure;

    public MainWindow()
    {
        InitializeComponent();
        // The same identity file as Privedor, so the ID is this device's.
        _identity = IdentityStore.LoadOrCreate(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Privedor", "identity.bin"),
            Environment.MachineName);
        IdText.Text = Privedor.App.MainWindow.FormatId(_identity.DeviceId);
        PasswordBox.Text = Privedor.App.MainWindow.GeneratePassword(8);
        ReadRelayArguments(Environment.GetCommandLineArgs());

        _host = new HostService(_identity, line => Dispatcher.UIThread.Post(() =>
        {
            LogBox.Text += line + "\n";
            // The caret at the end keeps the newest line in view.
            LogBox.CaretIndex = LogBox.Text.Length;
        }));
        _host.SessionRequested += ConfirmAsync;
        _host.SessionStarted += () => Dispatcher.UIThread.Post(() => SetStatus("Sesión remota activa", "SuccessBrush"));
        _host.SessionEnded += () => Dispatcher.UIThread.Post(() => SetStatus("Sesión terminada. Esperando conexión...", "WarningBrush"));

        TitleBar.PointerPressed += (_, e) => BeginMoveDrag(e);
        MinimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        CloseButton.Click += (_, _) => Close();
        CopyIdButton.Click += async (_, _) => await CopyAsync(_identity.DeviceId);
        CopyPasswordButton.Click += async (_, _) => await CopyAsync(PasswordBox.Text);
        Opened += (_, _) =>
        {
            _host.Start(new HostService.Config(_relayHost, _relayPort, PasswordBox.Text ?? "", StartInTray: false,
                EnableChat: true, EnableClipboard: true, EnableFileTransfer: true, EnablePrivacy: true,
                _relayFingerprint, _insecure, AllowAll: false, _relayToken, AllowRemoteUnlock: false));
            SetStatus($"Esperando conexión en {_relayHost}:{_relayPort}...", "WarningBrush");
        };
        Closing += (_, _) => _host.Stop();
    }

    /// <summary>--relay host:port, --trust FINGERPRINT, --insecure and --relay-token T, as Privedor reads them.</summary>
    private void ReadRelayArguments(string[] args)
    {
        string? Value(string name) => Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (Value("--relay") is { } relay)
        {
            var parts = relay.Split(':');
            _relayHost = parts[0];
            if (parts.Length > 1 && int.TryParse(parts[1], out var port))
                _relayPort = port;
        }
        _relayFingerprint = Value("--trust");
        _relayToken = Value("--relay-token");
        _insecure = args.Contains("--insecure");
    }

    private Task<bool> ConfirmAsync(IncomingRequest request)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () =>
        {
            var prompt = new SessionPromptWindow(request.RequesterId, request.RequesterName);
            prompt.SetOwner(this);
            // QuickSupport keeps no trusted devices, so there is nothing to trust.
            prompt.TrustButton.IsVisible = false;
            prompt.Show();
            answer.TrySetResult(await prompt.Result != SessionDecision.Reject);
        });
        return answer.Task;
    }

    private void SetStatus(string text, string brush)
    {
        StatusText.Text = text;
        if (this.TryFindResource(brush, out var fill) && fill is Avalonia.Media.IBrush b)
            StatusDot.Fill = b;
    }

    private async Task CopyAsync(string? text)
    {
        if (!string.IsNullOrEmpty(text) && Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }
}
