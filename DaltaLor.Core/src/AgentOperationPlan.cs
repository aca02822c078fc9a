/*
 * Describes a JSON plan made of a schema tag, a plan id, the hash of the source graph, and an
 * ordered list of operations read through the "kind" discriminator. It also describes the
 * workspace directories for pending requests, current receipts and receipt history.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public sealed record AgentOperationWorkspace(
    [property: JsonPropertyName("rootDirectory")] string RootDirectory,
    [property: JsonPropertyName("pendingRequestsDirectory")] string PendingRequestsDirectory,
    [property: JsonPropertyName("currentReceiptsDirectory")] string CurrentReceiptsDirectory,
    [property: JsonPropertyName("receiptHistoryDirectory")] string ReceiptHistoryDirectory);

public sealed record AgentOperationPlan(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("planId")] Guid PlanId,
    [property: JsonPropertyName("sourceGraphSha256")] string SourceGraphSha256,
    [property: JsonPropertyName("operations")] IReadOnlyList<AgentOperation> Operations);
