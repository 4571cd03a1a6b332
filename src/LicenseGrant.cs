/*
 * The fields of one licence key: who it was issued to, for which product and PC, when, and until
 * when. LicenseKeyCodec signs these fields into a key and fills them back in when a key verifies.
 */
using System;

/// <summary>What a licence key grants.  ExpiresUtc is null for a key that never expires.</summary>
sealed class LicenseGrant
{
    internal string Id;
    internal string Owner;
    internal string Product;
    internal string InstallationId;
    internal DateTime IssuedUtc;
    internal DateTime? ExpiresUtc;
}
