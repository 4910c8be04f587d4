/*
 * Checks two media rules without any UI: how AdaptiveJitterBuffer holds, plays, pads and drops 48
 * kHz 16-bit stereo audio, and how BitrateControl moves the bitrate with reported loss.
 */
using NAudio.Wave;
using Privedor.App.Audio;
using Privedor.App.Host;
using Privedor.Core.Protocol.Control;

namespace Privedor.Tests;

public class AppRuleTests
{
    /// <summary>
    /// Builds ms milliseconds of audio filled with one byte value. 48,000 frames a second of two
    /// 2-byte samples is 192 bytes per millisecond, so the default 20 ms is 3,840 bytes. The value
    /// shows which chunk a read returned.
    /// </summary>
    private static byte[] Chunk(byte value, int ms = 20) => Enumerable.Repeat(value, ms * 192).ToArray();

    [Fact]
    public void Jitter_buffer_waits_for_depth_plays_in_order_and_conceals_underruns_with_silence()
    {
        var buffer = new AdaptiveJitterBuffer(new WaveFormat(48000, 16, 2));
        var out20 = new byte[20 * 192];
        buffer.AddChunk(Chunk(1));
        Assert.Equal(out20.Length, buffer.Read(out20));
        Assert.All(out20, b => Assert.Equal(0, b));
        Assert.Equal(20, buffer.BufferedMs);

        buffer.AddChunk(Chunk(2));
        buffer.AddChunk(Chunk(3));
        var out50 = new byte[50 * 192];
        buffer.Read(out50);
        Assert.Equal(1, out50[0]);
        Assert.Equal(2, out50[20 * 192]);
        Assert.Equal(3, out50[40 * 192]);
        // 10 ms left is under the 40 ms it waits for: silence, and the audio stays.
        buffer.Read(out20);
        Assert.All(out20, b => Assert.Equal(0, b));
        Assert.Equal(10, buffer.BufferedMs);

        buffer.AddChunk(Chunk(4));
        buffer.AddChunk(Chunk(5));
        var out60 = new byte[60 * 192];
        buffer.Read(out60);
        // The 50 ms held are 10 ms of chunk 3 and 20 ms each of chunks 4 and 5, so the last 10 ms
        // of the 60 ms read are silence.
        Assert.Equal((3, 4, 5, 0), (out60[0], out60[10 * 192], out60[30 * 192], out60[50 * 192]));
        Assert.Equal(0, buffer.BufferedMs);
    }

    [Fact]
    public void Jitter_buffer_target_grows_with_irregular_arrivals_and_stale_audio_is_dropped()
    {
        var buffer = new AdaptiveJitterBuffer(new WaveFormat(48000, 16, 2));
        buffer.AddChunk(Chunk(1));
        // A 150 ms gap between two arrivals must raise the target well above the 40 ms start.
        Thread.Sleep(150);
        buffer.AddChunk(Chunk(2));
        Assert.InRange(buffer.TargetMs, 160, 300);

        for (var i = 0; i < 20; i++)
            buffer.AddChunk(Chunk((byte)(10 + i)));
        var out20 = new byte[20 * 192];
        buffer.Read(out20);
        // More than the target was held: the oldest chunks went, and latency is back under it.
        Assert.NotEqual(1, out20[0]);
        Assert.True(buffer.BufferedMs <= buffer.TargetMs);
    }

    [Fact]
    public void Loss_feedback_lowers_the_bitrate_and_clean_feedback_raises_it_back_to_the_ceiling()
    {
        var set = new List<long>();
        var quality = new List<(int, long)>();
        var control = new HostService.BitrateControl((f, b) => quality.Add((f, b)), set.Add, 4_000_000);
        // One report at 12‰ cuts the 4,000,000 ceiling by a quarter, to 3,000,000. The same loss
        // repeated does not cut again: the rate climbs to 3,750,000 after four more reports and is
        // held at the ceiling after eight more.
        control.OnFeedback(new QosFeedback { LossPermille = 12 });
        Assert.Equal([3_000_000L], set);
        for (var i = 0; i < 4; i++)
            control.OnFeedback(new QosFeedback { LossPermille = 12 });
        Assert.Equal(3_750_000, set[^1]);
        for (var i = 0; i < 8; i++)
            control.OnFeedback(new QosFeedback { LossPermille = 12 });
        Assert.Equal(4_000_000, set[^1]);
        // Each report from 13‰ to 29‰ is higher than the last, and these seventeen push the rate
        // down to its floor of 500,000.
        for (var loss = 13; loss < 30; loss++)
            control.OnFeedback(new QosFeedback { LossPermille = loss });
        Assert.Equal(500_000, set[^1]);

        control.SetQuality(20, 1_000_000);
        Assert.Equal([(20, 1_000_000L)], quality);
        // After a quality is set by hand, eight more loss reports make no call to the bitrate
        // setter.
        var count = set.Count;
        for (var i = 0; i < 8; i++)
            control.OnFeedback(new QosFeedback { LossPermille = 29 });
        Assert.Equal(count, set.Count);
    }
}
