/*
 * Starts this controller again with administrator rights for a device setup action. Windows asks
 * the user for consent through the "runas" verb; the caller waits for the elevated copy and reads
 * its exit code, so a failed or refused setup comes back as a nonzero code or an exception.
 */
using System.Diagnostics;

static class AdminLauncher
{
    /// <summary>
    /// Runs the program at executablePath elevated with the given arguments, waits for it to end
    /// and returns its exit code.
    /// </summary>
    internal static int RunController(string executablePath, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo {
            FileName = executablePath, Arguments = arguments, Verb = "runas", UseShellExecute = true
        };
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
