/*
 * Keeps the audio tool's Windows hooks in the current user's registry and shell: the Run key for
 * start at sign-in, a preferences key holding defaults, the chosen chord and on/off flags, and a
 * desktop .lnk whose hotkey opens the program. Launcher changes go through SetLaunchShortcut. It
 * validates the chord, writes the shortcut through the WScript.Shell COM object with a trial
 * RegisterHotKey to catch conflicts, and only then saves the chord. The same Ctrl+Alt modifier
 * mapping registers a window-bound controller hotkey, and a drawn mark becomes the application
 * icon.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

static class DesktopIntegration {
    internal const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    internal const string PreferencesKey = "Software\\Syrono\\Desktop";

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(uint action, uint flags, string path, IntPtr other);
    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// True when either of the two Run value names exists, so a value under either name counts as
    /// enabled; registry access denials read as false instead of throwing.
    /// </summary>
    internal static bool StartsAtSignIn {
        get {
            try {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && (key.GetValue("Qurvature") != null || key.GetValue("Syrono") != null);
            } catch (SecurityException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }

    internal static void SetStartAtSignIn(bool enabled) {
        // The second value name is always deleted first, so after any call only the first name can
        // remain. The command is quoted so a path with spaces survives, and --minimized is passed
        // as an argument.
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) {
            key.DeleteValue("Syrono", false);
            if (enabled) key.SetValue("Qurvature", "\"" + Application.ExecutablePath + "\" --minimized", RegistryValueKind.String);
            else key.DeleteValue("Qurvature", false);
        }
        // The LaunchAtSignIn flag written here is what EnsureDefaultPreferences checks to decide
        // whether a first run has already happened.
        using (var key = Registry.CurrentUser.CreateSubKey(PreferencesKey))
            key.SetValue("LaunchAtSignIn", enabled ? 1 : 0);
    }

    internal static void EnsureDefaultPreferences() {
        bool first;
        using (var key = Registry.CurrentUser.CreateSubKey(PreferencesKey)) {
            // Versions below 7 get the defaults and are then stamped 7, so these values are
            // overwritten only once per user until the threshold rises.
            if (Convert.ToInt32(key.GetValue("DefaultsVersion", 0)) < 7) {
                key.SetValue("AnalyserMode", 2);
                key.SetValue("SnapPeaks", 1);
                key.SetValue("DefaultsVersion", 7);
            }
            // Absence of LaunchAtSignIn means no sign-in choice was ever recorded; start at
            // sign-in is turned on automatically only then, and only when the executable's file
            // name matches the literal, compared case-insensitively.
            first = key.GetValue("LaunchAtSignIn") == null;
        }
        if (first && string.Equals(Path.GetFileName(Application.ExecutablePath), "Qurvature.exe", StringComparison.OrdinalIgnoreCase))
            SetStartAtSignIn(true);
    }

    /// <summary>
    /// Falls back to Ctrl+Alt+Q when the key or the value is missing.
    /// </summary>
    internal static Keys LaunchChord {
        get {
            using (var key = Registry.CurrentUser.OpenSubKey(PreferencesKey))
                return (Keys)Convert.ToInt32(key == null ? (int)(Keys.Control | Keys.Alt | Keys.Q) : key.GetValue("LaunchChord", (int)(Keys.Control | Keys.Alt | Keys.Q)));
        }
    }

    /// <summary>
    /// A missing key or value counts as enabled.
    /// </summary>
    internal static bool LaunchShortcutEnabled {
        get {
            using (var key = Registry.CurrentUser.OpenSubKey(PreferencesKey))
                return key == null || Convert.ToInt32(key.GetValue("LaunchShortcutEnabled", 1)) != 0;
        }
    }

    internal static string ShortcutText(Keys chord) {
        return ((chord & Keys.Control) != 0 ? "CTRL+" : "") + ((chord & Keys.Alt) != 0 ? "ALT+" : "") + ((chord & Keys.Shift) != 0 ? "SHIFT+" : "") + (chord & Keys.KeyCode);
    }

    /// <summary>
    /// Both Ctrl and Alt are required, Shift is optional and no other modifier bits may be set.
    /// Ctrl+Alt+Shift+F5 passes, while Ctrl+Q or Ctrl+Alt+F12 fail.
    /// </summary>
    internal static bool ValidShortcut(Keys chord) {
        Keys code = chord & Keys.KeyCode;
        bool modified = (chord & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt);
        return modified && (chord & ~(Keys.Control | Keys.Alt | Keys.Shift | Keys.KeyCode)) == Keys.None
            && ((code >= Keys.A && code <= Keys.Z) || (code >= Keys.D0 && code <= Keys.D9) || (code >= Keys.F1 && code <= Keys.F11));
    }

    static string ShortcutValue(Keys chord) {
        string text = ShortcutText(chord);
        Keys code = chord & Keys.KeyCode;
        // Keys.D5 prints as "D5", so "CTRL+ALT+D5" loses its last two characters and becomes
        // "CTRL+ALT+5", the digit form the shortcut hotkey takes.
        if (code >= Keys.D0 && code <= Keys.D9) text = text.Substring(0, text.Length - 2) + ((int)code - (int)Keys.D0).ToString();
        return text;
    }

    /// <summary>
    /// Makes comparisons ignore order and case: "Ctrl+Alt+Q" becomes ALT, CTRL, Q sorted by ordinal
    /// and joined as "ALT+CTRL+Q".
    /// </summary>
    static string NormaliseShortcut(string value) {
        string[] parts = value.ToUpperInvariant().Split('+');
        Array.Sort(parts, StringComparer.Ordinal);
        return String.Join("+", parts);
    }

    internal static string LaunchShortcutPath {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Qurvature.lnk"); }
    }

    internal static void WriteLauncher(string path, string target, string hotkey, bool checkConflict, Keys chord) {
        object shell = null;
        object link = null;
        try {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            var type = link.GetType();
            string current = Convert.ToString(type.InvokeMember("Hotkey", BindingFlags.GetProperty, null, link, null));
            // The trial registration runs only when the link does not already carry the same
            // combination, and never for an empty hotkey.
            if (checkConflict && hotkey.Length != 0 && !NormaliseShortcut(current).Equals(NormaliseShortcut(hotkey), StringComparison.Ordinal)) {
                // These are the RegisterHotKey flags for no-repeat, Ctrl and Alt, with Shift added
                // when the chord has it; the low 16 bits of Keys are the virtual-key code.
                uint modifiers = 0x4000U | 0x0002U | 0x0001U;
                if ((chord & Keys.Shift) != 0) modifiers |= 0x0004U;
                // With a null window the hotkey belongs to the calling thread, and it is released
                // at once, since success only proves the combination is free.
                if (!RegisterHotKey(IntPtr.Zero, 0x5143, modifiers, (uint)chord & 0xFFFFU))
                    throw new InvalidOperationException("That shortcut is already registered by another application. Choose another combination.");
                UnregisterHotKey(IntPtr.Zero, 0x5143);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
            type.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { "" });
            type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
            type.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Open Qurvature" });
            type.InvokeMember("Hotkey", BindingFlags.SetProperty, null, link, new object[] { hotkey });
            type.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            // The hotkey is read back after saving, so a combination the shell rejected surfaces
            // as an error instead of a silent mismatch.
            string saved = Convert.ToString(type.InvokeMember("Hotkey", BindingFlags.GetProperty, null, link, null));
            if (!NormaliseShortcut(saved).Equals(NormaliseShortcut(hotkey), StringComparison.Ordinal))
                throw new InvalidOperationException("Windows could not save that shortcut: expected [" + hotkey + "], received [" + saved + "].");
        } finally {
            // Runs on every path, including the throws above, so neither COM object is left
            // referenced.
            if (link != null) Marshal.ReleaseComObject(link);
            if (shell != null) Marshal.ReleaseComObject(shell);
        }
        // Tells the shell the item at this path changed so the desktop picks up the new hotkey. It
        // is reached only when no exception occurred.
        SHChangeNotify(0x00002000U, 0x0005U, path, IntPtr.Zero);
    }

    /// <summary>
    /// Uses the same modifier mapping as the conflict check, but binds to the given window. It
    /// returns false when the combination is taken, and removal must pass the same window.
    /// </summary>
    internal static bool RegisterControllerShortcut(IntPtr window, Keys chord) {
        uint modifiers = 0x4000U | 0x0002U | 0x0001U;
        if ((chord & Keys.Shift) != 0) modifiers |= 0x0004U;
        return RegisterHotKey(window, 0x5145, modifiers, (uint)chord & 0xFFFFU);
    }

    internal static void UnregisterControllerShortcut(IntPtr window) {
        UnregisterHotKey(window, 0x5145);
    }

    internal static void SetLaunchShortcut(bool enabled, Keys chord) {
        if (!ValidShortcut(chord))
            throw new ArgumentException("Use Ctrl+Alt with a letter, number or F1–F11; Shift is optional.");
        // The launcher is written before the registry, so a rejected or conflicting shortcut
        // leaves the stored chord and flag unchanged. Disabling writes an empty hotkey, which
        // skips the conflict check.
        WriteLauncher(LaunchShortcutPath, Application.ExecutablePath, enabled ? ShortcutValue(chord) : "", true, chord);
        using (var key = Registry.CurrentUser.CreateSubKey(PreferencesKey)) {
            key.SetValue("LaunchChord", (int)chord);
            key.SetValue("LaunchShortcutEnabled", enabled ? 1 : 0);
        }
    }

    internal static void OpenSound() {
        // A settings URI only opens through the shell, hence UseShellExecute.
        Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
    }

    internal static void OpenControlPanel() {
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "control.exe"), "mmsys.cpl") { UseShellExecute = true });
    }

    internal static Icon MakeIcon() {
        using (var bitmap = new Bitmap(32, 32)) {
            using (var graphics = Graphics.FromImage(bitmap)) {
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Drawn into a 30-pixel square inset by one pixel, on a transparent background.
                Branding.DrawMark(graphics, new RectangleF(1, 1, 30, 30));
            }
            IntPtr handle = bitmap.GetHicon();
            // The icon made from the handle does not own it, so it is cloned into a separate copy
            // before DestroyIcon frees the unmanaged handle.
            try { return (Icon)Icon.FromHandle(handle).Clone(); }
            finally { DestroyIcon(handle); }
        }
    }
}
