/*
 * Outcome of one fix run: the detections, the backup location, the deletion count and any reason
 * it stopped.
 */
namespace PridaRio.Engine;

internal sealed class MigratedPluginFixResult
{
    public bool DryRun { get; init; }
    public List<MigratedPluginEntry> Detected { get; init; } = [];
    public string? BackupFolder { get; set; }
    public int Deleted { get; set; }
    public string? SkippedReason { get; set; }

    /// <summary>
    /// Success needs no skip, zero deletions in a dry run, and every detection deleted when
    /// applying.
    /// </summary>
    public bool Success =>
        SkippedReason == null &&
        (DryRun ? Deleted == 0 : Deleted == Detected.Count);
}
