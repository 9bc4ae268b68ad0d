/*
 * End-to-end tests run the program through start.sh inside a Sandbox and check exit codes, console
 * output, registry keys and the backups left behind. Migrated sets up the common case: a Rhino 9
 * registration carried over from Rhino 8. The assertions that a backup root is missing or holds
 * one backup need each test to start without one.
 */
using PridaRio.Engine;

namespace PridaRio.Tests;

/// <summary>The four headless commands, run as the README starts them.</summary>
public class HeadlessJobTests
{
    private const string Foo = "{11111111-1111-1111-1111-111111111111}";

    // A Rhino 9 registration carried over from Rhino 8: same GUID and FileName under 8.0 and 9.0.
    private static (string Key, string Rhp) Migrated(Sandbox box)
    {
        // Rhino 9 is installed, so the --fix-r9-profile run has a target. The returned key is the
        // 9.0 one; the rhp contains "rhp", which the restore test checks.
        box.Rhino(9);
        var rhp = box.File("McNeel/Rhinoceros/8.0/Plug-ins/S3D_Foo (x)/S3D_Foo.rhp");
        box.PlugIn(PluginHive.CurrentUser, 8, Foo, "S3D_Foo", "Norviren.net", rhp);
        return (box.PlugIn(PluginHive.CurrentUser, 9, Foo, "S3D_Foo", "Norviren.net", rhp), rhp);
    }

    [Fact]
    public void FixR9ProfileBacksUpThenDeletesTheMigratedKey()
    {
        using var box = new Sandbox();
        var (key, rhp) = Migrated(box);

        // A dry run exits 0 and leaves the key and the backup root untouched.
        Assert.Equal(0, box.Start("--fix-r9-profile", "--dry-run").Code);
        Assert.True(PluginHives.KeyExists(PluginHive.CurrentUser, key));
        Assert.False(Directory.Exists(RegistryBackup.DefaultRoot));

        Assert.Equal(0, box.Start("--fix-r9-profile").Code);
        Assert.False(PluginHives.KeyExists(PluginHive.CurrentUser, key));
        // A real run makes one backup. Its single entry names the deleted key, its .reg file
        // contains the 9.0 key line, and the rhp is recorded as a file entry.
        var backup = Assert.Single(Directory.GetDirectories(RegistryBackup.DefaultRoot));
        var entry = Assert.Single(RegistryBackup.LoadManifest(backup)!.Entries);
        Assert.Equal(key, entry.Key.RegPath);
        Assert.Contains(@"\9.0\Plug-Ins\" + Foo + "]", File.ReadAllText(Path.Combine(backup, entry.RegFile)));
        Assert.Equal(rhp, Assert.Single(RegistryBackup.LoadManifest(backup)!.Files).OriginalPath);
    }

    [Fact]
    public void RestoreR9ProfilePutsBackTheKeyAndItsRhp()
    {
        using var box = new Sandbox();
        var (key, rhp) = Migrated(box);
        Assert.Equal(0, box.Start("--fix-r9-profile").Code);
        // Deleting the rhp means restore has to bring it back from the backup as well as the key.
        File.Delete(rhp);

        var (code, output) = box.Start("--restore-r9-profile", "latest");

        Assert.Equal(0, code);
        Assert.Contains("Restored 1 key(s), 1 file/folder(s)", output);
        Assert.Equal(rhp, Sandbox.FileNameOf(PluginHive.CurrentUser, key));
        Assert.Equal("rhp", File.ReadAllText(rhp));
    }

    [Fact]
    public void InstallRemovesNorvirenPackagesFoldersAndKeysAfterBackingThemUp()
    {
        using var box = new Sandbox();
        var rhino = box.Rhino(8);
        box.File("McNeel/Rhinoceros/packages/8.0/S3D_Tools/1.0/S3D_Tools.rhp");
        var other = box.File("McNeel/Rhinoceros/packages/8.0/Other/2.0/Other.rhp");
        var folder = Path.GetDirectoryName(box.File("McNeel/Rhinoceros/8.0/Plug-ins/S3D_Foo (x)/S3D_Foo.rhp"))!;
        // The key has no FileName; its Norviren.net organization alone causes its removal.
        var key = box.PlugIn(PluginHive.CurrentUser, 8, Foo, "S3D_Foo", "Norviren.net");

        Assert.Equal(0, box.Start("--install", "--v8").Code);

        Assert.False(Directory.Exists(Path.Combine(rhino.PackagesFolder, "S3D_Tools")));
        Assert.False(Directory.Exists(folder));
        Assert.False(PluginHives.KeyExists(PluginHive.CurrentUser, key));
        Assert.True(File.Exists(other));
        var manifest = RegistryBackup.LoadManifest(Assert.Single(Directory.GetDirectories(RegistryBackup.DefaultRoot)))!;
        Assert.Equal(key, Assert.Single(manifest.Entries).Key.RegPath);
        // Ordering by length gives a fixed order: the packages path is shorter than the Plug-ins
        // folder path.
        Assert.Equal([Path.Combine(rhino.PackagesFolder, "S3D_Tools"), folder],
                     manifest.Files.Select(f => f.OriginalPath).OrderBy(p => p.Length));
    }

    [Fact]
    public void InstallMachineFixesRhino9InHklm()
    {
        using var box = new Sandbox();
        box.Rhino(9);
        var key = box.PlugIn(PluginHive.LocalMachine, 9, Foo, "S3D_Installer", "",
                             @"C:\ProgramData\McNeel\Rhinoceros\8.0\Plug-ins\S3D_Installer.rhp");

        // With --machine, the HKLM key is removed, the backup goes under MachineRoot and the log
        // goes to the machine log folder.
        Assert.Equal(0, box.Start("--install", "--machine", "--v9").Code);

        Assert.False(PluginHives.KeyExists(PluginHive.LocalMachine, key));
        var backup = Assert.Single(Directory.GetDirectories(RegistryBackup.MachineRoot));
        Assert.Equal(PluginHive.LocalMachine, Assert.Single(RegistryBackup.LoadManifest(backup)!.Entries).Key.Hive);
        Assert.Single(Directory.GetFiles(FileLog.MachineFolder, "r9-machine-*.log"));
    }

    [Fact]
    public void RefusalsKeepEverythingAndExitWithTheirCodes()
    {
        using var box = new Sandbox();
        // No Rhino 9 and no backup each give exit code 2. While a Rhino process runs,
        // --fix-r9-profile exits 1 and --install still exits 0, yet the key stays and no backup is
        // made.
        Assert.Equal((2, "[Fix] Rhino 9 not detected — nothing to do."), Trimmed(box.Start("--fix-r9-profile", "--dry-run")));
        var (code, output) = box.Start("--restore-r9-profile");
        Assert.Equal(2, code);
        Assert.StartsWith("[Restore] No backup found (latest)", output);

        var (key, _) = Migrated(box);
        using (Sandbox.RunningRhino())
        {
            (code, output) = box.Start("--fix-r9-profile");
            Assert.Equal(1, code);
            Assert.Contains("[Fix] Rhino is running — skipped.", output);
            Assert.Equal(0, box.Start("--install").Code);
        }
        Assert.True(PluginHives.KeyExists(PluginHive.CurrentUser, key));
        Assert.False(Directory.Exists(RegistryBackup.DefaultRoot));
    }

    /// <summary>
    /// Trimming removes the trailing newline, so the whole output can be compared as a tuple.
    /// </summary>
    private static (int, string) Trimmed((int Code, string Output) run) => (run.Code, run.Output.Trim());
}
