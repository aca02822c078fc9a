namespace DaltaLor.Core;

/// <summary>One complete project workspace opened from the same manifest.</summary>
public sealed record ProjectWorkspaceBootstrapResult(
    ProjectLayout Layout,
    ProjectManifest Manifest,
    ProjectVisionWorkspace Vision,
    AgentProjectWorkspace AgentWorkspace,
    AgentMailboxWorkspace AgentMailbox);

/// <summary>
/// Ensures personal Station and mailbox files exist independently of Vision.
/// </summary>
public static class ProjectWorkspaceBootstrap
{
    /// <summary>
    /// Creates directories before loading the manifest, and loads the manifest before the vision
    /// card, because the card is built from it; mailbox, soul profile and agent files depend only
    /// on the layout.
    /// </summary>
    public static ProjectWorkspaceBootstrapResult Ensure(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        layout.EnsureProjectDirectories();
        var manifest = ProjectManifestStore.LoadOrCreate(layout, null);
        var vision = ProjectVisionStore.Ensure(layout, manifest);
        var agentMailbox = AgentMailboxStore.Ensure(layout);
        AgentSoulProfileStore.Ensure(layout);
        var agentWorkspace = AgentProjectWorkspaceStore.Ensure(layout);
        return new(layout, manifest, vision, agentWorkspace, agentMailbox);
    }
}
