using Microsoft.Win32;

namespace PridaRio.Engine;

// Registry-hive naming and access for the plug-in registration scans.
internal static class PluginHives
{
    public static RegistryKey OpenBase(PluginHive hive) => hive switch
    {
        PluginHive.LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
        _ => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default),
    };

    public static string PlugInsKeyPath(PluginHive hive, int version) => hive == PluginHive.LocalMachine
        ? $@"SOFTWARE\McNeel\Rhinoceros\{version}.0\Plug-ins"
        : MigratedPluginDetector.PlugInsKeyPath(version);

    public static string ShortName(PluginHive hive) => hive == PluginHive.LocalMachine ? "HKLM" : "HKCU";
    public static string RootName(PluginHive hive) => hive == PluginHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";

    /// <summary>
    /// HKLM commands use the 64-bit view, matching OpenBase. HKCU needs no view argument.
    /// </summary>
    public static string[] ViewArgs(PluginHive hive) => hive == PluginHive.LocalMachine ? ["/reg:64"] : [];

    // HKCU must be the launching user's own profile; any other hive needs elevation.
    public static bool CanWrite(PluginHive hive) => hive != PluginHive.CurrentUser
        ? Elevation.IsElevated
        : Elevation.HkcuIsLaunchingUser;

    // HKCU of a session elevated with other credentials belongs to another account.
    public static string CannotWriteReason(PluginHive hive) => hive != PluginHive.CurrentUser
        ? "administrator rights required"
        : "elevated with another account's credentials — HKCU is not the launching user's profile";

    /// <summary>
    /// True only when the key opens for reading. A key that exists but cannot be read counts as
    /// missing.
    /// </summary>
    public static bool KeyExists(PluginHive hive, string subKeyPath)
    {
        using var root = OpenBase(hive);
        using var key = root.OpenSubKey(subKeyPath);
        return key is not null;
    }
}
