using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PridaRio;

// Members that newer .NET has and net48 lacks, for the call sites written against them.
internal static class Compat
{
    extension(Path)
    {
        /// <summary>
        /// .NET's meaning: on Windows a drive path with its separator ("C:\x") or a UNC path
        /// ("\\server\share"); where the separator is "/", any rooted path.
        /// </summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? Path.IsPathRooted(path)
            : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/'
              || path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/';
    }

    extension(Environment)
    {
        /// <summary>
        /// The program's own file. Found before Polyfill's, which gives the main module: under
        /// Mono the runtime, not this program.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The net48 dialog has no title option: the description stays in the dialog.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }

        /// <summary>The net48 dialog opens at SelectedPath.</summary>
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }

    extension(ProcessStartInfo psi)
    {
        /// <summary>Found before Polyfill's, which leaves arguments without spaces unquoted.</summary>
        public QuotedArgumentList ArgumentList => new(psi);
    }
}

/// <summary>
/// Appends each argument quoted: Windows reads a quoted argument the same way, and Mono, which
/// splits Arguments with shell rules, keeps its backslashes. Backslashes before a quote, or
/// before the closing one, are doubled so they stay literal.
/// </summary>
internal sealed class QuotedArgumentList(ProcessStartInfo psi)
{
    public void Add(string argument) => psi.Arguments += (psi.Arguments.Length == 0 ? "\"" : " \"")
        + Regex.Replace(argument, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
}
