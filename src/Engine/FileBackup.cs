using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PridaRio.Engine;

// Copies the plug-in files and folders that a backup command is about to delete, next to
// the registry keys it removes. Restore puts them back where they were.
//
// Files are copied, never moved: if a later step fails the original install is untouched.
internal static class FileBackup
{
    public const string FilesFolderName = "files";

    // Above this total the copy is skipped instead of filling the disk.
    internal static long MaxTotalBytes { get; set; } = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Resolves each path, drops unreadable or vanished ones and returns the set with duplicates
    /// and nested entries removed. Example: "C:\P\A" and "C:\P\A\x.rhp" keep only the folder, since
    /// copying the folder already holds the file.
    /// </summary>
    public static List<FileBackupRequest> Normalize(
        IEnumerable<FileBackupRequest> requests, IProgress<string>? progress)
    {
        var kept = new List<FileBackupRequest>();
        foreach (var request in requests)
        {
            string path;
            // Trimming the trailing backslash makes "C:\P\A\" and "C:\P\A" group as the same path
            // below.
            try { path = Path.GetFullPath(request.Path).TrimEnd('\\'); }
            // The field comes out of backup.json: a name from a hand-edited or newer file may
            // not be a valid path at all, and it must not prevent the restore of the rest.
            catch (Exception e) when (e is ArgumentException or PathTooLongException or NotSupportedException)
            {
                progress?.Report($"[Backup] Invalid path skipped: {request.Path}");
                continue;
            }
            if (!Directory.Exists(path) && !File.Exists(path))
                continue; // nothing to save
            kept.Add(request with { Path = path });
        }

        // Drops duplicates and anything below an already-listed folder.
        var folders = kept
            .Where(r => Directory.Exists(r.Path))
            .Select(r => r.Path + Path.DirectorySeparatorChar)
            .ToList();
        // The trailing separator on both sides keeps "C:\P\AB" from counting as inside "C:\P\A". A
        // folder is not dropped for matching itself, only for lying below another listed folder.
        return kept
            .GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(r => !folders.Any(f =>
                (r.Path + Path.DirectorySeparatorChar).StartsWith(f, StringComparison.OrdinalIgnoreCase)
                && !f.Equals(r.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    // Copies everything into <backupFolder>\files\, filling `saved`. Returns false if any
    // copy fails or the total is too large.
    public static bool CopyAll(string backupFolder, IReadOnlyList<FileBackupRequest> requests,
        List<BackupFile> saved, IProgress<string>? progress)
    {
        // An empty request list succeeds without touching the backup folder, so no files subfolder
        // is created.
        if (requests.Count == 0)
            return true;

        try
        {
            // Every request is measured before anything is copied, so an oversized set fails
            // without leaving partial copies. With the default limit of 2 GiB, 2147483648 bytes
            // still passes and one byte more fails.
            var total = requests.Sum(r => Measure(r.Path).Bytes);
            if (total > MaxTotalBytes)
            {
                // Dividing by 1048576 shows whole MiB, rounded down.
                progress?.Report($"[Backup] Files too large ({total / 1048576} MB > {MaxTotalBytes / 1048576} MB)");
                return false;
            }

            for (var i = 0; i < requests.Count; i++)
            {
                var request = requests[i];
                var isFolder = Directory.Exists(request.Path);
                // The numbered subfolder keeps two plug-in folders with the same leaf apart.
                var relPath = Path.Combine(FilesFolderName, i.ToString("D3"), Path.GetFileName(request.Path));
                var dest = Path.Combine(backupFolder, relPath);

                if (isFolder)
                    CopyDirectory(request.Path, dest);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    CopyFile(request.Path, dest);
                }

                // Compare what was copied end to end. A partial copy would restore a broken
                // plug-in.
                var (sourceBytes, sourceFiles) = Measure(request.Path);
                var (destBytes, destFiles) = Measure(dest);
                if (destBytes != sourceBytes || destFiles != sourceFiles)
                {
                    progress?.Report($"[Backup] Copy mismatch {request.Path}");
                    return false;
                }

                // An entry is added only after its copy is checked, so `saved` lists only verified
                // copies even when a later request fails.
                saved.Add(new BackupFile
                {
                    Kind = isFolder ? BackupFileKind.Folder : BackupFileKind.File,
                    Reason = request.Reason,
                    OriginalPath = request.Path,
                    BackupRelPath = relPath,
                    Bytes = sourceBytes,
                    FileCount = sourceFiles,
                });
                progress?.Report($"[Backup] Saved {request.Reason} {request.Path} ({sourceFiles} file, {sourceBytes / 1024} KB)");
            }
            return true;
        }
        catch (Exception e)
        {
            progress?.Report("[Backup] File copy failed — " + e.Message);
            return false;
        }
    }

    // BackupRelPath is restore input: relative and still inside <backup>\files\.
    // OriginalPath is read from the file too: a folder must pass the same refusals as a
    // deletion, a file must be an .rhp that a key in this backup names as its FileName.
    // Otherwise a hand-edited backup could copy an arbitrary file over any machine path, no
    // further confirmation. Returns null when ok, the refusal otherwise.
    internal static string? Validate(string backupFolder, BackupFile entry,
        IEnumerable<BackupKey> keys)
    {
        if (string.IsNullOrWhiteSpace(entry.BackupRelPath) || Path.IsPathRooted(entry.BackupRelPath))
            return $"invalid backup path '{entry.BackupRelPath}'";
        // The trailing separator keeps a sibling folder such as "filesX" from passing the prefix
        // test.
        var filesRoot = Path.GetFullPath(Path.Combine(backupFolder, FilesFolderName)) + Path.DirectorySeparatorChar;
        // GetFullPath collapses "..", so "files\..\x" resolves outside filesRoot and is refused.
        var backup = Path.GetFullPath(Path.Combine(backupFolder, entry.BackupRelPath));
        if (!backup.StartsWith(filesRoot, StringComparison.OrdinalIgnoreCase))
            return $"backup path outside {FilesFolderName}\\ ('{entry.BackupRelPath}')";

        string target;
        try { target = Path.GetFullPath(entry.OriginalPath).TrimEnd('\\'); }
        catch (Exception e)
        {
            return "invalid target (" + e.Message + ")";
        }
        // Only an already absolute path survives resolving unchanged. Any relative form would be
        // resolved against the current directory.
        if (!target.Equals(entry.OriginalPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return "target not a full path ('" + entry.OriginalPath + "')"; // "C:file" is drive-relative

        // Targets under roaming AppData belong to the current user's profile, so the HKCU write
        // rule is applied to them as well.
        var needsAdmin = target.StartsWith(
            RhinoInstallInfo.RoamingAppData().TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        if (entry.Kind == BackupFileKind.Folder)
        {
            if (entry.Reason == BackupFileReason.Rhp)
                return "folder entry with reason Rhp";
            if (!Directory.Exists(backup))
                return $"{entry.BackupRelPath} not found";
            // Same refusals the fix command uses on deletion, checked before restoring too.
            var refusal = FilesCleaner.GetRefusal(target);
            if (refusal != null)
                return refusal;
        }
        else
        {
            if (entry.Reason != BackupFileReason.Rhp
                || !target.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase))
                return "only .rhp files are restorable";
            // Both sides are resolved before comparing, so differing forms of the same path still
            // match.
            if (!keys.Any(k => !string.IsNullOrEmpty(k.FileName) && SamePath(k.FileName, target)))
                return "not the FileName of a key in this backup";
            if (!File.Exists(backup))
                return $"{entry.BackupRelPath} not found";
        }

        // The refusal checks come first; the rights check decides only once the entry itself is
        // acceptable.
        return needsAdmin && !PluginHives.CanWrite(PluginHive.CurrentUser)
            ? PluginHives.CannotWriteReason(PluginHive.CurrentUser)
            : null;
    }

    // Skips a target that already exists instead of copying over it.
    public static FileRestoreOutcome Restore(string backupFolder, BackupFile entry, IProgress<string>? progress)
    {
        var src = Path.Combine(backupFolder, entry.BackupRelPath);
        var dest = entry.OriginalPath.TrimEnd('\\');

        // An existing target is never overwritten, including one that an earlier partial restore
        // left behind.
        if (Directory.Exists(dest) || File.Exists(dest))
        {
            progress?.Report("[Restore] Already present, kept as is: " + dest);
            return FileRestoreOutcome.Skipped;
        }

        try
        {
            if (entry.Kind == BackupFileKind.Folder)
                CopyDirectory(src, dest);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                CopyFile(src, dest);
            }
            progress?.Report($"[Restore] Restored {entry.Reason}: {dest}");
            return FileRestoreOutcome.Restored;
        }
        catch (Exception e)
        {
            progress?.Report("[Restore] Cannot restore " + dest + " — " + e.Message);
            // A half-copied file left at the target would make the next restore skip it.
            try
            {
                if (entry.Kind == BackupFileKind.Folder && Directory.Exists(dest))
                    Directory.Delete(dest, true);
                else if (entry.Kind == BackupFileKind.File && File.Exists(dest))
                    File.Delete(dest);
            }
            catch { /* best effort */ }
            return FileRestoreOutcome.Failed;
        }
    }

    /// <summary>
    /// Returns (0, 0) for a path that does not exist. A folder counts every file at any depth, so
    /// empty subfolders add nothing.
    /// </summary>
    internal static (long Bytes, int Files) Measure(string path)
    {
        if (File.Exists(path))
            return (new FileInfo(path).Length, 1);
        if (!Directory.Exists(path))
            return (0, 0);
        long bytes = 0;
        var files = 0;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            bytes += new FileInfo(file).Length;
            files++;
        }
        return (bytes, files);
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void CopyDirectory(string source, string dest)
    {
        // Every subfolder is created first so that empty ones are copied too.
        Directory.CreateDirectory(dest);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dest, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            CopyFile(file, Path.Combine(dest, Path.GetRelativePath(source, file)));
    }

    // Copies without overwriting and keeps the original creation time.
    private static void CopyFile(string source, string dest)
    {
        // Passing false makes the copy throw on an existing destination instead of overwriting it.
        File.Copy(source, dest, false);
        File.SetCreationTimeUtc(dest, File.GetCreationTimeUtc(source));
    }
}
