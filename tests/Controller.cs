using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Runs Qurvature.exe from the tests' folder, where the stand-ins lie beside it, as a user runs it.
static class Controller
{
    internal sealed class Result { internal int Code; internal string Output, Error; }

    internal static Result Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono", "Qurvature.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process process = Process.Start(start))
        {
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new Result { Code = process.ExitCode, Output = output, Error = error.Result };
        }
    }

    internal static string DataFile(string name)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Native31", name);
    }
}
