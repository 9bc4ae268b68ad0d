/*
 * Runs the unattended installer hooks, writing progress only to the console and to log files. Run
 * checks that Rhino is closed and that HKCU belongs to the launching user, then hands each
 * requested and detected version (8 and/or 9) to CleanRhino. CleanRhino first repairs migrated
 * plug-ins on 9 or later, then rediscovers Yak packages, plug-in folders and registry keys, backs
 * all of them up, and only then uninstalls, deletes folders and deletes keys in that order.
 * RunMachine applies the migrated plug-in fixer to HKLM for every detected install of 9 or later
 * and reports whether each one succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PridaRio.Engine;

/// <summary>
/// Headless clean for the /silent installer hook. Removes Norviren plug-ins from
/// every detected Rhino version the user opted into, without showing any UI.
/// </summary>
internal static class SilentCleaner
{
    /// <summary>
    /// The target list is built as 8 then 9, so when both flags are set Rhino 8 is cleaned first;
    /// each requested version that detection did not find is logged and skipped.
    /// </summary>
    public static void Run(bool cleanV8, bool cleanV9)
    {
        Console.WriteLine("[PridaRio] Silent install mode started");

        // Checked before detection, so nothing is scanned or removed while Rhino runs.
        if (RhinoProcessChecker.IsRhinoRunning())
        {
            Console.WriteLine("[PridaRio] Rhino is currently running — skipping clean to avoid conflicts");
            return;
        }

        // When HKCU is not the launching user's hive, the clean would land in the wrong hive.
        if (!Elevation.HkcuIsLaunchingUser)
        {
            Console.WriteLine($"[PridaRio] {PluginHives.CannotWriteReason(PluginHive.CurrentUser)} — skipping user clean");
            return;
        }

        var targetVersions = new List<int>();
        if (cleanV8) targetVersions.Add(8);
        if (cleanV9) targetVersions.Add(9);

        var detected = RhinoDetector.Detect();
        foreach (var ver in targetVersions)
        {
            // List.Find returns the first detected install with this major version, so only that
            // one is cleaned for each requested version.
            var rhino = detected.Find(r => r.Version == ver);
            if (rhino is null)
            {
                Console.WriteLine($"[PridaRio] Rhino {ver} not detected — skipping");
                continue;
            }

            Console.WriteLine($"[PridaRio] Cleaning Rhino {ver} at: {rhino.InstallPath}");
            CleanRhino(rhino);
        }

        Console.WriteLine("[PridaRio] Silent clean complete");
    }

    /// <summary>
    /// Silent machine-wide R9 repair for the Inno installer: fixes native plug-ins
    /// orphaned under HKLM. Returns false when any fix failed; a successful no-op
    /// returns true.
    /// </summary>
    public static bool RunMachine(bool cleanV9)
    {
        Console.WriteLine("[PridaRio] Silent machine-wide mode started");
        if (!cleanV9)
        {
            Console.WriteLine("[PridaRio] No Rhino 9 target — nothing to do");
            return true;
        }
        // The test is >= 9, so any later major version found by detection is repaired as well as
        // Rhino 9.
        var detected = RhinoDetector.Detect().FindAll(r => r.Version >= 9);
        if (detected.Count == 0)
        {
            Console.WriteLine("[PridaRio] Rhino 9 not detected — skipping");
            return true;
        }

        // A single log collects the results of every install and is written to the machine-wide
        // log folder.
        var log = FileLog.Create("r9-machine", new ConsoleProgress(), FileLog.MachineFolder);
        bool ok = true;
        foreach (var rhino in detected)
        {
            // &= always evaluates Run, so each install is still attempted after an earlier one
            // fails; with two installs where the first fails and the second succeeds, ok ends
            // false.
            try { ok &= MigratedPluginFixer.Run(rhino, false, log, null, PluginHive.LocalMachine).Success; }
            catch (Exception ex) { log.Report($"[PridaRio] [{rhino.Version}] Machine fix error: {ex.Message}"); ok = false; }
        }
        Console.WriteLine("[PridaRio] Machine fix log: " + log.FilePath);
        return ok;
    }

    /// <summary>
    /// Each removal stage has its own try, so a failed Yak stage still lets folders and keys go;
    /// inside a stage, an exception stops the items that remain.
    /// </summary>
    private static void CleanRhino(RhinoInstallInfo rhino)
    {
        var progress = new Progress<string>(msg => Console.WriteLine(msg));
        // Migrated plug-ins whose recovery backup failed stay installed — scan uses the
        // same snapshot-or-nothing rule as Remove
        var notBackedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The fix runs before the scan below, so the scan sees the registry as the fixer left it.
        if (rhino.Version >= 9)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Fixing plug-ins migrated from Rhino 7/8...");
            try
            {
                // Recorded to its own log file
                var fixLog = FileLog.Create("r9-profile", new ConsoleProgress());
                var r = MigratedPluginFixer.Run(rhino, false, fixLog, null, PluginHive.CurrentUser);
                // With no backup folder, every entry the fixer detected is kept out of the key
                // removal.
                if (r.BackupFolder is null)
                    r.Detected.ForEach(e => notBackedUp.Add(e.RegPath));
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Migration fix log: {fixLog.FilePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Migration fix error: {ex.Message}");
                // When the fixer throws, the detector lists the migrated entries again and all of
                // them are treated as not backed up.
                MigratedPluginDetector.Detect(rhino, PluginHive.CurrentUser).ForEach(e => notBackedUp.Add(e.RegPath));
            }
        }

        List<string> packageIds;
        List<string> pluginFolders;
        List<string> regKeys;
        try
        {
            // Rediscover at clean time
            packageIds = Task.Run(() => YakUninstaller.GetSmartPackageIdsAsync(rhino)).GetAwaiter().GetResult();
            pluginFolders = FilesCleaner.FindSmartPluginFolders(rhino);
            pluginFolders.AddRange(FilesCleaner.FindSmartPackageFolders(rhino));
            regKeys = RegistryCleaner.FindSmartPluginKeys(rhino);
            // The set compares case-insensitively, so a key is excluded even when the fixer
            // reported its path with different casing.
            regKeys.RemoveAll(notBackedUp.Contains);
        }
        catch (Exception ex)
        {
            // A scan failure returns before the backup, so nothing is removed.
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Scan error: {ex.Message} — nothing removed");
            return;
        }

        // Back up everything found before anything is removed, and remove nothing
        // without a backup on disk
        if (packageIds.Count + pluginFolders.Count + regKeys.Count > 0)
        {
            // Each Yak package id maps to its folder under PackagesFolder, and the sequence is
            // only enumerated when RegistryBackup.Create reads it; for example, two package ids
            // and no folders or keys give a total of 2, so a backup is still made.
            var backupPaths = packageIds
                .Select(id => new FileBackupRequest(Path.Combine(rhino.PackagesFolder, id), BackupFileReason.YakPackage))
                .Concat(pluginFolders.Select(f => new FileBackupRequest(f, BackupFileReason.PluginFolder)));
            var backupLog = FileLog.Create("profile-clean", new ConsoleProgress());
            // A null result means the backup failed; the method then returns, and packages,
            // folders and keys all stay.
            var backupFolder = RegistryBackup.Create(
                regKeys.Select(k => BackupKey.FromHkcuPath(k, "Norviren plug-in key")).ToList(),
                backupLog, null, backupPaths);
            if (backupFolder is null)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Backup failed — Yak packages, folders and keys kept. Log: {backupLog.FilePath}");
                return;
            }
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Backup: {backupFolder}");
        }

        // Yak uninstall package-by-package before deleting plug-in folders.
        Console.WriteLine($"[PridaRio] [{rhino.Version}] Uninstalling Yak packages...");
        try
        {
            foreach (var id in packageIds)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Yak uninstall: {id}");
                // The true/false result of the uninstall goes out through progress and is not
                // checked here; only exceptions reach the catch.
                Task.Run(() => YakUninstaller.UninstallAsync(id, rhino, progress)).GetAwaiter().GetResult();
            }
            if (packageIds.Count == 0)
                Console.WriteLine($"[PridaRio] [{rhino.Version}] No Yak packages found");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Yak error: {ex.Message}");
        }

        Console.WriteLine($"[PridaRio] [{rhino.Version}] Removing plugin folders...");
        try
        {
            foreach (var folder in pluginFolders)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Delete folder: {folder}");
                // Runs after the Yak uninstall, so any package folder yak did not remove is
                // deleted here.
                FilesCleaner.DeleteFolder(folder, progress);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Files error: {ex.Message}");
        }

        Console.WriteLine($"[PridaRio] [{rhino.Version}] Removing McNeel plugin registry keys...");
        try
        {
            foreach (var key in regKeys)
            {
                // The keys are paths relative to HKCU, which is why the log adds that prefix and
                // the backup used FromHkcuPath.
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Delete reg key: HKCU\\{key}");
                RegistryCleaner.DeleteKey(key, progress);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Registry error: {ex.Message}");
        }
    }
}
