using System;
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
    public void InstallationIdIsAStableCanonicalQpcId()
    {
        string id = MachineInstallation.Id;
        Assert.Matches(new Regex("^QPC-[0-9A-F]{8}(-[0-9A-F]{8}){3}$"), id);
        Assert.Equal(id, LicenseKeyCodec.InstallationId(id.ToLowerInvariant().Replace("-", " ").Replace("qpc ", "QPC-")));
    }
}
