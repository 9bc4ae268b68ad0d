/*
 * Finds the install's plug-in folders that hold a matching .rhp at top level, and package folders
 * whose leaf name SmartPluginClassifier accepts, then deletes folders one at a time. Every
 * deletion first passes GetRefusal, which FileBackup.Validate also calls before a restore.
 * GetRefusal only allows direct children of the version 7, 8 or 9 Plug-ins or packages folders
 * under roaming app data. It also refuses a Plug-ins folder whose trailing "(GUID)" is registered
 * with a matching Organization value. Access and IO failures during deletion are reported through
 * progress, not thrown.
 */
using System.IO;

namespace PridaRio.Engine;

internal static class FilesCleaner
{
    public static List<string> FindSmartPluginFolders(RhinoInstallInfo rhino)
    {
        var folders = new List<string>();
        // A missing Plug-ins folder yields an empty list, not an exception.
        if (!Directory.Exists(rhino.PlugInsFolder))
            return folders;

        foreach (var folder in Directory.GetDirectories(rhino.PlugInsFolder))
        {
            // An unreadable folder is skipped.
            try
            {
                // Only .rhp files directly inside each folder are checked, not subfolders.
                var files = Directory.GetFiles(folder, "*.rhp", SearchOption.TopDirectoryOnly);
                foreach (var rhp in files)
                {
                    var name = Path.GetFileNameWithoutExtension(rhp);
                    if (IsSmartPluginFile(name))
                    {
                        // The break adds each folder at most once, even when several of its .rhp
                        // files match.
                        folders.Add(folder);
                        break;
                    }
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        return folders;
    }

    public static bool IsSmartPluginFile(string rhpFilename)
    {
        // Prefix "S3D_" or "RD_", or "norviren" anywhere in the name.
        if (string.IsNullOrWhiteSpace(rhpFilename))
            return false;

        // Names are compared without case, so "s3d_Tools" matches, but "MyRD_x" does not, because
        // "RD_" must be a prefix.
        return rhpFilename.StartsWith("S3D_", StringComparison.OrdinalIgnoreCase)
               || rhpFilename.StartsWith("RD_", StringComparison.OrdinalIgnoreCase)
               || rhpFilename.Contains("norviren", StringComparison.OrdinalIgnoreCase);
    }

    public static List<string> FindSmartPackageFolders(RhinoInstallInfo rhino)
    {
        var folders = new List<string>();
        if (!Directory.Exists(rhino.PackagesFolder))
            return folders;

        foreach (var folder in Directory.GetDirectories(rhino.PackagesFolder))
        {
            // GetFileName on a folder path returns its leaf name, which is what the classifier
            // judges.
            if (SmartPluginClassifier.IsSmartPackageName(Path.GetFileName(folder)))
                folders.Add(folder);
        }

        return folders;
    }

    // Deletes a plug-in or package folder unless GetRefusal rejects it.
    public static void DeleteFolder(string folderPath, IProgress<string>? progress)
    {
        // The refusal is checked before anything is touched, so a refused path is left entirely in
        // place.
        var refusal = GetRefusal(folderPath);
        if (refusal != null)
        {
            progress?.Report("[Files] REFUSED " + folderPath + " — " + refusal);
            return;
        }

        progress?.Report("[Files] Deleting " + folderPath + "…");
        try
        {
            // The delete is recursive; exceptions other than the two caught below reach the
            // caller.
            Directory.Delete(folderPath, true);
            progress?.Report("[Files] Deleted: " + folderPath);
        }
        catch (UnauthorizedAccessException e)
        {
            progress?.Report("[Files] Access denied: " + folderPath + " — " + e.Message);
        }
        catch (IOException e)
        {
            progress?.Report("[Files] IO error: " + folderPath + " — " + e.Message);
        }
    }

    // Why this path is off-limits, or null if it may be deleted. Two protections:
    //   1. the path must be a direct child of a Rhino major version's Plug-ins folder or
    //      packages folder (no parent/child traversal, no arbitrary path);
    //   2. a Plug-ins folder whose name ends in "(<GUID>)" of a McNeel plug-in is refused.
    internal static string? GetRefusal(string folderPath)
    {
        string full;
        try
        {
            // Trimming matters for the parent test: with "...\Plug-ins\X\", GetDirectoryName would
            // return "...\Plug-ins\X" instead of "...\Plug-ins".
            full = Path.GetFullPath(folderPath).TrimEnd('\\');
        }
        catch (Exception e)
        {
            return "invalid path (" + e.Message + ")";
        }
        // A drive root has no parent; the empty string then matches no allowed folder.
        var parent = Path.GetDirectoryName(full) ?? string.Empty;

        var rhinoAppData = Path.Combine(RhinoInstallInfo.RoamingAppData(), "McNeel", "Rhinoceros");
        var inPlugins = false;
        var inPackages = false;
        // Only exact parent matches count, so a grandchild such as "Plug-ins\X\Y", or the Plug-ins
        // folder itself, is refused.
        foreach (var v in new[] { 7, 8, 9 })
        {
            inPlugins |= parent.Equals(Path.Combine(rhinoAppData, $"{v}.0", "Plug-ins"), StringComparison.OrdinalIgnoreCase);
            inPackages |= parent.Equals(Path.Combine(rhinoAppData, "packages", $"{v}.0"), StringComparison.OrdinalIgnoreCase);
        }
        if (!inPlugins && !inPackages)
            return "outside Rhino Plug-ins/packages folders";

        if (inPlugins)
        {
            var leaf = Path.GetFileName(full);
            var open = leaf.LastIndexOf('(');
            // For the leaf "Tool (abc)", the range drops the '(' and the final ')' and passes
            // "abc". Package folders skip this test.
            if (open >= 0 && leaf.EndsWith(')') && IsMcNeelGuid(leaf[(open + 1)..^1]))
                return "McNeel plug-in folder (settings are preserved)";
        }
        return null;
    }

    // True if a Rhino Plug-ins key for this GUID names McNeel as its organization.
    private static bool IsMcNeelGuid(string guid)
    {
        // HKLM is read through its 64-bit view; HKCU is read through Registry.CurrentUser.
        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        foreach (var v in new[] { 7, 8, 9 })
        {
            (Microsoft.Win32.RegistryKey Hive, string Path)[] sources =
            {
                (Microsoft.Win32.Registry.CurrentUser, $"{MigratedPluginDetector.PlugInsKeyPath(v)}\\{guid}"),
                (hklm, $"{PluginHives.PlugInsKeyPath(PluginHive.LocalMachine, v)}\\{guid}"),
            };
            foreach (var (hive, path) in sources)
            {
                using var key = hive.OpenSubKey(path);
                // A missing key or a non-string Organization value gives null, which counts as no
                // match.
                if ((key?.GetValue("Organization") as string)?.Contains("McNeel", StringComparison.OrdinalIgnoreCase) == true)
                    return true;
            }
        }
        return false;
    }
}
