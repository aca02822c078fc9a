/*
 * Runs the core workspace bootstrap, then adds DaltaLor-specific files to the project root.
 */
namespace DaltaLor;

using DaltaLor.Core;

internal static class DaltaLorProjectBootstrap
{
    public static ProjectWorkspaceBootstrapResult Ensure(ProjectLayout layout)
    {
        var result = ProjectWorkspaceBootstrap.Ensure(layout);
        DaltaLorRuntimeContract.Save(layout.RootDirectory);
        ComponentHandbook.Ensure(layout.RootDirectory);
        // Uses the agent workspace returned by the core bootstrap, so it must run after that call.
        RhinoCommonXmlApiContext.EnsureProjectReference(result.AgentWorkspace);
        return result;
    }
}
