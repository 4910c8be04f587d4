// Stand-ins for NAudio's WaveOut and WasapiLoopbackCapture, which need Windows' sound devices.
// Only the members Privedor calls. The capture plays the WAV file named by PRIVEDOR_AUDIO_IN in
// real time (silence when unset or once the file ends); the output pulls its provider in real time
// and writes what it plays to the WAV file named by PRIVEDOR_AUDIO_OUT.
using System.Diagnostics;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public sealed class WaveOut : IDisposable
{
    private IWaveProvider? _provider;
    private CancellationTokenSource? _playing;
    private Task _loop = Task.CompletedTask;

    public void Init(IWaveProvider provider) => _provider = provider;

    public void Play()
    {
        if (_provider is null || _playing is not null)
            return;
        _playing = new CancellationTokenSource();
        var token = _playing.Token;
        var provider = _provider;
        _loop = Task.Run(async () =>
        {
            var path = Environment.GetEnvironmentVariable("PRIVEDOR_AUDIO_OUT");
            using var writer = string.IsNullOrEmpty(path) ? null : new WaveFileWriter(path, provider.WaveFormat);
            var clock = Stopwatch.StartNew();
            long played = 0;
            var buffer = new byte[provider.WaveFormat.AverageBytesPerSecond];
            while (!token.IsCancellationRequested)
            {
                // Consumes what a sound card would have played by now, in whole blocks.
                var due = (long)(clock.Elapsed.TotalSeconds * provider.WaveFormat.AverageBytesPerSecond);
                var count = (int)Math.Min(buffer.Length, due - played);
                count -= count % provider.WaveFormat.BlockAlign;
                if (count > 0)
                {
                    var read = provider.Read(buffer.AsSpan(0, count));
                    writer?.Write(buffer, 0, read);
                    writer?.Flush();
                    played += count;
                }
                try { await Task.Delay(10, token); } catch (OperationCanceledException) { }
            }
        });
    }

    public void Stop()
    {
        _playing?.Cancel();
        _loop.Wait();
        _playing = null;
    }

    public void Dispose() => Stop();
}

public sealed class WasapiLoopbackCapture : IDisposable
{
    private CancellationTokenSource? _recording;

    /// <summary>The shared mix format of a typical output device: 48 kHz stereo float.</summary>
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        if (_recording is not null)
            return;
        _recording = new CancellationTokenSource();
        var token = _recording.Token;
        _ = Task.Run(async () =>
        {
            var source = OpenSource();
            var clock = Stopwatch.StartNew();
            long sent = 0;
            var samples = new float[WaveFormat.SampleRate / 50 * 2];
            while (!token.IsCancellationRequested)
            {
                // One 20 ms block each time the clock has passed it.
                while (sent + 20 <= clock.ElapsedMilliseconds)
                {
                    Array.Clear(samples);
                    source?.Read(samples);
                    var bytes = new byte[samples.Length * 4];
                    Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
                    sent += 20;
                }
                try { await Task.Delay(5, token); } catch (OperationCanceledException) { }
            }
        });
    }

    private ISampleProvider? OpenSource()
    {
        var path = Environment.GetEnvironmentVariable("PRIVEDOR_AUDIO_IN");
        if (string.IsNullOrEmpty(path))
            return null;
        var source = new WaveFileReader(path).ToSampleProvider();
        if (source.WaveFormat.Channels == 1)
            source = new MonoToStereoSampleProvider(source);
        return source.WaveFormat.SampleRate == WaveFormat.SampleRate ? source : new WdlResamplingSampleProvider(source, WaveFormat.SampleRate);
    }

    public void StopRecording()
    {
        _recording?.Cancel();
        _recording = null;
    }

    public void Dispose() => StopRecording();
}
