namespace PridaRio.Engine;

// Removes version-registration keys pointing at an older Rhino version so they do not
// load on a newer install. Each deletion goes through PluginKeyCleaner; the target-version
// check here is a second gate.
internal static class MigratedPluginCleaner
{
    /// <summary>
    /// Returns how many keys PluginKeyCleaner reports as deleted. Refused entries are logged and
    /// not counted.
    /// </summary>
    public static int Delete(IReadOnlyList<MigratedPluginEntry> entries, IProgress<string>? progress)
    {
        var deleted = 0;
        foreach (var entry in entries)
        {
            if (!IsSafeTarget(entry))
            {
                progress?.Report("[Clean] REFUSED (outside target profile): "
                    + PluginHives.ShortName(entry.Hive) + "\\" + entry.RegPath);
                continue;
            }
            if (PluginKeyCleaner.Delete(BackupKey.From(entry), progress))
                deleted++;
        }
        return deleted;
    }

    // Only Plug-ins keys of the target Rhino, coming from an older version.
    internal static bool IsSafeTarget(MigratedPluginEntry entry)
        => entry.TargetVersion > entry.SourceVersion
           && PluginKeyCleaner.IsPlugInKey(entry.Hive, entry.RegPath, entry.Guid, entry.TargetVersion);
}
