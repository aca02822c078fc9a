/*
 * Exposes two public constant directory names, "agent" and "knowledge".
 */
namespace DaltaLor.Core;

public static partial class AgentProjectWorkspaceStore
{
    public const string AgentDirectoryName = "agent";
    public const string KnowledgeDirectoryName = "knowledge";
}
