using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PridaRio.Engine;

/// <summary>
/// Before the cleaner touches anything, this writes a full
/// undo point: one <c>.reg</c> per plug-in key plus a <c>manifest.json</c>, all
/// in a timestamped folder. The manifest
/// is what <see cref="RegistryRestore"/> reads back.
/// </summary>
internal static class RegistryBackup
{
    public const string ManifestFileName = "manifest.json";

    /// <summary>
    /// <c>%LocalAppData%\Smart3d.net\Cleaner\Backups</c>.
    /// </summary>
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norviren.net", "Cleaner", "Backups");

    /// <summary>Where HKLM backups go — machine-wide, so only reachable elevated.</summary>
    public static string MachineRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norviren.net", "Cleaner", "Backups");

    /// <summary>Both roots, for readers. Per-user first so a no-arg restore prefers your own.</summary>
    public static IReadOnlyList<string> AllRoots => [DefaultRoot, MachineRoot];

    /// <summary>HKLM plug-ins are machine-wide, so their backups read the same way.</summary>
    public static string RootFor(IEnumerable<BackupKey> keys) =>
        keys.Any(k => k.Hive == PluginHive.LocalMachine) ? MachineRoot : DefaultRoot;

    /// <summary>
    /// The legacy entry point (migration entries + matching .rhp).
    /// </summary>
    public static string? Create(IReadOnlyList<MigratedPluginEntry> entries, IProgress<string> progress, string? root = null) =>
        Create(
            entries.Select(BackupKey.From).ToList(),
            progress, root,
            files: null);

    /// <summary>
    /// Back up <paramref name="keys"/> — key values plus their files; a backup holding an
    /// HKLM key lands in the machine root.
    /// <para>
    /// <paramref name="includeRhp"/> controls whether the keys' .rhp files join
    /// <paramref name="files"/>.
    /// </para>
    /// </summary>
    public static string? Create(
        IReadOnlyList<BackupKey> keys, IProgress<string> progress,
        string? root = null, IEnumerable<FileBackupRequest>? files = null,
        bool includeRhp = true)
    {
        // Caller-supplied file requests come first; the .rhp requests derived from the keys are
        // appended after them.
        var requests = new List<FileBackupRequest>(files ?? []);
        if (includeRhp)
        {
            // Only rooted .rhp paths are backed up; a bare file name has no location that could be
            // copied or later checked.
            requests.AddRange(
                keys.Where(k => k.FileName.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase)
                                && Path.IsPathRooted(k.FileName))
                    .Select(k => new FileBackupRequest(k.FileName, BackupFileReason.Rhp)));
        }

        // Requests are normalized before the folder exists, so a failure here leaves nothing on
        // disk.
        var normalized = FileBackup.Normalize(requests, progress);
        // An explicit root wins; otherwise a single HKLM key is enough to send the whole backup to
        // the machine root.
        var folder     = CreateBackupFolder(root ?? RootFor(keys));

        progress?.Report($"[Backup] Folder: {folder}");

        var manifest = new BackupManifest
        {
            ToolVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty,
            MachineName = Environment.MachineName,
            UserName    = Environment.UserName,
            CreatedUtc  = DateTime.UtcNow
        };

        foreach (var key in keys)
        {
            // The HKLM_ prefix keeps a machine key's file distinct from a per-user key with the
            // same version and GUID, e.g. "HKLM_8.0_{guid}.reg" next to "8.0_{guid}.reg".
            var regFile = (key.Hive == PluginHive.LocalMachine ? "HKLM_" : string.Empty)
                        + $"{key.Version}.0_{key.Guid}.reg";
            var exported = ExportKey(key, Path.Combine(folder, regFile), progress);
            // One failed export aborts the whole backup; a partial undo point is never kept.
            if (!exported) return Fail(folder, progress);

            manifest.Entries.Add(new BackupManifestEntry { Key = key, RegFile = regFile });
        }

        // Files are copied only after every key exported, and CopyAll fills manifest.Files as it
        // goes.
        if (!FileBackup.CopyAll(folder, normalized, manifest.Files, progress))
        {
            return Fail(folder, progress);
        }

        try
        {
            // The manifest is written last, so a folder holding manifest.json means every key and
            // file before it was saved; ResolveFolder relies on this.
            File.WriteAllText(Path.Combine(folder, ManifestFileName),
                              JsonSerializer.Serialize(manifest, JsonOptions));
        }
        catch (Exception ex)
        {
            progress?.Report($"[Backup] Cannot write manifest — {ex.Message}");
            return Fail(folder, progress);
        }

        progress?.Report($"[Backup] {manifest.Entries.Count} key(s), {manifest.Files.Count} file/folder(s) saved.");
        return folder;
    }

    public static BackupManifest? LoadManifest(string folder)
    {
        var path = Path.Combine(folder, ManifestFileName);
        if (!File.Exists(path)) return null;

        try
        {
            var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path), JsonOptions);
            // Manifests newer than the current format are rejected rather than read with fields
            // this code does not know.
            if (manifest is null || manifest.FormatVersion > BackupManifest.CurrentFormatVersion) return null;

            // A v1 manifest has no files list, and the restore engine would have nothing
            // to verify the file backup against.
            if (manifest.Entries is null || manifest.Files is null) return null;

            // v1 manifests carry a MigratedPluginEntry per key; lift them to BackupKey.
            foreach (var entry in manifest.Entries)
            {
                // A v1 entry has only Plugin; any entry left with no key fails the whole manifest,
                // not just that entry.
                entry.Key ??= entry.Plugin is null ? null : BackupKey.From(entry.Plugin);
                if (entry.Key is null) return null;
            }

            return manifest;
        }
        catch (JsonException)
        {
            // Only malformed JSON yields null here; an I/O error while reading still propagates to
            // the caller.
            return null;
        }
    }

    /// <summary>
    /// Always returns null so callers can write "return Fail(...)" as their failure result.
    /// </summary>
    private static string? Fail(string folder, IProgress<string>? progress)
    {
        progress?.Report("[Backup] FAILED — nothing will be modified.");
        try
        {
            // Never leave a half-written backup folder that looks like a real restore point.
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex)
        {
            progress?.Report($"[Backup] Cannot remove incomplete folder {folder} — {ex.Message}");
        }
        return null;
    }

    /// <summary>Second-resolution timestamp; adds -1, -2, … if that folder already exists.</summary>
    private static string CreateBackupFolder(string root)
    {
        // Local time to the second, e.g. "20240131-142507"; this fixed-width form sorts
        // chronologically as text.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var path = Path.Combine(root, stamp);
        // Two backups in the same second become "stamp", "stamp-1", "stamp-2" and so on.
        for (var n = 1; Directory.Exists(path); n++)
        {
            path = Path.Combine(root, $"{stamp}-{n}");
        }

        Directory.CreateDirectory(path);
        return path;
    }

    private static bool ExportKey(BackupKey key, string file, IProgress<string>? progress)
    {
        // `/y` overwrites without asking — file is always a freshly generated, unique
        // name, but belt and braces.
        var (code, output) = RegExe.Run(["export", key.DisplayPath, file, "/y", ..PluginHives.ViewArgs(key.Hive)]);
        // A zero exit code alone is not trusted; the .reg file must also exist.
        if (code != 0 || !File.Exists(file))
        {
            progress?.Report($"[Backup] Export failed {key.DisplayPath} (exit {code}) {output}");
            return false;
        }

        progress?.Report($"[Backup] Exported {key.DisplayPath}");
        return true;
    }

    /// <summary>
    /// Enums are stored by name, so reordering an enum does not change the meaning of saved
    /// manifests.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters    = { new JsonStringEnumConverter() }
    };
}
