using Microsoft.Win32;

namespace PridaRio.Engine;

internal sealed class RegistryRestoreResult
{
    public string Folder { get; init; } = string.Empty;

    /// <summary>Registry keys imported back.</summary>
    public int Restored { get; set; }

    public int Failed { get; set; }

    /// <summary>Files/folders put back.</summary>
    public int FilesRestored { get; set; }

    public int FilesSkipped { get; set; }

    /// <summary>
    /// Where the current state of those same keys was copied before they were replaced.
    /// Restore deletes a key tree and then imports a file — without this, a mistaken
    /// restore would leave the user with no way back.
    /// </summary>
    public string? PreRestoreFolder { get; set; }

    /// <summary>Set when the restore could not run at all (Rhino open, bad manifest).</summary>
    public string? SkippedReason { get; set; }

    /// <summary>
    /// A skipped restore is never a success, even with Failed still at zero.
    /// </summary>
    public bool Success => SkippedReason is null && Failed == 0;
}

internal static class RegistryRestore
{
    public const string PreRestoreFolderName = "pre-restore";

    /// <summary>
    /// Resolve <paramref name="folderOrLatest"/> to a backup folder.
    /// <c>latest</c> means the newest folder under <paramref name="root"/>, or under
    /// every known root when <paramref name="root"/> is <see langword="null"/> — so a
    /// per-user restore still finds an elevated HKLM backup without being told where it
    /// is.
    /// </summary>
    public static string? ResolveFolder(string? folderOrLatest, string? root = null)
    {
        if (!string.IsNullOrWhiteSpace(folderOrLatest)
            && !string.Equals(folderOrLatest, "latest", StringComparison.OrdinalIgnoreCase))
        {
            // An explicit folder is accepted only if it holds a manifest; otherwise null, with no
            // fallback to latest.
            return File.Exists(Path.Combine(folderOrLatest, RegistryBackup.ManifestFileName))
                ? folderOrLatest
                : null;
        }

        // An explicit root limits the search to that root; null searches per-user first, then
        // machine.
        IReadOnlyList<string> roots = root is null ? RegistryBackup.AllRoots : [root];

        // Timestamped folder names sort chronologically; the pre-restore one sits inside
        // its parent and is not a restore point in its own right.
        return roots.Where(Directory.Exists)
                    .SelectMany(Directory.GetDirectories)
                    .Where(d => File.Exists(Path.Combine(d, RegistryBackup.ManifestFileName)))
                    .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                    .FirstOrDefault();
    }

    public static RegistryRestoreResult Restore(string folder, IProgress<string>? progress)
    {
        var result = new RegistryRestoreResult { Folder = folder };
        progress?.Report($"[Restore] From: {folder}");

        // Checked before anything else so nothing is written while Rhino holds the keys.
        if (RhinoProcessChecker.IsRhinoRunning())
        {
            progress?.Report("[Restore] Rhino is running — skipped. Close Rhino and retry.");
            result.SkippedReason = "Rhino is running";
            return result;
        }

        var manifest = RegistryBackup.LoadManifest(folder);
        if (manifest is null)
        {
            progress?.Report("[Restore] Missing or invalid manifest.json");
            result.SkippedReason = "Invalid manifest";
            return result;
        }

        var ready = new List<BackupManifestEntry>();
        // Refused entries are counted as failures, but the remaining entries are still restored.
        foreach (var entry in manifest.Entries)
        {
            var refusal = Validate(folder, entry);
            if (refusal is null)
            {
                ready.Add(entry);
                continue;
            }

            progress?.Report($"[Restore] REFUSED {entry.Key.Name} {{{entry.Key.Guid}}}: {refusal}");
            result.Failed++;
        }

        // Checkpoint the current state of the keys about to be replaced.
        var existingKeys = ready.Select(e => e.Key)
                       .Where(p => PluginHives.KeyExists(p.Hive, p.RegPath))
                       .ToList();
        // With no existing keys there is nothing to overwrite, so no checkpoint is made and
        // PreRestoreFolder stays null.
        if (existingKeys.Count > 0)
        {
            // The checkpoint sits inside this backup folder, one level down, so ResolveFolder
            // never picks it as a latest restore point.
            result.PreRestoreFolder = RegistryBackup.Create(
                existingKeys, progress, Path.Combine(folder, PreRestoreFolderName), files: null,
                includeRhp: false); // checkpoint the affected keys only

            // Point of no return: without this checkpoint the user gets nothing back.
            if (result.PreRestoreFolder is null)
            {
                // Leaving here means no key has been deleted yet.
                result.SkippedReason = "Pre-restore backup failed";
                return result;
            }
        }

        foreach (var entry in ready)
        {
            var key = entry.Key;
            try
            {
                using (var parent = PluginHives.OpenBase(key.Hive))
                {
                    // Clear the way for `reg import`, which merges rather than
                    // replaces — without this, leftover values would survive.
                    parent.DeleteSubKeyTree(key.RegPath, throwOnMissingSubKey: false);
                }
            }
            catch (Exception ex)
            {
                progress?.Report($"[Restore] Cannot replace {key.DisplayPath} — {ex.Message}");
                result.Failed++;
                // A key that could not be deleted is not imported, so the merge never runs over
                // stale values.
                continue;
            }

            // The view arguments must match the ones used at export, or the import lands in a
            // different registry view.
            var (code, output) = RegExe.Run(["import", Path.Combine(folder, entry.RegFile), .. PluginHives.ViewArgs(key.Hive)]);
            if (code == 0)
            {
                progress?.Report($"[Restore] Restored: {key.Name} {key.DisplayPath}");
                result.Restored++;
            }
            else
            {
                progress?.Report($"[Restore] Import failed {entry.RegFile} (exit {code}) {output}");
                result.Failed++;
            }
        }

        // Only files that pass validation against this backup's keys are restored.
        var keys = manifest.Entries.Select(e => e.Key).ToList();
        foreach (var file in manifest.Files)
        {
            var refusal = FileBackup.Validate(folder, file, keys);
            if (refusal is not null)
            {
                progress?.Report($"[Restore] REFUSED {file.OriginalPath}: {refusal}");
                result.Failed++;
                continue;
            }

            switch (FileBackup.Restore(folder, file, progress))
            {
                case FileRestoreOutcome.Restored: result.FilesRestored++; break;
                case FileRestoreOutcome.Skipped:  result.FilesSkipped++;  break;
                default:                          result.Failed++;        break;
            }
        }

        progress?.Report($"[Restore] Restored {result.Restored} key(s), {result.FilesRestored} file/folder(s)" +
            $" ({result.FilesSkipped} already present), failed {result.Failed}." +
            (result.PreRestoreFolder is null ? string.Empty : $" Undo backup: {result.PreRestoreFolder}"));

        return result;
    }

    /// <summary>
    /// Refuse any manifest entry that wasn't migration junk or the Norviren.net root key the
    /// cleaner removed. This guards the tool against a hand-edited manifest — including one whose
    /// <c>.reg</c> tries to write outside the key.
    /// </summary>
    private static string? Validate(string folder, BackupManifestEntry entry)
    {
        var key = entry.Key;
        var rootKey = key.Hive == PluginHive.CurrentUser
                   && key.RegPath.Equals(RegistryCleaner.NorvirenNetKey, StringComparison.OrdinalIgnoreCase);
        if (!(PluginKeyCleaner.IsPlugInKey(key) || rootKey)
            || (entry.Plugin is not null && !MigratedPluginCleaner.IsSafeTarget(entry.Plugin)))
        {
            return $"key outside target profile ({key.DisplayPath})";
        }

        if (!PluginHives.CanWrite(key.Hive))
        {
            return PluginHives.CannotWriteReason(key.Hive);
        }

        // Only a bare file name is allowed, so a RegFile holding a path cannot point outside the
        // backup folder.
        if (string.IsNullOrWhiteSpace(entry.RegFile) || Path.GetFileName(entry.RegFile) != entry.RegFile)
        {
            return $"invalid file name '{entry.RegFile}'";
        }

        var reg = Path.Combine(folder, entry.RegFile);
        if (!File.Exists(reg))
        {
            return $"{entry.RegFile} not found";
        }

        // What the file is allowed to write: its own key and the keys beneath it.
        var allowed      = $@"{PluginHives.RootName(key.Hive)}\{key.RegPath}";
        var keyPaths     = 0;

        // Only "[...]" header lines name keys; value lines are not checked.
        foreach (var line in File.ReadLines(reg))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith('['))
            {
                continue;
            }

            if (!trimmed.EndsWith(']'))
            {
                return $"malformed key line '{trimmed}'";
            }

            var path = trimmed[1..^1];
            // The added backslash stops a sibling like "...\Key2" from matching an allowed
            // "...\Key".
            var ours = path.Equals(allowed, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(allowed + "\\", StringComparison.OrdinalIgnoreCase);
            if (!ours)
            {
                return $"writes outside its key ('{path}')";
            }

            keyPaths++;
        }

        // A file with no key headers is refused, since importing it would restore nothing after
        // the key was deleted.
        return keyPaths == 0 ? $"{entry.RegFile} contains no keys" : null;
    }
}
