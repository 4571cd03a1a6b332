/*
 * The filter sections of the equaliser, as the engine builds them. A Biquad is either one peaking
 * band or one section of a Butterworth high- or low-pass cascade: an order of passes (8, 4, 2 or 1
 * for 48, 24, 12 or 6 dB/octave) is built as (passes+1)/2 sections, second-order ones with the
 * Butterworth Q of their pole pair and, for an odd order, a last first-order one. Run filters
 * samples with separate state for each channel, and Magnitude evaluates the same coefficients
 * analytically for the drawn curve. TestAdvanced checks the cut cascades and prints a PASS line.
 */
using System;

static class Equalizer
{
    internal sealed class Biquad
    {
        double b0 = 1, b1, b2, a1, a2;
        /// <summary>Transposed direct form II state, two words for each of the two channels.</summary>
        readonly double[] z1 = new double[2], z2 = new double[2];

        /// <summary>A peaking section whose gain at frequency is exactly gainDb.</summary>
        internal void Configure(double frequency, double gainDb, int rate, double q)
        {
            double a = Math.Pow(10, gainDb / 40), w = 2 * Math.PI * frequency / rate;
            double alpha = Math.Sin(w) / (2 * q), cos = Math.Cos(w);
            Set(1 + alpha * a, -2 * cos, 1 - alpha * a, 1 + alpha / a, -2 * cos, 1 - alpha / a);
        }

        /// <summary>
        /// Section pass of a Butterworth high-pass (high) or low-pass cascade of order passes,
        /// whose response is 3 dB down at frequency.
        /// </summary>
        internal void Cut(double frequency, int rate, bool high, int passes, int pass)
        {
            if (passes % 2 == 1 && pass == passes / 2)
            {
                double k = Math.Tan(Math.PI * frequency / rate);
                if (high) Set(1, -1, 0, k + 1, k - 1, 0);
                else Set(k, k, 0, k + 1, k - 1, 0);
                return;
            }
            double q = 1 / (2 * Math.Sin((2 * pass + 1) * Math.PI / (2 * passes)));
            double w = 2 * Math.PI * frequency / rate, alpha = Math.Sin(w) / (2 * q), cos = Math.Cos(w);
            if (high) Set((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
            else Set((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        void Set(double n0, double n1, double n2, double d0, double d1, double d2)
        {
            b0 = n0 / d0; b1 = n1 / d0; b2 = n2 / d0; a1 = d1 / d0; a2 = d2 / d0;
        }

        internal double Run(double input, int channel)
        {
            double output = b0 * input + z1[channel];
            z1[channel] = b1 * input - a1 * output + z2[channel];
            z2[channel] = b2 * input - a2 * output;
            return output;
        }

        /// <summary>The linear gain of the section at frequency.</summary>
        internal double Magnitude(double frequency, int rate)
        {
            double w = 2 * Math.PI * frequency / rate, c1 = Math.Cos(w), s1 = Math.Sin(w), c2 = Math.Cos(2 * w), s2 = Math.Sin(2 * w);
            double nr = b0 + b1 * c1 + b2 * c2, ni = -b1 * s1 - b2 * s2;
            double dr = 1 + a1 * c1 + a2 * c2, di = -a1 * s1 - a2 * s2;
            return Math.Sqrt((nr * nr + ni * ni) / (dr * dr + di * di));
        }
    }

    /// <summary>
    /// For each slope, rate and direction: 3 dB down at the corner, flat two decades into the pass
    /// band, falling by the slope per octave from three to four octaves into the stop band, and a
    /// stable run whose measured gain at the corner matches the curve.
    /// </summary>
    internal static void TestAdvanced()
    {
        int cases = 0;
        foreach (int rate in new[] { 44100, 48000, 96000, 192000 })
            foreach (int slope in new[] { 6, 12, 24, 48 })
                foreach (bool high in new[] { true, false })
                {
                    double corner = 100;
                    int passes = slope / 6;
                    Biquad[] cascade = new Biquad[(passes + 1) / 2];
                    for (int pass = 0; pass < cascade.Length; pass++) { cascade[pass] = new Biquad(); cascade[pass].Cut(corner, rate, high, passes, pass); }
                    Func<double, double> db = delegate(double f) {
                        double gain = 1;
                        foreach (Biquad b in cascade) gain *= b.Magnitude(f, rate);
                        return 20 * Math.Log10(gain);
                    };
                    double pass100 = high ? corner * 100 : corner / 100, stop3 = high ? corner / 8 : corner * 8, stop4 = high ? corner / 16 : corner * 16;
                    if (Math.Abs(db(corner) + 3.0103) > .01) throw new Exception("FAIL: cut corner at " + slope + " dB/octave, " + rate + " Hz");
                    if (Math.Abs(db(pass100)) > .01) throw new Exception("FAIL: cut pass band at " + slope + " dB/octave, " + rate + " Hz");
                    if (Math.Abs(db(stop3) - db(stop4) - slope) > slope * .02) throw new Exception("FAIL: cut slope at " + slope + " dB/octave, " + rate + " Hz");
                    double power = 0;
                    for (int n = 0; n < rate * 2; n++)
                    {
                        double sample = Math.Sin(2 * Math.PI * corner * n / rate);
                        foreach (Biquad b in cascade) sample = b.Run(sample, 1);
                        if (double.IsNaN(sample) || double.IsInfinity(sample)) throw new Exception("FAIL: cut stability");
                        if (n >= rate) power += sample * sample;
                    }
                    if (Math.Abs(20 * Math.Log10(Math.Sqrt(power / (rate / 2.0))) - db(corner)) > .12) throw new Exception("FAIL: cut DSP at " + slope + " dB/octave, " + rate + " Hz");
                    cases++;
                }
        Console.WriteLine("PASS: " + cases + " high- and low-pass cascade corner/pass band/slope/stability cases.");
    }
}
