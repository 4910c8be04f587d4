/*
 * Turns incoming media messages into decoded output delivered through events. AttachTo registers
 * Protobuf handlers on a SessionDispatcher for video, cursor, cursor-shape and audio messages.
 * AttachUdp subscribes to raw UDP payloads for video and audio only. Video from either path goes
 * through one H264Decoder and is converted to BGRA. Audio from either path shares one Opus
 * decoder, which is rebuilt whenever the format it needs differs from the format it was built for,
 * and the UDP path also tracks FrameIds so it can conceal gaps.
 */
using Concentus;
using Concentus.Enums;
using Google.Protobuf;
using Privedor.Client.Video;
using Privedor.Core.Media;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Audio;
using Privedor.Core.Protocol.Video;
using Privedor.Core.Video;

namespace Privedor.Client.Media;

/// <summary>
/// Bgra holds Width*Height pixels at four bytes each.
/// </summary>
public sealed record RenderedFrame(int Width, int Height, byte[] Bgra);
public sealed record AudioPcm(int SampleRate, int Channels, short[] Samples);

public sealed class MediaReceiver : IDisposable
{
    public event Action<RenderedFrame>? FrameDecoded;
    public event Action<CursorMessage>? CursorMoved;
    public event Action<CursorShape>? CursorShapeChanged;
    public event Action<AudioPcm>? AudioDecoded;

    private readonly H264Decoder _videoDecoder = new();
    /// <summary>
    /// Shared by the Protobuf and UDP audio paths; the two fields below record the format the
    /// decoder was built for.
    /// </summary>
    private IOpusDecoder? _audioDecoder;
    private int _audioSampleRate;
    private int _audioChannels;
    public event Action<byte[]>? EncodedVideoReceived;

    private const int AudioSampleRate = 48000;
    private const int AudioChannels = 2;
    private const int AudioFrameSamples = 960; // 20 ms @ 48 kHz
    /// <summary>
    /// -1 means no UDP audio frame has been seen yet, so the first one triggers no concealment.
    /// </summary>
    private long _lastAudioFrameId = -1;

    public void AttachTo(SessionDispatcher dispatcher)
    {
        dispatcher.On(MessageType.Video, HandleVideo);
        dispatcher.On(MessageType.Cursor, data => CursorMoved?.Invoke(CursorMessage.Parser.ParseFrom(data)));
        dispatcher.On(MessageType.CursorShape, data => CursorShapeChanged?.Invoke(CursorShape.Parser.ParseFrom(data)));
        dispatcher.On(MessageType.Audio, HandleAudio);
    }

    /// <summary>
    /// Modo UDP: los datagramas tienen [channel][payload]; se decodifica el crudo
    /// sin AudioFrame/VideoFrame de Protobuf y se conserva header.Sequence para
    /// detectar pérdidas y aplicar concealment.
    /// </summary>
    public void AttachUdp(UdpMediaChannel channel)
    {
        channel.FrameReceived += (stream, frameId, payload) =>
        {
            // Any stream other than video and audio is ignored.
            if (stream == UdpMediaChannel.StreamVideo) HandleVideoUdp(payload);
            else if (stream == UdpMediaChannel.StreamAudio) HandleAudioUdp(payload, frameId);
        };
    }

    private void HandleVideo(byte[] data)
    {
        var frame = VideoFrame.Parser.ParseFrom(data);

        // Raised with the encoded payload before decoding, so listeners get every frame even when
        // TryDecode yields no picture, for example before an SPS arrives.
        EncodedVideoReceived?.Invoke(frame.Payload.ToByteArray());

        if (_videoDecoder.TryDecode(frame.Payload.Span, out var decoded) && decoded is not null)
        {
            // Four bytes per pixel: 1280x720 gives 3,686,400 bytes.
            var bgra = new byte[decoded.Width * decoded.Height * 4];
            ColorConverter.Yuv420pToBgra(decoded.Y, decoded.U, decoded.V, decoded.Width, decoded.Height, bgra);
            FrameDecoded?.Invoke(new RenderedFrame(decoded.Width, decoded.Height, bgra));
        }
    }

    private void HandleAudio(byte[] data)
    {
        var frame = AudioFrame.Parser.ParseFrom(data);

        // Frames with an unsupported format are dropped before any decoder is created or replaced.
        if (!IsValidOpusFormat(frame.SampleRate, frame.Channels, frame.FrameSamples))
        {
            return;
        }

        // The decoder keeps state between frames, so it is rebuilt only when the format changes; a
        // 48000 Hz stereo decoder is replaced when a 16000 Hz mono frame arrives.
        if (_audioDecoder is null || frame.SampleRate != _audioSampleRate || frame.Channels != _audioChannels)
        {
            _audioDecoder = OpusCodecFactory.CreateDecoder(frame.SampleRate, frame.Channels);
            _audioSampleRate = frame.SampleRate;
            _audioChannels = frame.Channels;
        }

        // Room for FrameSamples per channel, interleaved: 960 stereo samples need 1920 shorts.
        var pcm = new short[frame.FrameSamples * frame.Channels];
        var samples = _audioDecoder.Decode(frame.Payload.Span, pcm, frame.FrameSamples);
        if (samples > 0)
        {
            AudioDecoded?.Invoke(new AudioPcm(frame.SampleRate, frame.Channels, pcm));
        }
    }

    // Opus admite sólo estas frecuencias, mono o estéreo, y tramas de hasta 120 ms.
    private static bool IsValidOpusFormat(int sampleRate, int channels, int frameSamples)
    {
        if (sampleRate is not (8000 or 12000 or 16000 or 24000 or 48000)) return false;
        if (channels is not (1 or 2)) return false;
        // The upper bound is 120 ms worth of samples: 48000 / 1000 * 120 = 5760, while 8000 gives
        // 960.
        return frameSamples > 0 && frameSamples <= sampleRate / 1000 * 120;
    }

    private void HandleVideoUdp(byte[] payload)
    {
        EncodedVideoReceived?.Invoke(payload);

        if (_videoDecoder.TryDecode(payload, out var decoded) && decoded is not null)
        {
            var bgra = new byte[decoded.Width * decoded.Height * 4];
            ColorConverter.Yuv420pToBgra(decoded.Y, decoded.U, decoded.V, decoded.Width, decoded.Height, bgra);
            FrameDecoded?.Invoke(new RenderedFrame(decoded.Width, decoded.Height, bgra));
        }
    }

    private void HandleAudioUdp(byte[] payload, uint frameId)
    {
        // Forces the fixed 48 kHz stereo format; if the Protobuf path left another format, the
        // decoder is rebuilt and the FrameId history is cleared.
        EnsureAudioDecoder();

        // Pérdida de tramas detectada por discontinuidad de FrameId/Sequence: inyectar
        // concealment (PLC) por cada trama faltante antes de decodificar la actual para
        // evitar un "pop" por discontinuidad de fase.
        if (_lastAudioFrameId >= 0)
        {
            // A repeated or older FrameId arrived late: it is dropped, so it neither plays out of
            // order nor moves the stored FrameId back.
            if (frameId <= _lastAudioFrameId)
                return;
            // The gap is capped at five concealed frames.
            var lost = (int)Math.Min(frameId - (_lastAudioFrameId + 1), 5);
            // Each missing FrameId gets one concealed frame: after FrameId 10, FrameId 14 adds 3
            // frames, and FrameId 30 is capped at 5.
            for (int i = 0; i < lost; i++)
            {
                EmitConcealedAudioFrame();
            }
        }
        _lastAudioFrameId = frameId;

        var pcm = new short[AudioFrameSamples * AudioChannels];
        // UDP payloads carry no format fields, so the fixed constants decide the decode size.
        var samples = _audioDecoder!.Decode(payload, pcm, AudioFrameSamples);
        if (samples > 0)
        {
            AudioDecoded?.Invoke(new AudioPcm(AudioSampleRate, AudioChannels, pcm));
        }
    }

    private void EnsureAudioDecoder()
    {
        if (_audioDecoder is null || _audioSampleRate != AudioSampleRate || _audioChannels != AudioChannels)
        {
            _audioDecoder = OpusCodecFactory.CreateDecoder(AudioSampleRate, AudioChannels);
            _audioSampleRate = AudioSampleRate;
            _audioChannels = AudioChannels;
            // A new decoder has no history to conceal from, so the gap check restarts with the
            // next frame.
            _lastAudioFrameId = -1;
        }
    }

    private void EmitConcealedAudioFrame()
    {
        var pcm = new short[AudioFrameSamples * AudioChannels];
        // An empty payload makes the Opus decoder produce one 20 ms frame of loss concealment from
        // its internal state.
        var samples = _audioDecoder!.Decode(ReadOnlySpan<byte>.Empty, pcm, AudioFrameSamples, true);
        if (samples > 0)
        {
            AudioDecoded?.Invoke(new AudioPcm(AudioSampleRate, AudioChannels, pcm));
        }
    }

    public void Dispose()
    {
        // Frees the native FFmpeg context; after this, video payloads still raise
        // EncodedVideoReceived but decode nothing.
        _videoDecoder.Dispose();
    }
}
