/*
 * Band edits of graphic mode and the reset commands. In graphic mode the selected bands move
 * together by one factor, so their frequency ratios hold, and no selected band may come closer
 * than a twelfth of an octave to a band outside the selection on either side, or leave 20 Hz to
 * 20 kHz. A gain edit moves every selected band by the same amount, as far as the band range
 * lets all of them go. Reset zeroes the bell gains, restores the standard frequencies or brings
 * back the factory settings, for one channel or both. Test checks these rules and prints a PASS
 * line, then runs DeviceEffect's band-meter wire check, which has no other caller.
 */
using System;

static class EqEdits
{
    /// <summary>The closest two neighbouring bands may come: a twelfth of an octave.</summary>
    static readonly double Spacing = Math.Pow(2, 1 / 12.0);

    /// <summary>
    /// The factors by which the whole selection may move. Each selected band is held between the
    /// nearest unselected band below and above it, less the spacing, and inside 20 Hz to 20 kHz;
    /// bands of equal frequency count in index order. The range always holds 1, so a selection
    /// that already sits closer than the spacing is never pulled away from where it is.
    /// </summary>
    internal static void RatioLimits(double[] frequencies, bool[] selection, out double low, out double high)
    {
        low = 0;
        high = double.MaxValue;
        for (int i = 0; i < frequencies.Length; i++)
        {
            if (!selection[i]) continue;
            double f = frequencies[i];
            low = Math.Max(low, 20 / f);
            high = Math.Min(high, 20000 / f);
            for (int j = 0; j < frequencies.Length; j++)
            {
                if (selection[j]) continue;
                bool below = frequencies[j] < f || (frequencies[j] == f && j < i);
                if (below) low = Math.Max(low, frequencies[j] * Spacing / f);
                else high = Math.Min(high, frequencies[j] / Spacing / f);
            }
        }
        low = Math.Min(low, 1);
        high = Math.Max(high, 1);
    }

    /// <summary>
    /// Moves the primary band to frequency, already inside the limits, and every other selected
    /// band by the same factor.
    /// </summary>
    internal static void Frequency(double[] frequencies, bool[] selection, int primary, double frequency)
    {
        double factor = frequency / frequencies[primary];
        for (int i = 0; i < frequencies.Length; i++)
            if (selection[i] && i != primary) frequencies[i] *= factor;
        frequencies[primary] = frequency;
    }

    /// <summary>
    /// Sets the primary band to requested and moves the other selected bands by the same step. The
    /// step stops where the first band of the selection reaches ±range: with bands at 10 and 2 dB
    /// and a range of 12, asking 12 for the second gives 12 and 4.
    /// </summary>
    internal static void Gain(double[] gains, bool[] selection, int primary, double requested, int range)
    {
        double down = double.MinValue, up = double.MaxValue;
        for (int i = 0; i < gains.Length; i++)
        {
            if (!selection[i]) continue;
            down = Math.Max(down, -range - gains[i]);
            up = Math.Min(up, range - gains[i]);
        }
        double target = Math.Max(-range, Math.Min(range, Math.Max(gains[primary] + down, Math.Min(gains[primary] + up, requested))));
        double step = target - gains[primary];
        for (int i = 0; i < gains.Length; i++)
            if (selection[i] && i != primary) gains[i] = Math.Max(-range, Math.Min(range, gains[i] + step));
        gains[primary] = target;
    }

    /// <summary>
    /// Action 0 zeroes the bell gains, 1 restores the standard band frequencies, and 2 restores the
    /// factory settings: preamp, both cut filters and warmth for both channels, and the bell
    /// filters (gain, frequency, Q, bypass and dynamics) for the scope. The scope is both channels
    /// when both is set or the channels are linked, otherwise the given channel.
    /// </summary>
    internal static void Reset(EqSettings settings, int action, int channel, bool both)
    {
        bool left = both || settings.StereoLink || channel == 0;
        bool right = both || settings.StereoLink || channel == 1;
        EqSettings factory = new EqSettings();
        if (action == 0)
        {
            if (left) Array.Clear(settings.Gain, 0, settings.Gain.Length);
            if (right) Array.Clear(settings.RightGain, 0, settings.RightGain.Length);
        }
        else if (action == 1)
        {
            if (left) Array.Copy(Engine.Frequencies, settings.Frequency, 31);
            if (right) Array.Copy(Engine.Frequencies, settings.RightFrequency, 31);
        }
        else if (action == 2)
        {
            settings.Preamp = factory.Preamp;
            settings.HPEnabled = factory.HPEnabled; settings.HPFrequency = factory.HPFrequency; settings.HPSlope = factory.HPSlope;
            settings.LPEnabled = factory.LPEnabled; settings.LPFrequency = factory.LPFrequency; settings.LPSlope = factory.LPSlope;
            settings.WarmthEnabled = factory.WarmthEnabled; settings.WarmthDrive = factory.WarmthDrive; settings.WarmthTone = factory.WarmthTone;
            settings.WarmthMix = factory.WarmthMix; settings.WarmthCompensate = factory.WarmthCompensate;
            if (left)
            {
                settings.Gain = factory.Gain; settings.Frequency = factory.Frequency; settings.Q = factory.Q;
                settings.BandBypass = factory.BandBypass; settings.Dynamic = factory.Dynamic;
            }
            if (right)
            {
                settings.RightGain = factory.RightGain; settings.RightFrequency = factory.RightFrequency; settings.RightQ = factory.RightQ;
                settings.RightBandBypass = factory.RightBandBypass; settings.RightDynamic = factory.RightDynamic;
            }
        }
    }

    static void Check(bool ok, string description)
    {
        if (!ok) throw new Exception("FAIL: " + description);
    }

    /// <summary>
    /// Checks the neighbour and outer limits, a group move that keeps its ratios, the shared gain
    /// step and each reset's scope, then runs the band-meter wire check.
    /// </summary>
    internal static void Test()
    {
        double[] frequencies = (double[])Engine.Frequencies.Clone();
        bool[] selection = new bool[31];
        selection[17] = true;
        double low, high;
        RatioLimits(frequencies, selection, out low, out high);
        Check(Math.Abs(1000 * low - 800 * Spacing) < 1e-9 && Math.Abs(1000 * high - 1250 / Spacing) < 1e-9, "neighbour limits of one band");
        selection[0] = true;
        RatioLimits(frequencies, selection, out low, out high);
        Check(low == 1 && Math.Abs(1000 * high - 1250 / Spacing) < 1e-9, "outer limit of a group");
        selection[0] = false; selection[16] = true;
        RatioLimits(frequencies, selection, out low, out high);
        Frequency(frequencies, selection, 17, 1000 * high);
        Check(Math.Abs(frequencies[17] / frequencies[16] - 1.25) < 1e-12 && frequencies[17] < frequencies[18] && frequencies[15] == 630, "group frequency move");
        // Band 5 tuned to 79 Hz sits closer than the spacing to band 6 at 80 Hz: it may not move up,
        // and the limits do not pull it down.
        frequencies = (double[])Engine.Frequencies.Clone();
        frequencies[5] = 79;
        Array.Clear(selection, 0, 31); selection[5] = true;
        RatioLimits(frequencies, selection, out low, out high);
        Check(high == 1 && low < 1, "limits of a band closer than the spacing");

        double[] gains = new double[31];
        gains[16] = 10; gains[17] = 2;
        Array.Clear(selection, 0, 31); selection[16] = selection[17] = true;
        Gain(gains, selection, 17, 12, 12);
        Check(gains[16] == 12 && gains[17] == 4, "group gain stops at the range");
        Gain(gains, selection, 17, -30, 12);
        Check(gains[16] == -4 && gains[17] == -12 && gains[18] == 0, "group gain at the lower range");

        EqSettings settings = new EqSettings { StereoLink = false, Preamp = 3, HPEnabled = true, WarmthEnabled = true, BandBypass = 1u << 4 };
        settings.Gain[4] = 5; settings.RightGain[4] = 6; settings.Frequency[4] = 55; settings.RightFrequency[4] = 56; settings.RightQ[4] = 1;
        settings.Dynamic[4].Mode = 1;
        Reset(settings, 0, 1, false);
        Check(settings.Gain[4] == 5 && settings.RightGain[4] == 0 && settings.RightFrequency[4] == 56, "zero gains on one channel");
        Reset(settings, 1, 0, true);
        Check(settings.Frequency[4] == 50 && settings.RightFrequency[4] == 50 && settings.Gain[4] == 5 && settings.Preamp == 3, "standard frequencies on both channels");
        Reset(settings, 2, 1, false);
        Check(settings.Preamp == -6 && !settings.HPEnabled && !settings.WarmthEnabled && settings.RightQ[4] == 4.318
            && settings.Gain[4] == 5 && settings.BandBypass == 1u << 4 && settings.Dynamic[4].Mode == 1, "factory reset of one channel");
        settings.StereoLink = true;
        Reset(settings, 2, 1, false);
        Check(settings.Gain[4] == 0 && settings.BandBypass == 0 && settings.Dynamic[4].Mode == 0, "factory reset of linked channels");
        Console.WriteLine("PASS: graphic-mode neighbour and outer limits, ratio-keeping group moves, shared gain steps and reset scopes.");
        DeviceEffect.TestBandMeterWire();
    }
}
