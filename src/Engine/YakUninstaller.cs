/*
 * Drives a Rhino install's Yak.exe to list and uninstall packages. Listing runs "yak list", parses
 * the output into ids and can filter them down to Norviren ones by id. Uninstalling runs "yak
 * uninstall <id>" and judges success from the exit code and the output text. Both commands go
 * through RunYakAsync, which starts the process hidden and returns its exit code with stdout and
 * stderr joined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PridaRio.Engine;

internal static class YakUninstaller
{
    // Parses "PackageId (Version)" lines from yak list output
    private static readonly Regex PackageLine = new(
        @"^(?<id>\S+) \([^)]*\)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// An "S3D_" prefix or "norviren" in the id marks a Norviren plug-in package.
    /// </summary>
    public static bool IsSmartPackage(string packageId) => SmartPluginClassifier.IsSmartPackageName(packageId);

    public static async Task<List<string>> GetSmartPackageIdsAsync(RhinoInstallInfo rhino) =>
        (await GetInstalledPackageIdsAsync(rhino)).FindAll(IsSmartPackage);

    public static async Task<List<string>> GetInstalledPackageIdsAsync(RhinoInstallInfo rhino)
    {
        // A missing Yak.exe gives an empty list without starting a process, so callers see zero
        // packages.
        if (!File.Exists(rhino.YakExePath))
            return new List<string>();
        // The exit code of list is ignored and only the output is parsed.
        return ParsePackageList((await RunYakAsync(rhino.YakExePath, "list")).Output);
    }

    /// <summary>Package id per "Id (Version)" line; other lines are skipped.</summary>
    internal static List<string> ParsePackageList(string output)
    {
        var ids = new List<string>();
        foreach (string raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // For example, "S3D_Tools (1.2.0)" yields "S3D_Tools", while "Foo 1.0" or an id
            // containing a space fails the regex and is skipped.
            var match = PackageLine.Match(raw.Trim());
            if (match.Success)
                ids.Add(match.Groups["id"].Value);
        }
        return ids;
    }

    public static async Task<bool> UninstallAsync(string packageId, RhinoInstallInfo rhino, IProgress<string>? progress)
    {
        if (!File.Exists(rhino.YakExePath))
        {
            progress?.Report($"[SKIP] Yak.exe not found for Rhino {rhino.Version}");
            return false;
        }

        progress?.Report($"[Yak] Uninstalling {packageId} (Rhino {rhino.Version})…");
        // With exit code 0 the check passes on "successfully" or "removed", or when "error" is
        // absent; "Error: not installed" with code 0 gives false, empty output with code 0 gives
        // true, and any nonzero code gives false.
        var (code, output) = await RunYakAsync(rhino.YakExePath, "uninstall", packageId);
        // Success = yak exits with 0 and reports it did something, or reports no error
        bool ok = code == 0
               && (output.Contains("successfully", StringComparison.OrdinalIgnoreCase)
                   || output.Contains("removed", StringComparison.OrdinalIgnoreCase)
                   || !output.Contains("error", StringComparison.OrdinalIgnoreCase));
        progress?.Report($"[Yak] {packageId}: {(ok ? "OK" : "FAILED")}");
        return ok;
    }

    private static Task<(int Code, string Output)> RunYakAsync(string yakExePath, params string[] args) =>
        Task.Run(() =>
        {
            // Redirecting the streams requires UseShellExecute to be false, and ArgumentList
            // quotes each argument separately.
            var psi = new ProcessStartInfo(yakExePath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            // A null process becomes code -1 with empty output, which callers treat as failure and
            // as no packages.
            if (proc is null) return (-1, string.Empty);
            // stderr is read while stdout is, so neither pipe can fill and block the process.
            var error = proc.StandardError.ReadToEndAsync();
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            // stderr is appended after stdout, so error text counts in the uninstall check, and an
            // "Id (Version)" line on stderr would be parsed as a package.
            return (proc.ExitCode, output + error.Result);
        });
}
