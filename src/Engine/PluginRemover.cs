namespace PridaRio.Engine;

sealed class PluginRemovalResult
{
    public List<string> BackupFolders { get; } = [];
    /// <summary>
    /// Several hives give several backup folders, joined one per line for display.
    /// </summary>
    public string? BackupFolder => BackupFolders.Count == 0 ? null : string.Join('\n', BackupFolders);
    public int KeysDeleted { get; set; }
    public int PackagesUninstalled { get; set; }
    public List<string> Refused { get; } = [];
    public List<string> Failed { get; } = [];
    public string? SkippedReason { get; set; }
    public bool Success => SkippedReason == null && Failed.Count == 0;
}

/// <summary>
/// Removes plug-ins: user-scope Yak packages via <c>yak rm</c>, everything else by deleting its <c>{GUID}</c> key under
/// <c>Software\McNeel\Rhinoceros\&lt;n&gt;.0\PlugIns</c> of its hive. Every delete is re-checked by <c>PluginKeyCleaner</c>
/// so a corrupted list can never touch anything outside a known PlugIns node.
/// </summary>
static class PluginRemover
{
    internal delegate Task<bool> YakUninstall(string packageId, RhinoInstallInfo rhino, IProgress<string>? progress);

    /// <summary>Machine-scope Yak packages need elevation, so they're never removable from this list.</summary>
    public static async Task<PluginRemovalResult> RemoveAsync(RhinoInstallInfo rhino, IReadOnlyCollection<PluginItem> plugins,
                                                              IReadOnlyCollection<YakPackageItem> packages, IProgress<string>? progress,
                                                              string? backupRoot = null, YakUninstall? yakUninstall = null)
    {
        yakUninstall ??= YakUninstaller.UninstallAsync;
        var result = new PluginRemovalResult();
        progress?.Report($"[Plugins] Rhino {rhino.Version}: {plugins.Count} plug-in(s), {packages.Count} package(s) selected");

        // Nothing is backed up or changed while Rhino runs, since it may hold or rewrite these
        // keys.
        if (RhinoProcessChecker.IsRhinoRunning())
        {
            progress?.Report("[Plugins] Rhino is running — skipped. Close Rhino and retry.");
            result.SkippedReason = "Rhino is running";
            return result;
        }

        // Expand packages into their removable plug-in entries; everything machine-wide or without a key of its own is refused.
        var yakTodo = new List<YakPackageItem>();
        foreach (var pkg in packages)
        {
            // A package selected for another Rhino version is refused even if otherwise removable.
            if (pkg.Removable && pkg.Version == rhino.Version)
            {
                yakTodo.Add(pkg);
            }
            else
            {
                Refuse(result, progress, $"[Yak] {pkg.Id} ({pkg.Category}{(pkg.MachineWide ? ", machine-wide" : "")})");
            }
        }

        var keys = new Dictionary<string, (PluginItem plugin, string? yakPkg)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in plugins)
        {
            if (!IsRemovableKey(p, rhino))
            {
                Refuse(result, progress, $"{p.Name} ({p.Category}, {p.Hive})");
                continue;
            }

            // Keyed by hive and path so a plug-in picked both alone and via its package is deleted
            // once; the package entry overwrites it.
            keys[$"{p.Hive}:{p.RegPath}"] = (p, null);
        }

        foreach (var pkg in yakTodo)
        {
            foreach (var p in pkg.Plugins.Where(p => IsRemovableKey(p, rhino)))
            {
                keys[$"{p.Hive}:{p.RegPath}"] = (p, pkg.Id);
            }
        }

        if (keys.Count == 0 && yakTodo.Count == 0)
        {
            progress?.Report("[Plugins] Nothing to remove.");
            return result;
        }

        // Back up before anything is touched (one per hive so a restore knows which base key to rebuild under),
        // and the package folder of anything removed via yak.
        var byHive = keys.Values.Select(k => k.plugin).GroupBy(p => p.Hive).ToDictionary(g => g.Key, g => g.Select(BackupKey.From).ToList());
        var pkgFiles = yakTodo.Where(p => p.InstalledViaYak)
            .Select(p => new FileBackupRequest(Path.Combine(rhino.PackagesFolder, p.Id), BackupFileReason.YakPackage)).ToList();
        // The package folders are backed up with the HKCU set, so that set must exist even when no
        // HKCU key is selected.
        if (pkgFiles.Count > 0 && !byHive.ContainsKey(PluginHive.CurrentUser))
        {
            byHive[PluginHive.CurrentUser] = [];
        }

        // Ordered by hive so backups are made in a fixed order; any failure aborts before a single
        // change.
        foreach (var (hive, hiveKeys) in byHive.OrderBy(h => h.Key))
        {
            var folder = RegistryBackup.Create(hiveKeys, progress, backupRoot, hive == PluginHive.CurrentUser ? pkgFiles : null, true);
            if (folder == null)
            {
                foreach (var existing in result.BackupFolders)
                {
                    // Earlier backups from this run are removed so a failed run leaves no partial
                    // backup behind.
                    try { Directory.Delete(existing, true); }
                    catch { }
                }

                result.BackupFolders.Clear();
                result.SkippedReason = "Backup failed";
                return result;
            }

            result.BackupFolders.Add(folder);
        }

        var failedPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pkg in yakTodo.Where(p => p.InstalledViaYak))
        {
            if (await yakUninstall(pkg.Id, rhino, progress))
            {
                result.PackagesUninstalled++;
            }
            else
            {
                failedPackages.Add(pkg.Id);
                result.Failed.Add("yak uninstall " + pkg.Id);
                progress?.Report("[Plugins] Yak uninstall failed: " + pkg.Id + " — its registry keys are kept.");
            }
        }

        foreach (var (plugin, yakPkg) in keys.Values)
        {
            // Keys of a package whose yak uninstall failed are kept, so registry and package
            // folder stay consistent.
            if (yakPkg != null && failedPackages.Contains(yakPkg))
            {
                continue;
            }

            // Packages not installed via yak are removed only by deleting their keys.
            if (PluginKeyCleaner.Delete(BackupKey.From(plugin), progress))
            {
                result.KeysDeleted++;
            }
            else
            {
                result.Failed.Add("delete key " + plugin.Name);
            }
        }

        progress?.Report($"[Plugins] Done: {result.KeysDeleted} key(s) deleted, {result.PackagesUninstalled} package(s) uninstalled, " +
            $"{result.Refused.Count} refused, {result.Failed.Count} failed." + (result.BackupFolder != null ? " Backup: " + result.BackupFolder : string.Empty));
        return result;
    }

    /// <summary>A plug-in's key is deleted only when it is removable, belongs to this Rhino version and is a valid PlugIns key.</summary>
    private static bool IsRemovableKey(PluginItem p, RhinoInstallInfo rhino) =>
        p.Removable && p.Version == rhino.Version && PluginKeyCleaner.IsPlugInKey(p.Hive, p.RegPath, p.Guid, p.Version);

    private static void Refuse(PluginRemovalResult result, IProgress<string>? progress, string what)
    {
        result.Refused.Add(what);
        progress?.Report("[Plugins] REFUSED (protected): " + what);
    }
}
