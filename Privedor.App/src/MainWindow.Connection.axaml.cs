/*
 * Drives one outgoing remote session from the window. It connects to the relay, requests a session
 * for the remote ID, runs the E2E handshake, then negotiates a media path that may yield a UDP
 * channel. The resulting session is shared by an input sender, a media receiver, clipboard sync
 * and file transfer, all hooked into one SessionDispatcher before it starts running. Incoming
 * messages update the window through posts to the UI thread, and a background loop reports receive
 * quality back to the host. The card view for the recent-connections list is built from data
 * bindings.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Google.Protobuf;
using Privedor.App.Clipboard;
using Privedor.Client.Input;
using Privedor.Client.Media;
using Privedor.Core.Crypto;
using Privedor.Core.FileTransfer;
using Privedor.Core.Networking;
using Privedor.Core.Media;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Audio;
using Privedor.Core.Protocol.Chat;
using Privedor.Core.Protocol.Control;
using Privedor.Core.Protocol.Input;
using Privedor.Core.Protocol.Media;
using Privedor.Core.Protocol.Session;
using Privedor.Core.Protocol.Video;

namespace Privedor.App;

/// <summary>
/// Cliente principal de Privedor:
/// conexión a relay, handshake E2E y recepción en vivo de video y audio
/// (vía UDP cuando la negociación de ruta lo permite).
/// </summary>
public partial class MainWindow : Window
{
    // ────────────────────────────────────────────────────────────────
    //  Conexión: handshake en background
    // ────────────────────────────────────────────────────────────────

    private async Task ConnectToRemoteAsync(string host, int port, string remoteId, string password,
        RemoteCertificateValidationCallback validator)
    {
        // One token governs every awaited step and all four run loops, so cancelling _cts is what
        // ends the session task.
        var ct = _cts.Token;
        try
        {
            SetStatus($"Conectando a {host}:{port}...");

            // The relay is stored in a field before the session exists, so the catch block can
            // still release it if any later step fails.
            _relay = await RelayConnection.ConnectAsync(host, port, _identity.DeviceId,
                Environment.MachineName, "client", validator, ct,
                relayToken: _relayToken);
            
            SetStatus("Solicitando sesión...");
            
            // The returned stream carries the relay session to the remote ID and is what the
            // handshake runs over.
            Stream stream = await _relay.RequestSessionAsync(remoteId, ct);
            
            SetStatus("Handshake E2E...");
            
            // `isInitiator: true` selects the client side of the handshake, and the remote password
            // is checked there. The host gets 3 s to offer a direct TCP path before the relay is kept.
            _session = await SessionNegotiation.EstablishSessionAsync(stream, _identity, isInitiator: true,
                password: password,
                peerPublicEndpoint: _relay.ObservedPeerEndpoint,
                directTimeout: TimeSpan.FromSeconds(3),
                allowDirect: true,
                log: SetStatus,
                ct: ct);

            SetStatus("Recibiendo video y audio...");
            // Media path negotiation gets the same 3 s budget. When no channel comes back, _udp
            // stays null and the receiver is fed only through the dispatcher.
            var mediaPath = await MediaPathNegotiator.NegotiateAsync(_session, host, port,
                _identity.DeviceId, isInitiator: true, timeout: TimeSpan.FromSeconds(3),
                log: SetStatus, ct: ct);
            _udp = mediaPath.Channel;

            _inputSender = new InputSender(_session, 512);
            _media = new MediaReceiver();
            if (_udp != null) { _media.AttachUdp(_udp); }
            _media.FrameDecoded += OnFrameDecoded;
            _media.CursorMoved += OnCursorMoved;
            _media.CursorShapeChanged += OnCursorShape;
            _media.AudioDecoded += OnAudioDecoded;

            // Every AttachTo call and dispatcher.On registration below happens before
            // dispatcher.RunAsync is started at the end, so all handlers are in place before the
            // dispatcher loop begins.
            var dispatcher = new SessionDispatcher(_session);
            _media.AttachTo(dispatcher);

            _clipboard = new ClipboardSync(_session, this);
            _clipboard.AttachTo(dispatcher);

            _fileTransfer = new FileTransferService(_session, _downloadDirectory, null, null);
            _fileTransfer.AttachTo(dispatcher);
            // The status text is set through a post to the UI thread, where Avalonia controls must
            // be changed.
            _fileTransfer.TransferCompleted += (_, success, error) =>
                Dispatcher.UIThread.Post(() => FileStatusText.Text = success ? "Transferencia completada" : $"Error: {error}");

            dispatcher.On(MessageType.Permissions, data =>
            {
                // The parsed permissions are kept in a field and applied later on the UI thread by
                // ApplyPermissions.
                _permissions = SessionPermissions.Parser.ParseFrom(data);
                Dispatcher.UIThread.Post(ApplyPermissions);
            });

            dispatcher.On(MessageType.MonitorList, data =>
            {
                var list = MonitorList.Parser.ParseFrom(data);
                // The monitor box is refilled from scratch with the first entry selected, and the
                // monitor controls are enabled only once a list has arrived.
                Dispatcher.UIThread.Post(() => {
                    MonitorBox.Items.Clear();
                    foreach (var name in list.Monitors) MonitorBox.Items.Add(name);
                    MonitorBox.SelectedIndex = 0;
                    MonitorBox.IsEnabled = true;
                    MonitorApplyButton.IsEnabled = true;
                });
            });

            // A Bye from the peer tears the session down through Disconnect on the UI thread.
            dispatcher.On(MessageType.Bye, _ => Dispatcher.UIThread.Post(Disconnect));

            dispatcher.On(MessageType.Chat, data =>
            {
                var chat = ChatMessage.Parser.ParseFrom(data);
                Dispatcher.UIThread.Post(() => AppendChat($"> {chat.Text}"));
            });

            // QoS feedback to the host every 500 ms
            var qosTask = Task.Run(async () =>
            {
                // This starts at zero, so the first report counts all bytes received up to that
                // tick.
                long lastBytes = 0;
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        await Task.Delay(500, ct);
                        // Without a UDP channel the loop keeps ticking but sends nothing.
                        if (_udp != null)
                        {
                            // `LossPermille` is in thousandths, so 25 means 2.5% loss. The bytes
                            // received since the last tick become a rate: 125000 bytes in 500 ms
                            // give 125000 * 8 / 500 = 2000 kbps.
                            var bytes = _udp.GetStats().BytesReceived;
                            var feedback = new QosFeedback { LossPermille = _udp.LossPermille, ReceiveKbps = (int)((bytes - lastBytes) * 8 / 500) };
                            lastBytes = bytes;
                            await _session.SendAsync(MessageType.Qos, feedback.ToByteArray(), ct: ct);
                        }
                    }
                }
                catch (OperationCanceledException) { }
            });

            // Session bookkeeping runs on the UI thread once everything is wired. It records a
            // fresh ID in "N" form (32 hex digits, no hyphens), the start time in Unix seconds,
            // the remote ID and the peer device name. SendQuality runs after the session view is
            // shown.
            Dispatcher.UIThread.Post(() =>
            {
                DownloadButton.IsEnabled = true;
                UploadButton.IsEnabled = true;
                ChatSendButton.IsEnabled = true;
                PrivacyToggle.IsEnabled = true;
                _activeSessionId = Guid.NewGuid().ToString("N");
                _activeSessionStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                _activeRemoteId = remoteId;
                _activeRemoteName = _session?.Peer.PeerDeviceName;
                ShowSession(true);
                SendQuality();
            });

            // The connect task completes only when all four loops have finished. Cancelling ct
            // makes the QoS delay throw, which that loop absorbs, and the other loops receive the
            // same token.
            await Task.WhenAll(
                dispatcher.RunAsync(ct),
                _inputSender.RunAsync(ct),
                _clipboard.RunMonitorAsync(ct),
                qosTask);
        }
        catch (Exception ex)
        {
            // The controls are reset through the UI thread, with the connect button re-enabled for
            // another attempt.
            Dispatcher.UIThread.Post(() =>
            {
                ConnectButton.IsEnabled = true;
                DisconnectButton.IsEnabled = false;
                ShowSession(false);
            });
            // A connection that failed or ended releases its relay link, so the host is not left
            // waiting on it.
            _relay?.DisposeAsync();
            _relay = null;
            // Rethrowing keeps the failure, cancellation included, visible to whoever awaits this
            // task.
            throw;
        }
    }

    // ────────────────────────────────────────────────────────────────
    //  Historial: elemento de la lista de conexiones recientes
    // ────────────────────────────────────────────────────────────────

    private Control CreateHistoryItemView()
    {
        // Builds one card with no data of its own. Its texts bind by name to whatever DataContext
        // the list gives it, reading Name, Id and Detail.
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(CardBackgroundColor)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // The border brush follows the BorderBrush2 resource through an observable, so it updates
        // when that resource changes, such as on a theme switch.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush2"));

        // With "*,Auto", the info column takes the remaining width and the button column only what
        // its buttons need.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        border.Child = grid;

        var info = new StackPanel();
        grid.Children.Add(info);

        var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 14 };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(nameText);

        var idText = new TextBlock { FontSize = 12 };
        // With an Id of 4821 this shows "ID: 4821".
        idText.Bind(TextBlock.TextProperty, new Binding("Id") { StringFormat = "ID: {0}" });
        idText.Classes.Add("muted");
        info.Children.Add(idText);

        var detailText = new TextBlock { FontSize = 11 };
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detailText.Classes.Add("muted");
        info.Children.Add(detailText);

        var connectButton = new Button
        {
            Content = "↗  Conectar",
            VerticalAlignment = VerticalAlignment.Center
        };
        // The theme is applied only when the resource exists and is a ControlTheme; otherwise the
        // button keeps its default look.
        if (this.TryFindResource("PrimaryButton", out var theme) && theme is ControlTheme controlTheme)
        {
            connectButton.Theme = controlTheme;
        }
        // Both click handlers are shared by every card built here.
        connectButton.Click += OnHistoryConnectClick;

        var favoriteButton = new Button { Content = "Favorito", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        if (this.TryFindResource("SecondaryButton", out var secondary) && secondary is ControlTheme secondaryTheme)
            favoriteButton.Theme = secondaryTheme;
        favoriteButton.Click += HistoryFavClick;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { connectButton, favoriteButton } };
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        return border;
    }
}
