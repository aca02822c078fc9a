/*
 * Derives a fixed set of file and folder paths under a "canvas" folder inside a project root, and
 * holds the outcome of writing graph snapshots. FromLayout builds every path, and
 * EnsureDirectories creates the folders those paths sit in.
 */
namespace DaltaLor.Core;

public sealed record CanvasWorkspace(
    string RootDirectory,
    string OverviewFilePath,
    string FullGraphFilePath,
    string DaltaLorGraphFilePath,
    string ComponentCatalogFilePath,
    string PendingRequestsDirectory,
    string ReceiptsDirectory,
    string CurrentReceiptsDirectory,
    string ReceiptHistoryDirectory,
    string LatestReceiptFilePath)
{
    /// <summary>
    /// Computed on each access, so a copy made with a new RootDirectory yields a matching path,
    /// unlike the stored paths.
    /// </summary>
    public string QuickComponentCatalogFilePath => Path.Combine(RootDirectory, "component_catalog.quick.json");

    public static CanvasWorkspace FromLayout(ProjectLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // A layout root of /proj gives /proj/canvas, with receipts under /proj/canvas/receipts.
        var rootDirectory = Path.Combine(layout.RootDirectory, "canvas");
        var receiptsDirectory = Path.Combine(rootDirectory, "receipts");

        return new CanvasWorkspace(
            RootDirectory: rootDirectory,
            OverviewFilePath: Path.Combine(rootDirectory, "OVERVIEW.md"),
            FullGraphFilePath: Path.Combine(rootDirectory, "graph.full.json"),
            DaltaLorGraphFilePath: Path.Combine(rootDirectory, "graph.daltalor.json"),
            ComponentCatalogFilePath: Path.Combine(rootDirectory, "component_catalog.json"),
            PendingRequestsDirectory: Path.Combine(rootDirectory, "requests", "pending"),
            ReceiptsDirectory: receiptsDirectory,
            CurrentReceiptsDirectory: Path.Combine(receiptsDirectory, "current"),
            ReceiptHistoryDirectory: Path.Combine(receiptsDirectory, "history"),
            LatestReceiptFilePath: Path.Combine(receiptsDirectory, "latest.json"));
    }

    /// <summary>
    /// CreateDirectory also makes missing parents and skips existing folders, so repeat calls do no
    /// harm.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(PendingRequestsDirectory);
        Directory.CreateDirectory(ReceiptsDirectory);
        Directory.CreateDirectory(CurrentReceiptsDirectory);
        Directory.CreateDirectory(ReceiptHistoryDirectory);
    }
}

/// <summary>
/// Pairs both graph snapshots with flags for which of four outputs changed.
/// </summary>
public sealed record CanvasMirrorWriteResult(
    CanvasGraphSnapshot FullGraph,
    CanvasGraphSnapshot DaltaLorGraph,
    bool FullGraphChanged,
    bool DaltaLorGraphChanged,
    bool OverviewChanged,
    bool CatalogChanged);
