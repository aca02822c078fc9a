namespace DaltaLor.Core;

/// <summary>
/// One component type discovered at snapshot time.
/// </summary>
public sealed record CanvasComponentCatalogEntry(
    string ComponentGuid,
    string Name,
    string NickName,
    string Category,
    string SubCategory,
    string LibraryGuid,
    string LibraryName,
    string RuntimeType,
    bool Obsolete);
