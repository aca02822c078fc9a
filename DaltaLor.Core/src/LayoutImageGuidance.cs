namespace DaltaLor.Core;

/// <summary>Guidance stages for layout and images; each takes the previous text and gives the next version.</summary>
public static class LayoutImageGuidance
{
    public static string FirstBuild(string prior) => prior
        .Replace("first-build-card/v19", "first-build-card/v20", StringComparison.Ordinal);

    public static string Presentation(string prior) => prior
        .Replace("station-presentation/v14", "station-presentation/v15", StringComparison.Ordinal);

    public static string Bake(string prior) => prior
        .Replace("scene-bake-preparation/v6", "scene-bake-preparation/v7", StringComparison.Ordinal);
}

/// <summary>Guidance stages for incremental presentation; each takes the previous text and gives the next version.</summary>
public static class IncrementPresentationGuidance
{
    public static string FirstBuild(string prior) => prior
        .Replace("first-build-card/v16", "first-build-card/v17", StringComparison.Ordinal);

    public static string Presentation(string prior) => prior
        .Replace("station-presentation/v12", "station-presentation/v13", StringComparison.Ordinal);
}
