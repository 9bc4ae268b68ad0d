using System.Diagnostics;

namespace PridaRio.Engine;

/// <summary>
/// Runs reg.exe:
///  - all arguments are passed individually (no shell string, no injection)
///  - CreateNoWindow, standard output and error redirected separately
///  - a timeout kills a hanging process
/// </summary>
static class RegExe
{
    private const int TimeoutMs = 30000;

    public static (int ExitCode, string Output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "reg.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        try
        {
            using var p = Process.Start(psi)!;
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            // Both streams are read asynchronously before waiting, so a full pipe cannot block
            // reg.exe until the timeout.
            if (!p.WaitForExit(TimeoutMs))
            {
                p.Kill();
                return (-1, "Timeout");
            }

            // The parameterless WaitForExit also waits for redirected output to reach end of
            // stream.
            p.WaitForExit(); // flush async output after WaitForExit(timeout)
            outTask.Wait();
            // Only standard error is returned as the message; standard output is read just to
            // drain it.
            return (p.ExitCode, errTask.Result.Trim());
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
