using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>
/// Deletes the stale <c>Software\Norviren.net</c> tree.
/// Run after backup/restore and key deletion — only when that tree existed at scan time.
/// </summary>
internal static class RegistryCleaner
{
    /// <summary>The HKCU root key of Norviren.net (licenses, settings).</summary>
    public const string NorvirenNetKey = @"Software\Norviren.net";

    /// <summary>HKCU path under <c>Software\McNeel\Rhinoceros\[version].0\Plug-Ins</c> that belongs to Norviren.net.</summary>
    public static List<string> FindSmartPluginKeys(RhinoInstallInfo rhino)
    {
        var found = new List<string>();
        // Only the HKCU plug-in list for this exact version is scanned; HKLM is not looked at
        // here.
        var subPath = MigratedPluginDetector.PlugInsKeyPath(rhino.Version);

        // The classifier is built once per scan and reused for every subkey; before the key is
        // opened, since it opens and closes the same Plug-Ins key.
        var classifier = SmartPluginClassifier.FromRegistry();
        using var plugins = Registry.CurrentUser.OpenSubKey(subPath);
        // A missing Plug-Ins key means no plug-ins, not an error.
        if (plugins == null) return found;

        foreach (string name in plugins.GetSubKeyNames())
        {
            using var pluginKey = plugins.OpenSubKey(name);
            if (pluginKey == null) continue;

            // Direct markers decide first; a GUID or name learned from an intact entry also
            // counts.
            if (classifier.IsSmart(pluginKey, name, rhino.Version))
                found.Add(subPath + "\\" + name);
        }

        return found;
    }

    /// <summary>
    /// Deletes an HKCU key tree; refused when HKCU cannot be written.
    /// </summary>
    public static void DeleteKey(string fullHkcuSubKeyPath, IProgress<string>? progress)
    {
        // Refusal is reported but not thrown, so callers carry on with the remaining keys.
        if (!PluginHives.CanWrite(PluginHive.CurrentUser))
        {
            progress?.Report($"[Reg] REFUSED ({PluginHives.CannotWriteReason(PluginHive.CurrentUser)}): HKCU\\{fullHkcuSubKeyPath}");
            return;
        }

        progress?.Report($"[Reg] Deleting HKCU\\{fullHkcuSubKeyPath}…");
        try
        {
            // An already missing key counts as success.
            Registry.CurrentUser.DeleteSubKeyTree(fullHkcuSubKeyPath, throwOnMissingSubKey: false);
            progress?.Report($"[Reg] Deleted: HKCU\\{fullHkcuSubKeyPath}");
        }
        catch (UnauthorizedAccessException ex)
        {
            progress?.Report($"[Reg] Access denied: HKCU\\{fullHkcuSubKeyPath} — {ex.Message}");
        }
        catch (Exception ex)
        {
            progress?.Report($"[Reg] Error: HKCU\\{fullHkcuSubKeyPath} — {ex.Message}");
        }
    }

    public static void DeleteNorvirenNetKey(IProgress<string>? progress)
        => DeleteKey(NorvirenNetKey, progress);
}
