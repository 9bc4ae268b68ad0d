/*
 * Reads the command line and runs exactly one mode. The modes are a headless fix, a headless
 * restore, a silent install, and the GUI when none of those flags is present. The checks run in
 * that order, so the first matching flag wins and later ones are ignored. Each headless mode
 * returns one of the exit codes below for scripted callers.
 */
using PridaRio.Engine;
using PridaRio.UI;

namespace PridaRio;

static class Program
{
    /// <summary>
    /// --fix-r9-profile / --restore-r9-profile are headless operations (no window).
    /// With WinExe, Console.WriteLine goes nowhere — attach to the parent's console
    /// so the output is visible.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);
    /// <summary>
    /// The value -1 asks the OS to attach to the parent process's console.
    /// </summary>
    private const int AttachParentProcess = -1;

    // Exit codes for automation.
    private const int ExitOk = 0;
    private const int ExitFailed = 1;
    private const int ExitNotFound = 2;        // no Rhino installs found / no backup available
    private const int ExitNotElevated = 3;     // --machine requires admin

    [STAThread]
    static int Main(string[] args)
    {
        // This must run before anything reads Elevation, so that LaunchingUserSid reflects
        // --user-sid.
        Elevation.Initialize(args);

        // Maintenance modes; no flags → normal GUI.
        if (HasFlag(args, "--fix-r9-profile"))
        {
            // The return value is ignored. Without a parent console, the output is simply lost.
            AttachConsole(AttachParentProcess);
            return FixR9Profile(HasFlag(args, "--dry-run"),
                                HasFlag(args, "--machine") ? PluginHive.LocalMachine : PluginHive.CurrentUser);
        }

        if (HasFlag(args, "--restore-r9-profile"))
        {
            AttachConsole(AttachParentProcess);
            // A missing value, or one starting with "--", gives null, which means the newest
            // backup.
            return RestoreR9Profile(ValueAfter(args, "--restore-r9-profile"));
        }

        // ── Silent install path (no GUI) ──────────────────────────────────────
        // Defaults to V9+V8. Caller may restrict with --v8 / --v9.
        if (HasFlag(args, "--install"))
        {
            var v8 = HasFlag(args, "--v8");
            var v9 = HasFlag(args, "--v9");
            if (HasFlag(args, "--machine"))
            {
                if (!Elevation.IsElevated)
                {
                    Console.WriteLine("[PridaRio] --machine requires administrator rights — skipped");
                    return ExitNotElevated;
                }
                // Only one flag is forwarded, and it is true unless --v8 was given without --v9.
                return SilentCleaner.RunMachine(v9 || !v8) ? ExitOk : ExitFailed;
            }
            // With neither flag set, both versions run. With only --v9 the call gets (false,
            // true). The result of Run is not checked, so this path always exits with ExitOk.
            SilentCleaner.Run(v8 || (!v8 && !v9), v9 || (!v8 && !v9));
            return ExitOk;
        }

        // ── Normal GUI path ───────────────────────────────────────────────────
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The version stays null when the flag is absent or its value is not an integer.
        int? guiVersion = int.TryParse(ValueAfter(args, frmCleaner.GuiVersionFlag), out var v) ? v : null;
        // Only "plugins", in any letter case, opens the plug-ins tab.
        bool guiPluginsTab = string.Equals(ValueAfter(args, frmCleaner.GuiTabFlag), "plugins", StringComparison.OrdinalIgnoreCase);
        Application.Run(new frmCleaner(guiVersion, guiPluginsTab));
        return ExitOk;
    }

    /// <summary>
    /// Run the migrated plug-in fix for every detected Rhino 9+ install on the chosen hive.
    /// </summary>
    private static int FixR9Profile(bool dryRun, PluginHive hive)
    {
        var rhino = RhinoDetector.Detect().FindAll(r => r.Version >= 9);
        if (rhino.Count == 0)
        {
            Console.WriteLine("[Fix] Rhino 9 not detected — nothing to do.");
            return ExitNotFound;
        }
        // A dry run writes nothing, so the write-permission check applies only to real runs.
        if (!dryRun && !PluginHives.CanWrite(hive))
        {
            Console.WriteLine($"[Fix] {PluginHives.ShortName(hive)}: {PluginHives.CannotWriteReason(hive)}.");
            return ExitNotElevated;
        }

        var machine = hive == PluginHive.LocalMachine;
        var log = FileLog.Create(machine ? "r9-machine" : "r9-profile", new ConsoleProgress(),
            machine ? FileLog.MachineFolder : null);
        var ok = true;
        // The &= operator does not short-circuit, so every install is processed even after one
        // fails.
        foreach (var r in rhino)
            ok &= MigratedPluginFixer.Run(r, dryRun, log, null, hive).Success;
        Console.WriteLine("[Fix] Log: " + log.FilePath);
        return ok ? ExitOk : ExitFailed;
    }

    /// <summary>Restore plug-in keys from a backup folder (default: newest).</summary>
    private static int RestoreR9Profile(string? folderOrLatest)
    {
        var folder = RegistryRestore.ResolveFolder(folderOrLatest, null);
        if (folder == null)
        {
            Console.WriteLine("[Restore] No backup found (" + (folderOrLatest ?? "latest")
                + ") under " + string.Join(" or ", RegistryBackup.AllRoots));
            return ExitNotFound;
        }
        var manifest = RegistryBackup.LoadManifest(folder);
        // The log goes to the machine folder when any entry targets LocalMachine. A manifest that
        // fails to load gives null, which counts as false.
        var machine = manifest?.Entries.Any(e => e.Key?.Hive == PluginHive.LocalMachine) == true;
        var log = FileLog.Create("r9-restore", new ConsoleProgress(),
            machine ? FileLog.MachineFolder : null);
        var ok = RegistryRestore.Restore(folder, log).Success;
        Console.WriteLine("[Restore] Log: " + log.FilePath);
        return ok ? ExitOk : ExitFailed;
    }

    /// <summary>
    /// A flag matches anywhere in args, ignoring case, including where it appears as another flag's
    /// value.
    /// </summary>
    private static bool HasFlag(string[] args, string flag) =>
        Array.Exists(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));

    private static string? ValueAfter(string[] args, string flag)
    {
        var i = Array.FindIndex(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
        // A following token that starts with "--" is treated as the next flag, so ["--x", "--y"]
        // returns null for "--x".
        return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[i + 1] : null;
    }
}
