using System.Linq;
using Xunit;

// The main window's self-tests of its mouse, wheel and keyboard input and of its desktop side, run
// as a user runs them.
public class InteractionTests
{
    [Fact]
    public void InteractionSelfTestPrintsEveryPassLine()
    {
        var run = Controller.Run("--ui-test");
        Assert.Equal(0, run.Code);
        Assert.Equal(12, run.Output.Split('\n').Count(line => line.StartsWith("PASS: ")));
    }

    [Fact]
    public void DesktopSelfTestRestoresTheRackOnItsShortcut()
    {
        var run = Controller.Run("--desktop-test");
        Assert.Equal(0, run.Code);
        Assert.StartsWith("PASS: tray lifecycle", run.Output);
    }
}
