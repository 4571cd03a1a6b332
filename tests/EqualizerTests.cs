using System;
using Xunit;

public class EqualizerTests
{
    [Fact]
    public void CutCascadesPassTheirSelfTest()
    {
        Equalizer.TestAdvanced();
    }
}
