/*
 * Turns a licence grant into a signed text key, and checks such keys back into a grant. Issue
 * builds a seven-line UTF-8 payload, signs it with RSA over SHA-256, and joins a prefix, the
 * payload and the signature with dots, using URL-safe unpadded Base64. Verify reverses each step
 * and checks the signature before reading any field, then checks product, installation ID and
 * dates. It reports problems the customer can fix as InvalidOperationException, and every
 * malformed or altered key as one generic FormatException.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Offline Qurvature licence keys.  A key is versioned, binds an id, owner, product, issue date,
/// optional expiry and PC installation ID, and is accepted only when its RSA-2048 SHA-256 signature
/// verifies against the given public key.  The public key may be read by anybody; the matching private
/// key must stay outside the repository.
/// </summary>
static class LicenseKeyCodec
{
    /// <summary>
    /// This is the first payload line, and Verify rejects any payload whose first line differs, so
    /// changing it invalidates every key already issued.
    /// </summary>
    const string Header = "QURVATURE-LICENCE-2";

    /// <summary>
    /// Produces Base64url without padding, so the key holds no '+', '/' or '='. For example, one
    /// byte gives "AA==", which is trimmed to "AA".
    /// </summary>
    static string Encode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static byte[] Decode(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Unpadded Base64 leaves 0, 2 or 3 characters in its last group, and a remainder of 1 can
        // never occur, so it is rejected. Otherwise padding is restored: 6 characters are padded
        // to 8.
        if (padded.Length % 4 == 1) throw new FormatException();
        return Convert.FromBase64String(padded.PadRight((padded.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// Removes every whitespace character so that a key pasted with line breaks still splits into
    /// its three dot-separated parts. Over-long input is refused before it is scanned.
    /// </summary>
    internal static string Normalise(string text)
    {
        if (text == null || text.Length > 16 * 1024)
            throw new FormatException("Enter a Qurvature licence key.");
        StringBuilder result = new StringBuilder();
        foreach (char letter in text)
            if (!char.IsWhiteSpace(letter)) result.Append(letter);
        return result.ToString();
    }

    /// <summary>
    /// The canonical form is "QPC-" plus four groups of eight uppercase hex digits. Case, spaces,
    /// line breaks and hyphens after the prefix are ignored, so differently typed copies of one ID
    /// give the same string.
    /// </summary>
    internal static string InstallationId(string value)
    {
        string normal = (value ?? "").Trim().ToUpperInvariant()
            .Replace(" ", "").Replace("\r", "").Replace("\n", "");
        if (!normal.StartsWith("QPC-", StringComparison.Ordinal))
            throw new FormatException("Enter the customer's QPC Installation ID.");
        string hex = normal.Substring(4).Replace("-", "");
        if (hex.Length != 32) throw new FormatException("The Installation ID is incomplete.");
        foreach (char letter in hex)
            if (!((letter >= '0' && letter <= '9') || (letter >= 'A' && letter <= 'F')))
                throw new FormatException("The Installation ID is invalid.");
        return "QPC-" + hex.Substring(0, 8) + "-" + hex.Substring(8, 8) + "-" +
            hex.Substring(16, 8) + "-" + hex.Substring(24, 8);
    }

    /// <summary>Seller-side signer.  Never call this from customer-facing software.</summary>
    internal static string Issue(RSACryptoServiceProvider rsa, LicenseGrant grant)
    {
        // Verify reads these fields by position. The owner is Base64-encoded so that a line break
        // in the name cannot add a field, a missing expiry is written as 0 ticks, and a malformed
        // installation ID throws here. Verify also requires Id to be a GUID in "N" form.
        string payload = Header + "\n" + grant.Id + "\n" + grant.Product + "\n" +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(grant.Owner)) + "\n" +
            grant.IssuedUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "\n" +
            (grant.ExpiresUtc.HasValue ? grant.ExpiresUtc.Value.Ticks : 0)
                .ToString(CultureInfo.InvariantCulture) + "\n" +
            InstallationId(grant.InstallationId);
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        // The signature covers the exact payload bytes, so any change to the middle part fails
        // verification.
        return "QURV2." + Encode(bytes) + "." +
            Encode(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
    }

    internal static LicenseGrant Verify(string key, string publicKey, DateTime nowUtc,
        string product, string installationId)
    {
        try
        {
            string[] parts = Normalise(key).Split('.');
            if (parts.Length != 3 || parts[0] != "QURV2") throw new FormatException();
            byte[] bytes = Decode(parts[1]), signature = Decode(parts[2]);
            // A 2048-bit key always gives a 256-byte signature. The payload cap limits the work
            // done on oversized input before the RSA check.
            if (bytes.Length > 4096 || signature.Length != 256) throw new FormatException();
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being saved into a persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new FormatException();
            }

            // The strict decoder throws on invalid UTF-8, and the catch below turns that into the
            // generic invalid-key message.
            string[] text = new UTF8Encoding(false, true).GetString(bytes).Split('\n');
            if (text.Length != 7 || text[0] != Header) throw new FormatException();
            Guid grantId;
            long issuedTicks, expiresTicks;
            // NumberStyles.None accepts digits only, so signs, spaces and separators fail the
            // parse.
            if (!Guid.TryParseExact(text[1], "N", out grantId) ||
                !long.TryParse(text[4], NumberStyles.None, CultureInfo.InvariantCulture, out issuedTicks) ||
                !long.TryParse(text[5], NumberStyles.None, CultureInfo.InvariantCulture, out expiresTicks))
                throw new FormatException();
            // A bundle key is accepted for any edition.
            if (text[2] != product && text[2] != "Qurvature.Bundle")
                throw new InvalidOperationException("This key does not cover this edition of Qurvature.");
            // Both sides are compared in canonical form. A malformed installationId argument
            // throws FormatException, which is then reported as an invalid key.
            if (InstallationId(text[6]) != InstallationId(installationId))
                throw new InvalidOperationException(
                    "This key belongs to a different PC. Send this PC’s Installation ID to request the correct key.");

            string owner = new UTF8Encoding(false, true)
                .GetString(Convert.FromBase64String(text[3]));
            if (string.IsNullOrWhiteSpace(owner) || owner.Length > 200) throw new FormatException();
            LicenseGrant grant = new LicenseGrant {
                Id = grantId.ToString("N"), Owner = owner, Product = text[2],
                InstallationId = text[6],
                IssuedUtc = new DateTime(issuedTicks, DateTimeKind.Utc),
                ExpiresUtc = expiresTicks == 0 ? (DateTime?)null :
                    new DateTime(expiresTicks, DateTimeKind.Utc) };
            // Allows five minutes of clock difference before a new key counts as future-dated.
            if (grant.IssuedUtc > nowUtc.AddMinutes(5))
                throw new InvalidOperationException("This key is not valid yet. Check the computer date.");
            // An expiry at or before the issue date counts as expired. Because of the >= test, a
            // key stops working at the exact expiry instant.
            if (grant.ExpiresUtc.HasValue && (grant.ExpiresUtc.Value <= grant.IssuedUtc ||
                nowUtc >= grant.ExpiresUtc.Value))
                throw new InvalidOperationException("This licence key has expired.");
            return grant;
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception error)
        {
            // Only these parse and crypto failures are replaced by the generic message, so the
            // message never reveals which check failed. Any other exception propagates unchanged.
            if (error is FormatException || error is CryptographicException ||
                error is ArgumentException || error is OverflowException)
                throw new FormatException("That licence key is invalid or has been altered.");
            throw;
        }
    }
}
