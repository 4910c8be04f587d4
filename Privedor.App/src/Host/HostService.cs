using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Concentus;
using Google.Protobuf;
using NAudio.Wave;
using Privedor.App.Clipboard;
using Privedor.Core.Crypto;
using Privedor.Core.FileTransfer;
using Privedor.Core.Media;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Audio;
using Privedor.Core.Protocol.Chat;
using Privedor.Core.Protocol.Control;
using Privedor.Core.Protocol.Input;
using Privedor.Core.Protocol.Media;
using Privedor.Core.Protocol.Relay;
using Privedor.Core.Protocol.Session;
using Privedor.Core.Protocol.Video;
using Privedor.Host.Video;
using Privedor.Host.X11;

namespace Privedor.App.Host;

/// <summary>
/// The host's half of a session: registers on the relay as host, asks SessionRequested about each
/// incoming request (unless AllowAll), then streams this screen and sound and applies what the
/// client sends. Listens again after each session until Stop.
/// </summary>
public sealed class HostService
{
    public sealed record Config(string RelayHost, int RelayPort, string Password, bool StartInTray, bool EnableChat,
        bool EnableClipboard, bool EnableFileTransfer, bool EnablePrivacy, string? Fingerprint, bool Insecure,
        bool AllowAll, string? RelayToken, bool AllowRemoteUnlock);

    private const long DefaultBitrate = 4_000_000;
    private const long MinBitrate = 500_000;

    private readonly DeviceIdentity _identity;
    private readonly Action<string> _log;
    private CancellationTokenSource? _cts;

    public HostService(DeviceIdentity identity, Action<string> log)
    {
        _identity = identity;
        _log = log;
    }

    public event Action? SessionStarted;
    public event Action? SessionEnded;
    public event Func<IncomingRequest, Task<bool>>? SessionRequested;

    /// <summary>Registered on the relay and waiting for a client.</summary>
    public bool IsListening { get; private set; }

    public void Start(Config config)
    {
        Stop();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => RunAsync(config, ct));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        IsListening = false;
    }

    private async Task RunAsync(Config config, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ListenOnceAsync(config, ct);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log("Error: " + ex.Message);
                try { await Task.Delay(2000, ct); } catch (OperationCanceledException) { }
            }
            finally
            {
                IsListening = false;
            }
        }
    }

    private async Task ListenOnceAsync(Config config, CancellationToken ct)
    {
        await using var relay = await RelayConnection.ConnectAsync(config.RelayHost, config.RelayPort, _identity.DeviceId,
            _identity.DeviceName, "host", RelayTrust.Create(config.Fingerprint, config.Insecure), ct, config.RelayToken);
        IsListening = true;
        _log($"A la escucha en {config.RelayHost}:{config.RelayPort}");
        Stream? stream = null;
        while (stream is null)
        {
            var request = await relay.WaitForRequestAsync(ct);
            var accept = config.AllowAll || (SessionRequested is { } ask && await ask(request));
            _log($"Solicitud de {request.RequesterName} ({request.RequesterId}): {(accept ? "aceptada" : "rechazada")}");
            stream = await relay.AnswerAsync(request, accept, ct);
        }
        IsListening = false;
        await RunSessionAsync(stream, relay.ObservedPeerEndpoint, config, ct);
    }

    private async Task RunSessionAsync(Stream stream, string? peerEndpoint, Config config, CancellationToken ct)
    {
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sct = sessionCts.Token;
        using var session = await SessionNegotiation.EstablishSessionAsync(stream, _identity, false, config.Password,
            peerEndpoint, TimeSpan.FromSeconds(3), true, _log, sct);
        var media = await MediaPathNegotiator.NegotiateAsync(session, config.RelayHost, config.RelayPort,
            _identity.DeviceId, false, TimeSpan.FromSeconds(3), _log, sct);
        var udp = media.UseUdp ? media.Channel : null;

        var permissions = new SessionPermissions
        {
            AllowInput = true,
            AllowClipboard = config.EnableClipboard,
            AllowFileTransfer = config.EnableFileTransfer,
            AllowAudio = true,
        };
        await session.SendAsync(MessageType.Permissions, permissions.ToByteArray(), ct: sct);
        var monitors = X11Monitors.List();
        await session.SendAsync(MessageType.MonitorList,
            new MonitorList { Monitors = { monitors.Select(m => $"{m.Name} ({m.Width}x{m.Height})") } }.ToByteArray(), ct: sct);

        VideoStreamer? streamer = null;
        using var cursor = new X11CursorProvider(() => (streamer!.Left, streamer.Top));
        streamer = new VideoStreamer(session, 30, DefaultBitrate, new X11ScreenCapturer(monitors[0]), udp, _log,
            capturerFactory: X11ScreenCapturer.ForMonitor, cursor: cursor);
        using var injector = new X11InputInjector();
        var bitrate = new BitrateControl(streamer.SetQuality, streamer.SetBitrate, DefaultBitrate);
        streamer.PrivacyStateChanged += on => _log(on ? "Privacidad activada" : "Privacidad desactivada");

        var dispatcher = new SessionDispatcher(session);
        dispatcher.On(MessageType.Input, data =>
        {
            if (permissions.AllowInput)
                injector.Apply(InputEvent.Parser.ParseFrom(data), streamer.Left, streamer.Top, streamer.Width, streamer.Height);
        });
        dispatcher.On(MessageType.MediaControl, data =>
        {
            var message = MediaControlMessage.Parser.ParseFrom(data);
            if (message.MsgCase == MediaControlMessage.MsgOneofCase.Quality)
                bitrate.SetQuality(message.Quality.Fps, message.Quality.BitrateKbps * 1000L);
        });
        dispatcher.On(MessageType.Qos, data => bitrate.OnFeedback(QosFeedback.Parser.ParseFrom(data)));
        dispatcher.On(MessageType.Bye, _ => sessionCts.Cancel());
        dispatcher.On(MessageType.MonitorSwitch, data => streamer.SwitchMonitor(MonitorSwitch.Parser.ParseFrom(data).Index));
        dispatcher.On(MessageType.Privacy, data =>
        {
            if (config.EnablePrivacy)
                streamer.SetPrivacy(PrivacyMode.Parser.ParseFrom(data).Enabled);
        });
        dispatcher.On(MessageType.Chat, data =>
        {
            if (config.EnableChat)
                _log("Chat: " + ChatMessage.Parser.ParseFrom(data).Text);
        });
        var files = new FileTransferService(session,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), permissions, _log);
        files.AttachTo(dispatcher);

        // The streamer's loop runs back to back when frames take longer than their interval, so it
        // gets a task of its own.
        var tasks = new List<Task> { dispatcher.RunAsync(sct), Task.Run(() => streamer.RunAsync(sct), sct) };
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (permissions.AllowClipboard && window is not null)
        {
            var clipboard = new ClipboardSync(session, window);
            clipboard.AttachTo(dispatcher);
            tasks.Add(clipboard.RunMonitorAsync(sct));
        }

        using var audio = StartAudio(session, udp, sct);
        _log("Sesión iniciada con " + session.Peer.PeerDeviceName);
        SessionStarted?.Invoke();
        try
        {
            await Task.WhenAny(tasks);
        }
        finally
        {
            sessionCts.Cancel();
            try { await Task.WhenAll(tasks); } catch { }
            // Stopping the host ends the client's session too.
            if (ct.IsCancellationRequested)
                try { await session.SendAsync(MessageType.Bye, []).WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
            streamer.Dispose();
            udp?.Dispose();
            _log("Sesión terminada");
            SessionEnded?.Invoke();
        }
    }

    /// <summary>
    /// Captures this computer's sound and sends it as Opus, 48 kHz stereo in 20 ms frames: raw on
    /// UDP stream 2 when the media path is UDP, else as AudioFrame in the session.
    /// </summary>
    private IDisposable? StartAudio(SecureSession session, UdpMediaChannel? udp, CancellationToken ct)
    {
        const int Rate = 48000, Channels = 2, FrameSamples = 960;
        WasapiLoopbackCapture capture;
        try
        {
            capture = new WasapiLoopbackCapture();
        }
        catch (Exception ex)
        {
            _log("Audio no disponible: " + ex.Message);
            return null;
        }

        var format = capture.WaveFormat;
        if (format.SampleRate != Rate || format.Channels != Channels)
        {
            _log($"Audio no soportado: {format}");
            capture.Dispose();
            return null;
        }

        var encoder = OpusCodecFactory.CreateEncoder(Rate, Channels);
        var pending = new List<short>();
        var packet = new byte[4000];
        long frameId = 0;
        capture.DataAvailable += (_, e) =>
        {
            if (ct.IsCancellationRequested)
                return;
            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
                for (var i = 0; i + 4 <= e.BytesRecorded; i += 4)
                    pending.Add((short)Math.Clamp(BitConverter.ToSingle(e.Buffer, i) * short.MaxValue, short.MinValue, short.MaxValue));
            else
                for (var i = 0; i + 2 <= e.BytesRecorded; i += 2)
                    pending.Add(BitConverter.ToInt16(e.Buffer, i));

            while (pending.Count >= FrameSamples * Channels)
            {
                var pcm = pending.GetRange(0, FrameSamples * Channels).ToArray();
                pending.RemoveRange(0, pcm.Length);
                var length = encoder.Encode(pcm, FrameSamples, packet, packet.Length);
                var payload = packet.AsSpan(0, length).ToArray();
                if (udp is not null)
                    udp.SendFrame(UdpMediaChannel.StreamAudio, frameId++, false, payload);
                else
                    _ = session.SendAsync(MessageType.Audio, new AudioFrame
                    {
                        SampleRate = Rate,
                        Channels = Channels,
                        FrameSamples = FrameSamples,
                        TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        Payload = ByteString.CopyFrom(payload),
                    }.ToByteArray(), ct: ct);
            }
        };
        capture.StartRecording();
        return capture;
    }

    /// <summary>
    /// The bitrate the client asked for is the ceiling; loss reported over UDP lowers the encoder's
    /// bitrate by a quarter, and two seconds without new loss raise it back a quarter at a time.
    /// </summary>
    internal sealed class BitrateControl(Action<int, long> setQuality, Action<long> setBitrate, long ceiling)
    {
        private long _ceiling = ceiling;
        private long _current = ceiling;
        private int _lastLoss;
        private int _cleanReports;

        public void SetQuality(int fps, long bitrate)
        {
            setQuality(fps, bitrate);
            if (bitrate > 0)
                _ceiling = _current = bitrate;
        }

        public void OnFeedback(QosFeedback feedback)
        {
            // The client's loss figure counts from the start of the session, so a rise is new loss.
            var newLoss = feedback.LossPermille > _lastLoss;
            _lastLoss = feedback.LossPermille;
            var target = _current;
            if (newLoss)
            {
                _cleanReports = 0;
                target = Math.Max(MinBitrate, _current * 3 / 4);
            }
            else if (++_cleanReports >= 4)
            {
                _cleanReports = 0;
                target = Math.Min(_ceiling, _current * 5 / 4);
            }
            if (target == _current)
                return;
            _current = target;
            setBitrate(target);
        }
    }
}
