/*
 * Runs the main window's side of a remote session. The constructor loads the identity, settings
 * and account from the application data folder, wires every button and timer, and then applies
 * command-line overrides. ConnectAsync runs the connection on a background task and always resets
 * the session UI when that task ends. Decoded frames, cursor updates and audio arrive through
 * callbacks, which post their work to the UI thread. Disconnect tears down the shared session
 * fields, and the file-transfer handlers check those fields for null. The chat, files and session
 * windows only hide or disconnect when closed, until the main window's Closing handler sets
 * _exiting.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Google.Protobuf;
using Privedor.App.Audio;
using Privedor.Client.Input;
using Privedor.Client.Media;
using Privedor.Core.Accounts;
using Privedor.Core.Crypto;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Media;
using Privedor.Core.Protocol.Video;
using Privedor.Core.Update;

namespace Privedor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Default relay endpoint, replaced later in the constructor by "--relay host[:port]". For
    /// example, "--relay r:7000" gives host "r" and port 7000, while "--relay r" or a non-numeric
    /// port keeps 5000.
    /// </summary>
    private string _relayHost = "relay.example";
    private int _relayPort = 5000;
    private string _accountUrl = "https://relay.example:5443";
    /// <summary>
    /// Stays empty unless "--trust" supplies a value on the command line.
    /// </summary>
    private string _relayFingerprint = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        // The identity file is created if it is absent. Its DeviceId is what the status bar and
        // host panel show as this machine's ID.
        _identity = IdentityStore.LoadOrCreate(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Privedor", "identity.bin"),
            Environment.MachineName);
        _downloadDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        _trustedDevices = new TrustedDevices(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Privedor",
                "trusted.json"));
        _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Privedor",
            "settings.json");
        // Loaded before ApplySettings so the saved host password is in HostPasswordBox when the
        // empty-password check below runs.
        _settings = AppSettings.Load(_settingsPath);
        _account = new AccountService(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Privedor",
            "account.json"));
        // The handler posts RefreshAccountViews to the UI thread, so an account change raised on
        // any thread updates the controls there.
        _account.Changed += () => Dispatcher.UIThread.Post(RefreshAccountViews);
        ApplySettings();

        // Contraseña por defecto: la guardada o una generada al instante.
        if (string.IsNullOrWhiteSpace(HostPasswordBox.Text))
        {
            // The generated password is saved right away, so the next start restores it instead of
            // generating a different one.
            HostPasswordBox.Text = GeneratePassword(10);
            _settings.HostPassword = HostPasswordBox.Text;
            _settings.Save(_settingsPath);
        }

        // Cerrar la ventana principal (X) sale de la app: no queda ningún
        // proceso colgado.
        Closing += (_, _) =>
        {
            // El cierre es definitivo: sin esto, las ventanas auxiliares
            // cancelarían su cierre y el proceso seguiría vivo.
            _exiting = true;
            // Settings are saved first, while the controls still hold their values, and then the
            // auxiliary windows are closed. _exiting is already set, so their handlers let them
            // close.
            SaveSettings();
            _sessionWindow?.Close();
            _chatWindow?.Close();
            _filesWindow?.Close();
        };
        // FormatId is used for display. The connect path strips the spaces again before use.
        StatusText.Text = "Mi ID: " + FormatId(_identity.DeviceId);
        HostIdText.Text = FormatId(_identity.DeviceId);

        // ToString(3) gives major.minor.build. If the assembly has no version, "1.0.0" is shown.
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        VersionText.Text = "v" + version;
        AboutText.Text = $"Privedor {version} — cifrado E2E ChaCha20-Poly1305.";

        ConnectButton.Click += async (_, _) => await ConnectAsync();
        DisconnectButton.Click += (_, _) => Disconnect();
        DownloadButton.Click += async (_, _) => await DownloadFileAsync();
        UploadButton.Click += async (_, _) => await UploadFileAsync();
        SavePeerButton.Click += (_, _) => SavePeer();
        ChatSendButton.Click += (_, _) => SendChat();
        PrivacyToggle.IsCheckedChanged += (_, _) => SendPrivacy();
        MonitorApplyButton.Click += async (_, _) => await SwitchMonitorAsync();
        WolButton.Click += async (_, _) => await SendWakeOnLanAsync();
        TrustedButton.Click += (_, _) => new TrustedDevicesWindow(_trustedDevices).ShowDialog(this);
        // The chat and files windows hide instead of closing, so these buttons bring back the same
        // instances with their contents intact.
        OpenChatButton.Click += (_, _) => { _chatWindow?.Show(); _chatWindow?.Activate(); };
        OpenFilesButton.Click += (_, _) => { _filesWindow?.Show(); _filesWindow?.Activate(); };
        ShowCursorToggle.IsCheckedChanged += (_, _) => UpdateCursorPosition();

        // The order of these entries matters: SendQuality maps indexes 1 to 4 to fps and bitrate,
        // and index 0 ("automatic") sends nothing.
        QualityBox.Items.Add("Automática");
        QualityBox.Items.Add("Alta (12 Mbps)");
        QualityBox.Items.Add("Equilibrada (6 Mbps)");
        QualityBox.Items.Add("Baja / ahorro (2.5 Mbps)");
        QualityBox.Items.Add("Máxima / LAN (20 Mbps, 60 fps)");
        QualityBox.SelectedIndex = 0;
        // The handler is attached after SelectedIndex is set, so the initial selection does not
        // try to send a quality message.
        QualityBox.SelectionChanged += (_, _) => SendQuality();

        LoginButton.Click += async (_, _) => await AccountLoginAsync(false);
        RegisterButton.Click += async (_, _) => await AccountLoginAsync(true);
        VerifyButton.Click += async (_, _) => await AccountVerifyAsync();
        LogoutButton.Click += (_, _) => AccountLogout();
        GenerateHostPasswordButton.Click += (_, _) =>
        {
            HostPasswordBox.Text = GeneratePassword(10);
            _settings.HostPassword = HostPasswordBox.Text;
            _settings.Save(_settingsPath);
            SetStatus("Contraseña de host generada");
        };
        SaveDeviceNameButton.Click += (_, _) =>
        {
            SaveSettings();
            RegisterThisDeviceAsync();
        };
        RegisterDeviceButton.Click += (_, _) => RegisterThisDeviceAsync();
        HostToggle.IsCheckedChanged += (_, _) => ToggleHost();
        AutoStartBox.IsCheckedChanged += (_, _) => SetAutoStart(AutoStartBox.IsChecked == true);
        // The handler is already attached, so restoring the checkbox here calls SetAutoStart again
        // whenever the restored value differs from the box's current one.
        AutoStartBox.IsChecked = IsAutoStartEnabled();
        AutoHostBox.IsCheckedChanged += (_, _) => SaveSettings();

        AddressBookBox.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared. The box is assumed to list
            // favorites in the same order as _account.Favorites.
            if (AddressBookBox.SelectedIndex >= 0 && AddressBookBox.SelectedIndex < _account.Favorites.Count)
            {
                RemoteIdBox.Text = _account.Favorites[AddressBookBox.SelectedIndex].DeviceId;
            }
        };
        // Each list shows its rows through the view built in code, which carries the row's buttons.
        HistoryList.ItemTemplate = new FuncDataTemplate<HistoryRow>((_, _) => CreateHistoryItemView());
        // The favorites and devices lists get their panels and cards from builder methods rather
        // than from markup.
        FavoritesList.ItemsPanel = new FuncTemplate<Panel?>(BuildFavoriteListPanel);
        FavoritesList.ItemTemplate = new FuncDataTemplate<FavoriteRow>((_, _) => BuildFavoriteCard());
        DeviceList.ItemsPanel = new FuncTemplate<Panel?>(BuildDeviceListPanel);
        DeviceList.ItemTemplate = new FuncDataTemplate<DeviceRow>((_, _) => BuildDeviceCard());
        RefreshAccountViews();
        // The result is discarded on purpose: restoring the account session and registering the
        // device runs in the background while the window opens.
        _ = RestoreAndRegisterAsync();

        // Input is only captured while the pointer or keyboard focus is on Viewport.
        Viewport.PointerMoved += OnPointerMoved;
        Viewport.PointerPressed += OnPointerPressed;
        Viewport.PointerReleased += OnPointerReleased;
        Viewport.PointerWheelChanged += OnPointerWheelChanged;
        Viewport.KeyDown += OnKeyDown;
        Viewport.KeyUp += OnKeyUp;

        SetupTray();
        // Must run after InitializeComponent: it moves the session toolbar, viewport, chat and
        // files controls out of this window into the auxiliary windows.
        SetupSessionWindows();

        // Actualizaciones automáticas: comprobar al arrancar y luego cada
        // 6 h. El usuario decide cuándo aplicar.
        UpdateButton.Click += async (_, _) => await InstallUpdateAsync();
        UpdateLaterButton.Click += (_, _) => PostponeUpdate();
        CheckUpdateButton.Click += async (_, _) => await CheckForUpdateAsync(true);
        // The startup check passes false, while the manual check button passes true.
        _ = CheckForUpdateAsync(false);
        // 6 h is 21,600,000 ms. System.Timers.Timer raises Elapsed on a thread-pool thread, so the
        // check is posted back to the UI thread.
        _updateTimer = new System.Timers.Timer(TimeSpan.FromHours(6).TotalMilliseconds)
        {
            AutoReset = true
        };
        _updateTimer.Elapsed += (_, _) =>
            Dispatcher.UIThread.Post(() => _ = CheckForUpdateAsync(false));
        _updateTimer.Start();

        // Presencia: refrescar la sesión cada minuto para figurar "en línea".
        _presenceTimer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds)
        {
            AutoReset = true
        };
        // Every 60,000 ms the account session is restored again on the UI thread. The task result
        // is discarded, so a failed refresh does not stop the timer.
        _presenceTimer.Elapsed += (_, _) =>
            Dispatcher.UIThread.Post(() => _ = _account.TryRestoreAsync());
        _presenceTimer.Start();
        // GetCommandLineArgs includes the executable path as element 0. Each valued option takes
        // the element after it, and an option given last, with no value after it, is ignored.
        var args = Environment.GetCommandLineArgs();
        var relayIdx = Array.IndexOf(args, "--relay");
        if (relayIdx >= 0 && relayIdx + 1 < args.Length)
        {
            // Only the first two parts after splitting on ':' are used, so "host:5000:x" still
            // gives host "host" and port 5000.
            var relayParts = args[relayIdx + 1].Split(':');
            _relayHost = relayParts[0];
            if (relayParts.Length > 1 && int.TryParse(relayParts[1], out var port))
            {
                _relayPort = port;
            }
        }
        var trustIdx = Array.IndexOf(args, "--trust");
        if (trustIdx >= 0 && trustIdx + 1 < args.Length)
        {
            _relayFingerprint = args[trustIdx + 1];
        }
        var tokenIdx = Array.IndexOf(args, "--relay-token");
        if (tokenIdx >= 0 && tokenIdx + 1 < args.Length)
        {
            _relayToken = args[tokenIdx + 1];
        }
        // These flags take no value. Their presence alone is enough.
        if (args.Contains("--insecure"))
        {
            _insecure = true;
        }

        if (args.Contains("--allow-all"))
        {
            AllowAllBox.IsChecked = true;
        }

        // Host automático al pasar --host, con contraseña opcional.
        if (args.Contains("--host"))
        {
            // "--host-password" is only read together with "--host". It is applied before
            // HostToggle is checked because checking it raises IsCheckedChanged and starts hosting
            // at that moment.
            var pwIdx = Array.IndexOf(args, "--host-password");
            if (pwIdx >= 0 && pwIdx + 1 < args.Length)
            {
                HostPasswordBox.Text = args[pwIdx + 1];
            }

            HostToggle.IsChecked = true;
        }

        // This reads the value that ApplySettings restored; setting HostToggle raises
        // IsCheckedChanged, which starts hosting, so it comes after the relay
        // and host arguments.
        if (AutoHostBox.IsChecked == true)
        {
            // If "--host" already checked the toggle, setting the same value again raises no
            // change, so hosting is not started twice.
            HostToggle.IsChecked = true;
        }
    }

    /// <summary>
    /// Builds the tray icon with "Show" and "Quit" entries. Any exception is swallowed, so the app
    /// runs without a tray where it is unsupported.
    /// </summary>
    private void SetupTray()
    {
        try
        {
            _trayIcon = new TrayIcon
            {
                Icon = CreateTrayIcon(),
                ToolTipText = "Privedor",
                IsVisible = true
            };

            var menu = new NativeMenu();
            var show = new NativeMenuItem("Mostrar");
            show.Click += (_, _) => ShowFromTray();
            var quit = new NativeMenuItem("Salir");
            quit.Click += (_, _) =>
            {
                // The icon is disposed before Close so the tray entry disappears. Close then runs
                // the Closing handler, which ends the whole app.
                _trayIcon?.Dispose();
                _trayIcon = null;
                Close();
            };
            menu.Items.Add(show);
            menu.Items.Add(quit);
            _trayIcon.Menu = menu;
            _trayIcon.Clicked += (_, _) => ShowFromTray();

            // Registering through TrayIcon.SetIcons attaches the icon to the application. Without
            // a current application, the icon is built but not registered.
            if (Application.Current != null)
            {
                var icons = new TrayIcons();
                icons.Add(_trayIcon);
                TrayIcon.SetIcons(Application.Current, icons);
            }
        }
        catch
        {
            // Sin soporte de bandeja (p.ej. sin StatusNotifier en Linux).
        }
    }

    /// <summary>
    /// Setting WindowState to Normal restores the window if it was minimized, before Activate
    /// brings it to the front.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Creates the three auxiliary windows once for the app's lifetime. Closing the session window
    /// is turned into Disconnect, and closing chat or files only hides them. _exiting lets all
    /// three really close when the main window closes.
    /// </summary>
    private void SetupSessionWindows()
    {
        _sessionWindow = new HostWindow("Privedor — Sesión remota", 1100, 700);
        _sessionWindow.Closing += (_, e) =>
        {
            if (_exiting)
            {
                return;
            }

            e.Cancel = true;
            Disconnect();
        };

        _chatWindow = new HostWindow("Privedor — Chat", 420, 500);
        _chatWindow.Closing += (_, e) =>
        {
            if (_exiting)
            {
                return;
            }

            e.Cancel = true;
            _chatWindow?.Hide();
        };

        _filesWindow = new HostWindow("Privedor — Archivos", 620, 200);
        _filesWindow.Closing += (_, e) =>
        {
            if (_exiting)
            {
                return;
            }

            e.Cancel = true;
            _filesWindow?.Hide();
        };

        MoveTo(_sessionWindow, SessionToolbar);
        MoveTo(_sessionWindow, SessionViewportBox);
        MoveTo(_chatWindow, SessionChat);
        MoveTo(_filesWindow, SessionFiles);
    }

    /// <summary>
    /// An Avalonia control can only have one parent, so it is detached from its current panel
    /// before being added to the window's Host panel.
    /// </summary>
    private static void MoveTo(HostWindow window, Control control)
    {
        (control.Parent as Panel)?.Children.Remove(control);
        window.Host.Children.Add(control);
    }

    private static WindowIcon CreateTrayIcon()
    {
        // The icon is loaded from the assembly's embedded Assets resource.
        using var png = AssetLoader.Open(new Uri("avares://Privedor/Assets/isotipo.png"));
        return new WindowIcon(png);
    }

    private async Task ConnectAsync()
    {
        var host = _relayHost;
        var port = _relayPort;
        // The ID is shown and copied in groups ("123 456 789"); the relay knows it without spaces.
        var remoteId = (RemoteIdBox.Text ?? string.Empty).Replace(" ", string.Empty);
        // An empty password box is sent as null rather than as an empty string.
        var password = string.IsNullOrEmpty(PasswordBox.Text) ? null : PasswordBox.Text;
        if (remoteId.Length == 0)
        {
            SetStatus("Indica el ID remoto");
            return;
        }

        // A new token source is created for each attempt, and Disconnect cancels it. The token
        // given to Task.Run only prevents the work from starting if it is already cancelled.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        ConnectButton.IsEnabled = false;
        DisconnectButton.IsEnabled = true;
        SetStatus("Conectando al relay...");
        var validator = RelayValidator();
        try
        {
            await Task.Run(() => ConnectToRemoteAsync(host, port, remoteId, password, validator), ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are shown only when the user did not cancel, so failures caused by Disconnect
            // tearing down the session stay silent.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                SetStatus("Error: " + ex.Message);
            }
        }
        finally
        {
            // Si la sesión tenía identificador de cuenta, queda registrada
            // en el historial del servicio (best-effort, en background).
            if (_activeSessionId != null && _account.IsLoggedIn)
            {
                // The recorded name falls back to the remote ID when no name is known. The record
                // is sent without awaiting it.
                _ = _account.RecordSessionAsync(new SessionRecord(
                    _activeSessionId,
                    _activeRemoteId ?? string.Empty,
                    !string.IsNullOrWhiteSpace(_activeRemoteName)
                        ? _activeRemoteName!
                        : _activeRemoteId ?? string.Empty,
                    _activeSessionStart,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    "ok"));
            }
            // Cleared so a later attempt that fails before a session starts does not record this
            // session again.
            _activeSessionId = null;
            _activeRemoteId = null;
            _activeRemoteName = null;
            // Returns every session control to its idle state, whichever way the attempt ended.
            Dispatcher.UIThread.Post(() =>
            {
                ConnectButton.IsEnabled = true;
                DisconnectButton.IsEnabled = false;
                DownloadButton.IsEnabled = false;
                UploadButton.IsEnabled = false;
                ChatSendButton.IsEnabled = false;
                PrivacyToggle.IsEnabled = false;
                PrivacyToggle.IsChecked = false;
                MonitorBox.IsEnabled = false;
                MonitorApplyButton.IsEnabled = false;
                ShowSession(false);
            });
        }
    }

    /// <summary>
    /// Runs for each decoded frame. The bitmap is recreated only on the first frame or when the
    /// remote resolution changes, and otherwise it is overwritten in place.
    /// </summary>
    private void OnFrameDecoded(RenderedFrame frame)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_bitmap == null || frame.Width != _remoteWidth || frame.Height != _remoteHeight)
            {
                _remoteWidth = frame.Width;
                _remoteHeight = frame.Height;
                _bitmap = new WriteableBitmap(
                    new PixelSize(frame.Width, frame.Height),
                    new Vector(96, 96),
                    PixelFormat.Bgra8888,
                    AlphaFormat.Opaque);
                RemoteImage.Source = _bitmap;
            }

            using (var locked = _bitmap.Lock())
            {
                // The frame buffer is read as tightly packed rows, for example 1920 × 4 = 7680
                // bytes. The bitmap's RowBytes stride may be larger, so rows are copied one at a
                // time.
                var rowBytes = frame.Width * 4;
                for (var y = 0; y < frame.Height; y++)
                {
                    Marshal.Copy(
                        frame.Bgra,
                        y * rowBytes,
                        IntPtr.Add(locked.Address, y * locked.RowBytes),
                        rowBytes);
                }
            }

            // The pixels changed in place without a new Source, so the image must be told to
            // redraw.
            RemoteImage.InvalidateVisual();
        });
    }

    private void OnCursorMoved(CursorMessage cursor)
    {
        // Only the latest position is kept. UpdateCursorPosition reads it on the UI thread.
        _lastCursor = cursor;
        Dispatcher.UIThread.Post(UpdateCursorPosition);
    }

    private void OnCursorShape(CursorShape shape)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Empty shapes are ignored and the previous cursor image stays.
            if (shape.Width <= 0 || shape.Height <= 0)
            {
                return;
            }

            var bytes = shape.Pixels.ToByteArray();
            // The size check uses long so a large width times height cannot overflow int. For
            // example, a 32×32 shape needs 4096 bytes, and a shorter buffer is rejected.
            if ((long)shape.Width * shape.Height * 4 > bytes.Length)
            {
                return;
            }

            var bitmap = new WriteableBitmap(
                new PixelSize(shape.Width, shape.Height),
                new Vector(96, 96),
                PixelFormat.Bgra8888,
                AlphaFormat.Premul);
            using (var locked = bitmap.Lock())
            {
                var rowBytes = shape.Width * 4;
                var premul = new byte[rowBytes];
                for (var y = 0; y < shape.Height; y++)
                {
                    Buffer.BlockCopy(bytes, y * rowBytes, premul, 0, rowBytes);
                    // Premultiplicar para que el compositor no lo oscurezca.
                    for (var x = 0; x < shape.Width; x++)
                    {
                        // Each colour channel is scaled by alpha. For example, alpha 128 and blue
                        // 200 give 200*128/255 = 100. Opaque pixels are left unchanged, and alpha
                        // 0 gives black.
                        var a = premul[x * 4 + 3];
                        if (a != 255)
                        {
                            premul[x * 4] = (byte)(premul[x * 4] * a / 255);
                            premul[x * 4 + 1] = (byte)(premul[x * 4 + 1] * a / 255);
                            premul[x * 4 + 2] = (byte)(premul[x * 4 + 2] * a / 255);
                        }
                    }

                    Marshal.Copy(premul, 0, IntPtr.Add(locked.Address, y * locked.RowBytes), rowBytes);
                }
            }

            // The hotspot is kept so UpdateCursorPosition can align the image's hot pixel with the
            // reported position.
            _cursorBitmap = bitmap;
            _cursorHotX = shape.HotspotX;
            _cursorHotY = shape.HotspotY;
            CursorImage.Source = bitmap;
            UpdateCursorPosition();
        });
    }

    /// <summary>Posiciona el cursor del host sobre la imagen escalada.</summary>
    private void UpdateCursorPosition()
    {
        // Nothing is drawn until the frame size, a position and a shape are all known.
        if (_remoteWidth == 0 || _remoteHeight == 0 || _lastCursor == null || _cursorBitmap == null)
        {
            return;
        }

        var bounds = Viewport.Bounds;
        // The image is fitted uniformly and centred in the viewport. For a 1280×800 viewport and a
        // 1920×1080 remote, scale is min(0.667, 0.741) = 0.667 and offsetY is (800−720)/2 = 40. A
        // cursor at (960,540) with hotspot (0,0) is then placed at (640, 400).
        var scale = Math.Min(bounds.Width / _remoteWidth, bounds.Height / _remoteHeight);
        var offsetX = (bounds.Width - _remoteWidth * scale) / 2;
        var offsetY = (bounds.Height - _remoteHeight * scale) / 2;
        Canvas.SetLeft(CursorImage, offsetX + _lastCursor.X * scale - _cursorHotX * scale);
        Canvas.SetTop(CursorImage, offsetY + _lastCursor.Y * scale - _cursorHotY * scale);
        CursorImage.Width = _cursorBitmap.PixelSize.Width * scale;
        CursorImage.Height = _cursorBitmap.PixelSize.Height * scale;
        // The cursor is shown only if the host reports it as visible and the local toggle is on.
        CursorImage.IsVisible = _lastCursor.Visible && ShowCursorToggle.IsChecked == true;
    }

    /// <summary>
    /// Envía al host la calidad seleccionada: fps objetivo y tasa de
    /// bits.
    /// </summary>
    private void SendQuality()
    {
        if (_session == null)
        {
            return;
        }

        // Bitrates are in kbps, so 12_000 is shown as "12 Mbps". Index 0 ("automatic") and -1 fall
        // to (0, 0) and send nothing.
        var (fps, bitrate) = QualityBox.SelectedIndex switch
        {
            1 => (30, 12_000),
            2 => (30, 6_000),
            3 => (20, 2_500),
            4 => (60, 20_000),
            _ => (0, 0)
        };
        if (fps <= 0)
        {
            return;
        }

        var message = new MediaControlMessage
        {
            Quality = new MediaQuality { Fps = fps, BitrateKbps = bitrate }
        };
        _session.SendAsync(MessageType.MediaControl, message.ToByteArray());
        SetStatus($"Calidad: {fps} fps, {bitrate / 1000} Mbps");
    }

    private void OnAudioDecoded(AudioPcm pcm)
    {
        // The player is created from the first packet's sample rate and channel count. Disconnect
        // disposes it and sets it to null, so the next session creates a new one.
        _audioPlayer ??= new AudioPlayer(pcm.SampleRate, pcm.Channels);
        _audioPlayer.AddSamples(pcm.Samples);
    }

    /// <summary>
    /// Cancels the connect task, disposes each session object and sets its field to null. The
    /// frame, file and quality handlers then see no session.
    /// </summary>
    private void Disconnect()
    {
        _cts?.Cancel();
        _media?.Dispose();
        // Bye tells the host the session is over, which it would not see on a direct connection
        // (that socket is left to the collector); the session is released once it is sent.
        var session = _session;
        // The session is held in a local variable so the continuation disposes this session even
        // after _session is set to null below. The payload is empty.
        session?.SendAsync(MessageType.Bye, []).ContinueWith(_ => session.Dispose());
        _audioPlayer?.Dispose();
        _udp?.Dispose();
        _relay?.DisposeAsync();
        _media = null;
        _session = null;
        _relay = null;
        _inputSender = null;
        _audioPlayer = null;
        _fileTransfer = null;
        _clipboard = null;
        _permissions = null;
        _udp = null;
        _cursorBitmap = null;
        _lastCursor = null;
        SetStatus("Desconectado. Mi ID: " + _identity.DeviceId);
        // The controls are reset through a post because Disconnect is also called from the session
        // window's Closing handler.
        Dispatcher.UIThread.Post(() =>
        {
            DownloadButton.IsEnabled = false;
            UploadButton.IsEnabled = false;
            ChatSendButton.IsEnabled = false;
            PrivacyToggle.IsEnabled = false;
            PrivacyToggle.IsChecked = false;
            MonitorBox.IsEnabled = false;
            MonitorApplyButton.IsEnabled = false;
            FileStatusText.Text = string.Empty;
            ShowSession(false);
        });
    }

    /// <summary>
    /// Saves the file under the user's Downloads folder with the remote file's name. For example,
    /// "/home/u/a.txt" is saved as Downloads/a.txt.
    /// </summary>
    private async Task DownloadFileAsync()
    {
        var remote = (RemoteFileBox.Text ?? string.Empty).Trim();
        if (remote.Length == 0)
        {
            FileStatusText.Text = "Indica la ruta remota";
            return;
        }

        // The path is checked first, so the prompt appears even when no session is active, while a
        // missing transfer channel returns silently.
        if (_fileTransfer == null)
        {
            return;
        }

        FileStatusText.Text = "Descargando...";
        try
        {
            var localPath = Path.Combine(_downloadDirectory, Path.GetFileName(remote));
            var result = await _fileTransfer.DownloadAsync(remote, localPath, default);
            FileStatusText.Text = result.Success
                ? "Descargado a " + localPath
                : "Error: " + result.Error;
        }
        catch (Exception ex)
        {
            FileStatusText.Text = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Sends one file chosen in a picker to the host. If the picker is cancelled it returns an
    /// empty list, FirstOrDefault gives null, and nothing is sent.
    /// </summary>
    private async Task UploadFileAsync()
    {
        if (_fileTransfer == null)
        {
            return;
        }

        var dialog = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Selecciona un archivo para subir",
            AllowMultiple = false
        });
        var file = dialog.FirstOrDefault();
        if (file == null)
        {
            return;
        }

        FileStatusText.Text = "Subiendo...";
        try
        {
            var result = await _fileTransfer.UploadAsync(file.Path.LocalPath, default);
            FileStatusText.Text = result.Success ? "Subido al host" : "Error: " + result.Error;
        }
        catch (Exception ex)
        {
            FileStatusText.Text = "Error: " + ex.Message;
        }
    }
}
