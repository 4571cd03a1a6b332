/*
 * Runs the program's command-line modes through Controller.Run and checks their exit codes, output
 * and error text. It also opens the main window to check its device list, tray icon and trial
 * status. The modes cover the self-tests, device listing and per-endpoint plans, and setup errors
 * left in a data file. The class is in the licence store collection, so it does not run alongside
 * the licensing tests, which share that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The command-line modes, run as a user runs them, and the main window as Program starts it.
[Collection("licence store")]
public class ProgramTests
{
    /// <summary>
    /// Reads a non-public instance field declared on the runtime type; a name that matches no such
    /// field gives null from GetField and a NullReferenceException here.
    /// </summary>
    internal static object Field(object owner, string name)
    {
        return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    [Fact]
    public void SelfTestsPrintEveryPassLine()
    {
        var run = Controller.Run("--test");
        Assert.Equal(0, run.Code);
        // The count must be exact, so a pass line that goes missing or an extra one fails the
        // test.
        Assert.Equal(9, run.Output.Split('\n').Count(line => line.StartsWith("PASS: ")));
        var response = Controller.Run("--response-test");
        Assert.Equal(0, response.Code);
        Assert.StartsWith("PASS: native response", response.Output);
    }

    [Fact]
    public void DevicesAndPlansNameTheActiveEndpoints()
    {
        var devices = Controller.Run("--devices");
        Assert.Equal(0, devices.Code);
        foreach (var d in CoreAudio.Devices(false)) Assert.Contains("INPUT  " + d.Name, devices.Output);
        foreach (var d in CoreAudio.Devices(true)) Assert.Contains("OUTPUT " + d.Name, devices.Output);
        var plans = Controller.Run("--plans");
        // Each render endpoint's name is followed on the next line by its plan header, built from
        // the GUID that EndpointGuid takes from the device ID.
        foreach (var d in CoreAudio.Devices(true)) Assert.Contains(d.Name + "\nDevice: Render " + DeviceSetup.EndpointGuid(d.Id), plans.Output);
        string guid = DeviceSetup.EndpointGuid(CoreAudio.Devices(false).First().Id);
        Assert.Contains("Device: Capture " + guid, Controller.Run("--plan", "Capture", guid).Output);
        // A fresh GUID names no endpoint, so --plan exits 1 and writes its message to the error
        // output.
        var unknown = Controller.Run("--plan", "Render", Guid.NewGuid().ToString("B"));
        Assert.Equal(1, unknown.Code);
        Assert.Contains("no longer exists", unknown.Error);
        // Loopback is refused as an endpoint type even with a real capture GUID.
        var flow = Controller.Run("--plan", "Loopback", guid);
        Assert.Equal(1, flow.Code);
        Assert.Contains("Invalid endpoint type.", flow.Error);
    }

    [Fact]
    public void SetupModesLeaveTheirErrorWhereTheWindowReadsIt()
    {
        // Deleting the error file first means each line read below was written by these runs.
        string guid = DeviceSetup.EndpointGuid(CoreAudio.Devices(true).First().Id), error = Controller.DataFile("LastSetupError.txt");
        File.Delete(error);
        var install = Controller.Run("--install", "Render", guid);
        Assert.Equal(1, install.Code);
        // Install exits 1, and the first line of the error file holds the platform's not-supported
        // message.
        Assert.Equal("Operation is not supported on this platform.", File.ReadAllLines(error)[0]);
        var remove = Controller.Run("--remove", "Render", guid);
        Assert.Equal(1, remove.Code);
        // Remove overwrites the same file, so its first line now holds remove's own message.
        Assert.Equal("No original-settings backup exists for this endpoint.", File.ReadAllLines(error)[0]);
    }

    [Fact]
    public void MainWindowListsDevicesShowsItsTrayAndRunsInTheTrial()
    {
        // Removing the store makes the window open in a fresh trial.
        if (Directory.Exists(WindowsLicenseStore.Folder)) Directory.Delete(WindowsLicenseStore.Folder, true);
        using (var form = new RackWindow(false))
        {
            form.Show();
            // Lets the shown window process its pending messages before its fields are read.
            Application.DoEvents();
            var device = (ComboBox)Field(form, "device");
            Assert.Equal(CoreAudio.Devices(true).Select(d => d.Name), device.Items.Cast<object>().Select(d => d.ToString()));
            Assert.True(((NotifyIcon)Field(form, "tray")).Visible);
            Assert.Equal("FREE TRIAL", ((LicensingService)Field(form, "licensing")).Status.Heading);
            // Lower-casing first lets "licen" match either licence or license, so no mention of
            // either appears in the status line during the trial.
            Assert.DoesNotContain("licen", ((string)Field(form, "status")).ToLowerInvariant());
            form.Close();
        }
        // Delete needs the folder to exist, so the window's licensing must have created a store;
        // removing it lets later tests start a trial.
        Directory.Delete(WindowsLicenseStore.Folder, true);
        Assert.Equal(0, Controller.Run("--close-controller").Code);
    }
}
