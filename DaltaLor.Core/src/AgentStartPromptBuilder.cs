using System.Text;

namespace DaltaLor.Core;

/// <summary>Creates a concise main-chat bootstrap prompt for an automatically initialized agent project.</summary>
public static class AgentStartPromptBuilder
{
    /// <summary>Shown when the Grasshopper document still needs to be saved before it can be serialized.</summary>
    public const string SaveDocumentFirst = "Save the Grasshopper File. Then click Generate Agent Start Prompt.";

    /// <summary>
    /// Creates an explicit absolute-reference request for the automatically generated project root.
    /// The prompt deliberately avoids file contents: <c>AGENTS.md</c> remains the single protocol source.
    /// </summary>
    /// <param name="layout">The already-discovered project whose existing workspace should be referenced.</param>
    public static string Build(ProjectLayout layout)
    {
        // Both Ensure calls below write to disk, so the prompt can only be built for a project
        // whose directories may be created.
        ArgumentNullException.ThrowIfNull(layout);

        // Bootstrap is idempotent: this preserves edited guidance and never moves project files.
        var workspace = ProjectWorkspaceBootstrap.Ensure(layout).AgentWorkspace;

        // Calling Ensure here seeds a default profile and refreshes ACTIVE_SOUL.md, so the path
        // the prompt tells the agent to read exists.
        var soul = AgentSoulProfileStore.Ensure(layout);
        var prompt = new StringBuilder();
        prompt.AppendLine("We are working on a DaltaLor project for Grasshopper.");
        prompt.AppendLine("Generated DaltaLor project root:");
        prompt.AppendLine("```text");
        prompt.AppendLine(workspace.RootDirectory);
        prompt.AppendLine("```");
        prompt.AppendLine();
        // The root is fenced on its own line so an agent copies it exactly, including spaces and
        // underscores.
        prompt.AppendLine("Treat that exact directory as the sole current project; preserve underscores and spaces literally. For local file tools, use absolute paths inside it when supported; do not resolve project files from its parent or from sibling projects.");
        prompt.AppendLine("Read AGENTS.md there fully and follow its DaltaLor start, security and onboarding protocol. Clear goal: follow Station planning. Otherwise offer geometry, vision or a demo prompt, plus reference-file modelling as described in AGENTS.md. Load only the task's knowledge route after a goal is known.");
        prompt.AppendLine($"Active Agent Soul: {soul.ProfileName}; agent language: {soul.LanguageName}; revision: {soul.Revision}. " +
                          "Read `agent/behavior/ACTIVE_SOUL.md` before your first reply and apply it without changing any security boundary.");
        foreach (var preservedGuidance in workspace.AdditionalStartInstructionPaths)
        {
            // Use stable slash-separated paths, independent of the host operating system.
            var relativePath = Path.GetRelativePath(workspace.RootDirectory, preservedGuidance).Replace('\\', '/');
            prompt.AppendLine();
            prompt.AppendLine($"DaltaLor preserved an edited generated guidance file. Also read `{relativePath}`; the edited file was not overwritten.");
        }
        // A second block keeps the broad protocol file readable while still making a loose
        // reference-guide workspace immediately actionable for an AI agent.
        var inputs = UserInputInventory.Describe(workspace.RootDirectory);
        // The inventory is appended only when it has text, so an empty workspace adds no trailing
        // blank block.
        if (inputs.Length > 0) prompt.AppendLine("\n" + inputs);
        // TrimEnd drops the final newline left by AppendLine so the prompt pastes cleanly.
        return prompt.ToString().TrimEnd();
    }
}
