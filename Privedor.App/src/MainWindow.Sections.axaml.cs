/*
 * Turns the viewer's pointer and key events into InputEvent messages queued on _inputSender. It
 * also drives the sidebar, which shows one panel at a time, and rebuilds the account, history,
 * favourites and device lists from _account. ToggleHost builds a HostService, passes its session
 * events back to the UI thread, registers this device and starts a heartbeat that re-registers it
 * every 30 seconds while signed in. Incoming session requests go through PromptSessionAsync, which
 * reads and adds to _trustedDevices. ApplySettings and SaveSettings copy settings between the form
 * controls and _settings. SetStatus posts to the UI thread, so it works from any thread.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Google.Protobuf;
using Privedor.App.Host;
using Privedor.App.Input;
using Privedor.Core.Networking;
using Privedor.Core.Protocol.Input;
using MouseButton = Privedor.Core.Protocol.Input.MouseButton;

namespace Privedor.App;

public partial class MainWindow : Window
{
    // --- Viewer: relay inputs into the encrypted session -------------------
    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves are only queued: Handled is left false, so the event still reaches other handlers.
        var (nx, ny) = Normalize(e.GetPosition(Viewport));
        _inputSender?.Enqueue(new InputEvent { Kind = InputKind.MouseMove, NormalizedX = nx, NormalizedY = ny });
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Gives the viewport keyboard focus on click, so later key presses go to it and not to
        // another control.
        Viewport.Focus();
        var (nx, ny) = Normalize(e.GetPosition(Viewport));
        // The button comes from the update kind of this press, not from the set of buttons
        // currently held down.
        var button = MapButton(e.GetCurrentPoint(Viewport).Properties.PointerUpdateKind);
        _inputSender?.Enqueue(new InputEvent { Kind = InputKind.MouseDown, NormalizedX = nx, NormalizedY = ny, Button = button });
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var (nx, ny) = Normalize(e.GetPosition(Viewport));
        // On release the kind is a "Released" value, and MapButton covers both the pressed and the
        // released forms.
        var button = MapButton(e.GetCurrentPoint(Viewport).Properties.PointerUpdateKind);
        _inputSender?.Enqueue(new InputEvent { Kind = InputKind.MouseUp, NormalizedX = nx, NormalizedY = ny, Button = button });
        e.Handled = true;
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Wheel deltas are rounded to whole steps. For example, 0.4 becomes 0 and is dropped, and
        // -1.0 becomes -1 and is sent.
        int delta = (int)Math.Round(e.Delta.Y);
        if (delta != 0)
            _inputSender?.Enqueue(new InputEvent { Kind = InputKind.MouseScroll, ScrollDelta = delta });
        // The event is marked handled even when nothing was sent, so the viewport never scrolls
        // locally.
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys that KeyMap cannot translate return early without setting Handled, so they keep
        // their normal local behaviour.
        if (!KeyMap.TryMap(e.Key, out ushort vk, out bool extended)) return;
        _inputSender?.Enqueue(new InputEvent { Kind = InputKind.KeyDown, KeyCode = vk, Extended = extended });
        e.Handled = true;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // Key-up uses the same mapping as key-down, so a press and its release carry the same code
        // and extended flag.
        if (!KeyMap.TryMap(e.Key, out ushort vk, out bool extended)) return;
        _inputSender?.Enqueue(new InputEvent { Kind = InputKind.KeyUp, KeyCode = vk, Extended = extended });
        e.Handled = true;
    }

    /// <summary>Maps a pointer position over the image to 0..1 relative to the actual
    /// frame area (accounting for the Uniform-stretch letterboxing).</summary>
    private (float X, float Y) Normalize(Point position)
    {
        // Bounds are the control's size, and the pointer position is relative to the same control,
        // so both share one coordinate space.
        var bounds = Viewport.Bounds;
        // With no frame size yet (either remote dimension 0) or a collapsed viewport, every point
        // maps to the top-left corner instead of dividing by zero.
        if (_remoteWidth == 0 || _remoteHeight == 0 || bounds.Width <= 0 || bounds.Height <= 0)
            return (0f, 0f);

        // Uniform fit: the smaller ratio wins. For example, an 800x600 viewport showing 1920x1080
        // gives min(0.4167, 0.5556) = 0.4167, so the frame is drawn at 800x450.
        double scale = Math.Min(bounds.Width / _remoteWidth, bounds.Height / _remoteHeight);
        double offsetX = (bounds.Width - _remoteWidth * scale) / 2;
        // Continuing the example, the spare 150 px of height is split evenly, so offsetY = 75 and
        // offsetX = 0.
        double offsetY = (bounds.Height - _remoteHeight * scale) / 2;

        float nx = (float)((position.X - offsetX) / (_remoteWidth * scale));
        // Point (400, 300) gives nx = 400/800 = 0.5 and ny = (300-75)/450 = 0.5, the centre of the
        // remote frame.
        float ny = (float)((position.Y - offsetY) / (_remoteHeight * scale));
        // Clicks in the letterbox bars fall outside the frame. For example, y = 50 gives ny < 0,
        // which is clamped to the nearest edge (0).
        return (Math.Clamp(nx, 0f, 1f), Math.Clamp(ny, 0f, 1f));
    }

    /// <summary>
    /// Anything that is not a right or middle button update, including other buttons and kinds, is
    /// reported as Left.
    /// </summary>
    private static MouseButton MapButton(PointerUpdateKind kind) => kind switch
    {
        PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => MouseButton.Right,
        PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => MouseButton.Middle,
        _ => MouseButton.Left
    };

    /// <summary>
    /// Only 9-character ids are grouped, so "123456789" becomes "123 456 789". Ids of any other
    /// length are returned unchanged.
    /// </summary>
    internal static string FormatId(string id) =>
        id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;

    internal static string GeneratePassword(int length)
    {
        // 32 symbols with no I, O, 0 or 1, so each character carries exactly 5 bits. A length of 8
        // gives 40 bits.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var chars = new char[length];
        for (int i = 0; i < length; i++)
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        return new string(chars);
    }

    // --- Navegación lateral y secciones -------------------------------

    private void NavHomeClick(object? sender, RoutedEventArgs e) => ShowDashboard();
    /// <summary>
    /// Each sidebar button shows its own panel and highlights itself through the shared
    /// ShowSection.
    /// </summary>
    private void NavRecentClick(object? sender, RoutedEventArgs e) => ShowSection(RecentPanel, NavRecentButton);
    private void NavBookClick(object? sender, RoutedEventArgs e) => ShowSection(FavoritesPanel, NavBookButton);
    private void NavUserClick(object? sender, RoutedEventArgs e) => ShowSection(UserPanel, NavUserButton);
    private void NavSettingsClick(object? sender, RoutedEventArgs e) => ShowSection(SettingsPanel, NavSettingsButton);
    private void NavHelpClick(object? sender, RoutedEventArgs e) => ShowSection(HelpPanel, NavHelpButton);

    /// <summary>Vuelve al inicio (dashboard) marcando el icono de casa activo.</summary>
    private void ShowDashboard()
    {
        // Home is just ShowSection applied to the dashboard and its button.
        ShowSection(DashboardPanel, NavHomeButton);
    }

    /// <summary>Muestra solo la sección indicada y resalta su icono lateral.</summary>
    private void ShowSection(Control panel, Button nav)
    {
        // The session panel is hidden first because it is not one of the selectable sections.
        SessionPanel.IsVisible = false;
        // Each panel is compared by reference to the requested one, so exactly one becomes
        // visible. A control outside these six would leave them all hidden.
        DashboardPanel.IsVisible = ReferenceEquals(panel, DashboardPanel);
        SettingsPanel.IsVisible = ReferenceEquals(panel, SettingsPanel);
        HelpPanel.IsVisible = ReferenceEquals(panel, HelpPanel);
        UserPanel.IsVisible = ReferenceEquals(panel, UserPanel);
        RecentPanel.IsVisible = ReferenceEquals(panel, RecentPanel);
        FavoritesPanel.IsVisible = ReferenceEquals(panel, FavoritesPanel);
        // The highlight is set only after visibility changes, so the active icon always matches
        // the visible panel.
        SetActiveNav(nav);
    }

    /// <summary>
    /// Muestra u oculta la ventana de sesión al iniciar o terminar una sesión. La
    /// ventana principal se minimiza mientras dura la sesión y vuelve a aparecer al
    /// terminarla.
    /// </summary>
    private void ShowSession(bool active)
    {
        if (active)
        {
            // All six sections are hidden and no icon stays highlighted while the separate session
            // window is in front.
            DashboardPanel.IsVisible = false;
            SettingsPanel.IsVisible = false;
            HelpPanel.IsVisible = false;
            UserPanel.IsVisible = false;
            RecentPanel.IsVisible = false;
            FavoritesPanel.IsVisible = false;
            SetActiveNav(null);
            _sessionWindow?.Show();
            _sessionWindow?.Activate();
            // Minimizing happens after the session window is activated, so focus moves to that
            // window.
            WindowState = WindowState.Minimized;
        }
        else
        {
            // The chat and file windows are hidden together with the session window, because they
            // belong to the session.
            _sessionWindow?.Hide();
            _chatWindow?.Hide();
            _filesWindow?.Hide();
            // Restoring from Minimized before Show and Activate brings the main window back at its
            // normal size.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
            // Ending a session always returns to the dashboard, whatever section was open before.
            ShowDashboard();
        }
    }

    /// <summary>Destaca el icono de la barra lateral activo (fondo azul).</summary>
    private void SetActiveNav(Button? active)
    {
        // Passing null leaves every button transparent, which ShowSession uses during a session.
        var brush = new SolidColorBrush(Color.Parse("#145DBB"));
        foreach (var nav in new[] { NavHomeButton, NavRecentButton, NavBookButton, NavUserButton, NavSettingsButton, NavHelpButton })
            nav.Background = ReferenceEquals(nav, active) ? brush : Brushes.Transparent;
    }

    // --- UI helpers ---------------------------------------------------------

    private async void CopyHostIdClick(object? sender, RoutedEventArgs e) =>
        await CopyToClipboardAsync(HostIdText.Text);

    /// <summary>Copia la contraseña de host generada al portapapeles.</summary>
    private async void CopyHostPasswordClick(object? sender, RoutedEventArgs e) =>
        await CopyToClipboardAsync(HostPasswordBox.Text);

    private async void OnHistoryConnectClick(object? sender, RoutedEventArgs e)
    {
        // The row comes from the button's DataContext, so the handler does nothing for buttons not
        // bound to a HistoryRow.
        if (sender is Button { DataContext: HistoryRow row })
        {
            // The id is written into RemoteIdBox before ConnectAsync is awaited, so the connection
            // uses the row's id and the box shows it.
            RemoteIdBox.Text = row.Id;
            await ConnectAsync();
        }
    }

    /// <summary>Adds the history row's device to the favourites, under the row's name.</summary>
    private async void HistoryFavClick(object? sender, RoutedEventArgs e)
    {
        // Stores the row's display name, which is the device id itself when the history entry had
        // no remote name.
        if (sender is Button { DataContext: HistoryRow row })
            await _account.AddFavoriteAsync(row.Id, row.Name);
    }

    private async void OnFavoriteConnectClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: FavoriteRow row })
        {
            // Same flow as history: put the id into the box, then connect.
            RemoteIdBox.Text = row.Id;
            await ConnectAsync();
        }
    }

    private async void OnFavoriteRemoveClick(object? sender, RoutedEventArgs e)
    {
        // Removal goes through _account. The list on screen changes only when RefreshAccountViews
        // rebuilds it.
        if (sender is Button { DataContext: FavoriteRow row })
            await _account.RemoveFavoriteAsync(row.Id);
    }

    private async System.Threading.Tasks.Task CopyToClipboardAsync(string text)
    {
        // Null or empty text is skipped, so copying an empty id or password leaves the clipboard
        // unchanged.
        if (string.IsNullOrEmpty(text)) return;
        // Clipboard can be null when the window has no clipboard available, and then nothing is
        // copied.
        var clip = Clipboard;
        if (clip != null) await clip.SetTextAsync(text);
    }

    /// <summary>
    /// Posting to the UI thread lets timers, host log callbacks and background tasks update the
    /// label safely.
    /// </summary>
    private void SetStatus(string text) => Dispatcher.UIThread.Post(() => StatusText.Text = text);

    // --- Cuenta, historial, favoritos y dispositivos -----------------------

    /// <summary>Actualiza las tarjetas de inicio según el estado de la cuenta.</summary>
    private void RefreshAccountViews()
    {
        // Read once, so every card and message below agrees on the same login state.
        bool logged = _account.IsLoggedIn;

        // En la pestaña Usuario se alternan el formulario de acceso y la tarjeta de perfil.
        LoginCard.IsVisible = !logged;
        // The login form and the profile card are opposites: exactly one of them is shown.
        AccountCard.IsVisible = logged;
        // Username may be null even when signed in, and then an empty string is shown.
        AccountInfoText.Text = logged ? _account.User.Username ?? "" : string.Empty;
        if (logged) UserStatusText.Text = "Sesión activa";

        // Historial de sesiones de la cuenta.
        HistoryList.ItemsSource = _account.History
            .Select(h => new HistoryRow(
                string.IsNullOrWhiteSpace(h.RemoteName) ? h.RemoteDeviceId : h.RemoteName,
                h.RemoteDeviceId,
                $"{System.DateTimeOffset.FromUnixTimeSeconds(h.StartedUtc).LocalDateTime:g} · {ResultText(h.Result)}"))
            .ToList();
        // The empty message depends only on the count. Its wording depends on login, so a
        // signed-out user is told to sign in rather than that the list is empty.
        RecentEmptyText.IsVisible = _account.History.Count == 0;
        RecentEmptyText.Text = logged
            ? "Aún no hay sesiones registradas."
            : "Inicia sesión para ver el historial de sesiones.";

        // Favoritos (referencias solo para conectar).
        FavoritesList.ItemsSource = _account.Favorites
            .Select(f => new FavoriteRow(string.IsNullOrWhiteSpace(f.Name) ? f.DeviceId : f.Name, f.DeviceId))
            .ToList();
        // Favourites fall back to the device id as the label when the saved name is blank, like
        // history and devices.
        FavoritesEmptyText.IsVisible = _account.Favorites.Count == 0;
        FavoritesEmptyText.Text = logged
            ? "No tienes favoritos. Añade uno abajo."
            : "Inicia sesión para guardar tus equipos favoritos.";

        // Equipos propios (registrados en la cuenta).
        DeviceList.ItemsSource = _account.Devices
            .Select(d => new DeviceRow(string.IsNullOrWhiteSpace(d.Name) ? d.DeviceId : d.Name, d.DeviceId, d.Online))
            .ToList();
        // Each rebuild assigns new lists, so the controls always show a fresh copy from _account.
        DevicesEmptyText.IsVisible = _account.Devices.Count == 0;
        DevicesEmptyText.Text = logged
            ? "Aún no hay equipos registrados. Pulsa «Registrar este equipo»."
            : "Inicia sesión para ver tus equipos.";

        // The address book is rebuilt from the same favourites, so both stay in step.
        RefreshAddressBook();
    }

    /// <summary>Restablece la sesión guardada y vuelve a registrar el equipo.</summary>
    private async System.Threading.Tasks.Task RestoreAndRegisterAsync()
    {
        // Registration runs only if the restore actually produced a logged-in session.
        await _account.TryRestoreAsync();
        if (_account.IsLoggedIn)
            await _account.RegisterDeviceAsync(_identity.DeviceId, DeviceDisplayName());
    }

    /// <summary>
    /// A blank name field falls back to the machine name. Otherwise the text is trimmed, so "  PC
    /// " becomes "PC".
    /// </summary>
    private string DeviceDisplayName() =>
        string.IsNullOrWhiteSpace(DeviceNameBox.Text) ? System.Environment.MachineName : DeviceNameBox.Text!.Trim();

    /// <summary>Registra este equipo en la cuenta (informa el modo host si se indica).</summary>
    private async System.Threading.Tasks.Task RegisterThisDeviceAsync(bool? hosting = null)
    {
        // When called with hosting true while signed out, it returns silently. Null or false calls
        // show a hint to sign in.
        if (!_account.IsLoggedIn)
        {
            if (hosting != true) SetStatus("Inicia sesión para registrar el equipo");
            return;
        }
        // Settings are saved first, so the stored device name matches the one sent to the account.
        SaveSettings();
        await _account.RegisterDeviceAsync(_identity.DeviceId, DeviceDisplayName(), hosting);
        // The status wording tells "online as" (hosting) apart from a plain registration.
        SetStatus(hosting == true ? $"Equipo en línea como «{DeviceDisplayName()}»" : $"Equipo registrado como «{DeviceDisplayName()}»");
    }

    private async void OnDeviceConnectClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: DeviceRow row })
        {
            // Own devices connect the same way as history and favourites.
            RemoteIdBox.Text = row.Id;
            await ConnectAsync();
        }
    }

    private async void OnDeviceRemoveClick(object? sender, RoutedEventArgs e)
    {
        // Unregisters the device by id through _account.
        if (sender is Button { DataContext: DeviceRow row })
            await _account.RemoveDeviceAsync(row.Id);
    }

    /// <summary>
    /// An empty result or "ok" is shown as success. Any other result string is shown as it is.
    /// </summary>
    private static string ResultText(string result) => string.IsNullOrEmpty(result) || result == "ok" ? "correcta" : result;

    private void RefreshAddressBook()
    {
        // Entries are plain strings: "Name (id)" when named, the bare id otherwise.
        AddressBookBox.ItemsSource = _account.Favorites
            .Select(f => string.IsNullOrWhiteSpace(f.Name) ? f.DeviceId : $"{f.Name} ({f.DeviceId})")
            .ToList();
    }

    /// <summary>Inicia sesión o crea la cuenta (según el modo) e inscribe este equipo.</summary>
    private async System.Threading.Tasks.Task AccountLoginAsync(bool register)
    {
        // The username is trimmed but the password is not, so spaces in a password count.
        string username = (UsernameBox.Text ?? string.Empty).Trim();
        string password = UserPasswordBox.Text ?? string.Empty;
        if (username.Length == 0 || password.Length == 0)
        {
            UserStatusText.Text = "Indica el usuario y la contraseña.";
            return;
        }

        // Both buttons stay disabled until the finally block, so only one login or registration
        // request runs at a time.
        LoginButton.IsEnabled = false;
        RegisterButton.IsEnabled = false;
        UserStatusText.Text = register ? "Creando cuenta..." : "Entrando...";
        try
        {
            if (register)
                await _account.RegisterAsync(_accountUrl, username, (EmailBox.Text ?? string.Empty).Trim(), password, _relayFingerprint, _insecure);
            else
                await _account.LoginAsync(_accountUrl, username, password, _relayFingerprint, _insecure);
            UserStatusText.Text = "Sesión iniciada.";
            // A successful login is followed by registering this device. If that throws, the catch
            // replaces "Sesión iniciada." with the error.
            await _account.RegisterDeviceAsync(_identity.DeviceId, DeviceDisplayName());
        }
        catch (System.Exception ex)
        {
            // Any failure, from the account service or from device registration, is shown as the
            // exception message.
            UserStatusText.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
            RegisterButton.IsEnabled = true;
        }
    }

    /// <summary>Valida la cuenta nueva con el código recibido por correo.</summary>
    private async System.Threading.Tasks.Task AccountVerifyAsync()
    {
        string user = (UsernameBox.Text ?? string.Empty).Trim();
        string code = (UserCodeBox.Text ?? string.Empty).Trim();
        if (user.Length == 0 || code.Length == 0)
        {
            UserStatusText.Text = "Indica usuario y código.";
            return;
        }
        VerifyButton.IsEnabled = false;
        UserStatusText.Text = "Verificando...";
        try
        {
            // No login has happened at this point, so the account client is prepared explicitly
            // before verifying.
            await _account.EnsureClientAsync(_accountUrl, _relayFingerprint, _insecure);
            await _account.VerifyEmailAsync(user, code);
            UserStatusText.Text = "Cuenta verificada.";
        }
        catch (System.Exception ex)
        {
            UserStatusText.Text = ex.Message;
        }
        finally { VerifyButton.IsEnabled = true; }
    }

    private void AccountLogout()
    {
        // The heartbeat is stopped before logging out, so no further re-registration is queued for
        // the ended account.
        StopHostHeartbeat();
        _account.Logout();
        UserStatusText.Text = "Sesión cerrada.";
    }

    // --- Chat -----------------------------------------------------------

    private void OnChatKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter sends. The key is not marked handled.
        if (e.Key == Key.Enter) SendChat();
    }

    private void SendChat()
    {
        string text = (ChatInputBox.Text ?? string.Empty).Trim();
        // Blank messages and messages typed with no active session are dropped.
        if (text.Length == 0 || _session is null) return;
        // The send is not awaited. The local echo and clearing of the box happen straight away,
        // whatever the send's outcome.
        _ = _session.SendAsync(Privedor.Core.Protocol.MessageType.Chat,
            new Privedor.Core.Protocol.Chat.ChatMessage { Text = text }.ToByteArray());
        AppendChat("< " + text);
        ChatInputBox.Text = string.Empty;
    }

    private void AppendChat(string text)
    {
        // Each entry ends with a newline. Host log lines also arrive here, prefixed with "[host]".
        ChatOutputBox.Text = ChatOutputBox.Text + text + "\n";
    }

    // --- Privacy mode ----------------------------------------------------

    private void SendPrivacy()
    {
        if (_session is null) return;
        // An indeterminate (null) toggle counts as disabled.
        bool enabled = PrivacyToggle.IsChecked == true;
        _ = _session.SendAsync(Privedor.Core.Protocol.MessageType.Privacy,
            new Privedor.Core.Protocol.Session.PrivacyMode { Enabled = enabled }.ToByteArray());
    }

    private async System.Threading.Tasks.Task SendWakeOnLanAsync()
    {
        string macText = (WolMacBox.Text ?? string.Empty).Trim();
        if (macText.Length == 0) { SetStatus("Indica una MAC para WOL"); return; }
        try
        {
            // ParseMac throwing on bad input falls to the catch, which shows the message prefixed
            // with "WOL:".
            var mac = Privedor.Core.Network.WakeOnLan.ParseMac(macText);
            // Sending runs on the thread pool so the UI is not blocked. It goes to the limited
            // broadcast address on port 9.
            await System.Threading.Tasks.Task.Run(() => Privedor.Core.Network.WakeOnLan.Send(mac, "255.255.255.255", 9));
            SetStatus("Magic packet enviado a " + macText);
        }
        catch (System.Exception ex)
        {
            SetStatus("WOL: " + ex.Message);
        }
    }

    // --- Multi-monitor ---------------------------------------------------

    private async System.Threading.Tasks.Task SwitchMonitorAsync()
    {
        // SelectedIndex -1 means nothing is chosen, so nothing is sent.
        if (_session is null || MonitorBox.SelectedIndex < 0) return;
        try
        {
            // The combo's index is sent as the monitor index, so the list order must match the
            // remote's monitor order.
            await _session.SendAsync(Privedor.Core.Protocol.MessageType.MonitorSwitch,
                new Privedor.Core.Protocol.Video.MonitorSwitch { Index = MonitorBox.SelectedIndex }.ToByteArray());
            SetStatus($"Cambiando a monitor {MonitorBox.SelectedIndex}...");
        }
        catch (System.Exception ex)
        {
            SetStatus("Monitor: " + ex.Message);
        }
    }

    private void ToggleHost()
    {
        // Unticking stops the service, the heartbeat and the account's online flag. _hostService
        // keeps its reference, which UpdateTray reads through IsListening.
        if (HostToggle.IsChecked != true)
        {
            _hostService?.Stop();
            StopHostHeartbeat();
            if (_account.IsLoggedIn)
                _ = _account.RegisterDeviceAsync(_identity.DeviceId, DeviceDisplayName(), hosting: false);
            SetStatus("Host detenido. Mi ID: " + _identity.DeviceId);
            UpdateTray(false);
            return;
        }

        // Host and port are copied into locals, so the SessionEnded message shows the relay this
        // service was started with.
        string relayHost = _relayHost;
        int relayPort = _relayPort;
        // Log lines are posted to the UI thread before they reach the chat output.
        _hostService = new HostService(_identity, log =>
            Dispatcher.UIThread.Post(() => AppendChat("[host] " + log)));
        // Handlers post to the UI thread, so they can touch controls whichever thread raises the
        // event.
        _hostService.SessionStarted += () => Dispatcher.UIThread.Post(() =>
        {
            SetStatus("Sesión de host activa. Mi ID: " + _identity.DeviceId);
            UpdateTray(true);
            // The host log and the client's chat show in the chat window.
            _chatWindow?.Show();
        });
        _hostService.SessionEnded += () => Dispatcher.UIThread.Post(() =>
        {
            // Unticking hosting ends the session too, and keeps its own status.
            if (HostToggle.IsChecked == true)
                SetStatus($"Host a la escucha en {relayHost}:{relayPort}. Mi ID: {_identity.DeviceId}");
            UpdateTray(false);
            // The chat window belongs to the session, as on the client side.
            _chatWindow?.Hide();
        });
        // Every incoming request is decided by PromptSessionAsync before a session starts.
        _hostService.SessionRequested += PromptSessionAsync;
        // The arguments are positional: the host password, the feature switches (all on), the
        // relay fingerprint, the insecure flag, allow-all, the relay token and the remote-unlock
        // option.
        _hostService.Start(new HostService.Config(
            relayHost, relayPort, HostPasswordBox.Text ?? string.Empty,
            StartInTray: true, EnableChat: true, EnableClipboard: true,
            EnableFileTransfer: true, EnablePrivacy: true,
            _relayFingerprint, _insecure, AllowAllBox.IsChecked == true, _relayToken,
            AllowRemoteUnlockBox.IsChecked == true));
        SetStatus($"Host a la escucha en {relayHost}:{relayPort}. Mi ID: {_identity.DeviceId}");
        UpdateTray(false);
        // Not awaited. RegisterThisDeviceAsync also saves the settings before registering.
        if (_account.IsLoggedIn)
            _ = RegisterThisDeviceAsync(hosting: true);
        StartHostHeartbeat();
    }

    /// <summary>Renueva periódicamente el registro del equipo en la cuenta para mantenerse en línea.</summary>
    private void StartHostHeartbeat()
    {
        // The guard keeps a single timer, so repeated calls do not stack heartbeats.
        if (_hostHeartbeat != null) return;
        // Fires every 30,000 ms and repeats because AutoReset is true.
        _hostHeartbeat = new System.Timers.Timer(System.TimeSpan.FromSeconds(30).TotalMilliseconds) { AutoReset = true };
        // Elapsed runs on a pool thread. Posting moves the work to the UI thread, where
        // DeviceNameBox is read.
        _hostHeartbeat.Elapsed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // The login is re-checked on every tick, so ticks after logout send nothing.
            if (_account.IsLoggedIn)
                _ = _account.RegisterDeviceAsync(_identity.DeviceId, DeviceDisplayName(), hosting: true);
        });
        _hostHeartbeat.Start();
    }

    private void StopHostHeartbeat()
    {
        _hostHeartbeat?.Stop();
        // Disposing and nulling the timer lets StartHostHeartbeat create a fresh one later.
        _hostHeartbeat?.Dispose();
        _hostHeartbeat = null;
    }

    private void UpdateTray(bool sessionActive)
    {
        // Without a tray icon this does nothing.
        if (_trayIcon == null) return;
        // An active session takes priority over listening. With neither, only the product name is
        // shown.
        _trayIcon.ToolTipText = sessionActive
            ? "Privedor — sesión activa (ID: " + _identity.DeviceId + ")"
            : _hostService?.IsListening == true
                ? "Privedor — a la escucha (ID: " + _identity.DeviceId + ")"
                : "Privedor";
    }

    private System.Threading.Tasks.Task<bool> PromptSessionAsync(Privedor.Core.Protocol.Relay.IncomingRequest request)
    {
        // Trusted requesters are accepted at once, without a prompt.
        if (_trustedDevices.Contains(request.RequesterId))
            return System.Threading.Tasks.Task.FromResult(true);

        // Continuations run asynchronously, so the host code awaiting this task does not resume
        // inline on the UI thread inside TrySetResult.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () =>
        {
            var prompt = new SessionPromptWindow(request.RequesterId, request.RequesterName);
            prompt.SetOwner(this);
            prompt.Show();
            var decision = await prompt.Result;
            // Only AcceptAndTrust adds the requester to the trusted set, so later requests from
            // that id skip the prompt.
            if (decision == SessionDecision.AcceptAndTrust)
                _trustedDevices.Add(request.RequesterId);
            // Every decision except Reject accepts the session.
            tcs.TrySetResult(decision != SessionDecision.Reject);
        });
        return tcs.Task;
    }

    // --- Settings persistence ------------------------------------------

    /// <summary>Comprueba si la entrada de auto-arranque del HKCU está presente.</summary>
    private static bool IsAutoStartEnabled()
    {
        try
        {
            // OpenSubKey returns null when the key is absent, which counts as disabled, as does
            // any exception.
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return key?.GetValue("Privedor") != null;
        }
        catch { return false; }
    }

    /// <summary>Escribe o borra en HKCU la entrada de auto-arranque.</summary>
    private static void SetAutoStart(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key or creates it, so writing works even if it does not exist
            // yet.
            using var key = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            string? exe = Environment.ProcessPath;
            // The path is quoted, so paths containing spaces start correctly.
            if (enabled && exe != null)
                key.SetValue("Privedor", "\"" + exe + "\"");
            else
                key.DeleteValue("Privedor", false);
        }
        catch { /* sin acceso al registro: se ignora */ }
    }

    private void ApplySettings()
    {
        // Copies each stored setting into its control. SaveSettings does the reverse, field by
        // field.
        PasswordBox.Text = _settings.Password;
        HostPasswordBox.Text = _settings.HostPassword;
        AllowAllBox.IsChecked = _settings.AllowAllConnections;
        AutoHostBox.IsChecked = _settings.AutoHost;
        AllowRemoteUnlockBox.IsChecked = _settings.AllowRemoteUnlock;
        RemoteIdBox.Text = _settings.LastRemoteId;
        // A blank saved device name shows the machine name in the box instead.
        DeviceNameBox.Text = string.IsNullOrWhiteSpace(_settings.HostDeviceName)
            ? Environment.MachineName : _settings.HostDeviceName;
    }

    private void SaveSettings()
    {
        // Null control texts are stored as empty strings, and unchecked or indeterminate boxes are
        // stored as false.
        _settings.Password = PasswordBox.Text ?? string.Empty;
        _settings.HostPassword = HostPasswordBox.Text ?? string.Empty;
        _settings.AllowAllConnections = AllowAllBox.IsChecked == true;
        _settings.AutoHost = AutoHostBox.IsChecked == true;
        _settings.AllowRemoteUnlock = AllowRemoteUnlockBox.IsChecked == true;
        _settings.LastRemoteId = RemoteIdBox.Text ?? string.Empty;
        _settings.HostDeviceName = DeviceNameBox.Text ?? string.Empty;
        // Everything is written to _settingsPath in one call, after all fields have been updated.
        _settings.Save(_settingsPath);
    }
}
