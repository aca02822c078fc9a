namespace DaltaLor.Core;

/// <summary>Validated paths for one dedicated agent's file inbox/outbox.</summary>
public sealed record AgentMailboxWorkspace(
    string RootDirectory,
    string AgentDirectory,
    string MailboxDirectory,
    string InboxDirectory,
    string OutboxDirectory,
    string ArchiveDirectory,
    string SessionsDirectory,
    string ReadmeFilePath,
    string ProtocolFilePath);
