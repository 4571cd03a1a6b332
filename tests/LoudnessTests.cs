/*
 * Drives a loudness session through its shared '.loudness' file as the engine would, writing reply
 * headers and 24-byte blocks straight into the file. Each test then polls the session to read them
 * back. Publish writes each reply under an odd-then-even sequence and appends blocks to a 64-slot
 * ring, and Feed alternates publishing with Poll so the session takes ten blocks at a time. The
 * tests check momentary, short-term and integrated levels, gating, range, per-channel peak, pause
 * and reset, connection state, and the errors Poll throws for a bad header or a NaN value.
 */
using System;
using System.IO;
using Xunit;

public class LoudnessTests : IDisposable
{
    /// <summary>
    /// A unique path for each test instance; the session creates the file at this path plus
    /// '.loudness', which Publish opens and Dispose deletes.
    /// </summary>
    readonly string settings = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");

    public void Dispose()
    {
        File.Delete(settings + ".loudness");
    }

    /// <summary>
    /// Publishes count blocks as the engine does: the reply sequence odd, the answer to the
    /// session's request, an engine tick age ms old and the blocks appended to the ring, then the
    /// sequence even again.
    /// </summary>
    void Publish(int count, double input, double output, float left = 0, float right = 0, int age = 0)
    {
        using (FileStream f = new FileStream(settings + ".loudness", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            BinaryReader r = new BinaryReader(f); BinaryWriter w = new BinaryWriter(f);
            // Offset 8 holds the request number the session wrote, which the reply must echo.
            f.Position = 8; int request = r.ReadInt32();
            // OR-ing 1 makes the sequence odd while the reply is being written; the reply at
            // offset 20 is this session's only if it already equals the request.
            f.Position = 16; int sequence = r.ReadInt32() | 1; bool answered = r.ReadInt32() == request;
            // The block count at offset 28 carries on from an earlier reply to the same request; a
            // reply to a new request starts the ring from zero.
            f.Position = 28; int blocks = answered ? r.ReadInt32() : 0;
            // Writes the odd sequence, the echoed request and a tick age ms in the past, at
            // offsets 16, 20 and 24 in that order; unchecked lets the tick wrap as
            // Environment.TickCount does.
            f.Position = 16; w.Write(sequence); w.Write(request); w.Write(unchecked((uint)(Environment.TickCount - age)));
            for (int i = 0; i < count; i++, blocks++)
            {
                // Blocks run from offset 32 in a ring of 64 slots of 24 bytes each, so block 70
                // lands in slot 6 at 32 + 6 * 24 = 176.
                f.Position = 32 + blocks % 64 * 24;
                // Each slot holds the input energy with left and right peaks, then the output
                // energy with the same peaks.
                foreach (float value in new[] { Energy(input), left, right, Energy(output), left, right }) w.Write(value);
            }
            f.Position = 28; w.Write(blocks);
            // Written only after the count, so the reply ends on an even sequence that brackets
            // the finished write.
            f.Position = 16; w.Write(sequence + 1);
        }
    }

    static float Energy(double lufs)
    {
        // Inverts loudness = -0.691 + 10 log10(energy): -23 LUFS gives 10^(-2.2309) ≈ 0.00587, and
        // negative infinity gives 0.
        return (float)Math.Pow(10, (lufs + 0.691) / 10);
    }

    /// <summary>Publishes count blocks ten at a time, polling after each ten as the window does.</summary>
    void Feed(LoudnessSession session, int count, double input, double output)
    {
        // Publishes at most ten blocks per round, so 45 blocks go as 10, 10, 10, 10, 5, with a
        // Poll after each.
        for (int i = 0; i < count; i += 10) { Publish(Math.Min(10, count - i), input, output); session.Poll(); }
    }

    [Fact]
    public void SteadyBlocksReadTheirLevelOnEachTrack()
    {
        using (LoudnessSession session = new LoudnessSession(settings))
        {
            session.Start();
            Feed(session, 40, -23, -30);
            foreach (double value in new[] { session.Tracks[0].Momentary, session.Tracks[0].ShortTerm, session.Tracks[0].Integrated })
                Assert.Equal(-23, value, 3);
            Assert.Equal(-30, session.Tracks[1].Integrated, 3);
            // Forty blocks read as 4 seconds, so each block stands for 100 ms.
            Assert.Equal(4, session.Tracks[0].Seconds, 3);
        }
    }

    [Fact]
    public void SilenceAndQuietPassagesAreGatedOutOfIntegrated()
    {
        using (LoudnessSession session = new LoudnessSession(settings))
        {
            session.Start();
            Feed(session, 20, double.NegativeInfinity, double.NegativeInfinity);
            // -75 lies below the standard -70 LUFS absolute gate along with the silence, so
            // nothing is left to integrate.
            Feed(session, 20, -75, -75);
            Assert.Equal(double.NegativeInfinity, session.Tracks[1].Integrated);
            Feed(session, 20, -50, -50);
            // The -50 blocks lie far more than 10 LU below the -23 passage, so the relative gate
            // drops them and integrated settles near -23.
            Feed(session, 300, -23, -23);
            Assert.Equal(-23, session.Tracks[1].Integrated, 1);
        }
    }

    [Fact]
    public void AlternatingLevelsGiveTheRangeBetweenThem()
    {
        using (LoudnessSession session = new LoudnessSession(settings))
        {
            session.Start();
            // The -50 passage falls below the relative gate and the short -10 burst above the 95th
            // percentile, so the range is that of the -35 and -20 passages.
            foreach (int[] part in new[] { new[] { 300, -50 }, new[] { 300, -35 }, new[] { 150, -20 }, new[] { 20, -10 },
                new[] { 130, -20 }, new[] { 300, -35 }, new[] { 300, -20 } })
                Feed(session, part[0], part[1], part[1]);
            // 15 LU is the gap from -35 up to -20.
            Assert.Equal(15, session.Tracks[1].Range, 3);
        }
    }

    [Fact]
    public void PeakHoldsItsMaximumPerChannel()
    {
        using (LoudnessSession session = new LoudnessSession(settings))
        {
            session.Start();
            // Three replies build up before a single Poll: the left maximum 0.5 comes from the
            // first block and the right maximum 0.9 from the second.
            Publish(1, -23, -23, 0.5f, 0.2f); Publish(1, -23, -23, 0.3f, 0.9f); Publish(1, -23, -23, 0.1f, 0.1f);
            session.Poll();
            Assert.Equal(new[] { 0.5f, 0.9f }, session.Tracks[1].Peak);
        }
    }

    [Fact]
    public void PausedNothingAccumulatesAndResetClearsBothTracks()
    {
        using (LoudnessSession session = new LoudnessSession(settings))
        {
            // Blocks polled before Start are not counted.
            Feed(session, 40, -23, -23);
            Assert.Equal(0, session.Tracks[1].Seconds);
            session.Start();
            Publish(40, -23, -23, 0.5f, 0.5f); session.Poll();
            session.Pause();
            // While paused, the -10 blocks add neither time nor loudness, so seconds stay at the 4
            // from the forty blocks before Pause.
            Feed(session, 40, -10, -10);
            Assert.Equal(4, session.Tracks[1].Seconds, 3);
            Assert.Equal(-23, session.Tracks[1].Integrated, 3);
            session.Reset();
            foreach (LoudnessTrack t in session.Tracks)
            {
                foreach (double value in new[] { t.Momentary, t.ShortTerm, t.Integrated, t.Range })
                    Assert.Equal(double.NegativeInfinity, value);
                Assert.Equal(0, t.Seconds);
                Assert.Equal(new[] { 0f, 0f }, t.Peak);
            }
            // After Reset, new blocks integrate alone and read -30 rather than a blend with the
            // earlier -23.
            session.Start();
            Feed(session, 40, -30, -30);
            Assert.Equal(-30, session.Tracks[0].Integrated, 3);
        }
    }

    [Fact]
    public void ConnectionFollowsTheEngineAnsweringThisSession()
    {
        using (LoudnessSession first = new LoudnessSession(settings))
        {
            // Nothing has answered this session's request yet, so the reply is incomplete and not
            // connected.
            first.Poll();
            Assert.True(first.Incomplete);
            Assert.False(first.Connected);
            // A tick 2000 ms old completes the reply, but the engine is still not taken as
            // connected; the fresh tick below connects it.
            Publish(1, -23, -23, age: 2000);
            first.Poll();
            Assert.False(first.Incomplete);
            Assert.False(first.Connected);
            Publish(1, -23, -23);
            first.Poll();
            Assert.True(first.Connected);
        }
        // The engine answered the closed session, not this one.
        using (LoudnessSession second = new LoudnessSession(settings))
        {
            second.Poll();
            Assert.True(second.Incomplete);
            Assert.False(second.Connected);
        }
    }

    [Fact]
    public void MalformedFileMakesPollThrow()
    {
        using (LoudnessSession session = new LoudnessSession(settings))
        using (FileStream f = new FileStream(settings + ".loudness", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            // Writing 2 at offset 4 makes Poll reject the file, and restoring 1 lets the NaN check
            // below run on an otherwise valid header.
            f.Position = 4; f.WriteByte(2); f.Flush();
            Assert.Throws<InvalidDataException>(delegate { session.Poll(); });
            f.Position = 4; f.WriteByte(1); f.Flush();
            // A NaN input energy is refused as malformed data rather than read as a level.
            Publish(1, double.NaN, -23);
            Assert.Throws<InvalidDataException>(delegate { session.Poll(); });
        }
    }
}
