using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PridaRio.Engine;

// Detects plug-in version-registration keys of a target Rhino that belong to an older version:
//   <hive>\Software\McNeel\Rhinoceros\<target>.0\Plug-Ins\<GUID>
//
// Signals:
//   1. the FileName contains \Rhinoceros\<older>.0\ or \Rhino <older>.0\;
//   2. the same GUID is registered under an older version with the same or an empty FileName,
//      or the FileName points at a missing file;
//   3. from Rhino 9 on, the FileName is a .NET Framework rhp outside the target's packages.
internal static class MigratedPluginDetector
{
    // Older versions whose keys are compared with the target's.
    private static readonly int[] SourceVersions = [7, 8];

    /// <summary>
    /// Only majors 7 and 8 are recognised, which matches SourceVersions.
    /// </summary>
    private static readonly Regex OlderVersionPath = new(
        @"\\Rhinoceros\\(?<v>[78])\.0\\|\\Rhino (?<v>[78])\.0\\",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a folder such as "\8.1.23325\" and is case-sensitive.
    /// </summary>
    private static readonly Regex VersionFolder = new(
        @"\\(?<v>[78])\.\d+\.\d+(\.\d+)?\\",
        RegexOptions.CultureInvariant);

    public static List<MigratedPluginEntry> Detect(RhinoInstallInfo target, PluginHive hive = PluginHive.CurrentUser)
    {
        var found = new List<MigratedPluginEntry>();
        var targetPath = PluginHives.PlugInsKeyPath(hive, target.Version);
        // One classifier instance is built from the registry and reused for every GUID. It is
        // built before the key is opened: it opens and closes the same Plug-Ins keys.
        var classifier = SmartPluginClassifier.FromRegistry();
        using var hiveKey = PluginHives.OpenBase(hive);
        using var targetRoot = hiveKey.OpenSubKey(targetPath);
        if (targetRoot is null)
            return found;

        foreach (var guid in targetRoot.GetSubKeyNames())
        {
            using var key = targetRoot.OpenSubKey(guid);
            if (key is null)
                continue;
            if (!classifier.IsSmart(key, guid, target.Version))
                continue;

            var name = key.GetValue("Name") as string ?? string.Empty;
            var fileName = SmartPluginClassifier.ReadFileName(key);

            var reason = Classify(target.Version, hive, guid, fileName);
            if (reason is null)
                continue;

            found.Add(new MigratedPluginEntry
            {
                Guid = guid,
                Name = name,
                FileName = fileName,
                Hive = hive,
                RegPath = targetPath + "\\" + guid,
                TargetVersion = target.Version,
                SourceVersion = reason.Value.SourceVersion,
                Reason = reason.Value.Reason,
            });
        }
        return found;
    }

    private static (MigrationReason Reason, int SourceVersion)? Classify(
        int target, PluginHive hive, string guid, string fileName)
    {
        // A FileName naming an older version wins over every other signal.
        if (TryGetOlderVersion(fileName, out var olderVer) && olderVer < target)
            return (MigrationReason.FileNamePointsToOlderVersion, olderVer);

        var overwritten = 0;
        foreach (var v in SourceVersions)
        {
            // Only versions below the target are compared, so a Rhino 8 target looks at 7 alone.
            if (v >= target || !TryReadOlderFileName(hive, v, guid, out var oldFile))
                continue;
            // The last older version that has the GUID is remembered and later used as the source
            // when signal 3 applies.
            overwritten = v;
            // Same path or an empty FileName stays a leftover cleanup candidate; only a
            // different existing rhp keeps the registration.
            if (fileName.Length == 0 || string.Equals(fileName, oldFile, StringComparison.OrdinalIgnoreCase))
                return (MigrationReason.GuidMatchesOlderVersion, v);
            if (IsMissingFile(fileName))
                return (MigrationReason.GuidMatchesOlderVersionFileMissing, v);
        }

        // From Rhino 9 on, a .NET Framework plug-in outside the target's own packages folder.
        if (target >= 9 && IsIncompatibleBuild(target, fileName))
            return (MigrationReason.IncompatibleFramework, GuessSourceVersion(fileName, overwritten));

        return null;
    }

    internal static string PlugInsKeyPath(int version)
        => $@"Software\McNeel\Rhinoceros\{version}.0\Plug-Ins";

    // Older Rhino version named in the FileName path, if any.
    internal static bool TryGetOlderVersion(string fileName, out int version)
    {
        var match = OlderVersionPath.Match(fileName);
        version = match.Success ? int.Parse(match.Groups["v"].Value) : 0;
        return match.Success;
    }

    internal static bool IsIncompatibleBuild(int target, string fileName)
    {
        // A relative or empty FileName is never inspected.
        if (!Path.IsPathFullyQualified(fileName))
            return false;
        // The target's own package folders are current installs.
        if (fileName.Contains($"\\packages\\{target}.0\\", StringComparison.OrdinalIgnoreCase))
            return false;
        return RhpFrameworkInspector.Inspect(fileName) == RhpFramework.NetFramework;
    }

    // The older version that has the same GUID, else the major number of a version folder in
    // the path, else Rhino 8.
    private static int GuessSourceVersion(string fileName, int olderWithSameGuid)
    {
        if (olderWithSameGuid > 0)
            return olderWithSameGuid;

        var match = VersionFolder.Match(fileName);
        return match.Success ? int.Parse(match.Groups["v"].Value) : 8;
    }

    // A full path with no file behind it.
    private static bool IsMissingFile(string fileName)
        => Path.IsPathFullyQualified(fileName) && !File.Exists(fileName);

    // The FileName this GUID has under an older version: in the same hive, and for HKLM
    // also in HKCU.
    private static bool TryReadOlderFileName(PluginHive hive, int version, string guid, out string fileName)
    {
        // For HKLM the same hive is checked first, then HKCU.
        var scopes = hive == PluginHive.CurrentUser ? new[] { PluginHive.CurrentUser } : new[] { hive, PluginHive.CurrentUser };
        foreach (var scope in scopes)
        {
            using var root = PluginHives.OpenBase(scope);
            using var key = root.OpenSubKey(PluginHives.PlugInsKeyPath(scope, version) + "\\" + guid);
            if (key is null)
                continue;
            fileName = SmartPluginClassifier.ReadFileName(key);
            return true;
        }
        fileName = string.Empty;
        return false;
    }
}
