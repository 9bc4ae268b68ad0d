// Stand-in for Rhino's package manager, <InstallPath>\System\Yak.exe, for running the cleaner
// without Rhino. Only what YakUninstaller calls:
//   yak list            "<id> (<version>)" for each package folder <id>\<version>\
//   yak uninstall <id>  removes that package's folder
// Its Rhino version is the one whose Install\InstallPath (HKCU, else HKLM) is the folder above
// the System folder it sits in; its packages are in %AppData%\McNeel\Rhinoceros\packages\<v>.0.
using Microsoft.Win32;

namespace PridaRio.Stubs.Yak;

internal static class Program
{
    private static int Main(string[] args)
    {
        var install = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location))!;
        var version = new[] { 7, 8, 9 }.FirstOrDefault(v => SamePath(InstallPath(v), install));
        if (version == 0)
            return Error("no Rhino install found for " + install);
        var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "McNeel", "Rhinoceros", "packages", $"{version}.0");

        switch (args.FirstOrDefault())
        {
            case "list":
                if (Directory.Exists(packages))
                    foreach (var package in Directory.GetDirectories(packages).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                        foreach (var release in Directory.GetDirectories(package))
                            Console.WriteLine($"{Path.GetFileName(package)} ({Path.GetFileName(release)})");
                return 0;
            case "uninstall" when args.Length == 2:
                var folder = Path.Combine(packages, args[1]);
                if (args[1].IndexOfAny(['/', '\\']) >= 0 || !Directory.Exists(folder))
                    return Error($"package '{args[1]}' is not installed");
                Directory.Delete(folder, true);
                Console.WriteLine($"{args[1]} successfully uninstalled");
                return 0;
            default:
                return Error("usage: yak list | yak uninstall <package>");
        }
    }

    private static int Error(string message)
    {
        Console.Error.WriteLine("Error: " + message);
        return 1;
    }

    private static string? InstallPath(int version)
    {
        var path = $@"Software\McNeel\Rhinoceros\{version}.0\Install";
        using var user = Registry.CurrentUser.OpenSubKey(path);
        if (user?.GetValue("InstallPath") is string p && p.Trim().Length > 0)
            return p;
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(path);
        return machine?.GetValue("InstallPath") as string;
    }

    private static bool SamePath(string? a, string b) => a is not null
        && Path.GetFullPath(a).TrimEnd('/', '\\').Equals(Path.GetFullPath(b).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);
}
