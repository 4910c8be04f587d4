/*
 * Holds the state of the main application window: the device identity, account and settings, the
 * relay, secure session, media, input, clipboard, file-transfer, audio and UDP objects of a
 * connection, update, heartbeat and presence timers, child host windows, details of the active
 * session and remote device, the bitmaps for the remote frame and cursor, and a tray icon.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Privedor.App.Audio;
using Privedor.App.Clipboard;
using Privedor.App.Host;
using Privedor.Client.Input;
using Privedor.Client.Media;
using Privedor.Core.Crypto;
using Privedor.Core.FileTransfer;
using Privedor.Core.Media;
using Privedor.Core.Networking;
using Privedor.Core.Protocol.Session;
using Privedor.Core.Protocol.Video;

namespace Privedor.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Readonly, so it can be assigned only in an initializer or constructor and stays fixed
        /// for the window's lifetime; the same holds for the download directory, trusted devices,
        /// account service and settings path.
        /// </summary>
        private readonly DeviceIdentity _identity;
        private readonly string _downloadDirectory;
        /// <summary>
        /// Not readonly, like the connection objects below, so each can be replaced while the
        /// window lives.
        /// </summary>
        private CancellationTokenSource _cts;
        private RelayConnection _relay;
        private SecureSession _session;
        private MediaReceiver _media;
        private InputSender _inputSender;
        private ClipboardSync _clipboard;
        private FileTransferService _fileTransfer;
        private AudioPlayer _audioPlayer;
        private SessionPermissions _permissions;
        private UdpMediaChannel _udp;
        private HostService _hostService;
        private string _relayToken;
        private bool _insecure;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread unless a SynchronizingObject
        /// is set, so handlers that touch controls need to marshal to the UI thread.
        /// </summary>
        private System.Timers.Timer _updateTimer;
        private bool _updatePostponed;
        private System.Timers.Timer _hostHeartbeat;
        private System.Timers.Timer _presenceTimer;
        private HostWindow _sessionWindow;
        private HostWindow _chatWindow;
        private HostWindow _filesWindow;
        private bool _exiting;
        private readonly TrustedDevices _trustedDevices;
        private readonly AccountService _account;
        private string _activeSessionId;
        private long _activeSessionStart;
        private string _activeRemoteId;
        private string _activeRemoteName;
        private readonly string _settingsPath;
        private AppSettings _settings;
        private WriteableBitmap _bitmap;
        private WriteableBitmap _cursorBitmap;
        private CursorMessage _lastCursor;
        private int _cursorHotX;
        private int _cursorHotY;
        private int _remoteWidth;
        private int _remoteHeight;
        private TrayIcon _trayIcon;
        /// <summary>
        /// Static, so one callback is shared by every MainWindow instance rather than held per
        /// window.
        /// </summary>
        private static Action<object> _uiCallback;
    }
}
