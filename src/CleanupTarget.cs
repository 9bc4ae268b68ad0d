namespace PridaRio;

/// <summary>
/// One removable or restorable item; Type decides how Value is read and whether Migrated is used.
/// </summary>
internal class CleanupTarget
{
    /// <summary>
    /// Callers branch on this to choose folder, registry key or migrated-plugin handling.
    /// </summary>
    public TargetType Type { get; set; }

    /// <summary>
    /// For YakPackage/Folder: the directory path.
    /// For RegistryKey: e.g. "HKCU\Software\McNeel\Rhinoceros\8.0\AU\PlugIns".
    /// For RegistryRoot: the Rhino version root (e.g. "HKCU\Software\McNeel\Rhinoceros\8.0").
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// The Rhino install this target nests under. Used by every target type:
    /// for YakPackage/Folder/RegistryKey it's the install the artifact lives in;
    /// for RegistryRoot and MigratedPlugin it is the install the entry belongs to.
    /// </summary>
    public Engine.RhinoInstallInfo? Rhino { get; set; }

    /// <summary>
    /// For MigratedPlugin: which source the snapshot came from and how to
    /// restore it.
    /// </summary>
    public Engine.MigratedPluginEntry? Migrated { get; set; }

    /// <summary>
    /// MigratedPlugin targets carry their details in Migrated rather than Value.
    /// </summary>
    public enum TargetType
    {
        YakPackage,
        Folder,
        RegistryKey,
        RegistryRoot,
        MigratedPlugin,
    }
}
