/*
 * Runs detection for one hive and one target version, then, when applying, backs up the found keys
 * and deletes them. A dry run only reports what was found. Applying first requires a writable hive
 * and no running Rhino, and a key is deleted only after RegistryBackup.Create returns a folder.
 * SkippedReason records why nothing changed.
 */
namespace PridaRio.Engine;

internal static class MigratedPluginFixer
{
    public static MigratedPluginFixResult Run(
        RhinoInstallInfo target, bool dryRun,
        IProgress<string>? progress, string? backupRoot = null,
        PluginHive hive = PluginHive.CurrentUser)
    {
        var shortName = PluginHives.ShortName(hive);
        progress?.Report($"[Fix] Rhino {target.Version} {shortName} — {(dryRun ? "DRY RUN (no changes)" : "apply")}");

        // These checks apply only to an apply run; a dry run still reads and reports.
        if (!dryRun && !PluginHives.CanWrite(hive))
        {
            var reason = PluginHives.CannotWriteReason(hive);
            // A skipped report would read as a clean device, so say why.
            progress?.Report($"[Fix] {shortName}: {reason} — skipped.");
            return new MigratedPluginFixResult { DryRun = dryRun, SkippedReason = reason };
        }

        // When both conditions hold, the write check comes first and its reason is the one
        // reported.
        if (!dryRun && RhinoProcessChecker.IsRhinoRunning())
        {
            progress?.Report("[Fix] Rhino is running — skipped. Close Rhino and retry.");
            return new MigratedPluginFixResult { DryRun = dryRun, SkippedReason = "Rhino is running" };
        }

        var result = new MigratedPluginFixResult
        {
            DryRun = dryRun,
            Detected = MigratedPluginDetector.Detect(target, hive),
        };
        progress?.Report($"[Fix] {result.Detected.Count} migrated/incompatible plug-in registration(s) found in {shortName}");
        foreach (var d in result.Detected)
            progress?.Report($"[Detect] {d.Name} {{{d.Guid}}} {shortName} from Rhino {d.SourceVersion} [{d.Reason}] FileName={d.FileName}");

        // No backup is made when nothing is found; a dry run returns with Deleted 0, which counts
        // as success.
        if (result.Detected.Count == 0 || dryRun)
            return result;

        // Create backup first
        result.BackupFolder = RegistryBackup.Create(result.Detected, progress, backupRoot);
        // Without a backup nothing is deleted, and the set SkippedReason makes Success false.
        if (result.BackupFolder == null)
        {
            result.SkippedReason = "Backup failed";
            return result;
        }

        // Delete
        result.Deleted = MigratedPluginCleaner.Delete(result.Detected, progress);
        progress?.Report($"[Fix] Deleted {result.Deleted}/{result.Detected.Count}. Backup: {result.BackupFolder}");
        return result;
    }
}
