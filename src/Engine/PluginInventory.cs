/*
 * Builds a snapshot of the Rhino plug-in registrations for one Rhino version by reading each GUID
 * subkey under the PlugIns key of the current-user hive and then the local-machine hive. Each
 * registration gets a category (McNeel, Norviren or third party), a source from where its file
 * lives, and a status (migrated, incompatible, orphan, missing or ok). Registrations whose file
 * lies in a Yak package folder are then grouped into package items, together with installed Yak
 * ids that have no registration. The package category is then pushed down onto its plug-ins.
 * PluginItem and YakPackageItem derive removability from category, source and whether the hive is
 * writable.
 */
using System.Text.RegularExpressions;

namespace PridaRio.Engine;

/// <summary>
/// Full inventory of installed plug-ins: every GUID under PlugIns (HKCU + HKLM), grouped where possible into Yak packages.
/// </summary>
sealed class PluginInventory
{
    public RhinoInstallInfo Rhino { get; }
    public List<PluginItem> Plugins { get; } = [];
    public List<YakPackageItem> Packages { get; } = [];

    private PluginInventory(RhinoInstallInfo rhino) => Rhino = rhino;

    /// <summary>
    /// Plug-ins for which GetSource captured no package id, because their file path matched neither
    /// package pattern.
    /// </summary>
    public IEnumerable<PluginItem> StandalonePlugins => Plugins.Where(p => p.YakPackage == null);

    /// <summary>
    /// The installed Yak ids are fetched before the synchronous registry scan; they set
    /// InstalledViaYak and add packages that have no registration.
    /// </summary>
    public static async Task<PluginInventory> ScanAsync(RhinoInstallInfo rhino)
    {
        var yakInstalled = await YakUninstaller.GetInstalledPackageIdsAsync(rhino);
        return Scan(rhino, yakInstalled);
    }

    /// <summary>
    /// Captures the major version and the folder after it, e.g. "...\packages\8.0\Foo\Foo.rhp"
    /// gives id Foo; the trailing backslash is required, so a file lying directly in the version
    /// folder does not match.
    /// </summary>
    private static readonly Regex UserPackage = new(@"\\packages\\(?<v>\d+)\.0\\(?<id>[^\\]+)\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tested before UserPackage in GetSource, so a path matching both is classed MachineYak.
    /// </summary>
    private static readonly Regex MachinePackage = new(@"\\McNeel\\Rhinoceros\\(?<v>\d+)\.0\\Packages\\(?<id>[^\\]+)\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static PluginInventory Scan(RhinoInstallInfo rhino, IReadOnlyCollection<string> yakInstalled)
    {
        var inv = new PluginInventory(rhino);
        var classifier = SmartPluginClassifier.FromRegistry();

        // Migration map: the Rhino 9 migrator copies the old PlugIns keys to the new Rhino version's key, the original untouched.
        var migrated = new Dictionary<string, MigratedPluginEntry>(StringComparer.OrdinalIgnoreCase);
        // Keys are "hive:guid" and compared case-insensitively, so the same GUID in both hives
        // stays separate; a repeated key keeps the last entry.
        if (rhino.Version >= 9)
        {
            foreach (var hive in new[] { PluginHive.CurrentUser, PluginHive.LocalMachine })
            {
                foreach (var entry in MigratedPluginDetector.Detect(rhino, hive))
                {
                    migrated[$"{hive}:{entry.Guid}"] = entry;
                }
            }
        }

        // HKCU is read first, so its items come first in Plugins; a GUID registered in both hives
        // yields two items.
        foreach (var hive in new[] { PluginHive.CurrentUser, PluginHive.LocalMachine })
        {
            using var root = PluginHives.OpenBase(hive);
            inv.ReadHive(root, hive, PluginHives.PlugInsKeyPath(hive, rhino.Version), classifier, migrated);
        }

        // Must run after both hives are read, because it groups the Plugins list and rewrites
        // plug-in categories.
        inv.BuildPackages(yakInstalled);
        return inv;
    }

    private void ReadHive(Microsoft.Win32.RegistryKey hive, PluginHive hiveKind, string baseKeyPath, SmartPluginClassifier classifier,
                          Dictionary<string, MigratedPluginEntry> migrated)
    {
        // A missing PlugIns key just adds no items for this hive.
        using var plugIns = hive.OpenSubKey(baseKeyPath);
        if (plugIns == null)
        {
            return;
        }

        foreach (var guid in plugIns.GetSubKeyNames())
        {
            using var sub = plugIns.OpenSubKey(guid);
            // A subkey that cannot be opened after enumeration is skipped instead of failing the
            // scan.
            if (sub == null)
            {
                continue;
            }

            // Absent or non-string values become empty strings, so the later checks never see
            // null.
            var name = sub.GetValue("Name") as string ?? string.Empty;
            var org = sub.GetValue("Organization") as string ?? string.Empty;
            var fileName = SmartPluginClassifier.ReadFileName(sub);
            var source = GetSource(fileName, out var package);

            // McNeel wins over the classifier: a McNeel organization or a file in the Rhino folder
            // is protected even if it would also match as Norviren.
            var category = org.Contains("McNeel", StringComparison.OrdinalIgnoreCase) || source == PluginSource.RhinoFolder
                ? PluginCategory.McNeel
                : classifier.IsSmart(guid, name, org, fileName, Rhino.Version) ? PluginCategory.Norviren : PluginCategory.ThirdParty;

            // Status depends on the category, so it is computed after the category.
            var status = GetStatus(guid, fileName, hiveKind, category, migrated, out var sourceVersion);

            // RegPath is built as PlugInsKeyPath plus "\" plus the GUID, the exact form
            // PluginKeyCleaner.IsPlugInKey expects before it allows a delete.
            Plugins.Add(new PluginItem
            {
                Guid = guid,
                Name = name,
                Vendor = org,
                FileName = fileName,
                Version = Rhino.Version,
                Hive = hiveKind,
                RegPath = baseKeyPath + "\\" + guid,
                Category = category,
                Source = source,
                Status = status,
                SourceVersion = sourceVersion,
                YakPackage = package,
            });
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins; package is set only for the two Yak sources.
    /// </summary>
    private PluginSource GetSource(string fileName, out string? package)
    {
        package = null;
        if (fileName.Length == 0)
        {
            return PluginSource.NoFile;
        }

        // A relative name counts as a Rhino folder file; GetStatus resolves it under
        // InstallPath\Plug-ins.
        if (!Path.IsPathRooted(fileName))
        {
            return PluginSource.RhinoFolder;
        }

        // Trimming and re-adding the separator forces a folder boundary: with install "C:\Rhino
        // 8", "C:\Rhino 80\x.rhp" does not match but "C:\Rhino 8\x.rhp" does.
        if (!string.IsNullOrWhiteSpace(Rhino.InstallPath)
            && fileName.StartsWith(Rhino.InstallPath.TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return PluginSource.RhinoFolder;
        }

        var m = MachinePackage.Match(fileName);
        if (m.Success)
        {
            package = m.Groups["id"].Value;
            return PluginSource.MachineYak;
        }

        m = UserPackage.Match(fileName);
        if (m.Success)
        {
            package = m.Groups["id"].Value;
            return PluginSource.Yak;
        }

        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles); // C:\Program Files\Common Files
        // The appended backslash keeps a sibling folder such as "McNeelTools" from matching.
        if (fileName.StartsWith(Path.Combine(common, "McNeel") + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return PluginSource.CommonFiles;
        }

        // Covers the per-user Plug-ins folder of any Rhino version.
        if (Regex.IsMatch(fileName, @"\\AppData\\Roaming\\McNeel\\Rhinoceros\\\d+\.0\\Plug-ins\\", RegexOptions.IgnoreCase))
        {
            return PluginSource.AppDataPlugIns;
        }

        return PluginSource.Other;
    }

    private PluginStatus GetStatus(string guid, string fileName, PluginHive hive, PluginCategory category,
                                   Dictionary<string, MigratedPluginEntry> migrated, out int sourceVersion)
    {
        sourceVersion = 0;
        // A detector entry wins: reason IncompatibleFramework gives Incompatible, any other reason
        // gives Migrated, and its source version is passed out.
        if (migrated.TryGetValue($"{hive}:{guid}", out var m))
        {
            sourceVersion = m.SourceVersion;
            return m.Reason == MigrationReason.IncompatibleFramework ? PluginStatus.Incompatible : PluginStatus.Migrated;
        }

        // Short-circuiting keeps sourceVersion at 0 below Rhino 9; otherwise a file under an older
        // version's folder marks the plug-in Migrated.
        if (Rhino.Version >= 9 && MigratedPluginDetector.TryGetOlderVersion(fileName, out sourceVersion))
        {
            return PluginStatus.Migrated;
        }

        // Only third-party builds are checked; McNeel and Norviren plug-ins are never flagged
        // Incompatible here.
        if (Rhino.Version >= 9 && category == PluginCategory.ThirdParty && MigratedPluginDetector.IsIncompatibleBuild(Rhino.Version, fileName))
        {
            return PluginStatus.Incompatible;
        }

        // Only reached after the migration checks, so a migrated entry with no file name reports
        // Migrated rather than Orphan.
        if (fileName.Length == 0)
        {
            return PluginStatus.Orphan;
        }

        // E.g. "Foo.rhp" with install path "C:\Rhino 8" is checked as "C:\Rhino
        // 8\Plug-ins\Foo.rhp".
        var path = Path.IsPathRooted(fileName) ? fileName : Path.Combine(Rhino.InstallPath, "Plug-ins", fileName);
        return File.Exists(path) ? PluginStatus.Ok : PluginStatus.FileMissing;
    }

    private void BuildPackages(IReadOnlyCollection<string> yakInstalled)
    {
        var installed = new HashSet<string>(yakInstalled, StringComparer.OrdinalIgnoreCase);
        var byId = new Dictionary<string, YakPackageItem>(StringComparer.OrdinalIgnoreCase);

        // Get-or-create, so authors are read once per id and MachineWide is fixed by the first
        // caller; a package whose first plug-in is user-scope stays not machine-wide.
        YakPackageItem Get(string id, bool machineWide) =>
            byId.TryGetValue(id, out var p) ? p : byId[id] = new YakPackageItem
            {
                Id = id,
                Version = Rhino.Version,
                Authors = ReadAuthors(id),
                InstalledViaYak = installed.Contains(id),
                MachineWide = machineWide,
            };

        foreach (var pl in Plugins.Where(p => p.YakPackage != null))
        {
            Get(pl.YakPackage!, pl.Source == PluginSource.MachineYak).Plugins.Add(pl);
        }

        // Runs after the registered plug-ins, so ids known only to yak get MachineWide false and
        // an empty plug-in list.
        foreach (var id in installed) // packages with no plug-in registration (command-only)
        {
            Get(id, false);
        }

        foreach (var pkg in byId.Values)
        {
            // McNeel beats Norviren, which beats ThirdParty; one McNeel plug-in makes the whole
            // package protected.
            pkg.Category = pkg.Plugins.Any(p => p.Category == PluginCategory.McNeel) || pkg.Authors.Contains("McNeel", StringComparison.OrdinalIgnoreCase)
                ? PluginCategory.McNeel
                : SmartPluginClassifier.IsSmartPackageName(pkg.Id) || pkg.Plugins.Any(p => p.Category == PluginCategory.Norviren)
                    ? PluginCategory.Norviren : PluginCategory.ThirdParty;

            // Overwrites each plug-in's category, e.g. a third-party plug-in in a package holding
            // a McNeel plug-in becomes McNeel and so protected; its status was already computed
            // with the old category.
            foreach (var p in pkg.Plugins)
            {
                p.Category = pkg.Category;
            }
        }

        // Packages are sorted by id, case-insensitively.
        Packages.AddRange(byId.Values.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Reads the authors from the user-scope package's manifest.yml.</summary>
    private string ReadAuthors(string id)
    {
        // IO and access errors yield empty authors; other exceptions propagate to the scan.
        try
        {
            // The user-scope packages folder is used even for machine-wide packages.
            var dir = Path.Combine(Rhino.PackagesFolder, id);
            if (!Directory.Exists(dir))
            {
                return string.Empty;
            }

            // Takes the first manifest.yml found at any depth below the package folder.
            var manifest = Directory.EnumerateFiles(dir, "manifest.yml", SearchOption.AllDirectories).FirstOrDefault();
            if (manifest == null)
            {
                return string.Empty;
            }

            var authors = new List<string>();
            var inAuthors = false;
            // A simple line scan rather than YAML parsing: "authors:", "- First", "- Second",
            // "url: x" gives "First, Second", while an inline "authors: [First]" gives empty.
            foreach (var line in File.ReadLines(manifest))
            {
                var t = line.Trim();
                if (t.StartsWith("authors:", StringComparison.OrdinalIgnoreCase))
                {
                    inAuthors = true;
                    continue;
                }

                if (!inAuthors)
                {
                    continue;
                }

                // The first line after the list that does not start with "- " ends the scan,
                // including a blank line.
                if (!t.StartsWith("- "))
                {
                    break;
                }

                authors.Add(t[2..].Trim());
            }

            return string.Join(", ", authors);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}

sealed class PluginItem
{
    /// <summary>Rhino version of the PlugIns registry key this plug-in lives under.</summary>
    public int Version { get; init; }

    /// <summary>Hive it was found in (HKCU or HKLM).</summary>
    public PluginHive Hive { get; init; }
    public string Guid { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Vendor { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string RegPath { get; init; } = string.Empty;
    /// <summary>
    /// Settable because BuildPackages replaces it with the package category.
    /// </summary>
    public PluginCategory Category { get; set; }
    public PluginSource Source { get; init; }
    public PluginStatus Status { get; init; }

    /// <summary>Rhino version this plug-in was migrated from (status Migrated only).</summary>
    public int SourceVersion { get; init; }

    /// <summary>Yak package this plug-in belongs to, if any.</summary>
    public string? YakPackage { get; init; }

    /// <summary>Machine-wide Yak plug-ins are never removable (admin rights needed to uninstall them).</summary>
    public bool Removable => IsUnprotected && PluginHives.CanWrite(Hive);

    /// <summary>McNeel plug-ins and machine-wide Yak plug-ins are protected.</summary>
    public bool IsUnprotected => Category != PluginCategory.McNeel && Source != PluginSource.MachineYak;

    /// <summary>
    /// Depends on IsUnprotected, not on CanWrite, so it can be true while Removable is false.
    /// </summary>
    public bool NeedsAdmin => IsUnprotected && Hive == PluginHive.LocalMachine && !Elevation.IsElevated;

    /// <summary>
    /// The doubled braces print literal braces around the GUID.
    /// </summary>
    public override string ToString() => $"{Name} {{{Guid}}} [{Category}/{Source}/{Status}] {FileName}";
}

sealed class YakPackageItem
{
    public string Id { get; init; } = string.Empty;
    public string Authors { get; init; } = string.Empty;
    public int Version { get; init; }
    /// <summary>
    /// Assigned by BuildPackages after the package is created.
    /// </summary>
    public PluginCategory Category { get; set; }
    public bool InstalledViaYak { get; init; }

    /// <summary>Installed for all users — needs admin rights to remove, so never selectable.</summary>
    public bool MachineWide { get; init; }

    /// <summary>Can individual user-scope plug-ins within this package be removed?</summary>
    public bool Removable => Category != PluginCategory.McNeel && !MachineWide && PluginHives.CanWrite(PluginHive.CurrentUser);

    /// <summary>
    /// Filled by BuildPackages; empty for packages known only from the yak list.
    /// </summary>
    public List<PluginItem> Plugins { get; } = [];

    public override string ToString() => $"[Yak] {Id} ({Plugins.Count} plug-in) [{Category}] {string.Join(", ", Plugins.Select(p => p.Name))}";
}
