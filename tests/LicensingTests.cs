/*
 * Exercises the licensing service against the licence store folder on this machine. A first open
 * starts a 30-day trial, and a trial begun 31 days back is refused and withholds the audio
 * certificate. Rejected keys leave the stored file untouched, --prepare-licensing rewrites the
 * certificate file whole, and the store lock makes a second holder wait. The constructor and
 * Dispose both delete the folder, so each test starts with no licence file and leaves none behind.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// The tests share the machine's licence store, so they run one at a time in this one class; each
// begins from a fresh store and removes it at the end, so that the next start begins a trial.
[Collection("licence store")]
public class LicensingTests : IDisposable
{
    static readonly string Store = Path.Combine(WindowsLicenseStore.Folder, "Licence.txt");
    static readonly string Certificate = Path.Combine(WindowsLicenseStore.Folder, "AudioCertificate.txt");

    /// <summary>
    /// xUnit makes a new instance for each test, so this clears any store left by an earlier run
    /// before every test body.
    /// </summary>
    public LicensingTests() { Dispose(); }

    public void Dispose()
    {
        if (Directory.Exists(WindowsLicenseStore.Folder)) Directory.Delete(WindowsLicenseStore.Folder, true);
    }

    [Fact]
    public void FirstOpenStartsAThirtyDayTrial()
    {
        LicenseStatus status = LicensingService.Open().Status;
        Assert.True(status.Allowed);
        Assert.Equal("FREE TRIAL", status.Heading);
        Assert.Equal(30, status.DaysRemaining);
    }

    [Fact]
    public void TrialThatBeganThirtyOneDaysAgoIsNotAllowed()
    {
        Directory.CreateDirectory(WindowsLicenseStore.Folder);
        // Writes the trial start in round-trip format so it parses the same in any culture; 31
        // days back is one day past the 30-day trial.
        File.WriteAllText(Store, "TrialStartedUtc=" + DateTime.UtcNow.AddDays(-31).ToString("o", CultureInfo.InvariantCulture) + "\n");
        LicensingService service = LicensingService.Open();
        Assert.False(service.Status.Allowed);
        Assert.Equal("LICENCE REQUIRED", service.Status.Heading);
        Assert.Contains("trial has ended", service.Status.Detail);
        Assert.False(service.AudioCertificate().Allowed);
    }

    [Fact]
    public void ActivateRefusesNonKeysAndForeignSignedKeysAndStoresNothing()
    {
        LicensingService service = LicensingService.Open();
        // Open has already written the store for the new trial; its text is kept to show the
        // refused activations below did not rewrite it.
        string stored = File.ReadAllText(Store);
        string foreign;
        // Signs with a second in-memory pair, so the key is well formed and names this
        // installation but carries a signature the service does not accept.
        using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
            foreign = LicenseKeyCodec.Issue(other, new LicenseGrant { Id = Guid.NewGuid().ToString("N"), Owner = "Ada Test",
                Product = "Qurvature.Windows", InstallationId = service.InstallationId, IssuedUtc = DateTime.UtcNow });
        foreach (string key in new[] { "not a licence key", foreign })
            Assert.Equal("That licence key is invalid or has been altered.",
                Assert.Throws<FormatException>(() => service.Activate(key)).Message);
        Assert.Equal(stored, File.ReadAllText(Store));
        Assert.Equal("FREE TRIAL", service.Status.Heading);
    }

    [Fact]
    public void PrepareLicensingPublishesTheCertificateWhole()
    {
        Directory.CreateDirectory(WindowsLicenseStore.Folder);
        // Fills the certificate with 4096 x characters, so any part left unwritten would still
        // contain an x.
        File.WriteAllText(Certificate, new string('x', 4096));
        Assert.Equal(0, Controller.Run("--prepare-licensing").Code);
        string[] lines = File.ReadAllLines(Certificate);
        Assert.Equal("InstallationId=" + MachineInstallation.Id, lines[0]);
        Assert.Equal("Allowed=1", lines[1]);
        Assert.DoesNotContain("x", File.ReadAllText(Certificate));
    }

    [Fact]
    public void SecondAcquireWaitsForTheFirstToBeReleased()
    {
        bool acquired = false;
        // This thread tries to take the store lock while the main thread holds it, so acquired
        // should stay false until the using block below ends.
        Thread second = new Thread(() => { using (WindowsLicenseStore.Acquire()) acquired = true; });
        using (WindowsLicenseStore.Acquire())
        {
            second.Start();
            // Gives the second thread 300 ms to reach Acquire; acquired still being false then
            // shows that it is blocked.
            Thread.Sleep(300);
            Assert.False(acquired);
        }
        // Join with a 5-second limit returns true only if the second thread took the lock after
        // its release and finished.
        Assert.True(second.Join(5000));
        Assert.True(acquired);
    }
}
