/*
 * Decides whether this PC may process audio. The first Open on a PC starts a 30-day free trial,
 * recorded in the licence store; a licence key verified against the product's public key for this
 * PC's installation ID replaces the trial, and with neither the engine stays bypassed. Refresh
 * reads the store again and rebuilds Status, checking a stored key afresh each time, so an
 * expiring key ends on time. Activate stores a key only after it verifies, and the codec's message
 * reaches the user when it does not. AudioCertificate gives what the engine is told.
 */
using System;
using System.Globalization;
using System.IO;

sealed class LicensingService
{
    const string Product = "Qurvature.Windows";
    /// <summary>
    /// The product's RSA-2048 public key. Its private key is kept nowhere, so no key verifies
    /// against it.
    /// </summary>
    const string PublicKey = "<RSAKeyValue><Modulus>xESUEDmpNTQJeYFDOT1GfcjdfrDEUXrwaC9hsHpYxB3/+2gkWWvslOx5xfNo9YtDMLz7BZ6QM2OCX1DitfWb+DP1Nr8McvZCUil66ew9YlSpbe/so9NZq0kfr31bkX3f64HOdOsVPwEwQ/W/PLSlHrz3LrptePQ+rmPJI3bsl/2oL4SsfOknpSE1jF5uV8gQru89R2J0FBD179KhzbD3guITL6raxqJap4xfGSaN+/gU3Y0CCdwf+l/OTeJDlehxFz+aPg6/s7jX/mYOF1Mgu4DuE9jMKoB3cAsb8426DNAQciEmJQ+YMAJV/66cgaG2oFVK/VSzHlTVUhzuB2pFZQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    const int TrialDays = 30;
    /// <summary>
    /// Key=value lines: TrialStartedUtc in round-trip form, and Key, the activated key without
    /// whitespace, once one verifies.
    /// </summary>
    static readonly string StorePath = Path.Combine(WindowsLicenseStore.Folder, "Licence.txt");

    /// <summary>Read once in Open, so Open fails when the installation ID cannot be read.</summary>
    readonly string installationId = MachineInstallation.Id;
    DateTime? trialStartedUtc;
    string key;
    /// <summary>The stored key's grant when it verified at the last Refresh, otherwise null.</summary>
    LicenseGrant grant;

    LicensingService() { }

    internal LicenseStatus Status { get; private set; }
    internal string InstallationId { get { return installationId; } }

    internal static LicensingService Open()
    {
        LicensingService service = new LicensingService();
        service.Refresh(true);
        return service;
    }

    /// <summary>
    /// Reads the store under its lock and rebuilds Status. With startTrial, a store with no trial
    /// start records now as the start; only Open asks for that.
    /// </summary>
    internal void Refresh(bool startTrial)
    {
        using (WindowsLicenseStore.Acquire())
        {
            Read();
            if (!trialStartedUtc.HasValue && startTrial)
            {
                trialStartedUtc = DateTime.UtcNow;
                Write();
            }
        }
        DateTime now = DateTime.UtcNow;
        string problem = null;
        grant = null;
        if (key != null)
        {
            try { grant = LicenseKeyCodec.Verify(key, PublicKey, now, Product, installationId); }
            catch (InvalidOperationException ex) { problem = ex.Message; }
            catch (FormatException ex) { problem = ex.Message; }
        }
        DateTime? trialEnd = trialStartedUtc.HasValue ? trialStartedUtc.Value.AddDays(TrialDays) : (DateTime?)null;
        if (grant != null)
            Status = new LicenseStatus { Allowed = true, Heading = "LICENSED", Owner = grant.Owner, Id = grant.Id,
                Detail = "Full Windows edition · " + (grant.ExpiresUtc.HasValue ? "valid until " + grant.ExpiresUtc.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "perpetual licence") };
        else if (trialEnd.HasValue && now < trialEnd.Value)
            Status = new LicenseStatus { Allowed = true, Heading = "FREE TRIAL", Detail = "Full Windows edition · 30-day free trial",
                TrialEndUtc = trialEnd, DaysRemaining = (int)Math.Ceiling((trialEnd.Value - now).TotalDays) };
        else
            // A stored key that no longer verifies explains itself; otherwise the trial has ended.
            Status = new LicenseStatus { Heading = "LICENCE REQUIRED", TrialEndUtc = trialEnd,
                Detail = problem ?? "The 30-day free trial has ended. EQ is bypassed until a licence key for this PC is activated." };
    }

    /// <summary>
    /// Verify throws, with the message the user sees, for any key that does not verify; only a
    /// verified key is stored.
    /// </summary>
    internal void Activate(string key)
    {
        LicenseKeyCodec.Verify(key, PublicKey, DateTime.UtcNow, Product, installationId);
        using (WindowsLicenseStore.Acquire())
        {
            Read();
            this.key = LicenseKeyCodec.Normalise(key);
            Write();
        }
        Refresh(false);
    }

    internal AudioLicenseCertificate AudioCertificate()
    {
        return new AudioLicenseCertificate { InstallationId = installationId, Allowed = Status.Allowed,
            UntilUtc = grant != null ? grant.ExpiresUtc : Status.TrialEndUtc, Key = grant != null ? key : null };
    }

    void Read()
    {
        trialStartedUtc = null;
        key = null;
        if (!File.Exists(StorePath)) return;
        foreach (string line in File.ReadAllLines(StorePath))
        {
            if (line.StartsWith("TrialStartedUtc=", StringComparison.Ordinal))
                trialStartedUtc = DateTime.ParseExact(line.Substring(16), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (line.StartsWith("Key=", StringComparison.Ordinal)) key = line.Substring(4);
        }
    }

    void Write()
    {
        Directory.CreateDirectory(WindowsLicenseStore.Folder);
        File.WriteAllText(StorePath,
            (trialStartedUtc.HasValue ? "TrialStartedUtc=" + trialStartedUtc.Value.ToString("o", CultureInfo.InvariantCulture) + "\n" : "") +
            (key != null ? "Key=" + key + "\n" : ""));
    }
}
