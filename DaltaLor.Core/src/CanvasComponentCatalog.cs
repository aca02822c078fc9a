namespace DaltaLor.Core;

/// <summary>
/// All component types available in the current Grasshopper + plugin runtime.
/// </summary>
public sealed record CanvasComponentCatalog(
    string Schema,
    string CatalogSha256,
    IReadOnlyList<CanvasComponentCatalogEntry> Components);
