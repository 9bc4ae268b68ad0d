namespace PridaRio.Engine;

internal sealed class MigratedPluginEntry
{
    public PluginHive Hive { get; init; }
    public string Guid { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string RegPath { get; init; } = string.Empty;

    // Rhino version the key was found under
    public int TargetVersion { get; init; }

    // Older Rhino version the registration comes from
    public int SourceVersion { get; init; }

    public MigrationReason Reason { get; init; }

    /// <summary>
    /// Example: "Foo {guid} HKCU R7→R8 [GuidMatchesOlderVersion] C:\…\foo.rhp".
    /// </summary>
    public override string ToString()
        => $"{Name} {{{Guid}}} {PluginHives.ShortName(Hive)} R{SourceVersion}→R{TargetVersion} [{Reason}] {FileName}";
}
