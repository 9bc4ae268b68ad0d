/*
 * Classifies a plug-in file as .NET Framework, .NET Core, .NET Standard, native or unknown by
 * reading its PE headers and metadata tables without loading it. Inspect checks that the file
 * exists, then caches each result under the upper-cased path and last-write time, so a rewritten
 * file gets a fresh key. Read opens the image: no metadata means native; otherwise the assembly's
 * TargetFrameworkAttribute decides, and only when that yields nothing do the assembly references
 * decide. Any failure ends as Unknown, which is never kept in the cache.
 */
using System.Collections.Concurrent;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace PridaRio.Engine;

/// <summary>
/// Reads which framework an .rhp was compiled against, straight from its metadata — nothing is
/// loaded.
/// </summary>
internal static class RhpFrameworkInspector
{
    /// <summary>
    /// Entries for older timestamps of the same file are never removed; they simply stop being
    /// looked up.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Path, DateTime Modified), RhpFramework> Cache = new();

    public static RhpFramework Inspect(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return RhpFramework.Unknown;
            }

            // Metadata never changes for a given timestamp.
            var key = (path.ToUpperInvariant(), File.GetLastWriteTimeUtc(path));
            // Under concurrent calls for the same key the factory may run more than once, but only
            // one result is stored.
            var framework = Cache.GetOrAdd(key, _ => Read(path));
            // Unknown is not kept: a file locked or still being written is read again next time.
            if (framework == RhpFramework.Unknown) Cache.TryRemove(key, out _);
            return framework;
        }
        catch (Exception)
        {
            return RhpFramework.Unknown;
        }
    }

    private static RhpFramework Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var image  = new PEReader(stream);
            if (!image.HasMetadata)
            {
                return RhpFramework.Native;
            }

            var md        = image.GetMetadataReader();
            var declared  = FromTargetFrameworkAttribute(md);

            // For example, an assembly with no TargetFrameworkAttribute that references mscorlib
            // falls through to FromCoreLibrary and comes back as NetFramework.
            return declared == RhpFramework.Unknown ? FromCoreLibrary(md) : declared;
        }
        catch (BadImageFormatException)
        {
            return RhpFramework.Unknown;
        }
        catch (IOException)
        {
            return RhpFramework.Unknown;
        }
    }

    private static RhpFramework FromTargetFrameworkAttribute(MetadataReader md)
    {
        foreach (var handle in md.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attribute = md.GetCustomAttribute(handle);
            if (AttributeTypeName(md, attribute) != "TargetFrameworkAttribute")
            {
                continue;
            }

            var value = md.GetBlobReader(attribute.Value);
            // A custom attribute blob starts with the prolog value 1; a shorter or different blob
            // is skipped rather than treated as an error.
            if (value.Length < 2 || value.ReadUInt16() != 1)
            {
                continue; // not a standard custom attribute blob
            }

            // The first constructor argument is the framework name, so
            // ".NETFramework,Version=v4.8" matches the first prefix; a null string is skipped.
            var framework = value.ReadSerializedString();
            if (framework is null)
            {
                continue;
            }

            if (framework.StartsWith(".NETFramework", StringComparison.OrdinalIgnoreCase)) return RhpFramework.NetFramework;
            if (framework.StartsWith(".NETCoreApp", StringComparison.OrdinalIgnoreCase))   return RhpFramework.NetCore;
            if (framework.StartsWith(".NETStandard", StringComparison.OrdinalIgnoreCase))  return RhpFramework.NetStandard;
        }

        return RhpFramework.Unknown;
    }

    /// <summary>A plug-in that declares no target framework is judged by the library it references.</summary>
    private static RhpFramework FromCoreLibrary(MetadataReader md)
    {
        var referencesFramework = false;
        var referencesCore      = false;
        var referencesStandard  = false;

        foreach (var handle in md.AssemblyReferences)
        {
            var name = md.GetString(md.GetAssemblyReference(handle).Name);
            referencesFramework |= name.Equals("mscorlib", StringComparison.OrdinalIgnoreCase);
            referencesCore      |= name.Equals("System.Runtime", StringComparison.OrdinalIgnoreCase);
            referencesStandard  |= name.Equals("netstandard", StringComparison.OrdinalIgnoreCase);
        }

        // The order matters: netstandard wins over System.Runtime, and System.Runtime over
        // mscorlib, so an assembly referencing both mscorlib and netstandard reports NetStandard.
        if (referencesStandard) return RhpFramework.NetStandard;
        if (referencesCore)     return RhpFramework.NetCore;
        return referencesFramework ? RhpFramework.NetFramework : RhpFramework.Unknown;
    }

    /// <summary>The name of the type a custom attribute's constructor belongs to; empty if it can't be resolved.</summary>
    private static string AttributeTypeName(MetadataReader md, CustomAttribute attribute)
    {
        // Only the simple type name is returned, so any type named TargetFrameworkAttribute
        // matches, whatever its namespace.
        switch (attribute.Constructor.Kind)
        {
            case HandleKind.MethodDefinition:
            {
                var ctor = md.GetMethodDefinition((MethodDefinitionHandle)attribute.Constructor);
                return md.GetString(md.GetTypeDefinition(ctor.GetDeclaringType()).Name);
            }

            case HandleKind.MemberReference:
            {
                var member = md.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                // A constructor whose parent is not a type reference, such as one on a generic
                // type instance, yields empty, which never matches.
                return member.Parent.Kind == HandleKind.TypeReference
                    ? md.GetString(md.GetTypeReference((TypeReferenceHandle)member.Parent).Name)
                    : string.Empty;
            }

            default:
                return string.Empty;
        }
    }
}
