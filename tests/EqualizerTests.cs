using System;
using Xunit;

public class EqualizerTests
{
    [Fact]
    public void PeakingSectionHasItsGainAtItsCentreAndNoneFarAway()
    {
        foreach (double gain in new[] { -12.0, 6.0 })
        {
            var band = new Equalizer.Biquad();
            band.Configure(1000, gain, 48000, 4.318);
            Assert.Equal(gain, 20 * Math.Log10(band.Magnitude(1000, 48000)), 6);
            Assert.Equal(0, 20 * Math.Log10(band.Magnitude(20, 48000)), 1);
            double peak = 0;
            for (int n = 0; n < 48000; n++)
            {
                double y = band.Run(Math.Sin(2 * Math.PI * 1000 * n / 48000), 1);
                if (n > 24000) peak = Math.Max(peak, Math.Abs(y));
            }
            Assert.Equal(gain, 20 * Math.Log10(peak), 1);
        }
    }

    [Fact]
    public void CutCascadesFallByTheirSlopeAnOctaveAndMorePastTheCorner()
    {
        Equalizer.TestAdvanced();
        foreach (int slope in new[] { 6, 12, 18, 24, 48 })
        {
            int passes = slope / 6;
            var cascade = new Equalizer.Biquad[(passes + 1) / 2];
            for (int pass = 0; pass < cascade.Length; pass++) { cascade[pass] = new Equalizer.Biquad(); cascade[pass].Cut(1000, 48000, true, passes, pass); }
            Func<double, double> db = f => { double g = 1; foreach (var b in cascade) g *= b.Magnitude(f, 48000); return 20 * Math.Log10(g); };
            Assert.InRange(db(62.5) - db(31.25), slope - .25, slope + .25);
            Assert.InRange(-db(500), slope, slope + 1);
        }
    }
}
