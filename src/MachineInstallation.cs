/*
 * Derives a fixed installation ID for this PC in the "QPC-" format that the licence codec accepts.
 * Compute reads the raw SMBIOS table, and FirmwareIdentity walks it for the system UUID. If no
 * UUID is found, the Windows MachineGuid from the registry is used instead. The chosen value is
 * tagged with its source and hashed, so only a digest leaves this class, and the result is
 * computed once per process. LicenseStatus holds the outcome of a licence check.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Stable, privacy-light identity of this Windows installation.  SMBIOS identifies the physical
/// machine where the firmware reports it; the Windows installation GUID is a deterministic fallback.
/// </summary>
static class MachineInstallation
{
    /// <summary>
    /// Compute runs on the first read of Id, and later reads get the same string.
    /// </summary>
    static readonly Lazy<string> cached = new Lazy<string>(Compute);
    internal static string Id { get { return cached.Value; } }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetSystemFirmwareTable(uint provider, uint table, [Out] byte[] buffer, uint size);

    internal static string FirmwareIdentity(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 8) return null;
        // Bytes 4 to 7 of the header hold the table length. The walk stops at whichever ends
        // first, that length or the buffer.
        int length = (int)Math.Min(bytes.Length, 8L + BitConverter.ToUInt32(bytes, 4));
        // The step of 2 moves past the double NUL that the string-table scan below stops on.
        for (int offset = 8; offset + 4 <= length; offset += 2)
        {
            int type = bytes[offset], recordLength = bytes[offset + 1];
            // A structure shorter than its own 4-byte header, or one that runs past the table,
            // ends the walk with no result.
            if (recordLength < 4 || offset + recordLength > length) break;
            // System information (type 1) carries the UUID; type 127 marks the end of the table.
            if (type == 1 && recordLength >= 24)
            {
                // An all-zero or all-0xFF UUID carries no real value, so that record is skipped
                // and the walk goes on.
                bool zero = true, ones = true;
                for (int i = 0; i < 16; i++)
                {
                    zero &= bytes[offset + 8 + i] == 0;
                    ones &= bytes[offset + 8 + i] == 255;
                }
                if (!zero && !ones)
                {
                    byte[] uuid = new byte[16];
                    Array.Copy(bytes, offset + 8, uuid, 0, 16);
                    return BitConverter.ToString(uuid).Replace("-", "");
                }
            }
            if (type == 127) break;

            // Structures are followed by a double-NUL terminated string table.
            offset += recordLength;
            while (offset + 1 < length && (bytes[offset] != 0 || bytes[offset + 1] != 0)) offset++;
        }
        return null;
    }

    static string Compute()
    {
        string hardware = null;
        try
        {
            const uint provider = 0x52534D42; // RSMB
            // A null buffer asks only for the size needed. The range check refuses an empty or
            // implausibly large answer.
            uint needed = GetSystemFirmwareTable(provider, 0, null, 0);
            if (needed >= 8 && needed <= 1024 * 1024)
            {
                byte[] table = new byte[needed];
                // A read that does not return exactly the reported size falls back to the
                // registry.
                if (GetSystemFirmwareTable(provider, 0, table, needed) == needed)
                {
                    string firmware = FirmwareIdentity(table);
                    if (firmware != null) hardware = "SMBIOS|" + firmware;
                }
            }
        }
        catch (System.ComponentModel.Win32Exception) { }
        if (hardware == null)
        {
            // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit one.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry64))
            using (RegistryKey crypto = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string raw = crypto == null ? null : crypto.GetValue("MachineGuid") as string;
                Guid machineGuid;
                if (!Guid.TryParse(raw, out machineGuid))
                    throw new InvalidOperationException("The PC installation identifier could not be read.");
                // The source prefix keeps a firmware UUID and a Windows GUID from ever hashing the
                // same input.
                hardware = "WINDOWS|" + machineGuid.ToString("D").ToLowerInvariant();
            }
        }
        byte[] digest;
        using (SHA256 sha = SHA256.Create())
            digest = sha.ComputeHash(Encoding.ASCII.GetBytes("Qurvature.Desktop.Machine.v1|" + hardware));
        // Keeps the first 16 digest bytes, which give 32 hex digits grouped 8-8-8-8 to match
        // InstallationId.
        string hex = BitConverter.ToString(digest, 0, 16).Replace("-", "");
        return "QPC-" + hex.Substring(0, 8) + "-" + hex.Substring(8, 8) + "-" +
            hex.Substring(16, 8) + "-" + hex.Substring(24, 8);
    }
}

/// <summary>The result of a licence check.</summary>
sealed class LicenseStatus
{
    internal bool Allowed;
    internal string Heading;
    internal string Detail;
    internal string Owner;
    internal string Id;
    internal DateTime? TrialEndUtc;
    internal int DaysRemaining;
}
