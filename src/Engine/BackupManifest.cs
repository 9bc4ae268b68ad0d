/*
 * Describes a backup as plain data. The manifest carries the format version, who made the backup
 * and where, the captured registry keys and the copied files. Each entry ties a BackupKey to the
 * .reg file that holds its captured values. It may also carry migration metadata. The three
 * BackupKey factories build the same key shape from a migrated entry, from a detected plug-in
 * item, or straight from a path under HKCU.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PridaRio.Engine;

internal sealed class BackupManifest
{
    /// <summary>v4 adds <see cref="BackupManifestEntry.Plugin"/> metadata.</summary>
    public const int CurrentFormatVersion = 4;

    /// <summary>
    /// A manifest built in code gets CurrentFormatVersion, which is 4. One whose FormatVersion is
    /// assigned keeps the assigned number.
    /// </summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;
    public string ToolVersion { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
    public string MachineName { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public List<BackupManifestEntry> Entries { get; init; } = new();
    public List<BackupFile> Files { get; init; } = new();
}

/// <summary>One registry key as captured, restorable later.</summary>
internal sealed class BackupManifestEntry
{
    /// <summary>
    /// The null! initializer only silences the compiler, so an entry with no key assigned holds
    /// null. The restore path tests e.Key?.Hive for that reason.
    /// </summary>
    public BackupKey Key { get; set; } = null!;
    /// <summary>Relative path inside the backup folder, e.g. "9.0_{guid}.reg".</summary>
    public string RegFile { get; init; } = string.Empty;
    /// <summary>
    /// Full V9 metadata for entries backed up as part of a Rhino-8 migration.
    /// Null for plain V9 cleanup backups.
    /// </summary>
    public MigratedPluginEntry? Plugin { get; init; }
}

internal sealed class BackupKey
{
    public string Guid { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public int Version { get; init; }
    public PluginHive Hive { get; init; }
    public string RegPath { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// Version takes the target version, while the note keeps the source version and the reason.
    /// </summary>
    public static BackupKey From(MigratedPluginEntry e) => new()
    {
        Guid     = e.Guid,
        Name     = e.Name,
        FileName = e.FileName,
        Version  = e.TargetVersion,
        Hive     = e.Hive,
        RegPath  = e.RegPath,
        Note     = $"Migrated from Rhino {e.SourceVersion} ({e.Reason})",
    };

    /// <summary>
    /// When YakPackage is non-null, the note is that prefix plus the package name. Otherwise it is
    /// the category and status joined by a space.
    /// </summary>
    public static BackupKey From(PluginItem p) => new()
    {
        Guid     = p.Guid,
        Name     = p.Name,
        FileName = p.FileName,
        Version  = p.Version,
        Hive     = p.Hive,
        RegPath  = p.RegPath,
        Note     = p.YakPackage != null ? "Yak " + p.YakPackage : $"{p.Category} {p.Status}",
    };

    /// <summary>Key captured from an HKCU registry path.</summary>
    public static BackupKey FromHkcuPath(string regPath, string note)
    {
        // Takes the text after the last backslash, so "A\B\{x}" gives "{x}". With no backslash,
        // LastIndexOf returns -1, the start becomes 0, and the whole path is used.
        var guid = regPath[(regPath.LastIndexOf('\\') + 1)..];
        // Reads the major version from the path segment before "\Plug-Ins\". For example,
        // "...\8.0\Plug-Ins\..." yields 8, and a path with no match yields version 0.
        var m = System.Text.RegularExpressions.Regex.Match(
            regPath, @"\\Rhinoceros\\(\d+)\.0\\Plug-Ins\\",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var ver = m.Success ? int.Parse(m.Groups[1].Value) : 0;

        // When the key is missing, both subkeys are null, so Name falls back to the GUID and
        // FileName to empty. Hive is CurrentUser whatever the path says.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath);
        using var pk = key?.OpenSubKey("PlugIn");
        return new BackupKey
        {
            Guid     = guid,
            Name     = key?.GetValue("Name") as string ?? guid,
            FileName = pk?.GetValue("FileName") as string ?? string.Empty,
            Version  = ver,
            Hive     = PluginHive.CurrentUser,
            RegPath  = regPath,
            Note     = note,
        };
    }

    /// <summary>Full restore path as shown in the restore list.</summary>
    public string DisplayPath => $@"{PluginHives.ShortName(Hive)}\{RegPath}";
}
