using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

// The drawing modes, run as a user runs them: the previews must paint the whole faceplate, down to
// the bottom rack and the footer, and the window's rendering self-tests must pass.
public class RenderingTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "qurvature-rendering-" + Guid.NewGuid().ToString("N"));

    public RenderingTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    // Runs a mode that writes an image and loads it; the mode must exit cleanly.
    Bitmap Image(params string[] args)
    {
        Assert.Equal(0, Controller.Run(args).Code);
        using (var file = new Bitmap(args[1])) return new Bitmap(file);
    }

    // The pixels of a design-space rectangle (the faceplate is 1672 × 1154, fitted and centred).
    static IEnumerable<Color> Pixels(Bitmap image, RectangleF design)
    {
        float scale = Math.Min(image.Width / 1672f, image.Height / 1154f);
        float ox = (image.Width - 1672 * scale) / 2, oy = (image.Height - 1154 * scale) / 2;
        for (int y = (int)(oy + design.Top * scale); y < (int)(oy + design.Bottom * scale); y++)
            for (int x = (int)(ox + design.Left * scale); x < (int)(ox + design.Right * scale); x++)
                yield return image.GetPixel(x, y);
    }

    [Fact]
    public void PreviewsPaintTheWholeFaceplate()
    {
        using (Bitmap fitted = Image("--preview", Path.Combine(folder, "fitted.png")))
        using (Bitmap sized = Image("--preview", Path.Combine(folder, "sized.png"), "1280", "720"))
        {
            Assert.InRange(fitted.Width / 1672.0 - fitted.Height / 1154.0, -.002, .002);
            // The window keeps its minimum height of 759 on this screen.
            Assert.Equal(1280, sized.Width);
            Assert.InRange(sized.Height, 720, 759);
            // The second module row and the footer lie below the older layout's 941 units.
            foreach (Bitmap image in new[] { fitted, sized })
                Assert.True(Pixels(image, new RectangleF(70, 960, 1370, 180)).Distinct().Count() > 50, "Bottom rack not painted.");
        }
    }

    [Fact]
    public void WarmthPreviewShowsTheWarmthModuleOn()
    {
        using (Bitmap plain = Image("--preview", Path.Combine(folder, "plain.png")))
        using (Bitmap warmth = Image("--warmth-preview", Path.Combine(folder, "warmth.png")))
        {
            Assert.Equal(plain.Size, warmth.Size);
            RectangleF module = new RectangleF(254, 855, 520, 233);
            Assert.NotEqual(Pixels(plain, module), Pixels(warmth, module));
        }
    }

    [Fact]
    public void ChannelPreviewsLightTheEditedChannel()
    {
        using (Bitmap left = Image("--channel-preview", Path.Combine(folder, "left.png"), "L"))
        using (Bitmap right = Image("--channel-preview", Path.Combine(folder, "right.png"), "R"))
        {
            // The L and R buttons sit in the selected-band module, drawn at the top row's left.
            RectangleF module = new RectangleF(64, 612, 500, 233);
            Assert.True(Pixels(left, module).Distinct().Count() > 50, "Selected-band module not painted.");
            Assert.NotEqual(Pixels(left, module), Pixels(right, module));
        }
    }

    [Fact]
    public void RenderTestPasses()
    {
        var run = Controller.Run("--render-test");
        Assert.Equal(0, run.Code);
        Assert.StartsWith("PASS: 240 real-control resize/repaint cycles", run.Output);
    }

    [Fact]
    public void ProTestPasses()
    {
        var run = Controller.Run("--pro-test");
        Assert.Equal(0, run.Code);
        Assert.Equal(2, run.Output.Split('\n').Count(line => line.StartsWith("PASS: ")));
    }
}
