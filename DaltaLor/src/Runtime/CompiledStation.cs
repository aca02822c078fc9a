/*
 * Wraps a compiled station script together with the collectible load context that holds its
 * assembly, so that running it and unloading it stay paired.
 */
using System.Runtime.Loader;

namespace DaltaLor.Runtime;

public sealed class CompiledStation : IDisposable
{
    private AssemblyLoadContext? _loadContext;
    private IStationScript? _script;

    internal CompiledStation(AssemblyLoadContext loadContext, IStationScript script)
    {
        _loadContext = loadContext;
        _script = script;
    }

    /// <summary>
    /// After Dispose the script reference is null, so a late call throws ObjectDisposedException
    /// instead of running unloaded code.
    /// </summary>
    public void Execute(StationContext context) =>
        (_script ?? throw new ObjectDisposedException(nameof(CompiledStation))).Run(context);

    public void Dispose()
    {
        // The script reference is dropped before Unload because the context can only be collected
        // once nothing holds its types; repeated Dispose calls do nothing.
        _script = null;
        _loadContext?.Unload();
        _loadContext = null;
    }
}
