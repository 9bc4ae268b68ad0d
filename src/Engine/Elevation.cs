using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace PridaRio.Engine;

/// <summary>
/// Elevation state and relaunch with admin rights, forwarding the SID of the
/// user whose HKCU should be acted on.
/// </summary>
internal static class Elevation
{
    public static bool IsElevated { get; } = GetIsElevated();
    public static string CurrentUserSid { get; } = GetCurrentUserSid();

    /// <summary>Forwarded by the parent process when it relaunched us as `--user-sid &lt;sid&gt;`.</summary>
    public const string UserSidFlag = "--user-sid";

    /// <summary>SID whose HKCU we must act on, or null when no hand-off was requested.</summary>
    public static string? LaunchingUserSid { get; private set; }

    /// <summary>
    /// True when no SID was handed over or it matches ours, i.e. HKCU really is the launching
    /// user's hive.
    /// </summary>
    public static bool HkcuIsLaunchingUser =>
        LaunchingUserSid is null ||
        string.Equals(LaunchingUserSid, CurrentUserSid, StringComparison.OrdinalIgnoreCase);

    public static void Initialize(string[] args)
    {
        var i = Array.FindIndex(args, a => a.Equals(UserSidFlag, StringComparison.OrdinalIgnoreCase));
        // A missing value, or a following flag, leaves no hand-off.
        LaunchingUserSid = (i >= 0 && i + 1 < args.Length
                            && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                         ? args[i + 1] : null;
    }

    /// <summary>
    /// Relaunch our own exe with the given CLI args (plus `--user-sid {sid}`)
    /// using the "runas" verb. Returns false if the user cancels UAC.
    /// </summary>
    public static bool RelaunchElevated(params string[] args)
    {
        var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName;
        // Keeps the original user's SID across repeated relaunches, as an elevated admin account
        // has its own HKCU.
        var sid = LaunchingUserSid ?? CurrentUserSid;
        // Always forward the SID, whether it came from the parent or from us; an old flag is
        // dropped with its value.
        bool IsSidFlag(string a) => a.Equals(UserSidFlag, StringComparison.OrdinalIgnoreCase);
        var forwarded = args.Where((a, n) => !IsSidFlag(a)
                                   && !(n > 0 && IsSidFlag(args[n - 1]) && !a.StartsWith("--", StringComparison.Ordinal)))
                            .Concat([UserSidFlag, sid]);
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = true,
            Verb = "runas"
        };
        foreach (var a in forwarded)
            psi.ArgumentList.Add(a);
        try { Process.Start(psi); return true; }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled) { return false; }
    }

    private static bool GetIsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        // SYSTEM counts as elevated even outside the Administrators role.
        return id.IsSystem || new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static string GetCurrentUserSid()
    {
        using var id = WindowsIdentity.GetCurrent();
        // Mono has no SIDs (User throws NotImplementedException); the account's name stands in.
        try { return id.User?.Value ?? string.Empty; }
        catch (NotImplementedException) { return id.Name; }
    }

    private const int ErrorCancelled = 1223;
}
