/*
 * Immutable outcome of one channel bake, including created object ids and receipt path.
 */
namespace DaltaLor;

internal sealed record RhinoBakeHostResult(
    Guid ChannelId,
    Guid BatchId,
    string LayerPath,
    string MaterialName,
    IReadOnlyList<Guid> ObjectIds,
    string ReceiptPath);
