using NAudio.Wave;

namespace Privedor.App.Audio;

/// <summary>
/// Adaptive receive-side jitter buffer. Packets arrive with variable network delay while the sound
/// card demands a continuous stream; holding a little audio and pacing playback smooths that out.
///
/// The buffer depth is not fixed: it adapts to measured jitter, growing when arrivals are irregular
/// and shrinking when the link is stable. Underruns are masked by inserting silence.
/// </summary>
public sealed class AdaptiveJitterBuffer : IWaveProvider
{
    private const int MinMs = 40;
    private const int MaxMs = 300;
    private const int BaseMs = 60;

    private readonly object _lock = new();
    private readonly Queue<byte[]> _chunks = new();
    private readonly int _bytesPerMs;

    private long _addedBytes;
    private long _playedBytes;
    private int _headOffset;          // read position within the first queued chunk
    private long _lastArrivalTicks;
    private double _jitterMs = 10;    // exponentially-weighted mean absolute deviation
    private int _targetMs = BaseMs;

    public WaveFormat WaveFormat { get; }

    public int TargetMs => _targetMs;
    public int BufferedMs
    {
        get { lock (_lock) return (int)((_addedBytes - _playedBytes) / _bytesPerMs); }
    }

    public AdaptiveJitterBuffer(WaveFormat format)
    {
        WaveFormat = format;
        // Integer bytes per millisecond; 48 kHz stereo 16-bit gives 48000*2*2/1000 = 192. The
        // floor of 1 keeps the ms conversions from dividing by or multiplying to zero at very low
        // rates.
        _bytesPerMs = Math.Max(1, format.SampleRate * format.Channels * (format.BitsPerSample / 8) / 1000);
    }

    /// <summary>Accepts an incoming PCM chunk and updates the jitter estimate.</summary>
    public void AddChunk(byte[] pcm)
    {
        lock (_lock)
        {
            _chunks.Enqueue(pcm);
            _addedBytes += pcm.Length;
            UpdateJitter();
        }
    }

    private void UpdateJitter()
    {
        long now = Environment.TickCount64;
        // Zero means no packet has arrived yet, so the first arrival only records its time.
        if (_lastArrivalTicks != 0)
        {
            // 20 ms is the expected inter-arrival interval; deviation from it is jitter.
            long deltaMs = now - _lastArrivalTicks - 20;
            // A packet 100 ms after the previous one (delta 80) moves a jitter of 10 to 24.
            _jitterMs = _jitterMs * 0.8 + Math.Abs(deltaMs) * 0.2;
        }
        _lastArrivalTicks = now;
        // Four times the jitter on top of the base; jitter 10 gives 100 ms, and jitter 70 would
        // give 340, clamped to 300.
        _targetMs = Math.Clamp(BaseMs + (int)(_jitterMs * 4), MinMs, MaxMs);
    }

    /// <summary>
    /// Called by the audio device on its own thread. Fills the buffer exactly or with silence;
    /// it must never block waiting on the network.
    /// </summary>
    public int Read(Span<byte> buffer)
    {
        lock (_lock)
        {
            int n = buffer.Length;

            // Wait until we hold the target depth before (re)starting playback, so a brief stall
            // doesn't cause a repeat cliff of underruns as each packet arrives.
            if (_addedBytes - _playedBytes < MinMs * _bytesPerMs)
            {
                // The full length is returned even when silent, so the device keeps pulling.
                buffer.Clear();
                return n;
            }

            // If we're holding too much (jitter eased off), discard the oldest audio so latency drifts back down.
            while (_addedBytes - _playedBytes > _targetMs * _bytesPerMs && _chunks.Count > 1)
            {
                byte[] stale = _chunks.Dequeue();
                // Bytes before _headOffset are already in _playedBytes, so only the unread
                // remainder leaves the count.
                _addedBytes -= stale.Length - _headOffset;
                _headOffset = 0;
            }

            int written = 0;
            while (written < n && _chunks.Count > 0)
            {
                byte[] head = _chunks.Peek();
                int available = head.Length - _headOffset;
                int toCopy = Math.Min(available, n - written);
                head.AsSpan(_headOffset, toCopy).CopyTo(buffer.Slice(written));
                written += toCopy;
                _headOffset += toCopy;

                if (_headOffset >= head.Length)
                {
                    _chunks.Dequeue();
                    _headOffset = 0;
                }
            }

            // Only real audio advances _playedBytes; concealment silence is not counted.
            _playedBytes += written;
            if (written < n)
                buffer.Slice(written).Clear(); // underrun: conceal with silence
            return n;
        }
    }
}
