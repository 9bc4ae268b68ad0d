namespace PridaRio.Engine;

/// <summary>A file that will be changed/removed by a fix path.</summary>
internal readonly record struct FileBackupRequest(string Path, BackupFileReason Reason);

/// <summary>Restorable copy of one file that a fix will change/remove.</summary>
internal sealed class BackupFile
{
    public string OriginalPath { get; init; } = string.Empty;
    /// <summary>
    /// Relative to the backup folder, like BackupManifestEntry.RegFile.
    /// </summary>
    public string BackupRelPath { get; init; } = string.Empty;   // e.g. "files/000/S3D_Foo.rhp"
    public BackupFileKind Kind { get; init; }
    public BackupFileReason Reason { get; init; }
    public long Bytes { get; init; }
    /// <summary>
    /// Bytes and FileCount allow one entry to stand for a folder of several files.
    /// </summary>
    public int FileCount { get; init; }
}
