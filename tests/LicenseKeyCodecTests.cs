/*
 * Checks that licence keys signed with an RSA key pair made in memory verify for the matching
 * product and installation ID. It also checks that changed, foreign-PC, other-product and expired
 * keys are each refused with their own message. Issue signs grants for the fixed installation ID,
 * and Refusal verifies against the public half of the same pair, so each refusal comes from the
 * grant's content or a changed character.
 */
using System;
using System.Security.Cryptography;
using Xunit;

public class LicenseKeyCodecTests
{
    const string Pc = "QPC-01234567-89ABCDEF-01234567-89ABCDEF";
    // A key pair of the test's own, held in memory only; the product's key pair is never made.
    static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };

    /// <summary>
    /// Backdates the issue by two days so the grant is already current when verified at
    /// DateTime.UtcNow; a null expires leaves ExpiresUtc unset.
    /// </summary>
    static string Issue(string product, DateTime? expires)
    {
        return LicenseKeyCodec.Issue(Rsa, new LicenseGrant { Id = Guid.NewGuid().ToString("N"), Owner = "Ada Test",
            Product = product, InstallationId = Pc, IssuedUtc = DateTime.UtcNow.AddDays(-2), ExpiresUtc = expires });
    }

    /// <summary>
    /// Returns the message of the exception Verify throws when checking for the Windows product on
    /// installationId; Record.Exception gives null when nothing throws, so a key that verifies
    /// makes this throw a NullReferenceException.
    /// </summary>
    static string Refusal(string key, string installationId)
    {
        return Record.Exception(() => LicenseKeyCodec.Verify(key, Rsa.ToXmlString(false), DateTime.UtcNow,
            "Qurvature.Windows", installationId)).Message;
    }

    [Fact]
    public void IssuedKeyVerifies()
    {
        string key = Issue("Qurvature.Windows", DateTime.UtcNow.AddDays(30));
        // Line breaks from pasting and a lower-case ID are ignored.
        LicenseGrant grant = LicenseKeyCodec.Verify(key.Insert(40, "\r\n"), Rsa.ToXmlString(false), DateTime.UtcNow,
            "Qurvature.Windows", Pc.ToLowerInvariant());
        Assert.Equal("Ada Test", grant.Owner);
        Assert.Equal(Pc, grant.InstallationId);
    }

    [Fact]
    public void AlteredForeignWrongProductAndExpiredKeysAreRefused()
    {
        string key = Issue("Qurvature.Windows", null);
        // Picks the character ten places past the first dot and swaps it between A and B, so
        // exactly one character changes whatever it was.
        int middle = key.IndexOf('.') + 10;
        string altered = key.Substring(0, middle) + (key[middle] == 'A' ? 'B' : 'A') + key.Substring(middle + 1);
        Assert.Equal("That licence key is invalid or has been altered.", Refusal(altered, Pc));
        Assert.Equal("This key belongs to a different PC. Send this PC’s Installation ID to request the correct key.",
            Refusal(key, "QPC-FFFFFFFF-89ABCDEF-01234567-89ABCDEF"));
        Assert.Equal("This key does not cover this edition of Qurvature.", Refusal(Issue("Qurvature.Mac", null), Pc));
        Assert.Equal("This licence key has expired.", Refusal(Issue("Qurvature.Windows", DateTime.UtcNow.AddDays(-1)), Pc));
    }
}
