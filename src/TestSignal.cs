/*
 * One test signal as the Test signals window sets it up: which source, which channels, its
 * frequencies, length and peak level, and how it ends. TestSignalPlayer plays it and takes a new
 * one while it runs.
 */

/// <summary>What the test-signal player plays.</summary>
sealed class TestSignal
{
    /// <summary>
    /// 0 sine, 1 logarithmic sweep, 2 linear sweep, 3 31-band stepped sweep, 4 pink noise, 5 white
    /// noise, 6 band-limited pink noise, 7 31-tone multitone.
    /// </summary>
    internal int Mode;
    /// <summary>0 both channels, 1 left only, 2 right only, 3 left and inverted right.</summary>
    internal int Channel;
    /// <summary>Hz: the sine's frequency, a sweep's start and the centre of band-limited noise.</summary>
    internal double Frequency;
    /// <summary>Hz where the logarithmic and linear sweeps end.</summary>
    internal double End;
    /// <summary>The length of a sweep, or of a timed signal.</summary>
    internal double Seconds;
    /// <summary>The peak ceiling in dBFS.</summary>
    internal double Level;
    /// <summary>The width of band-limited noise around Frequency.</summary>
    internal double Octaves;
    /// <summary>A sweep starts again at its end; otherwise it plays once.</summary>
    internal bool Loop;
    /// <summary>A signal other than a sweep ends after Seconds; otherwise it plays until stopped.</summary>
    internal bool Timed;
}
