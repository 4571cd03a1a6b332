/*
 * The certificate the audio engine reads from the licence store before it processes audio: this
 * PC's installation ID, whether processing is allowed, until when, and the licence key when one
 * is active. Publish writes it as key=value lines to a temporary file and then moves that over the
 * old certificate, so the engine reads either the old one or the new one whole.
 */
using System;
using System.Globalization;
using System.IO;

sealed class AudioLicenseCertificate
{
    internal string InstallationId;
    internal bool Allowed;
    /// <summary>Null when processing has no end date, as with a licence that never expires.</summary>
    internal DateTime? UntilUtc;
    /// <summary>Null unless a licence key is active.</summary>
    internal string Key;

    internal static void Publish(AudioLicenseCertificate certificate)
    {
        Directory.CreateDirectory(WindowsLicenseStore.Folder);
        string path = Path.Combine(WindowsLicenseStore.Folder, "AudioCertificate.txt"), temporary = path + ".tmp";
        File.WriteAllText(temporary, "InstallationId=" + certificate.InstallationId + "\n" +
            "Allowed=" + (certificate.Allowed ? "1" : "0") + "\n" +
            "UntilUtc=" + (certificate.UntilUtc.HasValue ? certificate.UntilUtc.Value.ToString("o", CultureInfo.InvariantCulture) : "") + "\n" +
            "Key=" + certificate.Key + "\n");
        // File.Move refuses an existing target, so an existing certificate is replaced instead.
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}
