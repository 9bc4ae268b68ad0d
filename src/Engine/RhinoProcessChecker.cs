/*
 * Answers whether Rhino is running by looking up processes under each of a fixed list of names;
 * RegistryRestore skips its work when true.
 */
namespace PridaRio.Engine;

internal static class RhinoProcessChecker
{
    private static readonly string[] ProcessNames = { "Rhino", "rhino", "Rhino8", "Rhino9" };

    public static bool IsRhinoRunning()
    {
        foreach (var name in ProcessNames)
        {
            var procs = System.Diagnostics.Process.GetProcessesByName(name);
            if (procs.Length > 0)
            {
                foreach (var p in procs) p.Dispose();
                return true;
            }
        }

        return false;
    }
}
