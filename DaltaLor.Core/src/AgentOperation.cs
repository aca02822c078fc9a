/*
 * Defines the operation types a plan can carry, the receipt that reports their outcome, and the
 * exception for a plan that is rejected. Operations share one polymorphic JSON shape keyed by a
 * "kind" discriminator. Each concrete record also passes a fixed kind string to the base, so code
 * can switch on Kind without reading JSON. A receipt ties a plan to the graph hashes before and
 * after it ran, with a list of per-operation results.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// Kind is JsonIgnore'd, so the serializer's own "kind" discriminator is the only one written, e.g.
/// a bake entry reads {"kind":"bake_scene","channels":[...]}.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(AgentBakeSceneOperation), "bake_scene")]
[JsonDerivedType(typeof(AgentCaptureViewportOperation), "capture_viewport")]
public abstract record AgentOperation(
    [property: JsonIgnore] string Kind);

public sealed record AgentBakeSceneOperation(
    [property: JsonPropertyName("channels")] IReadOnlyList<AgentBakeChannel> Channels) : AgentOperation("bake_scene");

public sealed record AgentBakeChannel(
    [property: JsonPropertyName("channelId")] Guid ChannelId,
    [property: JsonPropertyName("stationId")] Guid StationId,
    [property: JsonPropertyName("outputId")] string OutputId,
    [property: JsonPropertyName("layerPath")] string LayerPath,
    [property: JsonPropertyName("materialName")] string MaterialName,
    [property: JsonPropertyName("materialColor")] string MaterialColor,
    [property: JsonPropertyName("textureFileName")] string TextureFileName,
    [property: JsonPropertyName("replacePrevious")] bool ReplacePrevious);

public sealed record AgentCaptureViewportOperation(
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("hideGrasshopperPreview")] bool HideGrasshopperPreview,
    [property: JsonPropertyName("autoOpenResult")] bool AutoOpenResult,
    [property: JsonPropertyName("openCaptureFolder")] bool OpenCaptureFolder,
    [property: JsonPropertyName("openCapturedImage")] bool OpenCapturedImage) : AgentOperation("capture_viewport");

public sealed record AgentSaveCameraOperation(int Slot) : AgentOperation("save_camera");

public sealed record AgentRestoreCameraOperation(int Slot) : AgentOperation("restore_camera");

/// <summary>
/// Has no JsonPropertyName attributes, so its JSON names follow the serializer options in use
/// rather than the fixed camelCase names on the plan types.
/// </summary>
public sealed record AgentOperationReceipt(
    string Schema,
    Guid PlanId,
    string PlanSha256,
    string SourceGraphSha256,
    string ResultGraphSha256,
    string Status,
    string Message,
    string CompletedAtUtc,
    IReadOnlyList<AgentOperationResult> Results);

public sealed record AgentOperationResult(
    string Kind,
    string Status,
    string Message,
    IReadOnlyList<string> ArtifactPaths,
    IReadOnlyList<string> ObjectIds);

public sealed class AgentOperationPlanException : Exception
{
    public AgentOperationPlanException(string message) : base(message)
    {
    }
}
