/*
 * Converts received 16-bit sample arrays into byte chunks for an adaptive jitter buffer, which the
 * output device pulls from on its own thread once the constructor starts playback.
 */
using NAudio.Wave;

namespace Privedor.App.Audio;

/// <summary>
/// Owns the local output device and feeds received 16-bit PCM samples into the jitter buffer.
/// </summary>
internal sealed class AudioPlayer : IDisposable
{
    private readonly AdaptiveJitterBuffer _jitter;
    private readonly WaveOut _output;

    public int JitterTargetMs => _jitter.TargetMs;
    public int BufferedMs => _jitter.BufferedMs;

    public AudioPlayer(int sampleRate, int channels)
    {
        _jitter = new AdaptiveJitterBuffer(new WaveFormat(sampleRate, 16, channels));
        _output = new WaveOut();
        _output.Init(_jitter);
        _output.Play();
    }

    public void AddSamples(short[] samples)
    {
        // Empty arrays are skipped so they neither queue zero-length chunks nor count as arrivals
        // in the jitter estimate.
        if (samples.Length == 0) return;
        // Each short takes two bytes.
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        _jitter.AddChunk(bytes);
    }

    public void Dispose()
    {
        _output.Stop();
        _output.Dispose();
    }
}
