/*
 * Chooses whether media runs over the encrypted UDP channel or over TCP, using MediaControl
 * messages sent on the SecureSession. The initiator sends a path request and listens for probes on
 * a new UdpMediaChannel. The other side waits for that request, then sends a probe every 100 ms
 * until the initiator's decision arrives. Both sides follow that decision: the channel is returned
 * only for UDP, and any failure or timeout disposes it and yields a null channel with false.
 */
using Google.Protobuf;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Media;

namespace Privedor.Core.Media;

/// <summary>
/// Negocia el camino de datos de media sobre el canal de control ya cifrado.
/// El host ofrece UDP; el cliente responde tras verificar que recibe sondas.
/// Si el sondeo falla, ambos conmutan a TCP — sin estado acordado a medias.
/// </summary>
public static class MediaPathNegotiator
{
    public static async Task<MediaPathResult> NegotiateAsync(
        SecureSession session,
        string relayHost,
        int relayPort,
        string deviceId,
        bool isInitiator,
        TimeSpan timeout,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        // Channel creation can fail, for example when the host has no IPv4 address. In that case
        // this side falls back to TCP without sending any MediaControl message, and the other side
        // reaches TCP through its own timeout.
        UdpMediaChannel channel;
        try
        {
            channel = new UdpMediaChannel(
                relayHost, relayPort, deviceId,
                session.Peer.MediaSendKey, session.Peer.MediaRecvKey);
        }
        catch (Exception ex)
        {
            log?.Invoke($"UDP no disponible: {ex.Message}");
            return new MediaPathResult(null, false);
        }

        try
        {
            return isInitiator
                ? await ClientAsync(session, channel, timeout, log, ct)
                : await HostAsync(session, channel, timeout, log, ct);
        }
        catch (Exception ex)
        {
            // Any exception from the exchange lands here, such as a send error or a payload that
            // fails protobuf parsing. The channel is disposed and media falls back to TCP.
            log?.Invoke($"Negociación de media falló: {ex.Message}");
            channel.Dispose();
            return new MediaPathResult(null, false);
        }
    }

    private static async Task<MediaPathResult> ClientAsync(
        SecureSession session, UdpMediaChannel channel,
        TimeSpan timeout, Action<string>? log, CancellationToken ct)
    {
        // This request is what starts the host's probe loop.
        await session.SendAsync(MessageType.MediaControl, new MediaControlMessage
        {
            PathRequest = new MediaPathRequest()
        }.ToByteArray(), ct: ct);

        // RunContinuationsAsynchronously keeps the awaiting code off the channel's receive loop,
        // where the event fires. TrySetResult ignores every probe after the first.
        var probeReceived = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Action onProbe = () => probeReceived.TrySetResult(true);
        channel.ProbeReceived += onProbe;

        // useUdp stays false on timeout and on caller cancellation, because both surface as
        // OperationCanceledException from WaitAsync.
        bool useUdp = false;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            useUdp = await probeReceived.Task.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Sin sondas a tiempo: TCP.
        }
        finally
        {
            channel.ProbeReceived -= onProbe;
        }

        // The decision is sent in both cases, so the host's second wait ends now instead of
        // running out its timeout.
        await session.SendAsync(MessageType.MediaControl, new MediaControlMessage
        {
            PathDecision = new MediaPathDecision { UseUdp = useUdp }
        }.ToByteArray(), ct: ct);

        log?.Invoke(useUdp ? "Media por UDP." : "Media por TCP (UDP no disponible).");
        // On the UDP path the channel passes to the caller, who then owns its disposal.
        if (useUdp)
            return new MediaPathResult(channel, true);
        channel.Dispose();
        return new MediaPathResult(null, false);
    }

    private static async Task<MediaPathResult> HostAsync(
        SecureSession session, UdpMediaChannel channel,
        TimeSpan timeout, Action<string>? log, CancellationToken ct)
    {
        // The host waits for the initiator's request first. With none within the timeout it falls
        // back without probing.
        var request = await WaitForAsync(session, timeout,
            isDecision: false, ct);
        if (!request)
        {
            channel.Dispose();
            return new MediaPathResult(null, false);
        }

        // Envía sondas hasta recibir la decisión del cliente.
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A probe that throws, such as on a socket error, ends this loop early; that fault is
        // discarded when the task is awaited below.
        var probeTask = Task.Run(async () =>
        {
            try
            {
                while (!probeCts.IsCancellationRequested)
                {
                    channel.SendProbe();
                    await Task.Delay(100, probeCts.Token);
                }
            }
            catch (OperationCanceledException) { }
        }, probeCts.Token);

        // This wait gets a fresh timeout, so the host can take up to twice the timeout in total. A
        // timeout reads as false, meaning TCP.
        bool decision = await WaitForAsync(session, timeout, isDecision: true, ct);
        probeCts.Cancel();
        // The loop is awaited before returning, so no probe is sent after the channel is disposed
        // or handed over.
        try { await probeTask; } catch { }

        if (decision)
        {
            log?.Invoke("Media por UDP.");
            return new MediaPathResult(channel, true);
        }
        log?.Invoke("Media por TCP (UDP no disponible).");
        channel.Dispose();
        return new MediaPathResult(null, false);
    }

    /// <summary>
    /// Reads session messages until the wanted MediaControl case arrives. With isDecision false it
    /// returns true on a PathRequest; with true it returns the decision's UseUdp. Messages of other
    /// types, and MediaControl messages of the other case, are read and discarded. Timeout or
    /// cancellation returns false, while a parse error propagates.
    /// </summary>
    private static async Task<bool> WaitForAsync(
        SecureSession session, TimeSpan timeout, bool isDecision, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            while (true)
            {
                var (type, payload) = await session.ReceiveAsync(cts.Token);
                if (type != MessageType.MediaControl)
                    continue;
                var message = MediaControlMessage.Parser.ParseFrom(payload);
                if (!isDecision && message.MsgCase == MediaControlMessage.MsgOneofCase.PathRequest)
                    return true;
                if (isDecision && message.MsgCase == MediaControlMessage.MsgOneofCase.PathDecision)
                    return message.PathDecision.UseUdp;
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
