using System.IO;

namespace PridaRio.Engine;

// Copy of a run's log output, written before the line is forwarded. The file keeps the
// record when whatever shows the forwarded lines is gone.
//
// By default it lands in %LOCALAPPDATA%\Smart3d.net\Cleaner\Logs.
internal sealed class FileLog : IProgress<string>
{
    // Machine-wide log folder.
    public static string MachineFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Norviren.net", "Cleaner", "Logs");

    private readonly object _lock = new();
    private readonly IProgress<string>? _forward;

    /// <summary>
    /// Construction goes through Create, so the folder and a timestamped file name are always set
    /// up first.
    /// </summary>
    private FileLog(string filePath, IProgress<string>? forward)
    {
        FilePath = filePath;
        _forward = forward;
    }

    public string FilePath { get; }

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Norviren.net", "Cleaner", "Logs");

    // prefix starts the file name; folder defaults to DefaultFolder.
    public static FileLog Create(string prefix, IProgress<string>? forward, string? folder = null)
    {
        folder ??= DefaultFolder;
        try { Directory.CreateDirectory(folder); }
        catch { /* best effort — Report tolerates a lost folder anyway */ }
        // The name has one-second resolution, so two logs with the same prefix started in the same
        // second share a file.
        return new FileLog(Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.log"), forward);
    }

    public void Report(string message)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            // The lock keeps concurrent reports from interleaving within the file.
            lock (_lock)
                File.AppendAllText(FilePath, line + Environment.NewLine);
        }
        catch
        {
            // Best effort: a lost file copy is not worth stopping the run.
        }
        // The line is forwarded even when the file write failed.
        _forward?.Report(message);
    }
}
