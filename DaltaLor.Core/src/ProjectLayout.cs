/*
 * Derives every path a DaltaLor station uses from the location of its Grasshopper document and an
 * instance Guid. It also names station folders so that the identity and a readable suffix can be
 * recovered from the folder name. FromDocument computes the whole set once. WithReadableName and
 * WithStationDirectoryName return copies in which only the station-level paths move, while
 * project-level and canvas paths stay put. The Build and Extract helpers mirror each other around
 * the prefix and the first underscore after it. EnsureDirectories, or EnsureProjectDirectories for
 * the shared tree alone, creates the folders on disk.
 */
using System;
using System.IO;

namespace DaltaLor.Core;

/// <summary>
/// Deterministic on-disk layout for a single DaltaLor station inside its Grasshopper project.
/// </summary>
public sealed record ProjectLayout(
    string GrasshopperDocumentPath,
    string RootDirectory,
    string BackupsDirectory,
    string ProjectDirectory,
    string ProjectManifestFilePath,
    string VariantsDirectory,
    string StationsDirectory,
    string RemovedStationsDirectory,
    string StationDirectory,
    string RemovedStationDirectory,
    string StationFilePath,
    string VisionFilePath,
    string SpecificationFilePath,
    string GeneratedCodeFilePath,
    string StationMetadataFilePath,
    string StationCommunicationStateFilePath,
    string LogsDirectory,
    string CacheDirectory,
    string GeometryOutputDirectory,
    string StationHistoryDirectory,
    string StationAssistDirectory,
    string StationAssistArtifactsDirectory)
{
    /// <summary>
    /// Parsing matches this prefix case-insensitively, so both Extract methods accept a folder
    /// whose prefix differs only in case, and they slice off exactly its length.
    /// </summary>
    public const string StationDirectoryPrefix = "DaltaLor_Station_";

    /// <summary>
    /// This is not one of the positional parameters, so it is set only through an initializer, as
    /// FromDocument does. Copies made with `with` carry it over unchanged, so renaming a station
    /// keeps the same Guid.
    /// </summary>
    public Guid InstanceId { get; init; }

    public string ShortInstanceId => GetShortInstanceId(InstanceId);

    public string StationLogFilePath => Path.Combine(LogsDirectory, "station.log");

    /// <summary>
    /// Reload paths hang off StationAssistDirectory, so they follow a rename without being listed
    /// in WithStationDirectoryName.
    /// </summary>
    public string StationReloadDirectory => Path.Combine(StationAssistDirectory, "reload");

    public string StationReloadLatestReceiptFilePath => Path.Combine(StationReloadDirectory, "latest.md");

    public string StationReloadCurrentStatusDirectory => Path.Combine(StationReloadDirectory, "current");

    public string StationAgentInstructionsFilePath => Path.Combine(StationDirectory, "AGENTS.md");

    public string StationAgentInstructionsGeneratedFilePath => Path.Combine(StationDirectory, "AGENTS.generated.md");

    /// <summary>
    /// Canvas paths derive from RootDirectory alone, so every station of the same document shares
    /// them and station renames leave them untouched.
    /// </summary>
    public string CanvasDirectory => Path.Combine(RootDirectory, "canvas");

    public string CanvasOverviewFilePath => Path.Combine(CanvasDirectory, "OVERVIEW.md");

    public string CanvasFullGraphFilePath => Path.Combine(CanvasDirectory, "graph.full.json");

    public string CanvasDaltaLorGraphFilePath => Path.Combine(CanvasDirectory, "graph.daltalor.json");

    public string CanvasComponentCatalogFilePath => Path.Combine(CanvasDirectory, "component_catalog.json");

    public string CanvasQuickComponentCatalogFilePath => Path.Combine(CanvasDirectory, "component_catalog.quick.json");

    public string CanvasPendingRequestsDirectory => Path.Combine(CanvasDirectory, "requests", "pending");

    public string CanvasReceiptsDirectory => Path.Combine(CanvasDirectory, "receipts");

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and the slice keeps the first 8.
    /// </summary>
    public static string GetShortInstanceId(Guid instanceId) => instanceId.ToString("N")[..8];

    public static string BuildStationDirectoryName(Guid instanceId, string? humanReadableName = null) =>
        BuildStationDirectoryName(instanceId.ToString("N"), humanReadableName);

    /// <summary>
    /// The identity is used verbatim. The Guid overload passes all 32 hex digits, not the
    /// 8-character short form, so a station built from a Guid is named "DaltaLor_Station_" plus
    /// 32 hex digits plus an optional "_" and suffix.
    /// </summary>
    public static string BuildStationDirectoryName(string shortInstanceId, string? humanReadableName = null)
    {
        // A null identity throws ArgumentNullException and an empty or whitespace one throws
        // ArgumentException, so no name is built with a blank identity.
        ArgumentException.ThrowIfNullOrWhiteSpace(shortInstanceId);

        string result = StationDirectoryPrefix + shortInstanceId;
        string suffix = SanitizeDirectorySuffix(humanReadableName);
        // A name that sanitizes to nothing gets no trailing underscore, which keeps
        // ExtractHumanReadableSuffix returning empty for it.
        if (!string.IsNullOrWhiteSpace(suffix))
        {
            result += "_" + suffix;
        }

        return result;
    }

    public static string ExtractShortInstanceId(string directoryName)
    {
        // For example, "DaltaLor_Station_" plus 32 hex digits plus "_Roof" has the 32 digits as
        // its identity, and this returns the first 8 of them. An identity shorter than 8
        // characters is returned whole.
        string identity = ExtractDirectoryIdentity(directoryName);
        return identity[..Math.Min(8, identity.Length)];
    }

    public static string ExtractDirectoryIdentity(string directoryName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryName);

        if (!directoryName.StartsWith(StationDirectoryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"'{directoryName}' is not a DaltaLor station directory name.", nameof(directoryName));
        }

        // The text after the prefix, up to the first underscore, is the identity. This relies on
        // the identity holding no underscore, which the Guid "N" form satisfies, while the suffix
        // may contain underscores of its own.
        string remainder = directoryName[StationDirectoryPrefix.Length..];
        int separatorIndex = remainder.IndexOf('_');
        return separatorIndex < 0 ? remainder : remainder[..separatorIndex];
    }

    public static string ExtractHumanReadableSuffix(string directoryName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryName);

        if (!directoryName.StartsWith(StationDirectoryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"'{directoryName}' is not a DaltaLor station directory name.", nameof(directoryName));
        }

        string remainder = directoryName[StationDirectoryPrefix.Length..];
        int separatorIndex = remainder.IndexOf('_');
        // Only the text after the first underscore counts, so "DaltaLor_Station_abc_Roof_A" yields
        // "Roof_A" and "DaltaLor_Station_abc_" yields an empty string.
        return separatorIndex < 0 || separatorIndex >= remainder.Length - 1
            ? string.Empty
            : remainder[(separatorIndex + 1)..];
    }

    public static ProjectLayout FromDocument(string grasshopperDocumentPath, Guid instanceId, string? humanReadableName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(grasshopperDocumentPath);

        // Normalizing to a full path first resolves a relative document path against the current
        // directory, so the stored document path and every derived path are absolute.
        string fullPath = Path.GetFullPath(grasshopperDocumentPath);
        string extension = Path.GetExtension(fullPath);
        if (!extension.Equals(".gh", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".ghx", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The Grasshopper document must have a .gh or .ghx path.", nameof(grasshopperDocumentPath));
        }

        // GetDirectoryName returns null only for a root path, which cannot hold the DaltaLor
        // folder beside the document.
        string documentDirectory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("The Grasshopper document has no parent directory.", nameof(grasshopperDocumentPath));
        // For example, a document at /work/bridge.gh gives the root /work/DaltaLor and stations
        // under /work/DaltaLor/active/stations. Removed stations mirror that under
        // /work/DaltaLor/removed/stations with the same folder name.
        string rootDirectory = Path.Combine(documentDirectory, "DaltaLor");
        string stationsDirectory = Path.Combine(rootDirectory, "active", "stations");
        string removedStationsDirectory = Path.Combine(rootDirectory, "removed", "stations");
        string stationDirectoryName = BuildStationDirectoryName(instanceId, humanReadableName);
        string stationDirectory = Path.Combine(stationsDirectory, stationDirectoryName);

        return new ProjectLayout(
            GrasshopperDocumentPath: fullPath,
            RootDirectory: rootDirectory,
            BackupsDirectory: Path.Combine(rootDirectory, "backups"),
            ProjectDirectory: Path.Combine(rootDirectory, "project"),
            ProjectManifestFilePath: Path.Combine(rootDirectory, "project", "project_manifest.json"),
            VariantsDirectory: Path.Combine(rootDirectory, "project", "variants"),
            StationsDirectory: stationsDirectory,
            RemovedStationsDirectory: removedStationsDirectory,
            StationDirectory: stationDirectory,
            RemovedStationDirectory: Path.Combine(removedStationsDirectory, stationDirectoryName),
            StationFilePath: Path.Combine(stationDirectory, "station.md"),
            VisionFilePath: Path.Combine(stationDirectory, "vision.md"),
            SpecificationFilePath: Path.Combine(stationDirectory, "specification.md"),
            GeneratedCodeFilePath: Path.Combine(stationDirectory, "assist", "generated_code.cs"),
            StationMetadataFilePath: Path.Combine(stationDirectory, "metadata.json"),
            StationCommunicationStateFilePath: Path.Combine(stationDirectory, "assist", "communication_state.json"),
            LogsDirectory: Path.Combine(stationDirectory, "logs"),
            CacheDirectory: Path.Combine(stationDirectory, "cache"),
            GeometryOutputDirectory: Path.Combine(stationDirectory, "geometry_output"),
            StationHistoryDirectory: Path.Combine(stationDirectory, "history"),
            StationAssistDirectory: Path.Combine(stationDirectory, "assist"),
            StationAssistArtifactsDirectory: Path.Combine(stationDirectory, "assist", "artifacts"))
        {
            InstanceId = instanceId
        };
    }

    public ProjectLayout WithReadableName(string readableName)
    {
        // The identity is read back from the current folder name rather than taken from
        // InstanceId. A layout renamed through WithStationDirectoryName therefore keeps whatever
        // identity that folder carries, and the old suffix is dropped in favour of the new one. A
        // folder without the prefix makes this throw.
        string shortInstanceId = ExtractDirectoryIdentity(Path.GetFileName(StationDirectory));
        string directoryName = BuildStationDirectoryName(shortInstanceId, readableName);
        return WithStationDirectoryName(directoryName);
    }

    public ProjectLayout WithStationDirectoryName(string stationDirectoryName)
    {
        // The name is not checked for the station prefix, so a folder that breaks the naming rule
        // is accepted here but makes a later WithReadableName throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(stationDirectoryName);

        string stationDirectory = Path.Combine(StationsDirectory, stationDirectoryName);
        // These station-level paths must match the ones FromDocument builds. A path added to one
        // list but not the other would still point into the old folder after a rename.
        return this with
        {
            StationDirectory = stationDirectory,
            RemovedStationDirectory = Path.Combine(RemovedStationsDirectory, stationDirectoryName),
            StationFilePath = Path.Combine(stationDirectory, "station.md"),
            VisionFilePath = Path.Combine(stationDirectory, "vision.md"),
            SpecificationFilePath = Path.Combine(stationDirectory, "specification.md"),
            GeneratedCodeFilePath = Path.Combine(stationDirectory, "assist", "generated_code.cs"),
            StationMetadataFilePath = Path.Combine(stationDirectory, "metadata.json"),
            StationCommunicationStateFilePath = Path.Combine(stationDirectory, "assist", "communication_state.json"),
            LogsDirectory = Path.Combine(stationDirectory, "logs"),
            CacheDirectory = Path.Combine(stationDirectory, "cache"),
            GeometryOutputDirectory = Path.Combine(stationDirectory, "geometry_output"),
            StationHistoryDirectory = Path.Combine(stationDirectory, "history"),
            StationAssistDirectory = Path.Combine(stationDirectory, "assist"),
            StationAssistArtifactsDirectory = Path.Combine(stationDirectory, "assist", "artifacts")
        };
    }

    private static string SanitizeDirectorySuffix(string? humanReadableName)
    {
        if (string.IsNullOrWhiteSpace(humanReadableName))
        {
            return string.Empty;
        }

        // Only non-blank names reach MachineIdentifier, and blank ones yield an empty suffix so
        // that no underscore is appended.
        return MachineIdentifier.FromDisplayName(humanReadableName, "Station", 96);
    }

    public void EnsureDirectories()
    {
        // Project folders come first. Directory.CreateDirectory creates missing parents and leaves
        // existing folders alone, so calling this again on an existing tree changes nothing.
        // RemovedStationDirectory and the reload folders are not created here.
        EnsureProjectDirectories();
        Directory.CreateDirectory(StationDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(CacheDirectory);
        Directory.CreateDirectory(GeometryOutputDirectory);
        Directory.CreateDirectory(StationHistoryDirectory);
        Directory.CreateDirectory(StationAssistDirectory);
        Directory.CreateDirectory(StationAssistArtifactsDirectory);
    }

    public void EnsureProjectDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(BackupsDirectory);
        Directory.CreateDirectory(ProjectDirectory);
        Directory.CreateDirectory(VariantsDirectory);
        Directory.CreateDirectory(StationsDirectory);
        Directory.CreateDirectory(RemovedStationsDirectory);
        // Canvas folders are delegated to a CanvasWorkspace built from this layout, so they are
        // created whenever the project tree is, even before any station folder exists.
        CanvasWorkspace.FromLayout(this).EnsureDirectories();
    }
}
