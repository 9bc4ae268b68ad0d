using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>
/// Decides whether a registered plug-in belongs to the Norviren suite.
///
/// An entry whose name, org and path no longer look like Norviren can still carry
/// a Norviren GUID, so we learn which GUIDs were Norviren from intact entries
/// (name/org/path still intact) and inherit that identity.
/// </summary>
internal sealed class SmartPluginClassifier
{
    private static readonly int[] Versions = { 7, 8, 9 };
    private static readonly Regex PackageSegment = new(
        @"\\packages\\\d+\.0\\(?<pkg>[^\\]+)\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly HashSet<string> _smartGuids = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _smartNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The cache maps each version to an index of GUID to plug-in folder path, filled on first use.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, string>> _plugInFolders = new();

    private SmartPluginClassifier() { }

    public static SmartPluginClassifier FromRegistry()
    {
        var c = new SmartPluginClassifier();
        // Only 7, 8 and 9 are scanned, so GUIDs learned from older profiles can mark carried-over
        // entries in newer ones.
        foreach (int v in Versions)
            using (var plugIns = Registry.CurrentUser.OpenSubKey(MigratedPluginDetector.PlugInsKeyPath(v)))
            {
                if (plugIns is null) continue;
                foreach (var sub in plugIns.GetSubKeyNames())
                using (var plugin = plugIns.OpenSubKey(sub))
                {
                    if (plugin is null) continue;
                    string name = plugin.GetValue("Name") as string ?? string.Empty;
                    string org = plugin.GetValue("Organization") as string ?? string.Empty;
                    string file = ReadFileName(plugin);
                    // Only entries that still show direct markers seed the learned GUIDs and
                    // names, so inheritance never spreads from an inherited match.
                    if (!c.IsSmartDirect(sub, name, org, file, v)) continue;
                    c._smartGuids.Add(sub);
                    // Names are stored without the S3D_ or RD_ prefix. "S3D_Foo" and "RD_Foo" both
                    // learn "Foo".
                    if (name.Length > 0) c._smartNames.Add(NormalizeName(name));
                }
            }
        return c;
    }

    /// <summary>Full check: name/org/path markers, then a GUID proved Norviren by any intact entry.</summary>
    public bool IsSmart(string guid, string name, string org, string fileName, int version)
    {
        if (IsSmartDirect(guid, name, org, fileName, version)) return true;
        // Name-only inheritance would wrongly claim a sibling that was never Norviren.
        // An org that is not Norviren proves the entry is not ours.
        if (org.Length > 0) return false;
        // Inheritance applies only when org is empty: either a GUID learned from an intact entry,
        // or a normalized name match.
        return _smartGuids.Contains(guid)
            || (name.Length > 0 && _smartNames.Contains(NormalizeName(name)));
    }

    public bool IsSmart(RegistryKey pluginKey, string guid, int version) =>
        IsSmart(guid, pluginKey.GetValue("Name") as string ?? string.Empty,
                pluginKey.GetValue("Organization") as string ?? string.Empty,
                ReadFileName(pluginKey), version);

    /// <summary>
    /// A null, empty or whitespace value never counts as a marker.
    /// </summary>
    public static bool IsSmartText(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && (value.StartsWith("S3D_", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("RD_", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Norviren", StringComparison.OrdinalIgnoreCase));

    public static bool IsSmartPackageName(string packageName) =>
        !string.IsNullOrWhiteSpace(packageName)
        && (packageName.StartsWith("S3D_", StringComparison.OrdinalIgnoreCase)
            || packageName.Contains("norviren", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A path alone does not prove Norviren — the file stem must carry the Norviren
    /// prefix (FilesCleaner.IsSmartPluginFile owns that rule), or the path must lie
    /// in a Norviren Yak package folder.
    /// </summary>
    public static bool IsSmartRhpPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        if (FilesCleaner.IsSmartPluginFile(Path.GetFileNameWithoutExtension(fileName))) return true;
        // Matches a segment such as "\packages\8.0\<pkg>\". The package name must be followed by a
        // further backslash, so a path ending at the package folder does not match.
        var m = PackageSegment.Match(fileName);
        return m.Success && IsSmartPackageName(m.Groups["pkg"].Value);
    }

    internal static string NormalizeName(string name)
    {
        foreach (var prefix in new[] { "S3D_", "RD_" })
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return name[prefix.Length..].Trim();
        return name.Trim();
    }

    internal static string ReadFileName(RegistryKey pluginKey)
    {
        using var location = pluginKey.OpenSubKey("PlugIn");
        return location?.GetValue("FileName") as string ?? string.Empty;
    }

    private bool IsSmartDirect(string guid, string name, string org, string fileName, int version)
    {
        if (IsSmartText(name) || IsSmartText(org) || IsSmartRhpPath(fileName)) return true;
        // A recorded FileName that shows no marker is final; the folder probe below runs only when
        // no FileName was saved.
        if (fileName.Length > 0) return false;
        // No FileName saved — check the plug-in folder's own .rhp files
        string? folder = FindPlugInFolder(version, guid);
        if (folder is null) return false;
        try
        {
            // Searches subfolders too. An unreadable or vanished folder counts as not Norviren
            // rather than throwing.
            foreach (var rhp in Directory.EnumerateFiles(folder, "*.rhp", SearchOption.AllDirectories))
                if (FilesCleaner.IsSmartPluginFile(Path.GetFileNameWithoutExtension(rhp))) return true;
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        return false;
    }

    private string? FindPlugInFolder(int version, string guid)
    {
        if (!_plugInFolders.TryGetValue(version, out var index))
        {
            // One folder listing per version, not one per entry
            index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only the PlugInsFolder path is used, so the install path is left empty.
            var root = new RhinoInstallInfo(version, string.Empty).PlugInsFolder;
            if (Directory.Exists(root))
                foreach (var dir in Directory.GetDirectories(root))
                {
                    string folderName = Path.GetFileName(dir);
                    int open = folderName.LastIndexOf('(');
                    // Folder names like "Name (guid)" index by the text inside the last pair of
                    // brackets. A later folder with the same GUID overwrites an earlier one.
                    if (open >= 0 && folderName.EndsWith(')'))
                        index[folderName[(open + 1)..^1]] = dir;
                }
            _plugInFolders[version] = index;
        }
        return index.TryGetValue(guid, out var folder) ? folder : null;
    }
}
