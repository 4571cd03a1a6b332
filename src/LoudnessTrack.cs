/*
 * The loudness readings of one signal, input or output, as the Loudness window shows them, and the
 * EBU R128 measurement behind them. Add takes one 100 ms block: its K-weighted energy (the sum over
 * the channels of their K-weighted mean square, so a block's loudness is -0.691 + 10·log10 of it)
 * and the true peak of each channel as a linear amplitude. Momentary is the mean energy of the last
 * 4 blocks (400 ms), short-term that of the last 30 (3 s); each reading stays at minus infinity
 * until that many blocks have been added. Integrated gates the momentary energies, one per block,
 * at -70 LUFS and then 10 LU below the mean of those left; Range is the 95th less the 10th
 * percentile of the short-term values gated at -70 LUFS and 20 LU below their mean (EBU Tech 3342).
 * Peaks are held per channel. Clear returns the track to its state before the first block.
 */
using System;
using System.Collections.Generic;

sealed class LoudnessTrack
{
    internal double Momentary = double.NegativeInfinity;
    internal double ShortTerm = double.NegativeInfinity;
    internal double Integrated = double.NegativeInfinity;
    internal double Range = double.NegativeInfinity;
    internal double Seconds;
    /// <summary>Held true peak as a linear amplitude, left at 0 and right at 1.</summary>
    internal readonly float[] Peak = new float[2];
    /// <summary>The energies of the last 30 blocks; block n sits at n % 30.</summary>
    private readonly double[] recent = new double[30];
    private int blocks;
    private readonly List<double> momentary = new List<double>();
    private readonly List<double> shortTerm = new List<double>();

    internal void Add(float energy, float left, float right)
    {
        recent[blocks % 30] = energy;
        blocks++;
        Seconds = blocks / 10.0;
        if (left > Peak[0]) Peak[0] = left;
        if (right > Peak[1]) Peak[1] = right;
        if (blocks >= 4)
        {
            momentary.Add(Mean(4));
            Momentary = Lufs(momentary[momentary.Count - 1]);
            List<double> kept = Gate(momentary, 10);
            Integrated = kept.Count == 0 ? double.NegativeInfinity : Lufs(Mean(kept));
        }
        if (blocks >= 30)
        {
            shortTerm.Add(Mean(30));
            ShortTerm = Lufs(shortTerm[shortTerm.Count - 1]);
            List<double> kept = Gate(shortTerm, 20);
            kept.Sort();
            Range = kept.Count == 0 ? double.NegativeInfinity :
                Lufs(kept[(int)Math.Round((kept.Count - 1) * 0.95)]) - Lufs(kept[(int)Math.Round((kept.Count - 1) * 0.10)]);
        }
    }

    internal void Clear()
    {
        Momentary = ShortTerm = Integrated = Range = double.NegativeInfinity;
        Seconds = 0;
        Peak[0] = Peak[1] = 0;
        blocks = 0;
        momentary.Clear();
        shortTerm.Clear();
    }

    private static double Lufs(double energy)
    {
        return -0.691 + 10 * Math.Log10(energy);
    }

    /// <summary>The mean energy of the last count blocks.</summary>
    private double Mean(int count)
    {
        double sum = 0;
        for (int i = 1; i <= count; i++) sum += recent[(blocks - i) % 30];
        return sum / count;
    }

    private static double Mean(List<double> energies)
    {
        double sum = 0;
        foreach (double e in energies) sum += e;
        return sum / energies.Count;
    }

    /// <summary>
    /// The energies above -70 LUFS and above the mean of those, less relative LU. The thresholds
    /// are compared as energies: -70 LUFS is 10^((-70 + 0.691) / 10).
    /// </summary>
    private static List<double> Gate(List<double> energies, double relative)
    {
        double absolute = Math.Pow(10, (-70 + 0.691) / 10);
        List<double> loud = energies.FindAll(delegate(double e) { return e > absolute; });
        if (loud.Count == 0) return loud;
        double threshold = Mean(loud) * Math.Pow(10, -relative / 10);
        return loud.FindAll(delegate(double e) { return e > threshold; });
    }
}
