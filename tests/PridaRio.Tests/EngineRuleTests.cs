/*
 * Unit tests that call engine members directly. They cover plug-in key matching, folder refusals,
 * file-backup validation and size limits, restore refusals for .reg files, migration detection,
 * manifest loading and yak output. Each test works inside its own Sandbox, which provides the user
 * folders and registry keys and removes them afterwards. Most tests check returned values or exact
 * refusal strings; the restore test also checks that nothing was written. Shared static state is
 * put back each time: FileBackup.MaxTotalBytes in a finally block, and Elevation by
 * Sandbox.Dispose.
 */
using System.Text.Json;
using PridaRio.Engine;

namespace PridaRio.Tests;

/// <summary>The rules the jobs rest on: refusals, detector signals, manifests, yak output, file backup.</summary>
public class EngineRuleTests
{
    /// <summary>
    /// G is a braced GUID used as the plug-in id, and R9 is the Rhino 9 Plug-Ins path; its trailing
    /// backslash lets G be appended as a child key.
    /// </summary>
    private const string G = "{22222222-2222-2222-2222-222222222222}";
    private const string R9 = @"Software\McNeel\Rhinoceros\9.0\Plug-Ins\";

    /// <summary>
    /// Only the first two rows match, and the second also passes with a different casing of
    /// SOFTWARE and Plug-ins under HKLM. Rejected are a version that differs from the path's, a
    /// Rhino 6 node, a key below the GUID, a name that is not a GUID, and a ".." step after the
    /// GUID.
    /// </summary>
    [Theory]
    [InlineData(false, R9 + G, G, 9, true)]
    [InlineData(true, @"SOFTWARE\McNeel\Rhinoceros\7.0\Plug-ins\" + G, G, 7, true)]
    [InlineData(false, R9 + G, G, 8, false)]                      // another version's node
    [InlineData(false, @"Software\McNeel\Rhinoceros\6.0\Plug-Ins\" + G, G, 6, false)]
    [InlineData(false, R9 + G + @"\PlugIn", G, 9, false)]         // below the GUID key
    [InlineData(false, R9 + "S3D_Foo", "S3D_Foo", 9, false)]     // not a GUID
    [InlineData(false, R9 + G + @"\..", G + @"\..", 9, false)]
    public void OnlyAGuidKeyDirectlyUnderItsHivesPlugInsNodeIsAPlugInKey(bool machine, string path, string guid, int version, bool expected)
        => Assert.Equal(expected, PluginKeyCleaner.IsPlugInKey(
            machine ? PluginHive.LocalMachine : PluginHive.CurrentUser, path, guid, version));

    [Fact]
    public void FolderRefusals()
    {
        using var box = new Sandbox();
        var rhinoceros = Path.Combine(box.AppData, "McNeel", "Rhinoceros");
        // Registers Grasshopper under the McNeel organization for the last assertion, which checks
        // the folder named "Grasshopper ({G})".
        box.PlugIn(PluginHive.CurrentUser, 8, G, "Grasshopper", "Robert McNeel & Associates");

        // Accepted are a direct child of a version's Plug-ins folder and of packages\<version>;
        // refused are anything deeper, a Rhino 6 folder and the sandbox root.
        Assert.Null(FilesCleaner.GetRefusal(Path.Combine(rhinoceros, "8.0", "Plug-ins", "S3D_Foo (x)")));
        Assert.Null(FilesCleaner.GetRefusal(Path.Combine(rhinoceros, "packages", "9.0", "S3D_Tools")));
        Assert.Equal("outside Rhino Plug-ins/packages folders",
                     FilesCleaner.GetRefusal(Path.Combine(rhinoceros, "8.0", "Plug-ins", "S3D_Foo (x)", "sub")));
        Assert.Equal("outside Rhino Plug-ins/packages folders",
                     FilesCleaner.GetRefusal(Path.Combine(rhinoceros, "6.0", "Plug-ins", "S3D_Foo")));
        Assert.Equal("outside Rhino Plug-ins/packages folders", FilesCleaner.GetRefusal(box.Root));
        Assert.Equal("McNeel plug-in folder (settings are preserved)",
                     FilesCleaner.GetRefusal(Path.Combine(rhinoceros, "8.0", "Plug-ins", $"Grasshopper ({G})")));
    }

    [Fact]
    public void FileBackupEntriesAreRestorableOnlyInsideFilesAndToTheirPlaces()
    {
        using var box = new Sandbox();
        var backup = Path.Combine(box.Root, "backup");
        var plugins = Path.Combine(box.AppData, "McNeel", "Rhinoceros", "8.0", "Plug-ins");
        var rhp = Path.Combine(plugins, "S3D_Foo (x)", "S3D_Foo.rhp");
        // Mirrors a backup's layout: files/000 holds a copied plug-in folder and files/001 a
        // copied .rhp file, and the only key's FileName is rhp.
        Directory.CreateDirectory(Path.Combine(backup, "files", "000", "S3D_Foo (x)"));
        File.WriteAllText(Path.Combine(backup, "files", "001"), "rhp");
        BackupKey[] keys = [new() { FileName = rhp }];
        // Check defaults to a file entry with reason Rhp, so each assertion states only what
        // differs.
        string? Check(string rel, string target, BackupFileKind kind = BackupFileKind.File, BackupFileReason reason = BackupFileReason.Rhp)
            => FileBackup.Validate(backup, new BackupFile { BackupRelPath = rel, OriginalPath = target, Kind = kind, Reason = reason }, keys);

        Assert.Null(Check("files/001", rhp));
        Assert.Null(Check("files/000/S3D_Foo (x)", Path.GetDirectoryName(rhp)!, BackupFileKind.Folder, BackupFileReason.PluginFolder));
        // A rooted backup path, a ".." escape and a "filesX" prefix are each refused before the
        // target is looked at. The prefix case shows that a plain string-prefix test on "files" is
        // not enough.
        Assert.StartsWith("invalid backup path", Check(Path.Combine(box.Root, "x"), rhp));
        Assert.StartsWith("backup path outside files", Check("files/../manifest.json", rhp));
        Assert.StartsWith("backup path outside files", Check("filesX/001", rhp));
        Assert.StartsWith("target not a full path", Check("files/001", "S3D_Foo.rhp"));
        // A file target must end in .rhp and must be some key's FileName. A folder entry needs the
        // PluginFolder reason and a target inside a Plug-ins or packages folder.
        Assert.Equal("only .rhp files are restorable", Check("files/001", rhp + ".dll"));
        Assert.Equal("not the FileName of a key in this backup", Check("files/001", Path.Combine(plugins, "Other.rhp")));
        Assert.Equal("folder entry with reason Rhp", Check("files/000/S3D_Foo (x)", plugins, BackupFileKind.Folder));
        Assert.Equal("outside Rhino Plug-ins/packages folders",
                     Check("files/000/S3D_Foo (x)", box.Root, BackupFileKind.Folder, BackupFileReason.PluginFolder));

        // Acting for another account's SID makes every HKCU entry unrestorable, with PluginHives'
        // reason. Sandbox.Dispose puts Elevation back.
        Elevation.Initialize([Elevation.UserSidFlag, "S-1-5-21-0-0-0-1001"]);      // elevated as another account
        Assert.Equal(PluginHives.CannotWriteReason(PluginHive.CurrentUser), Check("files/001", rhp));
    }

    /// <summary>
    /// Cases: a key elsewhere in HKCU; a sibling whose name only starts with the GUID; a header
    /// line without "]"; a file with a value but no key line; a file name that leaves the backup
    /// folder; a Rhino 8 entry whose file writes the 9.0 path.
    /// </summary>
    [Theory]
    [InlineData("9.0_{G}.reg", "[HKEY_CURRENT_USER\\Software\\Evil]", "writes outside its key ('HKEY_CURRENT_USER\\Software\\Evil')")]
    [InlineData("9.0_{G}.reg", "[HKEY_CURRENT_USER\\" + R9 + G + "X]", "writes outside its key")]
    [InlineData("9.0_{G}.reg", "[HKEY_CURRENT_USER\\" + R9 + G, "malformed key line")]
    [InlineData("9.0_{G}.reg", "\"Name\"=\"S3D_Foo\"", "contains no keys")]
    [InlineData("../9.0_{G}.reg", "[HKEY_CURRENT_USER\\" + R9 + G + "]", "invalid file name '../")]
    [InlineData("8.0.reg", "[HKEY_CURRENT_USER\\" + R9 + G + "]", "key outside target profile")]   // a 9.0 path as a Rhino 8 key
    public void RestoreRefusesARegFileThatDoesNotStayInItsKey(string regFile, string line, string refusal)
    {
        using var box = new Sandbox();
        var folder = Directory.CreateDirectory(Path.Combine(box.Root, "backup", "sub")).FullName;
        // Only the "8.0.reg" case gets version 8, so its key and the 9.0 path in the file
        // disagree.
        var key = new BackupKey { Guid = G, Name = "S3D_Foo", Version = regFile == "8.0.reg" ? 8 : 9, RegPath = R9 + G };
        var manifest = new BackupManifest { Entries = [new() { Key = key, RegFile = regFile }] };
        File.WriteAllText(Path.Combine(folder, RegistryBackup.ManifestFileName), JsonSerializer.Serialize(manifest, RegistryBackup.JsonOptions));
        // The header and blank line match what reg export writes, so only the line under test can
        // cause the refusal.
        File.WriteAllText(Path.Combine(folder, regFile), "Windows Registry Editor Version 5.00\r\n\r\n" + line + "\r\n");
        var log = new List<string>();

        var result = RegistryRestore.Restore(folder, new Collect(log));

        // One refused entry counts as failed, is logged with the key's name and the reason, and
        // leaves the key absent.
        Assert.Equal((0, 1), (result.Restored, result.Failed));
        Assert.Contains(log, l => l.StartsWith("[Restore] REFUSED S3D_Foo") && l.Contains(refusal));
        Assert.False(PluginHives.KeyExists(PluginHive.CurrentUser, R9 + G));
    }

    [Fact]
    public void DetectorSignals()
    {
        using var box = new Sandbox();
        var rhino = box.Rhino(9);
        // Id(n) keeps n to one digit, which gives a 32-digit GUID.
        string Id(int n) => $"{{00000000-0000-0000-0000-00000000000{n}}}";
        var kept8 = box.File("McNeel/Rhinoceros/8.0/Plug-ins/S3D_C/S3D_C.rhp");
        var other8 = box.File("McNeel/Rhinoceros/8.0/Plug-ins/S3D_E/S3D_E.rhp");
        var own9 = box.File("McNeel/Rhinoceros/9.0/Plug-ins/S3D_E/S3D_E.rhp");
        var framework = box.File("Other/S3D_D.rhp");
        File.Copy(typeof(Sandbox).Assembly.Location, framework, true);
        var packaged = box.File("McNeel/Rhinoceros/packages/9.0/S3D_F/1.0/S3D_F.rhp");
        File.Copy(typeof(Sandbox).Assembly.Location, packaged, true);

        // Id(1) points into an 8.0 Plug-ins folder. Id(2) exists under 7 but has no FileName under
        // 9. Id(3)'s 9.0 FileName is missing while 8's file exists. Id(4) points at a copy of the
        // test assembly outside the McNeel folders.
        box.PlugIn(PluginHive.CurrentUser, 9, Id(1), "S3D_A", "", @"C:\Users\u\AppData\Roaming\McNeel\Rhinoceros\8.0\Plug-ins\S3D_A.rhp");
        box.PlugIn(PluginHive.CurrentUser, 7, Id(2), "S3D_B", "", @"C:\B\S3D_B.rhp");
        box.PlugIn(PluginHive.CurrentUser, 9, Id(2), "S3D_B");                              // no FileName
        box.PlugIn(PluginHive.CurrentUser, 8, Id(3), "S3D_C", "", kept8);
        box.PlugIn(PluginHive.CurrentUser, 9, Id(3), "S3D_C", "", Path.Combine(box.Root, "gone", "S3D_C.rhp"));
        box.PlugIn(PluginHive.CurrentUser, 9, Id(4), "S3D_D", "", framework);
        // Not expected in the result: Id(5), which has its own existing 9.0 rhp, and Id(6), the
        // same assembly copy but inside packages\9.0 and stored with backslashes. Also Id(7),
        // whose name and organization are not S3D ones.
        box.PlugIn(PluginHive.CurrentUser, 8, Id(5), "S3D_E", "", other8);
        box.PlugIn(PluginHive.CurrentUser, 9, Id(5), "S3D_E", "", own9);                    // its own, existing rhp
        box.PlugIn(PluginHive.CurrentUser, 9, Id(6), "S3D_F", "", packaged.Replace('/', '\\'));
        box.PlugIn(PluginHive.CurrentUser, 9, Id(7), "Other", "Other Inc", @"C:\x\Rhinoceros\8.0\Other.rhp");

        var found = MigratedPluginDetector.Detect(rhino).ToDictionary(e => e.Guid, e => (e.Reason, e.SourceVersion));

        Assert.Equal(new Dictionary<string, (MigrationReason, int)>
        {
            [Id(1)] = (MigrationReason.FileNamePointsToOlderVersion, 8),
            [Id(2)] = (MigrationReason.GuidMatchesOlderVersion, 7),
            [Id(3)] = (MigrationReason.GuidMatchesOlderVersionFileMissing, 8),
            [Id(4)] = (MigrationReason.IncompatibleFramework, 8),
        }, found);

        // A Rhino 8 target's own folder is not an older version's.
        box.PlugIn(PluginHive.CurrentUser, 8, Id(8), "S3D_G", "", @"C:\Users\u\AppData\Roaming\McNeel\Rhinoceros\8.0\Plug-ins\S3D_G.rhp");
        // With Rhino 8 as the target, nothing is reported, including Id(8), whose FileName lies in
        // the target's own 8.0 folder.
        Assert.Empty(MigratedPluginDetector.Detect(new RhinoInstallInfo(8, box.Root)));
    }

    [Fact]
    public void ManifestLoadingLiftsV1EntriesAndRefusesWhatItCannotRead()
    {
        using var box = new Sandbox();
        BackupManifest? Load(string json)
        {
            File.WriteAllText(Path.Combine(box.Root, RegistryBackup.ManifestFileName), json);
            return RegistryBackup.LoadManifest(box.Root);
        }

        // A version 1 entry nests a Plugin object. Loading turns it into a Key whose Version is
        // TargetVersion and whose Note combines SourceVersion and Reason.
        var v1 = Load($$"""
            { "FormatVersion": 1, "Files": [], "Entries": [ { "RegFile": "a.reg", "Plugin": {
              "Guid": "{{G}}", "Name": "S3D_Foo", "Hive": "CurrentUser", "RegPath": "x",
              "TargetVersion": 9, "SourceVersion": 8, "Reason": "GuidMatchesOlderVersion" } } ] }
            """);
        var key = Assert.Single(v1!.Entries).Key;
        Assert.Equal((G, 9, "Migrated from Rhino 8 (GuidMatchesOlderVersion)"), (key.Guid, key.Version, key.Note));

        // A newer FormatVersion, an entry without a Key, a null Files list and invalid JSON each
        // give null instead of a partly read manifest.
        Assert.Null(Load("""{ "FormatVersion": 5, "Entries": [], "Files": [] }"""));
        Assert.Null(Load("""{ "FormatVersion": 4, "Entries": [ { "RegFile": "a.reg" } ], "Files": [] }"""));
        Assert.Null(Load("""{ "FormatVersion": 4, "Entries": [], "Files": null }"""));
        Assert.Null(Load("{ not json"));
    }

    /// <summary>
    /// Lines are trimmed, so the indented Other line counts. The id may not contain spaces and must
    /// be followed by a parenthesized version, which rules out "no packages (here) yet" and "Error:
    /// x".
    /// </summary>
    [Fact]
    public void YakListGivesThePackageIdOfEachPackageLine()
        => Assert.Equal(["S3D_Tools", "Other"],
            YakUninstaller.ParsePackageList("S3D_Tools (1.2.0)\r\n  Other (2.0)  \n\nno packages (here) yet\nError: x\n"));

    [Fact]
    public async Task YakUninstallThatExitsWithAnErrorCodeFailsEvenWithoutAnErrorMessage()
    {
        using var box = new Sandbox();
        var rhino = box.Rhino(8);
        File.WriteAllText(rhino.YakExePath, "#!/bin/sh\nexit 1\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{rhino.YakExePath}\"")!.WaitForExit();
        Assert.False(await YakUninstaller.UninstallAsync("S3D_Tools", rhino, null));
    }

    [Fact]
    public void FileBackupKeepsOneEntryPerFolderAndStopsAboveItsSizeLimit()
    {
        using var box = new Sandbox();
        // The .rhp holds exactly 100 bytes, so a limit of 99 is just too small.
        var folder = Path.GetDirectoryName(box.File("McNeel/Rhinoceros/8.0/Plug-ins/S3D_Foo (x)/S3D_Foo.rhp", new string('x', 100)))!;
        FileBackupRequest[] requests =
        [
            new(folder, BackupFileReason.PluginFolder),
            new(Path.Combine(folder, "S3D_Foo.rhp"), BackupFileReason.Rhp),
            new(folder, BackupFileReason.PluginFolder),
            new(folder + "2", BackupFileReason.PluginFolder),
        ];
        // The duplicate folder collapses into one entry. The .rhp inside the folder and the
        // non-existent sibling "folder2" are dropped too.
        var normalized = FileBackup.Normalize(requests, null);
        Assert.Equal(folder, Assert.Single(normalized).Path);

        var saved = new List<BackupFile>();
        var limit = FileBackup.MaxTotalBytes;
        // The limit is static, so the finally block restores it even if the assertion fails.
        FileBackup.MaxTotalBytes = 99;
        try
        {
            Assert.False(FileBackup.CopyAll(Path.Combine(box.Root, "backup"), normalized, saved, null));
        }
        finally
        {
            FileBackup.MaxTotalBytes = limit;
        }
        // A copy that goes over the limit leaves no entries and no files folder behind.
        Assert.Empty(saved);
        Assert.False(Directory.Exists(Path.Combine(box.Root, "backup", FileBackup.FilesFolderName)));

        // At the default limit, the same folder is saved as one entry of 100 bytes in one file.
        Assert.True(FileBackup.CopyAll(Path.Combine(box.Root, "backup"), normalized, saved, null));
        Assert.Equal((100L, 1), (Assert.Single(saved).Bytes, saved[0].FileCount));
    }

    /// <summary>
    /// Appends on the calling thread, unlike Progress&lt;T&gt;, which posts through the
    /// synchronization context. Because of that, the log is complete when Restore returns.
    /// </summary>
    private sealed class Collect(List<string> lines) : IProgress<string>
    {
        public void Report(string value) => lines.Add(value);
    }
}
