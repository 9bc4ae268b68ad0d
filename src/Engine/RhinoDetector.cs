using Microsoft.Win32;

namespace PridaRio.Engine;

internal static class RhinoDetector
{
    /// <summary>
    /// Only these major versions are probed; any other installed version is never detected.
    /// </summary>
    private static readonly int[] SupportedVersions = { 7, 8, 9 };

    /// <summary>
    /// Windows registry: ею Rhino прописывают путь к папке установки.
    /// Проверяем CurrentUser первым — у «Serial Number test installs» путь обычно
    /// там, не трогая HKLM.
    /// </summary>
    public static List<RhinoInstallInfo> Detect()
    {
        var found = new List<RhinoInstallInfo>();

        foreach (var v in SupportedVersions)
        {
            var path = TryGetInstallPath(v);
            // A registry path whose folder no longer exists is dropped.
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                found.Add(new RhinoInstallInfo(v, path));
        }

        return found;
    }

    private static string? TryGetInstallPath(int version)
    {
        // Порядок: сначала CurrentUser, затем HKLM 64-bit.
        var subPath = $@"Software\McNeel\Rhinoceros\{version}.0\Install";

        // A non-blank HKCU value wins, and HKLM is then never read.
        using (var hkcu = Registry.CurrentUser.OpenSubKey(subPath))
        {
            var p = hkcu?.GetValue("InstallPath") as string;
            if (!string.IsNullOrWhiteSpace(p))
                return p;
        }

        // The 64-bit view is forced so the result does not depend on the process bitness.
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key  = hklm.OpenSubKey(subPath))
        {
            return key?.GetValue("InstallPath") as string;
        }
    }
}

internal sealed class RhinoInstallInfo
{
    /// <summary>
    /// Overridable in tests: the cleaner must never look at the real machine's
    /// <c>%AppData%</c> when it is exercising its own logic.
    /// </summary>
    internal static Func<string> RoamingAppData { get; set; } = DefaultRoamingAppData;

    internal static string DefaultRoamingAppData() =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public int Version { get; }
    public string InstallPath { get; }

    public string YakExePath => Path.Combine(InstallPath, "System", "Yak.exe");

    /// <summary>%AppData%\McNeel\Rhinoceros\[version].0\Plug-ins</summary>
    public string PlugInsFolder =>
        Path.Combine(RoamingAppData(), "McNeel", "Rhinoceros", $"{Version}.0", "Plug-ins");

    /// <summary>%AppData%\McNeel\Rhinoceros\packages\[version].0</summary>
    public string PackagesFolder =>
        Path.Combine(RoamingAppData(), "McNeel", "Rhinoceros", "packages", $"{Version}.0");

    public RhinoInstallInfo(int version, string installPath)
    {
        Version = version;
        InstallPath = installPath;
    }

    public override string ToString() => $"Rhino {Version} — {InstallPath}";
}
