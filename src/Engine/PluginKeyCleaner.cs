namespace PridaRio.Engine;

/// <summary>
/// Removes plug-in registrations from <c>Software\McNeel\Rhinoceros\&lt;n&gt;.0\PlugIns</c> of a hive. A key is only deleted
/// when it is directly under the PlugIns node <em>of its hive</em> and validates as <c>{GUID}</c>, so a corrupted or
/// tampered key in a cleaning list can never remove anything not recorded as a plug-in.
/// </summary>
static class PluginKeyCleaner
{
    private const int MinVersion = 7;
    private const int MaxVersion = 9;

    /// <summary>
    /// True only for a direct child key GUID of a known PlugIns node of <paramref name="hive"/>, i.e.
    /// <c>{hive}\Software\McNeel\Rhinoceros\&lt;MinVersion..MaxVersion&gt;.0\PlugIns\{&lt;guid&gt;}</c>.
    /// </summary>
    public static bool IsPlugInKey(PluginHive hive, string regPath, string guid, int version)
    {
        // Versions outside 7..9 are refused outright, since no PlugIns path is trusted for them.
        if (version is < MinVersion or > MaxVersion)
        {
            return false;
        }

        // Rejecting backslashes stops a name like "{guid}\..." from aiming the delete at a deeper
        // or different key.
        if (string.IsNullOrWhiteSpace(guid) || guid.Contains('\\') || !Guid.TryParse(guid, out _))
        {
            return false;
        }

        var expected = PluginHives.PlugInsKeyPath(hive, version) + "\\" + guid;
        // Exact path match, not prefix: only the direct child of this hive's PlugIns node passes.
        return string.Equals(regPath, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Convenience overload assuming the HKCU PlugIns hive (kept for compatibility).</summary>
    public static bool IsPlugInKey(string regPath, string guid, int version) =>
        IsPlugInKey(PluginHive.CurrentUser, regPath, guid, version);

    public static bool IsPlugInKey(BackupKey key) => IsPlugInKey(key.Hive, key.RegPath, key.Guid, key.Version);

    public static bool Delete(BackupKey key, IProgress<string>? progress)
    {
        // Re-validated here even if the caller checked, because BackupKey may come from a stored
        // cleaning list.
        if (!IsPlugInKey(key))
        {
            progress?.Report("[Clean] REFUSED (not a plug-in key): " + key.DisplayPath);
            return false;
        }

        if (!PluginHives.CanWrite(key.Hive))
        {
            progress?.Report("[Clean] REFUSED (" + PluginHives.CannotWriteReason(key.Hive) + "): " + key.DisplayPath);
            return false;
        }

        try
        {
            using var root = PluginHives.OpenBase(key.Hive);
            // A key already gone still counts as deleted, so a repeated run does not report
            // failures.
            root.DeleteSubKeyTree(key.RegPath, throwOnMissingSubKey: false);
            progress?.Report("[Clean] Deleted: " + key.Name + " " + key.DisplayPath);
            return true;
        }
        catch (Exception ex)
        {
            progress?.Report("[Clean] Error: " + key.DisplayPath + " — " + ex.Message);
            return false;
        }
    }
}
