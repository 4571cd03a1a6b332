/*
 * Attaches and detaches a custom audio effect on Windows playback and recording endpoints by
 * editing each endpoint's FxProperties and Properties registry keys, copying and registering the
 * engine DLL, and restarting the device. Apply is the entry point for per-device actions, and
 * remove always restores from the XML snapshot that the first install took of a fixed list of
 * values. WriteLease briefly takes ownership of protected endpoint keys and restores their
 * original security descriptor on dispose. UpgradeExisting and RemoveAll run Apply across every
 * attached endpoint. All registry access goes through Machine(), whose hive TestRoundTrip briefly
 * switches to the current user.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;

/// <summary>
/// Static helpers share one mutable state: storageHive picks the registry root, and
/// restoreFromInstalled picks which engine file Apply installs.
/// </summary>
internal static class DeviceSetup {
    /// <summary>
    /// Registry values are compared with both class IDs through IsOurClass, so endpoints hooked
    /// under either one count as attached.
    /// </summary>
    internal const string Clsid = "{E67BCA32-19E9-4ABA-9A56-31E840710B12}";
    internal const string LegacyClsid = "{E67BCA31-19E9-4ABA-9A56-31E840710B12}";
    /// <summary>
    /// Fx, Modes, SysFx and Custom are property-key prefixes; registry value names are built by
    /// appending ",n" to them.
    /// </summary>
    private const string Fx = "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d}";
    private const string Modes = "{d3993a3f-99c2-4402-b5ec-a92a0367664b}";
    private const string SysFx = "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5";
    private const string Custom = "{e67bca31-19e9-4aba-9a56-31e840710b12}";
    /// <summary>
    /// Returns the registered engine path only if it sits directly or deeper under InstallRoot, its
    /// file name starts with Native31Apo, it ends in .dll and it exists. Otherwise it returns the
    /// default InstallRoot\Native31Apo.dll, even if that file is missing.
    /// </summary>
    internal static string EnginePath() {
        string defaultPath = Path.Combine(InstallRoot, "Native31Apo.dll");
        using (RegistryKey machine = Machine()) {
            // The current class ID is tried first, and the legacy ID only if that key is absent.
            using (RegistryKey inproc = machine.OpenSubKey("SOFTWARE\\Classes\\CLSID\\" + Clsid + "\\InprocServer32") ?? machine.OpenSubKey("SOFTWARE\\Classes\\CLSID\\" + LegacyClsid + "\\InprocServer32")) {
                string value = inproc == null ? null : inproc.GetValue(null) as string;
                if (!string.IsNullOrEmpty(value)) {
                    value = Path.GetFullPath(value);
                    // The separator is appended so that a sibling folder such as "Native31Old"
                    // cannot pass the prefix check. Hash-named files such as
                    // Native31Apo-0123456789ABCDEF.dll written by UpgradeExisting also pass.
                    if (value.StartsWith(Path.GetFullPath(InstallRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                        Path.GetFileName(value).StartsWith("Native31Apo", StringComparison.OrdinalIgnoreCase) &&
                        Path.GetExtension(value).Equals(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(value)) {
                        return value;
                    }
                }
            }
        }
        return defaultPath;
    }

    /// <summary>
    /// Native entry points used to load the engine DLL and call its self-registration exports, and
    /// to schedule deletion of a locked file.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr module);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string replacement, int flags);
    /// <summary>
    /// Replaces the engine in four steps: detach every hooked endpoint, copy the new DLL under a
    /// content-hashed name, register it, then reattach the endpoints. A report is written to
    /// EngineUpgrade.txt whether or not the steps succeed.
    /// </summary>
    public static void UpgradeExisting() {
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Administrator access is required to update the audio engine.");
        string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Native31Apo.dll");
        string installed = EnginePath();
        // Nothing is done when no engine is installed yet or when the bundled DLL already matches
        // it byte for byte.
        if (!File.Exists(installed) || SameFile(source, installed)) return;
        string previous = installed;
        string newPath;
        // The new file name carries the first 16 hex digits of the SHA-256 of the source, such as
        // Native31Apo-3FA2...(16 chars).dll. A loaded old DLL is then never overwritten, and
        // identical builds map to the same name.
        using (SHA256 hash = SHA256.Create()) using (FileStream input = File.OpenRead(source))
            newPath = Path.Combine(InstallRoot, "Native31Apo-" + BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").Substring(0, 16) + ".dll");
        Directory.CreateDirectory(Path.Combine(DataRoot, "Backups"));
        // The timestamp goes down to milliseconds. File.Copy is called with overwrite false, so a
        // clash with an existing backup throws before any endpoint is touched.
        string backup = Path.Combine(DataRoot, "Backups", "Engine-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".dll");
        File.Copy(installed, backup, false);
        // The list of attached endpoints is fully built before any change, so removing hooks does
        // not alter the set being walked.
        var attachedEndpoints = new List<Tuple<string, string>>();
        var detached = new List<Tuple<string, string>>();
        var errors = new List<Exception>();
        var report = new StringBuilder();
        using (RegistryKey machine = Machine()) {
            foreach (string flow in new[] { "Render", "Capture" }) {
                using (RegistryKey endpoint = machine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\" + flow)) {
                    if (endpoint == null) continue;
                    foreach (string id in endpoint.GetSubKeyNames()) {
                        Guid g;
                        // Subkey names that are not GUIDs are skipped. Attached needs the name to
                        // contain a '{' to find the GUID.
                        if (!Guid.TryParse(id, out g) || !Attached(id, flow == "Render")) continue;
                        attachedEndpoints.Add(Tuple.Create(flow, id));
                    }
                }
            }
        }
        // The endpoint is added to detached before Apply runs, so an endpoint whose removal fails
        // partway is still reinstalled in the finally block.
        try {
            foreach (Tuple<string, string> endpoint in attachedEndpoints) {
                detached.Add(endpoint);
                Apply("remove", endpoint.Item1, endpoint.Item2);
                report.AppendLine("Detached " + endpoint.Item1 + " " + endpoint.Item2 + "; settings retained.");
            }
            // An existing file under the hashed name is reused only if its content matches.
            // Otherwise the copy is refused.
            if (!File.Exists(newPath)) File.Copy(source, newPath, false);
            else if (!SameFile(source, newPath)) throw new IOException("Versioned engine filename collision.");
            // Once RegisterDll succeeds, the class registration points to newPath, and EnginePath
            // then returns it.
            installed = newPath;
            RegisterDll(installed);
            report.AppendLine("Updated engine registered. Original binary retained at " + backup);
        } catch (Exception error) {
            errors.Add(error);
            try { RegisterDll(previous); report.AppendLine("Restored previous registered engine after update failure."); }
            catch (Exception rollback) { errors.Add(rollback); }
        } finally {
            // With this flag set, Apply installs from EnginePath() rather than from the app
            // folder. Source then equals target, and no file is copied or checked against other
            // attached endpoints. The inner finally always clears it again.
            restoreFromInstalled = true;
            try {
                foreach (Tuple<string, string> endpoint in detached) {
                    try { Apply("install", endpoint.Item1, endpoint.Item2); report.AppendLine("Restored " + endpoint.Item1 + " " + endpoint.Item2 + " with retained settings."); }
                    catch (Exception error) { errors.Add(error); }
                }
            } finally { restoreFromInstalled = false; }
            // Each error is written out in full, stack traces included, after the step messages.
            foreach (Exception error in errors) report.AppendLine(error.ToString());
            File.WriteAllText(Path.Combine(DataRoot, "EngineUpgrade.txt"), report.ToString());
        }
        // Errors are collected rather than thrown at once, so reattachment and the report always
        // complete before the caller sees the failure.
        if (errors.Count > 0) throw new AggregateException("Engine update did not finish. Existing hooks were restored where possible; see EngineUpgrade.txt.", errors);
    }
    /// <summary>
    /// Takes the text from the last '{' to the end and parses it as a GUID, returning it in braced
    /// form. For example, "{0.0.0.00000000}.{ABC...}" yields "{abc...}". An ID with no '{' throws.
    /// </summary>
    public static string EndpointGuid(string id) {
        int split = id.LastIndexOf('{');
        Guid g;
        if (split < 0 || !Guid.TryParse(id.Substring(split), out g)) throw new ArgumentException("Invalid Windows endpoint ID.");
        return g.ToString("B");
    }
    /// <summary>
    /// Only "Render" and "Capture" are accepted, and the GUID is rewritten in braced form. Caller
    /// input therefore cannot reach any registry path other than an MMDevices endpoint key.
    /// </summary>
    private static string BaseKey(string flow, string guid) {
        if (flow != "Render" && flow != "Capture") throw new ArgumentException("Invalid endpoint type.");
        Guid g;
        if (!Guid.TryParse(guid, out g)) throw new ArgumentException("Invalid endpoint GUID.");
        return "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\" + flow + "\\" + g.ToString("B");
    }
    /// <summary>
    /// The file name is the GUID in plain "D" form, with no braces, so "{ABC...}" and "abc..." map
    /// to the same settings file.
    /// </summary>
    public static string SettingsPath(string guid) {
        return Path.Combine(DataRoot, "Settings", Guid.Parse(guid).ToString("D") + ".bin");
    }
    /// <summary>
    /// Backups are keyed by flow and GUID, for example Render-abc....xml. A device's playback and
    /// capture entries therefore never share a file.
    /// </summary>
    private static string BackupPath(string flow, string guid) {
        return Path.Combine(DataRoot, "Backups", flow + "-" + Guid.Parse(guid).ToString("D") + ".xml");
    }
    /// <summary>
    /// Data under ProgramData is shared by all users. Apply also publishes this path in the
    /// registry under SOFTWARE\Native31.
    /// </summary>
    private static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Native31");
    private static readonly string InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Native31");
    /// <summary>
    /// These are the only FxProperties values that Snapshot records and that Restore may write or
    /// delete. All other values in the key are left alone.
    /// </summary>
    private static readonly string[] FxNames = { Fx + ",0", Fx + ",1", Fx + ",2", Fx + ",5", Fx + ",6", Fx + ",7", Fx + ",14", Fx + ",15",
        Modes + ",5", Modes + ",6", Modes + ",7", SysFx, Custom + ",2" };
    /// <summary>
    /// SysFx appears in both lists because install writes it under both Properties and
    /// FxProperties.
    /// </summary>
    private static readonly string[] PropertyNames = { Custom + ",1", SysFx };
    /// <summary>
    /// Every registry call goes through Machine(), so changing this field moves all reads and
    /// writes, WriteLease included, to another hive.
    /// </summary>
    private static RegistryHive storageHive = RegistryHive.LocalMachine;
    /// <summary>
    /// The comparison ignores case. A null value, for example a missing registry value, is never a
    /// match.
    /// </summary>
    private static bool IsOurClass(string value) {
        return string.Equals(value, Clsid, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, LegacyClsid, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Always opens the 64-bit view, so a 32-bit process would still see the real endpoint keys.
    /// Apply, however, refuses to run outside 64-bit processes.
    /// </summary>
    private static RegistryKey Machine() { return RegistryKey.OpenBaseKey(storageHive, RegistryView.Registry64); }
    /// <summary>
    /// Gives write access to one registry key, borrowing ownership when plain access is denied. Key
    /// is only valid until Dispose, which puts back the original owner and ACL.
    /// </summary>
    private sealed class WriteLease : IDisposable {
        public RegistryKey Key;
        private RegistryKey securityKey;
        private RegistrySecurity original;
        private bool changed;
        private readonly string keyPath;
        /// <summary>
        /// If full control is granted directly, no security change is made, and Dispose only closes
        /// the key.
        /// </summary>
        public WriteLease(string path) {
            keyPath = path;
            using (RegistryKey machine = Machine()) {
                try {
                    Key = machine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                    if (Key != null) return;
                } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
                // The original owner, group and ACL are read before anything changes, so that
                // Dispose has the exact descriptor to write back.
                using (RegistryKey readable = machine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey)) {
                    if (readable == null) throw new InvalidOperationException("Missing endpoint registry key: " + path);
                    original = readable.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                }
                // Taking ownership relies on SeTakeOwnershipPrivilege, which Apply enables
                // beforehand. The owner then gains the right to rewrite the ACL in the next step.
                try {
                    SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                    using (RegistryKey owner = machine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.TakeOwnership)) {
                        RegistrySecurity ownerSecurity = new RegistrySecurity();
                        ownerSecurity.SetOwner(administrators);
                        owner.SetAccessControl(ownerSecurity);
                    }
                    // The flag is set right after ownership changes, so that a failure later in
                    // this block still restores the original descriptor through Dispose in the
                    // catch.
                    changed = true;
                    using (RegistryKey permissions = machine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadPermissions | RegistryRights.ChangePermissions)) {
                        RegistrySecurity security = permissions.GetAccessControl(AccessControlSections.Access);
                        // The added rule gives Administrators full control on this key only, with
                        // no inheritance, so subkeys keep their own ACLs.
                        security.AddAccessRule(new RegistryAccessRule(administrators, RegistryRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                        permissions.SetAccessControl(security);
                    }
                    // Key and securityKey are the same handle. Dispose restores the ACL through it
                    // and then closes it once.
                    securityKey = machine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                    Key = securityKey;
                } catch { Dispose(); throw; }
            }
        }
        /// <summary>
        /// Restoring an owner other than the caller relies on SeRestorePrivilege, which Apply
        /// enables.
        /// </summary>
        public void Dispose() {
            try { if (changed) {
                RegistrySecurity restored = new RegistrySecurity();
                // The saved descriptor is copied into a new object so that owner, group and ACL
                // are all written back in one call.
                restored.SetSecurityDescriptorBinaryForm(original.GetSecurityDescriptorBinaryForm(), AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                // If the lease failed before the full-control handle was opened, a fresh handle
                // with only the rights needed to reset security is used instead.
                if (securityKey != null) securityKey.SetAccessControl(restored);
                else using (RegistryKey machine = Machine())
                         using (RegistryKey permissions = machine.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions | RegistryRights.TakeOwnership))
                             permissions.SetAccessControl(restored);
            } } finally {
                if (Key != null) Key.Dispose();
                Key = null; securityKey = null;
            }
        }
    }
    /// <summary>
    /// The id must contain a braced GUID, since only the text after its last '{' is used, and any
    /// prefix is ignored. Single-string slots and both multi-string lists are checked for either
    /// class ID.
    /// </summary>
    public static bool Attached(string id, bool output) {
        using (RegistryKey machine = Machine()) using (RegistryKey fx = machine.OpenSubKey(BaseKey(output ? "Render" : "Capture", EndpointGuid(id)) + "\\FxProperties")) {
            if (fx == null) return false;
            // A missing value or a value that is not a string gives null here, which IsOurClass
            // treats as no match.
            foreach (string name in new[] { Fx + ",1", Fx + ",2", Fx + ",5", Fx + ",6", Fx + ",7" })
                if (IsOurClass(fx.GetValue(name) as string)) return true;
            foreach (string name in new[] { Fx + ",14", Fx + ",15" }) {
                string[] values = fx.GetValue(name) as string[];
                if (values != null) foreach (string value in values) if (IsOurClass(value)) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Used as a guard: it returns true as soon as any render or capture endpoint holds one of the
    /// class IDs.
    /// </summary>
    private static bool AnyAttached() {
        using (RegistryKey machine = Machine()) {
            foreach (string flow in new[] { "Render", "Capture" }) using (RegistryKey endpoint = machine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\" + flow)) {
                if (endpoint == null) continue;
                foreach (string id in endpoint.GetSubKeyNames()) { Guid ignored; if (Guid.TryParse(id, out ignored) && Attached(id, flow == "Render")) return true; }
            }
        }
        return false;
    }
    /// <summary>
    /// Doubles as an existence check. Apply calls it first, so a vanished endpoint fails before any
    /// privilege or file change.
    /// </summary>
    public static string Plan(string flow, string guid) {
        string key = BaseKey(flow, guid);
        using (RegistryKey machine = Machine()) using (RegistryKey endpoint = machine.OpenSubKey(key)) {
            if (endpoint == null) throw new InvalidOperationException("The selected audio endpoint no longer exists.");
            return "Device: " + flow + " " + guid + Environment.NewLine + "Install DLL: " + Path.Combine(InstallRoot, "Native31Apo.dll") + Environment.NewLine +
                "Settings: " + SettingsPath(guid) + Environment.NewLine + "Original settings backup: " + BackupPath(flow, guid) + Environment.NewLine +
                "Attach Native31 to this endpoint's effects chain. Existing effects are preserved. Default device and routing are unchanged. Windows Audio must reload its graph.";
        }
    }
    /// <summary>
    /// Writes an XML record of every listed value under FxProperties and Properties, marking each
    /// as present or absent and storing its kind. The file is first saved to a .tmp file and then
    /// moved into place, so a half-written backup never sits at the final path.
    /// </summary>
    private static void Snapshot(string path, string backup) {
        XmlDocument document = new XmlDocument();
        XmlElement root = document.CreateElement("Native31Backup"); root.SetAttribute("endpoint", path); root.SetAttribute("version", "1"); document.AppendChild(root);
        // A missing subkey is still recorded, with existed="false", and all of its values are then
        // marked absent.
        using (RegistryKey machine = Machine()) foreach (string child in new[] { "FxProperties", "Properties" }) using (RegistryKey key = machine.OpenSubKey(path + "\\" + child)) {
            XmlElement keyElement = document.CreateElement("key"); keyElement.SetAttribute("path", child); keyElement.SetAttribute("existed", key != null ? "true" : "false"); root.AppendChild(keyElement);
            foreach (string name in child == "Properties" ? PropertyNames : FxNames) {
                XmlElement value = document.CreateElement("value"); value.SetAttribute("name", name); keyElement.AppendChild(value);
                // DoNotExpandEnvironmentNames keeps %VAR% text in expandable strings, so Restore
                // writes back the raw form rather than an expanded path.
                object data = key == null ? null : key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                value.SetAttribute("existed", data == null ? "false" : "true");
                if (data != null) {
                    // Multi-strings become child string elements and binary data becomes Base64.
                    // Every other kind is written as invariant-culture text, for example a DWORD 1
                    // as "1".
                    RegistryValueKind kind = key.GetValueKind(name); value.SetAttribute("kind", kind.ToString());
                    if (kind == RegistryValueKind.MultiString) foreach (string item in (string[])data) { XmlElement s = document.CreateElement("string"); s.InnerText = item; value.AppendChild(s); }
                    else if (kind == RegistryValueKind.Binary) value.InnerText = Convert.ToBase64String((byte[])data);
                    else value.InnerText = Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }
        // File.Move fails if the backup already exists. Apply deletes any older backup before it
        // snapshots.
        string temporary = backup + ".tmp"; document.Save(temporary); File.Move(temporary, backup);
    }
    /// <summary>
    /// Writes back the recorded values. Each value marked absent is deleted, so values added by
    /// install vanish while values outside the two name lists stay.
    /// </summary>
    private static void Restore(string path, string backup) {
        // A null XmlResolver stops the loader from fetching external DTDs or entities named in the
        // file.
        XmlDocument document = new XmlDocument(); document.XmlResolver = null; document.Load(backup);
        // The backup must name the exact key path it is being applied to. Render and capture files
        // of one device therefore cannot be swapped.
        if (document.DocumentElement.GetAttribute("endpoint") != path) throw new InvalidDataException("The backup belongs to another endpoint.");
        foreach (XmlElement keyElement in document.DocumentElement.SelectNodes("key")) {
            string child = keyElement.GetAttribute("path");
            // Key paths and value names in the file are checked against fixed lists before any
            // write. A tampered backup therefore cannot touch other registry locations.
            if (child != "Properties" && child != "FxProperties") throw new InvalidDataException("Invalid backup key.");
            using (WriteLease lease = new WriteLease(path + "\\" + child)) {
                foreach (XmlElement value in keyElement.SelectNodes("value")) {
                    string name = value.GetAttribute("name");
                    if (Array.IndexOf(child == "Properties" ? PropertyNames : FxNames, name) < 0) throw new InvalidDataException("Invalid backup property.");
                    if (value.GetAttribute("existed") != "true") { lease.Key.DeleteValue(name, false); continue; }
                    // The kind text was written by Snapshot from RegistryValueKind.ToString(), so
                    // Enum.Parse turns it back into the same member.
                    RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), value.GetAttribute("kind"));
                    object data = value.InnerText;
                    // String and ExpandString keep InnerText as is. The other kinds are rebuilt to
                    // the .NET type that SetValue expects for that kind.
                    if (kind == RegistryValueKind.MultiString) {
                        XmlNodeList list = value.SelectNodes("string"); string[] values = new string[list.Count];
                        for (int index = 0; index < values.Length; index++) values[index] = list[index].InnerText; data = values;
                    } else if (kind == RegistryValueKind.Binary) data = Convert.FromBase64String(value.InnerText);
                    else if (kind == RegistryValueKind.DWord) data = Int32.Parse(value.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    else if (kind == RegistryValueKind.QWord) data = Int64.Parse(value.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    lease.Key.SetValue(name, data, kind);
                }
            }
        }
    }
    /// <summary>
    /// Token APIs used by EnablePrivilege to turn on privileges that the WriteLease ownership steps
    /// rely on.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string system, string name, out Luid luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disable, ref TokenPrivileges privileges, uint size, IntPtr old, IntPtr needed);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// A LUID is a 64-bit value split into low and high halves, matching the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Luid { public uint low; public int high; }
    /// <summary>
    /// The layout matches a native privilege list with a count followed by exactly one
    /// LUID-and-attributes entry, so count must stay 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct TokenPrivileges { public uint count; public Luid luid; public uint attributes; }
    /// <summary>
    /// The stdcall signature of the DLL's self-registration exports. Both return an HRESULT.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int RegisterDelegate();

    /// <summary>
    /// Loads the engine DLL, calls its DllRegisterServer export and always frees the module, even
    /// when the call fails.
    /// </summary>
    private static void RegisterDll(string path) {
        IntPtr module = LoadLibraryEx(path, IntPtr.Zero, 0x00000800 | 0x00000100);
        if (module == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try {
            IntPtr entry = GetProcAddress(module, "DllRegisterServer");
            if (entry == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            RegisterDelegate register = (RegisterDelegate)Marshal.GetDelegateForFunctionPointer(entry, typeof(RegisterDelegate));
            // A negative HRESULT becomes a .NET exception. Success codes pass silently.
            Marshal.ThrowExceptionForHR(register());
        } finally { FreeLibrary(module); }
    }
    /// <summary>
    /// Dispatches "install", "install-mfx" (Capture only), "remove", "repair" and "refresh" for one
    /// endpoint. All of them share the checks and setup before the dispatch.
    /// </summary>
    public static void Apply(string action, string flow, string guid) {
        if (!Environment.Is64BitOperatingSystem || !Environment.Is64BitProcess) throw new NotSupportedException("This build requires x64 Windows 10 or later.");
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Windows administrator approval is required to attach or remove the device effect.");
        string key = BaseKey(flow, guid);
        string backup = BackupPath(flow, guid);
        // Only the existence check inside Plan matters here. Its text is discarded.
        Plan(flow, guid);
        // Both privileges are needed by WriteLease to take ownership of protected endpoint keys
        // and later give it back.
        EnablePrivilege("SeTakeOwnershipPrivilege");
        EnablePrivilege("SeRestorePrivilege");
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(Path.Combine(DataRoot, "Backups"));
        // Repair is a full remove followed by a fresh install. Remove throws if no backup exists,
        // so repair only works on endpoints that were installed before.
        if (action == "repair") { Apply("remove", flow, guid); Apply("install", flow, guid); return; }
        if (action == "refresh") { ReloadEndpoint(flow, guid); ClearError(); return; }
        // Remove always works from the stored snapshot. It never edits the hook values directly.
        if (action == "remove") {
            if (!File.Exists(backup)) throw new InvalidOperationException("No original-settings backup exists for this endpoint.");
            Restore(key, backup); ReloadEndpoint(flow, guid);
            // The used backup is renamed with a millisecond UTC stamp, so the next install
            // snapshots the device's state at that moment.
            File.Move(backup, backup + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".restored");
            File.WriteAllText(Path.Combine(DataRoot, "LastSetup.txt"), "Removed Native31 from " + flow + " " + guid + ". Original effect settings restored.");
            ClearError(); return;
        }
        // The mfx variant only exists for capture endpoints. "install-mfx" with Render falls
        // through to the unknown-action error.
        bool mfx = action == "install-mfx" && flow == "Capture";
        if (action != "install" && !mfx) throw new ArgumentException("Unknown device setup action.");
        using (RegistryKey machine = Machine()) using (RegistryKey paths = machine.CreateSubKey("SOFTWARE\\Native31")) paths.SetValue("DataRoot", DataRoot, RegistryValueKind.String);
        // During UpgradeExisting reattachment, the source is the already registered engine.
        // Otherwise it is the DLL shipped beside this program.
        string source = restoreFromInstalled ? EnginePath() : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Native31Apo.dll");
        if (!File.Exists(source)) throw new FileNotFoundException("Native31Apo.dll must be beside the control app.");
        Directory.CreateDirectory(InstallRoot);
        string target = EnginePath();
        // Equality here is plain text ignoring case. During reattachment both values come from
        // EnginePath(), so the copy step is skipped.
        if (!String.Equals(source, target, StringComparison.OrdinalIgnoreCase)) {
            if (File.Exists(target)) {
                if (!SameFile(source, target)) {
                    // A different DLL is never swapped in while any endpoint still uses the
                    // engine. UpgradeExisting avoids this by writing a new hash-named file.
                    if (AnyAttached()) throw new IOException("Remove Native31 from its attached devices before updating the DLL.");
                    try { File.Copy(source, target, true); }
                    catch (IOException error) { throw new IOException("Windows is still using the older Native31 DLL. " + error.Message, error); }
                }
            } else File.Copy(source, target, false);
        }
        // Registration runs on every install, so the COM class always points to the target file.
        RegisterDll(target);
        string configurationPath = SettingsPath(guid); string configurationDirectory = Path.GetDirectoryName(configurationPath);
        Directory.CreateDirectory(configurationDirectory);
        // Modify rights are granted, with inheritance to files and subfolders, to authenticated
        // users, the local service account and the Audiosrv service. The audio engine and ordinary
        // users can then update the settings files.
        DirectorySecurity directorySecurity = Directory.GetAccessControl(configurationDirectory);
        foreach (SecurityIdentifier sid in new[] {
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
            (SecurityIdentifier)new NTAccount("NT SERVICE\\Audiosrv").Translate(typeof(SecurityIdentifier))
        }) directorySecurity.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.SetAccessControl(configurationDirectory, directorySecurity);
        // An existing settings file is never overwritten. A reinstall therefore keeps the current
        // settings.
        if (!File.Exists(configurationPath)) using (FileStream settings = new FileStream(configurationPath, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite)) using (BinaryWriter writer = new BinaryWriter(settings)) {
            // The file is sized to 4096 bytes first. The header written next takes 24 bytes (uint,
            // four ints and a float of -6.0), and the rest stays zero.
            settings.SetLength(4096);
            writer.Write(0x3145334Eu); writer.Write(1); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(-6.0f);
        }
        // The fixed prefix only gives EndpointGuid a '{' to split on. An already hooked endpoint
        // returns here without a snapshot, registry writes or reload.
        if (Attached("{0.0.0.00000000}." + guid, flow == "Render")) return;
        // The endpoint holds no hook here, so its current state is the original one. Any older
        // backup, which a user could have left in the shared folder, is replaced by a new snapshot.
        File.Delete(backup); Snapshot(key, backup);
        try {
        // The subkeys are created under a lease on the endpoint key, because the two values leases
        // below require them to exist.
        using (WriteLease endpoint = new WriteLease(key)) {
            foreach (string child in new[] { "FxProperties", "Properties" }) using (RegistryKey subKey = endpoint.Key.OpenSubKey(child, false)) if (subKey == null) endpoint.Key.CreateSubKey(child).Dispose();
        }
        // Custom,1 points the engine at this device's settings file.
        using (WriteLease properties = new WriteLease(key + "\\Properties")) {
            properties.Key.SetValue(Custom + ",1", configurationPath, RegistryValueKind.String);
            properties.Key.SetValue(SysFx, 0, RegistryValueKind.DWord);
        }
        // The class ID is added either to an existing multi-string list or to one single-string
        // slot. Whatever it replaces goes into Custom,2.
        using (WriteLease fx = new WriteLease(key + "\\FxProperties")) {
            string[] existing = fx.Key.GetValue(Fx + (mfx ? ",14" : ",15")) as string[];
            // A non-empty list (,14 for mfx, ,15 otherwise) keeps every entry and gets the class
            // ID appended. Custom,2 is then set to an empty string.
            if (existing != null && existing.Length > 0) {
                string[] updated = new string[existing.Length + 1]; Array.Copy(existing, updated, existing.Length); updated[updated.Length - 1] = Clsid;
                fx.Key.SetValue(Fx + (mfx ? ",14" : ",15"), updated, RegistryValueKind.MultiString);
                fx.Key.SetValue(Custom + ",2", "", RegistryValueKind.String);
            } else {
                // Slot ,2 is reused only when it is set and ,5, ,6 and ,7 are all absent.
                // Otherwise render installs use ,7 and mfx uses ,6. For example, with only ,2 =
                // "{X}" present, ,2 becomes the class ID and "{X}" goes to Custom,2.
                bool replacePreviousRenderSlot = fx.Key.GetValue(Fx + ",2") != null && fx.Key.GetValue(Fx + ",5") == null && fx.Key.GetValue(Fx + ",6") == null && fx.Key.GetValue(Fx + ",7") == null;
                string slotName = Fx + (mfx ? ",6" : replacePreviousRenderSlot ? ",2" : ",7");
                string previousSlot = fx.Key.GetValue(slotName) as string;
                Guid ignored;
                // A previous slot value must be empty or GUID text. Anything else aborts, and the
                // catch below restores the backup.
                if (!string.IsNullOrEmpty(previousSlot) && !Guid.TryParse(previousSlot, out ignored)) throw new InvalidDataException("The existing endpoint effect has an unsupported registration.");
                fx.Key.SetValue(Custom + ",2", previousSlot ?? "", RegistryValueKind.String);
                fx.Key.SetValue(slotName, Clsid, RegistryValueKind.String);
            }
            // Slot ,0 is only filled, with the all-zero GUID in braces, when it has no value. An
            // existing entry is left alone.
            if (fx.Key.GetValue(Fx + ",0") == null) fx.Key.SetValue(Fx + ",0", Guid.Empty.ToString("B"), RegistryValueKind.String);
            // Mfx writes a four-entry mode list under Modes,6. Other installs write a one-entry
            // list under Modes,7. Both are among the FxNames that Restore can revert.
            if (mfx) fx.Key.SetValue(Modes + ",6", new string[] {
                "{c18e2f7e-933d-4965-b7d1-1eef228d2af3}", "{98951333-b9cd-48b1-a0a3-ff40682d73f7}",
                "{fc1cfc9b-b9d6-4cfa-b5e0-4bb2166878b2}", "{9e90ea20-b493-4fd1-a1a8-7e1361a956cf}"
            }, RegistryValueKind.MultiString);
            else fx.Key.SetValue(Modes + ",7", new string[] { "{c18e2f7e-933d-4965-b7d1-1eef228d2af3}" }, RegistryValueKind.MultiString);
            // SysFx is set to 0 in both FxProperties and Properties.
            fx.Key.SetValue(SysFx, 0, RegistryValueKind.DWord);
        }
        ReloadEndpoint(flow, guid);
        File.WriteAllText(Path.Combine(DataRoot, "LastSetup.txt"), "Attached Native31 to " + flow + " " + guid + ". Endpoint reloaded. Backup: " + backup);
        ClearError();
        } catch {
            if (File.Exists(backup)) { Restore(key, backup); try { ReloadEndpoint(flow, guid); } catch {} }
            throw;
        }
    }
    /// <summary>
    /// Set only inside UpgradeExisting's finally block, and cleared there.
    /// </summary>
    private static bool restoreFromInstalled;
    /// <summary>
    /// Removes the hook from every endpoint, then unregisters and deletes the engine. It stops
    /// before touching the DLL if any endpoint still holds a hook.
    /// </summary>
    public static void RemoveAll() {
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Administrator access is required to restore device effects.");
        using (RegistryKey machine = Machine())
            foreach (string flow in new[] { "Render", "Capture" }) using (RegistryKey endpoint = machine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\" + flow)) {
                if (endpoint == null) continue;
                foreach (string id in endpoint.GetSubKeyNames()) {
                    Guid g;
                    // Every attached endpoint must have a backup, since Apply("remove") throws
                    // without one and the throw ends the whole loop.
                    if (Guid.TryParse(id, out g) && Attached("{0.0.0.00000000}." + id, flow == "Render")) Apply("remove", flow, id);
                }
            }
        // This re-checks all endpoints after the loop, because an endpoint hooked with no
        // GUID-named key would be missed above.
        if (AnyAttached()) throw new InvalidOperationException("Some device hooks remain; controller removal has been stopped.");
        string installed = EnginePath();
        if (File.Exists(installed)) {
            // This mirrors RegisterDll but calls DllUnregisterServer. A missing export or a
            // failing HRESULT throws before the file is deleted.
            IntPtr module = LoadLibraryEx(installed, IntPtr.Zero, 0x00000800 | 0x00000100);
            if (module == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try {
                IntPtr entry = GetProcAddress(module, "DllUnregisterServer");
                if (entry == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                RegisterDelegate unregister = (RegisterDelegate)Marshal.GetDelegateForFunctionPointer(entry, typeof(RegisterDelegate));
                Marshal.ThrowExceptionForHR(unregister());
            } finally { FreeLibrary(module); }
            // A DLL still loaded by the audio service cannot be deleted. It is renamed to a unique
            // name, so a later install can write the normal path.
            try { File.Delete(installed); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
                // Schedule cleanup at the next boot.
                string pending = Path.Combine(InstallRoot, "Native31Apo.removed-" + Guid.NewGuid().ToString("N") + ".dll");
                File.Move(installed, pending);
                if (!MoveFileEx(pending, null, 0x00000004)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
    /// <summary>
    /// Deleting LastSetupError.txt marks the last action as a success.
    /// </summary>
    private static void ClearError() {
        string error = Path.Combine(DataRoot, "LastSetupError.txt");
        if (File.Exists(error)) File.Delete(error);
    }
    /// <summary>
    /// Restarts the endpoint's software device through pnputil, so the audio service reloads its
    /// effects. Below build 19041 it writes a restart notice instead and returns.
    /// </summary>
    private static void ReloadEndpoint(string flow, string guid) {
        if (Environment.OSVersion.Version.Build < 19041) {
            File.WriteAllText(Path.Combine(DataRoot, "EndpointReload.txt"), "Restart Windows once to load changed device effects on this Windows version.");
            return;
        }
        // For example, a render GUID abc... becomes SWD\MMDEVAPI\{0.0.0.00000000}.{abc...}.
        // Capture uses the {0.0.1.00000000} prefix.
        string instance = "SWD\\MMDEVAPI\\" + (flow == "Render" ? "{0.0.0.00000000}." : "{0.0.1.00000000}.") + Guid.Parse(guid).ToString("B");
        ProcessStartInfo start = new ProcessStartInfo {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe"),
            Arguments = "/restart-device \"" + instance + "\"", UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process process = Process.Start(start)) {
            // Both output streams are read before waiting on the process and are saved to
            // EndpointReload.txt, so the result of the last reload can be read later.
            string result = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            File.WriteAllText(Path.Combine(DataRoot, "EndpointReload.txt"), result);
            // Exit code 0 and exit code 3010 are both accepted. Any other exit code throws with
            // the tool's output.
            if (process.ExitCode != 0 && process.ExitCode != 3010)
                throw new IOException("Windows could not reload the endpoint: " + result.Trim());
        }
    }
    /// <summary>
    /// Compares two files by their SHA-256 digests. Both files must exist, or File.OpenRead throws.
    /// </summary>
    private static bool SameFile(string first, string second) {
        using (SHA256 hash = SHA256.Create()) {
            byte[] a; byte[] b;
            using (FileStream one = File.OpenRead(first)) a = hash.ComputeHash(one);
            using (FileStream two = File.OpenRead(second)) b = hash.ComputeHash(two);
            return Convert.ToBase64String(a) == Convert.ToBase64String(b);
        }
    }
    /// <summary>
    /// Checks Snapshot and Restore against a throwaway key in HKCU, so no real endpoint is touched.
    /// The finally block deletes the key and the temporary backup.
    /// </summary>
    public static void TestRoundTrip() {
        string path = "Software\\Native31.SetupTest-" + Guid.NewGuid().ToString("N");
        string backup = Path.Combine(Path.GetTempPath(), "Native31-backup-" + Guid.NewGuid().ToString("N") + ".xml");
        // Because storageHive is static, every registry call anywhere in this class uses HKCU
        // until the finally block resets it.
        storageHive = RegistryHive.CurrentUser;
        try {
            using (RegistryKey machine = Machine()) using (RegistryKey key = machine.CreateSubKey(path)) {
                using (RegistryKey effects = key.CreateSubKey("FxProperties")) {
                    effects.SetValue(Fx + ",7", "original effect", RegistryValueKind.String);
                    effects.SetValue(Fx + ",15", new[] { "one", "two" }, RegistryValueKind.MultiString);
                    effects.SetValue(SysFx, 1, RegistryValueKind.DWord);
                    effects.SetValue(Custom + ",2", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
                    effects.SetValue("Unrelated", "keep me");
                }
                using (RegistryKey properties = key.CreateSubKey("Properties")) properties.SetValue("Unrelated", 123);
            }
            // The seeded state covers the string, multi-string, DWORD and binary kinds, plus an
            // unlisted value in each key that Restore must not touch.
            Snapshot(path, backup);
            using (RegistryKey machine = Machine()) using (RegistryKey effects = machine.OpenSubKey(path + "\\FxProperties", true)) {
                effects.SetValue(Fx + ",7", Clsid);
                effects.SetValue(Fx + ",15", new[] { Clsid }, RegistryValueKind.MultiString);
                effects.SetValue(SysFx, 0);
                effects.SetValue(Modes + ",7", new[] { "test" }, RegistryValueKind.MultiString);
                effects.SetValue(Custom + ",2", "replacement");
            }
            using (RegistryKey machine = Machine())
            using (RegistryKey properties = machine.OpenSubKey(path + "\\Properties", true)) properties.SetValue(Custom + ",1", "new config path");
            // Restore must revert the four changed values and delete Modes,7 and Custom,1, which
            // were absent in the snapshot.
            Restore(path, backup);
            using (RegistryKey machine = Machine())
            using (RegistryKey effects = machine.OpenSubKey(path + "\\FxProperties"))
            using (RegistryKey properties = machine.OpenSubKey(path + "\\Properties")) {
                // Each condition checks one expected result. Unrelated values must survive, and
                // values added after the snapshot must be gone.
                if ((string)effects.GetValue(Fx + ",7") != "original effect" || ((string[])effects.GetValue(Fx + ",15"))[1] != "two" ||
                    (int)effects.GetValue(SysFx) != 1 || ((byte[])effects.GetValue(Custom + ",2"))[2] != 3 ||
                    effects.GetValue(Modes + ",7") != null || properties.GetValue(Custom + ",1") != null ||
                    (string)effects.GetValue("Unrelated") != "keep me" || (int)properties.GetValue("Unrelated") != 123)
            throw new Exception("Registry backup/restore round trip failed.");
        }
        Console.WriteLine("PASS: setup backup/restore preserves original string, multi-string, binary and DWORD settings; removes newly added properties; leaves unrelated properties unchanged (isolated HKCU test key).");
        } finally {
            using (RegistryKey machine = Machine()) machine.DeleteSubKeyTree(path, false);
            storageHive = RegistryHive.LocalMachine;
            if (File.Exists(backup)) File.Delete(backup);
        }
    }
    /// <summary>
    /// Turns on one named privilege in the current process token. The privilege stays on for the
    /// life of the process.
    /// </summary>
    private static void EnablePrivilege(string name) {
        IntPtr token;
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x0020 | 0x0008, out token)) throw new System.ComponentModel.Win32Exception();
        try {
            Luid luid;
            if (!LookupPrivilegeValue(null, name, out luid)) throw new System.ComponentModel.Win32Exception();
            // Count is 1 because TokenPrivileges holds a single entry. The attribute value enables
            // that privilege.
            TokenPrivileges privileges = new TokenPrivileges { count = 1, luid = luid, attributes = 0x00000002 };
            // AdjustTokenPrivileges can report success while not granting the privilege, so the
            // last error is also checked. A nonzero value is treated as failure.
            if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero) || Marshal.GetLastWin32Error() != 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        } finally { CloseHandle(token); }
    }
}
