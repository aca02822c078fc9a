/*
 * Groups a workspace's directory and file paths, its path lists and its warnings into one
 * positional record.
 */
using System.Collections.Generic;

namespace DaltaLor.Core;

/// <summary>
/// Record equality compares the three lists by reference, not by their contents.
/// </summary>
public sealed record AgentProjectWorkspace(
    string RootDirectory,
    string AgentDirectory,
    string KnowledgeDirectory,
    string BackupsDirectory,
    string AuditFilePath,
    IReadOnlyList<string> GuidanceFiles,
    IReadOnlyList<string> AdditionalStartInstructionPaths,
    IReadOnlyList<string> Warnings);
