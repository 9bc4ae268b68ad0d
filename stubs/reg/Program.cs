// Stand-in for Windows' reg.exe, for running the cleaner under Mono, whose registry
// (Microsoft.Win32) it reads and writes. Only what RegExe's callers use:
//   reg export <HKCU|HKLM>\<path> <file> [/y] [/reg:64]   key and subkeys to a .reg file
//   reg import <file> [/reg:64]                           keys and values from such a file
// Exit code 0, or 1 with "ERROR: …" on standard error.
using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace PridaRio.Stubs.Reg;

internal static class Program
{
    private const string Header = "Windows Registry Editor Version 5.00";

    private static int Main(string[] args)
    {
        // The switches /y and /reg:NN are dropped; a path may start with "/" here.
        var operands = args.Where(a => !a.Equals("/y", StringComparison.OrdinalIgnoreCase)
                                       && !a.StartsWith("/reg:", StringComparison.OrdinalIgnoreCase)).ToArray();
        try
        {
            switch (operands.FirstOrDefault()?.ToLowerInvariant())
            {
                case "export" when operands.Length == 3:
                    Export(operands[1], operands[2]);
                    return 0;
                case "import" when operands.Length == 2:
                    Import(operands[1]);
                    return 0;
                default:
                    return Error("Invalid syntax. Use reg export <key> <file> /y or reg import <file>.");
            }
        }
        catch (Exception e)
        {
            return Error(e.Message);
        }
    }

    private static int Error(string message)
    {
        Console.Error.WriteLine("ERROR: " + message);
        return 1;
    }

    // "HKCU\Software\X" or "HKEY_CURRENT_USER\Software\X": the hive's base key and the path below it.
    private static (RegistryKey Base, string RootName, string Path) Split(string key)
    {
        var cut = key.IndexOf('\\');
        var root = (cut < 0 ? key : key[..cut]).ToUpperInvariant();
        var path = cut < 0 ? string.Empty : key[(cut + 1)..];
        // HKLM is opened in the 64-bit view and HKCU in the default view whatever /reg: switch was
        // passed, whereas real reg.exe picks the view from that switch. Hives other than these
        // two, such as HKCR or HKU, which reg.exe accepts, are refused.
        return root switch
        {
            "HKCU" or "HKEY_CURRENT_USER" => (RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default), "HKEY_CURRENT_USER", path),
            "HKLM" or "HKEY_LOCAL_MACHINE" => (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), "HKEY_LOCAL_MACHINE", path),
            _ => throw new ArgumentException("Invalid key name."),
        };
    }

    private static void Export(string keyName, string file)
    {
        var (baseKey, rootName, path) = Split(keyName);
        using var key = baseKey.OpenSubKey(path)
            ?? throw new ArgumentException("The system was unable to find the specified registry key or value.");
        var text = new StringBuilder(Header + "\r\n");
        WriteKey(text, key, rootName + "\\" + path);
        // Overwrites an existing file even without /y, where real reg.exe asks first.
        File.WriteAllText(file, text.ToString(), Encoding.Unicode);
    }

    private static void WriteKey(StringBuilder text, RegistryKey key, string fullName)
    {
        text.Append("\r\n[").Append(fullName).Append("]\r\n");
        foreach (var name in key.GetValueNames())
        {
            // Each value stays on one line. Real reg.exe wraps long hex data over lines ending in
            // a backslash, and Import here does not join such lines.
            text.Append(name.Length == 0 ? "@" : Quote(name)).Append('=')
                .Append(Format(key.GetValueKind(name), key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)))
                .Append("\r\n");
        }
        foreach (var sub in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(sub);
            if (child is not null)
                WriteKey(text, child, fullName + "\\" + sub);
        }
    }

    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Format(RegistryValueKind kind, object? value) => kind switch
    {
        RegistryValueKind.String => Quote((string)value!),
        RegistryValueKind.DWord => "dword:" + unchecked((uint)(int)value!).ToString("x8"),
        RegistryValueKind.QWord => Hex("hex(b):", BitConverter.GetBytes((long)value!)),
        RegistryValueKind.ExpandString => Hex("hex(2):", Encoding.Unicode.GetBytes((string)value! + "\0")),
        RegistryValueKind.MultiString => Hex("hex(7):", Encoding.Unicode.GetBytes(string.Concat(((string[])value!).Select(s => s + "\0")) + "\0")),
        _ => Hex("hex:", (byte[])value!),
    };

    private static string Hex(string prefix, byte[] bytes) => prefix + string.Join(",", bytes.Select(b => b.ToString("x2")));

    private static void Import(string file)
    {
        var lines = File.ReadAllLines(file);
        if (lines.Length == 0 || lines[0].Trim() != Header)
            throw new InvalidDataException("The specified file is not a registry file.");
        RegistryKey? key = null;
        try
        {
            foreach (var raw in lines.Skip(1))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                    continue;
                // A removal line such as [-HKEY_CURRENT_USER\…], which reg.exe deletes, fails here
                // in Split as an invalid key name, and a =- value removal fails in Parse.
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    key?.Dispose();
                    var (baseKey, _, path) = Split(line[1..^1]);
                    key = baseKey.CreateSubKey(path);
                    continue;
                }
                if (key is null)
                    throw new InvalidDataException("Value outside a key: " + line);
                var (name, data) = ReadName(line);
                var (kind, value) = Parse(data);
                key.SetValue(name, value, kind);
            }
        }
        finally
        {
            key?.Dispose();
        }
    }

    // `"Name"=…` (with \\ and \" escapes) or `@=…` for the default value.
    private static (string Name, string Data) ReadName(string line)
    {
        if (line.StartsWith("@=", StringComparison.Ordinal))
            return (string.Empty, line[2..]);
        var (name, end) = ReadQuoted(line, 0);
        if (end >= line.Length || line[end] != '=')
            throw new InvalidDataException("Malformed value line: " + line);
        return (name, line[(end + 1)..]);
    }

    // The quoted string starting at `start`, and the index after its closing quote.
    private static (string Text, int End) ReadQuoted(string s, int start)
    {
        if (start >= s.Length || s[start] != '"')
            throw new InvalidDataException("Expected a quoted string: " + s);
        var text = new StringBuilder();
        for (var i = start + 1; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
                text.Append(s[++i]);
            else if (s[i] == '"')
                return (text.ToString(), i + 1);
            else
                text.Append(s[i]);
        }
        throw new InvalidDataException("Unterminated string: " + s);
    }

    private static (RegistryValueKind Kind, object Value) Parse(string data)
    {
        if (data.StartsWith("\"", StringComparison.Ordinal))
            return (RegistryValueKind.String, ReadQuoted(data, 0).Text);
        if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            return (RegistryValueKind.DWord, unchecked((int)uint.Parse(data[6..], NumberStyles.HexNumber)));
        var colon = data.IndexOf(':');
        var type = colon < 0 ? string.Empty : data[..colon].ToLowerInvariant();
        var bytes = data[(colon + 1)..].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(b => byte.Parse(b.Trim(), NumberStyles.HexNumber)).ToArray();
        return type switch
        {
            "hex" => (RegistryValueKind.Binary, bytes),
            "hex(b)" => (RegistryValueKind.QWord, BitConverter.ToInt64(bytes, 0)),
            "hex(2)" => (RegistryValueKind.ExpandString, Encoding.Unicode.GetString(bytes).TrimEnd('\0')),
            "hex(7)" => (RegistryValueKind.MultiString,
                Encoding.Unicode.GetString(bytes).TrimEnd('\0').Split('\0')),
            _ => throw new InvalidDataException("Unknown value type: " + data),
        };
    }
}
