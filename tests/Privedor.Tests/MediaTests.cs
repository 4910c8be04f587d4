/*
 * Checks the media path from capture to playback: colour conversion, H.264 encoding and decoding,
 * the host's video streamer with cursor updates, monitor switching, privacy freezes and quality
 * changes, audio decoding with loss concealment over UDP, and the client's input queue.
 * SolidScreen and FixedCursor stand in for the host's screen and cursor, and StreamAsync joins a
 * VideoStreamer to a MediaReceiver over a loopback session, with a UDP channel through
 * UdpForwarder when asked. Tests then watch the receiver's events, using NextFrameAsync to wait
 * for the first decoded frame that matches a check.
 */
using Concentus;
using Google.Protobuf;
using Privedor.Client.Input;
using Privedor.Client.Media;
using Privedor.Client.Video;
using Privedor.Core.Media;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Audio;
using Privedor.Core.Protocol.Input;
using Privedor.Core.Video;
using Privedor.Host.Cursor;
using Privedor.Host.Video;

namespace Privedor.Tests;

/// <summary>A screen of one solid colour that the test can repaint.</summary>
public sealed class SolidScreen(int width, int height, int left = 0) : IScreenCapturer
{
    public byte Blue, Green, Red;
    public int Left => left;
    public int Top => 0;
    public int Width => width;
    public int Height => height;

    /// <summary>
    /// Every capture returns a new buffer in the current colour, so a change made to Blue, Green or
    /// Red shows up on the next capture.
    /// </summary>
    public bool TryCapture(out byte[] bgra)
    {
        bgra = MediaTests.Solid(width, height, Blue, Green, Red);
        return true;
    }

    public void Dispose() { }
}

public sealed class FixedCursor : ICursorProvider
{
    /// <summary>
    /// HasShapeChanged reports true only on its first call; after that any shape counts as
    /// unchanged, so the shape is sent once.
    /// </summary>
    private CursorImage? _last;
    public bool TryCaptureShape(out CursorImage? shape)
    {
        shape = new CursorImage(2, 2, 1, 1, new byte[16]);
        return true;
    }
    public bool HasShapeChanged(CursorImage shape)
    {
        var changed = _last is null;
        _last = shape;
        return changed;
    }
    /// <summary>
    /// The tuple assignment sets x to -5 and y to 40 and then compares (-5, 40) with (0, 0), so the
    /// method always returns true.
    /// </summary>
    public bool TryGetPosition(out int x, out int y) => ((x, y) = (-5, 40)) != default;
}

public class MediaTests
{
    /// <summary>
    /// Pixels are in B, G, R, A order with alpha always 255.
    /// </summary>
    internal static byte[] Solid(int width, int height, byte b, byte g, byte r)
    {
        var bgra = new byte[width * height * 4];
        for (var i = 0; i < bgra.Length; i += 4)
            (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = (b, g, r, 255);
        return bgra;
    }

    [Fact]
    public void Bgra_converts_to_yuv420_and_back()
    {
        // A 4x2 picture: pixel 0 black, pixel 1 white, pixel 2 coloured, and the rest black.
        var bgra = Solid(4, 2, 0, 0, 0);
        (bgra[4], bgra[5], bgra[6]) = (255, 255, 255);
        (bgra[8], bgra[9], bgra[10]) = (30, 60, 200);
        byte[] y = new byte[8], u = new byte[2], v = new byte[2];
        ColorConverter.BgraToYuv420p(bgra, 4, 2, y, u, v);
        // Black becomes Y 16 and white Y 235. The first 2x2 chroma block holds pixels 0 and 1 of
        // both rows, which are black, white, black and black, all grey, so U is the neutral 128.
        Assert.Equal([16, 235], y[..2]);
        Assert.Equal(128, u[0]);
        var back = new byte[bgra.Length];
        ColorConverter.Yuv420pToBgra(y, u, v, 4, 2, back);
        Assert.Equal(255, back[4]);
        // Going back is lossy, so the coloured pixel's red and blue are only checked within a
        // range and the alpha must be 255.
        Assert.InRange(back[10], 190, 210);
        Assert.InRange(back[8], 20, 40);
        Assert.Equal(255, back[3]);
    }

    [Fact]
    public void H264_encodes_and_decodes_a_picture()
    {
        // A width of 63 is refused because 4:2:0 chroma needs even dimensions.
        Assert.Throws<ArgumentException>(() => new H264Encoder(63, 48));
        using var encoder = new H264Encoder(64, 48, encoder: "x264");
        using var decoder = new H264Decoder();
        var frame = Solid(64, 48, 40, 160, 220);
        var first = encoder.Encode(frame);
        Assert.True(first.Keyframe);
        var next = encoder.Encode(frame);
        // The second frame depends on the first, so a decoder that has not yet seen the keyframe
        // returns false instead of showing a broken picture.
        Assert.False(decoder.TryDecode(next.Payload, out _));
        Assert.True(decoder.TryDecode(first.Payload, out var decoded));
        Assert.Equal((64, 48), (decoded!.Width, decoded.Height));
        var bgra = new byte[64 * 48 * 4];
        ColorConverter.Yuv420pToBgra(decoded.Y, decoded.U, decoded.V, 64, 48, bgra);
        // The source colour was red 220 and green 160; the ranges allow for encoder loss.
        Assert.InRange(bgra[2], 205, 235);
        Assert.InRange(bgra[1], 145, 175);
        Assert.True(encoder.Encode(frame, forceKeyframe: true).Keyframe);
    }

    private static async Task<(VideoStreamer Streamer, MediaReceiver Receiver, List<string> Log)> StreamAsync(
        SolidScreen screen, Func<int, IScreenCapturer>? factory, bool udp)
    {
        var (c, h) = await Loopback.SessionPairAsync();
        var receiver = new MediaReceiver();
        var dispatcher = new SessionDispatcher(c);
        receiver.AttachTo(dispatcher);
        _ = dispatcher.RunAsync(CancellationToken.None);
        UdpMediaChannel? channel = null;
        if (udp)
        {
            var relay = new UdpForwarder();
            // The client negotiation is started but not awaited, so the host one can run at the
            // same time; the two ends say hello to the relay as "1" and "2".
            var client = MediaPathNegotiator.NegotiateAsync(c, "127.0.0.1", relay.Port, "1", true, TimeSpan.FromSeconds(2));
            var host = await MediaPathNegotiator.NegotiateAsync(h, "127.0.0.1", relay.Port, "2", false, TimeSpan.FromSeconds(2));
            receiver.AttachUdp((await client).Channel!);
            channel = host.Channel;
        }
        var log = new List<string>();
        // 30 fps at 500,000 bps. The log callback locks the list because the streamer calls it
        // from its own task while the test reads it.
        var streamer = new VideoStreamer(h, 30, 500_000, screen, channel, s => { lock (log) log.Add(s); }, "x264", new FixedCursor(), factory);
        return (streamer, receiver, log);
    }

    private static async Task<RenderedFrame> NextFrameAsync(MediaReceiver receiver, Func<RenderedFrame, bool> match)
    {
        // Continuations run asynchronously so the awaiting test code never runs inside the
        // receiver's event handler.
        var tcs = new TaskCompletionSource<RenderedFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<RenderedFrame> handler = f => { if (match(f)) tcs.TrySetResult(f); };
        receiver.FrameDecoded += handler;
        // Throws TimeoutException after 10 seconds; the finally removes the handler so later
        // frames don't hit a finished task.
        try { return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        finally { receiver.FrameDecoded -= handler; }
    }

    [Fact]
    public async Task Streamer_sends_video_and_cursor_switches_monitor_and_freezes_for_privacy()
    {
        var screen = new SolidScreen(64, 48) { Red = 250 };
        var second = new SolidScreen(32, 32, left: 64) { Blue = 250 };
        var (streamer, receiver, log) = await StreamAsync(screen, i => second, udp: false);
        var cursor = new TaskCompletionSource<(uint, uint)>();
        var shape = new TaskCompletionSource<int>();
        receiver.CursorMoved += m => cursor.TrySetResult((m.X, m.Y));
        receiver.CursorShapeChanged += s => shape.TrySetResult(s.Width);
        using var cts = new CancellationTokenSource();
        var run = streamer.RunAsync(cts.Token);

        var red = await NextFrameAsync(receiver, f => f.Bgra[2] > 200);
        Assert.Equal((64, 48), (red.Width, red.Height));
        // The cursor's x of -5 arrives as 0 while y 40 is unchanged, and the shape arrives with
        // the 2-pixel width set by FixedCursor.
        Assert.Equal((0u, 40u), await cursor.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(2, await shape.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        streamer.SetPrivacy(true);
        await Task.Delay(300);
        screen.Red = 0;
        screen.Green = 250;
        // A monitor switch asked for while private waits until privacy ends.
        streamer.SwitchMonitor(1);
        await Task.Delay(500);
        var frozen = await NextFrameAsync(receiver, _ => true);
        // While privacy is on, the screen turned green but the frame sent is still the red 64x48
        // picture from before.
        Assert.True(frozen.Width == 64 && frozen.Bgra[2] > 200 && frozen.Bgra[1] < 100);

        streamer.SetQuality(15, 300_000);
        streamer.SetPrivacy(false);
        // Once privacy ends the pending switch to the 32x32 blue monitor takes effect, and Left
        // follows the new screen's offset of 64.
        var blue = await NextFrameAsync(receiver, f => f.Width == 32 && f.Bgra[0] > 200);
        Assert.Equal(32, blue.Height);
        Assert.Equal(64, streamer.Left);
        lock (log)
        {
            Assert.Contains("Calidad: 15 fps", log);
            Assert.Contains("Bitrate adaptado a 300 kbps", log);
        }
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    [Fact]
    public async Task Streamer_sends_video_by_udp_and_keeps_it_going_after_a_bitrate_change()
    {
        var screen = new SolidScreen(64, 48) { Green = 250 };
        var (streamer, receiver, _) = await StreamAsync(screen, null, udp: true);
        using var cts = new CancellationTokenSource();
        _ = streamer.RunAsync(cts.Token);
        await NextFrameAsync(receiver, f => f.Bgra[1] > 200);
        await Task.Delay(1500);
        // The new encoder numbers its frames from 0 again; the channel must not take them as late.
        streamer.SetBitrate(200_000);
        screen.Green = 0;
        screen.Red = 250;
        var changed = NextFrameAsync(receiver, f => f.Bgra[2] > 200);
        Assert.Same(changed, await Task.WhenAny(changed, Task.Delay(1000)));
        cts.Cancel();
    }

    private static byte[] Opus(short value)
    {
        // 1920 samples is 960 per channel for two channels, which is 20 ms at 48 kHz, the frame
        // size passed to Encode.
        var encoder = OpusCodecFactory.CreateEncoder(48000, 2);
        var pcm = Enumerable.Repeat(value, 1920).ToArray();
        var packet = new byte[1500];
        return packet[..encoder.Encode(pcm, 960, packet, packet.Length)];
    }

    [Fact]
    public async Task Receiver_plays_audio_from_the_session_and_conceals_udp_loss()
    {
        var (c, h) = await Loopback.SessionPairAsync();
        var receiver = new MediaReceiver();
        var dispatcher = new SessionDispatcher(c);
        receiver.AttachTo(dispatcher);
        _ = dispatcher.RunAsync(CancellationToken.None);
        // PCM blocks are collected across threads, so the test can wait for each with a timeout.
        var pcm = new System.Collections.Concurrent.BlockingCollection<AudioPcm>();
        receiver.AudioDecoded += pcm.Add;

        // 44.1 kHz is not an Opus rate: that frame is dropped and the next one plays.
        await h.SendAsync(MessageType.Audio, new AudioFrame { SampleRate = 44100, Channels = 2, FrameSamples = 960 }.ToByteArray());
        await h.SendAsync(MessageType.Audio, new AudioFrame
        {
            SampleRate = 48000, Channels = 2, FrameSamples = 960, Payload = ByteString.CopyFrom(Opus(1000))
        }.ToByteArray());
        Assert.True(pcm.TryTake(out var tcp, 5000));
        // One 960-sample stereo frame decodes to 1920 interleaved samples.
        Assert.Equal((48000, 2, 1920), (tcp.SampleRate, tcp.Channels, tcp.Samples.Length));

        using var relay = new UdpForwarder();
        var (k1, k2) = (new byte[32], new byte[32]);
        k2[0] = 1;
        // The two channels get the same pair of keys in swapped order, so one side's send key is
        // the other's receive key.
        using var host = new UdpMediaChannel("127.0.0.1", relay.Port, "2", k1, k2);
        using var client = new UdpMediaChannel("127.0.0.1", relay.Port, "1", k2, k1);
        receiver.AttachUdp(client);
        await relay.BothRegisteredAsync();
        host.SendFrame(UdpMediaChannel.StreamAudio, 10, false, Opus(500));
        host.SendFrame(UdpMediaChannel.StreamAudio, 13, false, Opus(500));
        // Frame 10, then after the wait two concealed frames and frame 13.
        for (var i = 0; i < 4; i++)
            Assert.True(pcm.TryTake(out _, 5000));
        // No further audio block should arrive, so the two frames produce exactly four blocks.
        Assert.False(pcm.TryTake(out _, 300));
    }

    [Fact]
    public async Task Input_queue_drops_the_oldest_when_full_and_everything_while_disabled()
    {
        var (c, h) = await Loopback.SessionPairAsync();
        // Capacity 2 with three keys queued: key 1, the oldest, is dropped.
        var sender = new InputSender(c, capacity: 2);
        for (var k = 1u; k <= 3; k++)
            sender.Enqueue(new InputEvent { Kind = InputKind.KeyDown, KeyCode = k });
        sender.Enabled = false;
        // While disabled, Enqueue discards events; key 99 is never sent.
        sender.Enqueue(new InputEvent { KeyCode = 99 });
        using var cts = new CancellationTokenSource();
        // Sending starts only now, so the queue has already been trimmed before anything goes out.
        _ = sender.RunAsync(cts.Token);
        var keys = new List<uint>();
        for (var i = 0; i < 2; i++)
        {
            var (type, payload) = await h.ReceiveAsync();
            Assert.Equal(MessageType.Input, type);
            keys.Add(InputEvent.Parser.ParseFrom(payload).KeyCode);
        }
        Assert.Equal([2u, 3u], keys);
        sender.Enabled = true;
        sender.Enqueue(new InputEvent { KeyCode = 4 });
        Assert.Equal(4u, InputEvent.Parser.ParseFrom((await h.ReceiveAsync()).Payload).KeyCode);
        cts.Cancel();
    }
}
