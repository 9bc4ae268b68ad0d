/*
 * Declares the enumerations the engine uses to tag backup entries, restore results, migration
 * causes, plug-in ownership, registry hive, install source, health and the framework an .rhp
 * targets.
 */
namespace PridaRio.Engine;

internal enum BackupFileKind
{
    Folder,
    File,
}

internal enum BackupFileReason
{
    YakPackage,
    PluginFolder,
    Rhp,
}

internal enum FileRestoreOutcome
{
    Restored,
    Skipped,
    Failed,
}

internal enum MigrationReason
{
    FileNamePointsToOlderVersion,
    GuidMatchesOlderVersion,
    GuidMatchesOlderVersionFileMissing,
    IncompatibleFramework,
}

internal enum PluginCategory
{
    McNeel,
    Norviren,
    ThirdParty,
}

internal enum PluginHive
{
    /// <summary>
    /// The per-user clean in SilentCleaner works in this hive, while its machine-wide repair uses
    /// LocalMachine.
    /// </summary>
    CurrentUser,
    LocalMachine,
}

internal enum PluginSource
{
    RhinoFolder,
    Yak,
    MachineYak,
    AppDataPlugIns,
    CommonFiles,
    Other,
    NoFile,
}

internal enum PluginStatus
{
    Ok,
    FileMissing,
    Orphan,
    Migrated,
    Incompatible,
}

internal enum RhpFramework
{
    Unknown,
    Native,
    NetFramework,
    NetCore,
    NetStandard,
}
