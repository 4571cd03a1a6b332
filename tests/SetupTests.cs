/*
 * Checks audio endpoint setup: device listing and plans for both flows, the settings round trip,
 * and the engine upgrade and uninstall cycle. It also checks that a band file of the wrong size is
 * refused and that the installation ID has its canonical form. The upgrade test plants a changed
 * engine copy beside the tests, runs --upgrade-engine twice and --uninstall-engine once, and
 * counts engine backups between the runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class SetupTests
{
    [Fact]
    public void DevicesOfEachFlowAreTheActiveEndpointsThatSetupCanPlan()
    {
        foreach (bool output in new[] { true, false })
        {
            var devices = CoreAudio.Devices(output).ToList();
            Assert.NotEmpty(devices);
            Assert.DoesNotContain(devices, d => d.Name.StartsWith("Digital Output"));
            foreach (var device in devices)
            {
                // Render IDs start {0.0.0.00000000} and capture IDs {0.0.1.00000000}, followed by
                // the endpoint GUID in braces.
                Assert.StartsWith(output ? "{0.0.0.00000000}.{" : "{0.0.1.00000000}.{", device.Id);
                Assert.Equal(device.Name, device.ToString());
                string guid = DeviceSetup.EndpointGuid(device.Id);
                Assert.Contains("Device: " + (output ? "Render " : "Capture ") + guid, DeviceSetup.Plan(output ? "Render" : "Capture", guid));
            }
        }
    }

    [Fact]
    public void SettingsRoundTripRestoresTheEndpoint()
    {
        DeviceSetup.TestRoundTrip();
    }

    [Fact]
    public void EngineUpgradeRegistersItsEngineOnceAndUninstallRemovesIt()
    {
        // An older engine, alone where an install beside the tests puts it.
        string folder = AppDomain.CurrentDomain.BaseDirectory, root = Path.Combine(folder, "Native31");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(root);
        // One extra zero byte keeps the planted copy from matching the engine beside the tests
        // byte for byte.
        File.WriteAllBytes(Path.Combine(root, "Native31Apo.dll"), File.ReadAllBytes(Path.Combine(folder, "Native31Apo.dll")).Concat(new byte[] { 0 }).ToArray());
        Assert.Equal(0, Controller.Run("--upgrade-engine").Code);
        // Single throws unless exactly one engine file with a hyphenated name exists, so a
        // leftover copy or a second one fails the test.
        string engine = Directory.GetFiles(root, "Native31Apo-*.dll").Single();
        // The backup count after the first upgrade is the baseline that the second run must not
        // change.
        int backups = Directory.GetFiles(Controller.DataFile("Backups"), "Engine-*.dll").Length;
        // The hash-named engine is now the registered one, so a second upgrade has nothing to do.
        Assert.Equal(0, Controller.Run("--upgrade-engine").Code);
        Assert.Equal(backups, Directory.GetFiles(Controller.DataFile("Backups"), "Engine-*.dll").Length);
        Assert.Equal(0, Controller.Run("--uninstall-engine").Code);
        Assert.False(File.Exists(engine));
    }

    [Fact]
    public void BandFileOfTheWrongSizeGivesNoBandLevels()
    {
        // A fresh random GUID gives a settings path that no real endpoint uses.
        var device = new CoreAudio.Device("{0.0.0.00000000}." + Guid.NewGuid().ToString("B"), "Band test");
        string settings = DeviceSetup.SettingsPath(DeviceSetup.EndpointGuid(device.Id));
        Directory.CreateDirectory(Path.GetDirectoryName(settings));
        byte[] header = new byte[4096];
        // Puts the fixed header value at offset 0 and a 1 at offset 4 into an otherwise zero
        // 4096-byte settings file.
        BitConverter.GetBytes(0x3145334E).CopyTo(header, 0);
        BitConverter.GetBytes(1).CopyTo(header, 4);
        File.WriteAllBytes(settings, header);
        // A 100-byte band file is the wrong size, so BandLevels for band 17 must return false.
        File.WriteAllBytes(settings + ".band", new byte[100]);
        try
        {
            float left, right;
            using (var effect = new DeviceEffect(device, true)) Assert.False(effect.BandLevels(17, out left, out right));
        }
        finally { File.Delete(settings); File.Delete(settings + ".band"); }
    }

    [Fact]
    public void InstallationIdIsAStableCanonicalQpcId()
    {
        string id = MachineInstallation.Id;
        Assert.Matches(new Regex("^QPC-[0-9A-F]{8}(-[0-9A-F]{8}){3}$"), id);
        // Lower-case hex and spaces between the groups, with only the QPC- prefix put back, must
        // still give the canonical ID.
        Assert.Equal(id, LicenseKeyCodec.InstallationId(id.ToLowerInvariant().Replace("-", " ").Replace("qpc ", "QPC-")));
    }
}
