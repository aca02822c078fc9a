/*
 * Declares asynchronous client contracts for project model calls and ACP turns, plus a three-value
 * job mode whose default is Chat.
 */
namespace DaltaLor.Core;

public interface IHermesProjectModelClient
{
    Task<HermesNormalResult> ChatAsync(
        IReadOnlyList<OllamaChatMessage> messages,
        CancellationToken cancellationToken = default);

    Task<HermesProjectModelOutcome> AskAsync(
        IReadOnlyList<OllamaChatMessage> messages,
        bool expectsAction,
        CancellationToken cancellationToken = default);
}

public enum HermesJobMode
{
    Chat,
    Plan,
    Candidate
}

public interface IDaltaLorAcpTurnClient
{
    /// <summary>
    /// Unlike the two methods above, this one takes its cancellation token with no default, so
    /// every caller must pass one.
    /// </summary>
    Task<DaltaLorAcpRunResult> RunAsync(
        AgentMailboxRequest request,
        AgentMailboxWorkspace workspace,
        AgentModelSelection selection,
        string hermesAcpExecutable,
        string bridgeAssembly,
        CancellationToken cancellationToken);
}
