/*
 * Builds the options for the restricted ACP runner. It first resolves the requested channel and
 * model exactly against what this host offers, including the given local model names. It then
 * locates two files: the ACP executable at a fixed path under LocalApplicationData, and the bridge
 * DLL next to this assembly. A missing file raises AgentMailboxException, so callers either get
 * complete options or an exception.
 */
using System;
using System.Collections.Generic;

namespace DaltaLor;

internal static class DaltaLorRestrictedAcpRuntime
{
    public static DaltaLor.Core.RestrictedAcpRunnerOptions ResolveOptions(
        TimeSpan timeout,
        string requestedChannel,
        string requestedModel,
        IEnumerable<string> localOllamaModels,
        IReadOnlyList<string> selectedProjectContexts)
    {
        // Model resolution runs before either file check, so a channel or model error is reported
        // ahead of an installation error.
        DaltaLor.Core.AgentModelSelection selection = DaltaLor.Core.AgentModelChannelPolicy.ResolveExact(
            requestedChannel,
            requestedModel,
            DaltaLor.Core.AgentModelChannelPolicy.BuildCurrentHostAvailability(localOllamaModels));
        // The arguments are evaluated in order, so a missing executable is reported before a
        // missing bridge.
        return new DaltaLor.Core.RestrictedAcpRunnerOptions(
            ResolveHermesAcpExecutable(),
            ResolveBridgeAssembly(),
            timeout,
            selection,
            selectedProjectContexts);
    }

    private static string ResolveHermesAcpExecutable()
    {
        string local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        string path = System.IO.Path.Combine(local, "hermes", "hermes-agent", "venv", "Scripts", "hermes-acp.exe");
        if (!System.IO.File.Exists(path))
            throw new DaltaLor.Core.AgentMailboxException(
                "Official Hermes ACP executable was not found in the normal local Hermes installation.");
        return path;
    }

    private static string ResolveBridgeAssembly()
    {
        string directory = System.IO.Path.GetDirectoryName(typeof(DaltaLorRestrictedAcpRuntime).Assembly.Location);
        // When the assembly directory is null or blank, the empty path fails File.Exists and
        // raises the same exception as a missing DLL.
        string path = string.IsNullOrWhiteSpace(directory)
            ? string.Empty
            : System.IO.Path.Combine(directory, "DaltaLor.AcpBridge.dll");
        if (!System.IO.File.Exists(path))
            throw new DaltaLor.Core.AgentMailboxException(
                "DaltaLor ACP bridge is not installed beside DaltaLor. Rebuild and publish the matching release.");
        return path;
    }
}
