#if NETFRAMEWORK
using System.Reflection;

namespace System.Runtime.Loader;

/// <summary>
/// net48 under Mono has no collectible load context: each compiled station loads as a new
/// assembly, so a recompiled station still replaces the old one; Unload only drops the reference.
/// </summary>
internal abstract class AssemblyLoadContext(bool isCollectible)
{
    public bool IsCollectible { get; } = isCollectible;

    protected virtual Assembly? Load(AssemblyName assemblyName) => null;

    public Assembly LoadFromStream(Stream assembly)
    {
        using var copy = new MemoryStream();
        assembly.CopyTo(copy);
        return Assembly.Load(copy.ToArray());
    }

    public void Unload()
    {
    }
}
#endif
