using System.Linq;
using System.Reflection;
using Xunit;

// The main window's self-tests of its mouse, wheel and keyboard input and of its desktop side, run
// as a user runs them, and its readouts' own check, which no mode runs. They share ProgramTests'
// collection, so this process never has windows on two threads at once: Mono's Windows Forms hangs
// on that.
[Collection("licence store")]
public class InteractionTests
{
    [Fact]
    public void InteractionSelfTestPrintsEveryPassLine()
    {
        var run = Controller.Run("--ui-test");
        Assert.Equal(0, run.Code);
        Assert.Equal(11, run.Output.Split('\n').Count(line => line.StartsWith("PASS: ")));
    }

    [Fact]
    public void DesktopSelfTestRestoresTheRackOnItsShortcut()
    {
        var run = Controller.Run("--desktop-test");
        Assert.Equal(0, run.Code);
        Assert.StartsWith("PASS: tray lifecycle", run.Output);
    }

    [Fact]
    public void AClickOnEachReadoutOpensItsEditor()
    {
        using (var form = new RackWindow(true))
        {
            form.Show();
            typeof(RackWindow).GetMethod("TestInlineReadouts", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
        }
    }
}
