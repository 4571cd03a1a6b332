/*
 * Renders test signals offline through the player's generator at 48 kHz stereo and measures the
 * result. The checks cover peak level, frequency from zero crossings, channel routing, sweep
 * timing, loop repetition, stepped band centres and noise ceilings. Render collects interleaved
 * samples until the generator stops or the wanted length is reached, and Hz and Peak read the left
 * or a chosen channel from that array. The last test starts the player and an input monitor on
 * endpoints that cannot be opened and checks that both report an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

public class SignalTests
{
    const int Rate = 48000;

    /// <summary>Stereo samples of signal until it ends or reaches seconds.</summary>
    static float[] Render(TestSignal signal, double seconds)
    {
        TestSignalPlayer.Generator generator = new TestSignalPlayer.Generator(signal, Rate);
        List<float> samples = new List<float>();
        // 9600 floats is 4800 stereo frames, a tenth of a second per read.
        float[] block = new float[9600];
        int read;
        // The length is checked before each read, so the result can pass the wanted length by up
        // to one block; a read of 0 ends the signal early.
        while (samples.Count < seconds * Rate * 2 && (read = generator.Read(block, 0, block.Length)) > 0)
            samples.AddRange(new ArraySegment<float>(block, 0, read));
        return samples.ToArray();
    }

    /// <summary>The left channel's mean frequency from seconds from to to, by its rising zero crossings.</summary>
    static double Hz(float[] samples, double from, double to)
    {
        // first stays -1 until the first rising crossing, and cycles starts at -1 so that it
        // counts whole periods between the first and last crossings.
        double first = -1, last = 0; int cycles = -1;
        for (int n = (int)(from * Rate); n < (int)(to * Rate) - 1; n++)
        {
            float a = samples[2 * n], b = samples[2 * n + 2];
            // Only a step from negative to zero or above in the left channel, at even indices,
            // counts as a rising crossing.
            if (a >= 0 || b < 0) continue;
            // Interpolates between samples: a = -0.2 and b = 0.6 put the crossing a quarter of the
            // way along, at n + 0.25.
            last = n + a / (a - b); cycles++;
            if (first < 0) first = last;
        }
        // Periods over elapsed samples times the rate: 999 periods across 47952 samples give 999 *
        // 48000 / 47952 = 1000 Hz.
        return cycles * Rate / (last - first);
    }

    static double Peak(float[] samples, int channel)
    {
        double peak = 0;
        for (int n = channel; n < samples.Length; n += 2) peak = Math.Max(peak, Math.Abs(samples[n]));
        return peak;
    }

    [Fact]
    public void SineHasItsLevelAsPeakAndItsFrequencyAndIsRouted()
    {
        float[] both = Render(new TestSignal { Mode = 0, Frequency = 1000, Level = -6 }, 1);
        // -6 dB is 10^(-6/20) ≈ 0.501 of full scale.
        Assert.Equal(Math.Pow(10, -6 / 20.0), Peak(both, 0), 4);
        Assert.Equal(1000, Hz(both, 0, 1), 0);
        float[] left = Render(new TestSignal { Mode = 0, Channel = 1, Frequency = 1000, Level = -6 }, 1);
        float[] right = Render(new TestSignal { Mode = 0, Channel = 2, Frequency = 1000, Level = -6 }, 1);
        float[] polarity = Render(new TestSignal { Mode = 0, Channel = 3, Frequency = 1000, Level = -6 }, 1);
        // Channel 1 is left only, 2 is right only and 3 is both with the right inverted, each
        // matching the default routing sample for sample.
        for (int n = 0; n < both.Length; n += 2)
            Assert.True(left[n] == both[n] && left[n + 1] == 0 && right[n] == 0 && right[n + 1] == both[n]
                && polarity[n] == both[n] && polarity[n + 1] == -both[n]);
    }

    [Fact]
    public void LogarithmicSweepReachesEndAtSeconds()
    {
        float[] sweep = Render(new TestSignal { Mode = 1, Frequency = 200, End = 2000, Seconds = 1, Level = -6 }, 5);
        // The sweep stops after its one second, so only 2 * Rate samples come back of the five
        // seconds asked for.
        Assert.Equal(2 * Rate, sweep.Length);
        // Halfway through a sweep over a decade it is at the geometric mean, 632 Hz.
        Assert.InRange(Hz(sweep, 0.4975, 0.5025), 626, 638);
        Assert.InRange(Hz(sweep, 0.997, 1), 1980, 2000);
    }

    [Fact]
    public void TimedSignalsEndAfterSecondsAndLoopingSweepsStartAgain()
    {
        // A timed signal ends after Seconds; an untimed one plays until Render's limit of three
        // seconds.
        Assert.Equal(2 * Rate, Render(new TestSignal { Mode = 0, Frequency = 1000, Seconds = 1, Timed = true }, 5).Length);
        Assert.Equal(6 * Rate, Render(new TestSignal { Mode = 0, Frequency = 1000, Seconds = 1 }, 3).Length);
        float[] loop = Render(new TestSignal { Mode = 2, Frequency = 100, End = 1000, Seconds = 1, Loop = true }, 2);
        Assert.Equal(4 * Rate, loop.Length);
        // The second second repeats the first exactly, so the looped sweep restarts from its start
        // with the same samples.
        Assert.Equal(new ArraySegment<float>(loop, 0, 2 * Rate), new ArraySegment<float>(loop, 2 * Rate, 2 * Rate));
    }

    [Fact]
    public void SteppedSweepPlaysEachBandCentreInTurn()
    {
        float[] sweep = Render(new TestSignal { Mode = 3, Seconds = 31, Level = -6 }, 40);
        // 31 bands of one second each fill the 31 seconds given.
        Assert.Equal(31 * 2 * Rate, sweep.Length);
        for (int band = 0; band < 31; band++)
            Assert.InRange(Hz(sweep, band + 0.1, band + 0.9) / Engine.Frequencies[band], 0.999, 1.001);
    }

    [Fact]
    public void NoiseStaysUnderItsCeiling()
    {
        // -20 dBFS is 0.1 of full scale; every noise peak must lie between half of that and the
        // full value.
        double ceiling = (float)Math.Pow(10, -20 / 20.0);
        foreach (TestSignal noise in new[] { new TestSignal { Mode = 4 }, new TestSignal { Mode = 5 },
            new TestSignal { Mode = 6, Frequency = 1000, Octaves = 0.333 }, new TestSignal { Mode = 6, Frequency = 20000, Octaves = 2 } })
        {
            noise.Level = -20;
            float[] samples = Render(noise, 10);
            Assert.InRange(Math.Max(Peak(samples, 0), Peak(samples, 1)), ceiling / 2, ceiling);
        }
    }

    [Fact]
    public void EndpointsThatCannotBeOpenedReportTheirFailure()
    {
        TestSignalPlayer player = new TestSignalPlayer();
        // Neither ID names a device that can be opened; Start returns at once, and the failure
        // shows up later as Running turning false.
        player.Start("{0.0.0.00000000}.{00000000-0000-0000-0000-000000000000}", new TestSignal { Frequency = 1000, Level = -30 });
        Stopwatch waited = Stopwatch.StartNew();
        while (player.Running && waited.Elapsed.TotalSeconds < 10) System.Threading.Thread.Sleep(10);
        Assert.False(player.Running);
        Assert.StartsWith("OUTPUT ERROR · ", player.Status);
        // The status carries a message after the prefix, not just the prefix alone.
        Assert.True(player.Status.Length > "OUTPUT ERROR · ".Length);
        using (InputMonitor monitor = new InputMonitor("{0.0.1.00000000}.{00000000-0000-0000-0000-000000000000}"))
        {
            // The monitor is already finished with its error set as soon as it is constructed.
            Assert.True(monitor.Finished);
            Assert.False(string.IsNullOrEmpty(monitor.Error));
        }
    }
}
