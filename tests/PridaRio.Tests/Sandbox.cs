using System.Diagnostics;
using Microsoft.Win32;
using PridaRio.Engine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PridaRio.Tests;

/// <summary>
/// A test's own profile: the user folders (XDG_CONFIG_HOME, XDG_DATA_HOME) in a temp folder, and
/// the registry keys and machine folders it makes, all removed again. Mono's registry is shared
/// with the programs the test starts, so tests run one at a time.
/// </summary>
sealed class Sandbox : IDisposable
{
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);

    public string Root { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "pridario-" + Guid.NewGuid().ToString("N"))).FullName;

    private readonly List<(PluginHive Hive, string Path)> _keys = [];
    private readonly List<string> _folders = [];

    public Sandbox()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Elevation.Initialize([]);
        Track(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norviren.net"));
    }

    public string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>A registered Rhino install with the Yak stand-in in its System folder (stubs/rhino/make-install.sh).</summary>
    public RhinoInstallInfo Rhino(int version)
    {
        var install = new RhinoInstallInfo(version, Path.Combine(Root, $"Rhino{version}"));
        Key(PluginHive.CurrentUser, $@"Software\McNeel\Rhinoceros\{version}.0\Install").Dispose(); // removed at the end
        Assert.Equal(0, Bash(Path.Combine(Repo, "stubs", "rhino", "make-install.sh"), version.ToString(), install.InstallPath).Code);
        return install;
    }

    /// <summary>Plug-Ins\{guid} of that hive and version, with PlugIn\FileName when given.</summary>
    public string PlugIn(PluginHive hive, int version, string guid, string name, string org = "", string? fileName = null)
    {
        var path = PluginHives.PlugInsKeyPath(hive, version) + "\\" + guid;
        using var key = Key(hive, path);
        key.SetValue("Name", name);
        if (org.Length > 0) key.SetValue("Organization", org);
        if (fileName is not null)
        {
            using var plugIn = key.CreateSubKey("PlugIn");
            plugIn.SetValue("FileName", fileName);
        }
        return path;
    }

    /// <summary>Creates the key; the highest key of its path that did not exist yet is removed at the end.</summary>
    public RegistryKey Key(PluginHive hive, string path)
    {
        var parts = path.Split('\\');
        for (var i = 1; i <= parts.Length; i++)
        {
            var prefix = string.Join("\\", parts.Take(i));
            if (!PluginHives.KeyExists(hive, prefix))
            {
                _keys.Add((hive, prefix));
                break;
            }
        }
        using var root = PluginHives.OpenBase(hive);
        return root.CreateSubKey(path)!;
    }

    public static string? FileNameOf(PluginHive hive, string path)
    {
        using var root = PluginHives.OpenBase(hive);
        using var key = root.OpenSubKey(path + "\\PlugIn");
        return key?.GetValue("FileName") as string;
    }

    /// <summary>A file with its folders, under the sandbox's AppData unless the path is rooted.</summary>
    public string File(string path, string text = "rhp")
    {
        var full = Path.Combine(AppData, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        return full;
    }

    /// <summary>Removed at the end if it does not exist now.</summary>
    public void Track(string folder)
    {
        if (!Directory.Exists(folder)) _folders.Add(folder);
    }

    /// <summary>Starts the program as the README does (start.sh), with this sandbox's folders.</summary>
    public (int Code, string Output) Start(params string[] args) => Bash(Path.Combine(Repo, "start.sh"), args);

    private static (int Code, string Output) Bash(string script, params string[] args)
    {
        var psi = new ProcessStartInfo("bash")
        {
            Arguments = string.Join(" ", new[] { script }.Concat(args).Select(a => "\"" + a + "\"")),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + error.Result);
    }

    /// <summary>A process named Rhino (stubs/rhino/run-rhino.sh) while the returned object lives.</summary>
    public static IDisposable RunningRhino()
    {
        var p = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(Repo, "stubs", "rhino", "run-rhino.sh")}\" 60")
            { UseShellExecute = false })!;
        for (var i = 0; i < 100 && !RhinoProcessChecker.IsRhinoRunning(); i++) Thread.Sleep(50);
        return new Stopper(p);
    }

    private sealed class Stopper(Process p) : IDisposable
    {
        public void Dispose()
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
            p.WaitForExit();
            p.Dispose();
        }
    }

    public void Dispose()
    {
        Elevation.Initialize([]);
        foreach (var (hive, path) in _keys)
        {
            using var root = PluginHives.OpenBase(hive);
            root.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        }
        foreach (var folder in _folders.Append(Root).Where(Directory.Exists))
            Directory.Delete(folder, true);
    }

    private static string FindRepo(string dir) =>
        System.IO.File.Exists(Path.Combine(dir, "PridaRio.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
