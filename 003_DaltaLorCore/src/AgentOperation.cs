using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// The "kind" values registered here select the record type when reading JSON. Each must match the
/// string that derived record passes to the base, so a new operation needs both a registration and
/// a matching constructor argument.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(AgentBakeSceneOperation), "bake_scene")]
[JsonDerivedType(typeof(AgentCaptureViewportOperation), "capture_viewport")]
public abstract record AgentOperation(
    [property: JsonPropertyName("kind")] string Kind);

/// <summary>
/// Channels are listed in plan order. An empty list is accepted by the type.
/// </summary>
public sealed record AgentBakeSceneOperation(
    [property: JsonPropertyName("channels")] IReadOnlyList<AgentBakeChannel> Channels) : AgentOperation("bake_scene");

/// <summary>
/// ReplacePrevious tells the baker whether earlier output for this channel is removed before the
/// new layer is written.
/// </summary>
public sealed record AgentBakeChannel(
    [property: JsonPropertyName("channelId")] Guid ChannelId,
    [property: JsonPropertyName("stationId")] Guid StationId,
    [property: JsonPropertyName("outputId")] string OutputId,
    [property: JsonPropertyName("layerPath")] string LayerPath,
    [property: JsonPropertyName("materialName")] string MaterialName,
    [property: JsonPropertyName("materialColor")] string MaterialColor,
    [property: JsonPropertyName("textureFileName")] string TextureFileName,
    [property: JsonPropertyName("replacePrevious")] bool ReplacePrevious);

/// <summary>
/// Width and Height are in pixels. The type does not check their range.
/// </summary>
public sealed record AgentCaptureViewportOperation(
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("hideGrasshopperPreview")] bool HideGrasshopperPreview,
    [property: JsonPropertyName("autoOpenResult")] bool AutoOpenResult,
    [property: JsonPropertyName("openCaptureFolder")] bool OpenCaptureFolder,
    [property: JsonPropertyName("openCapturedImage")] bool OpenCapturedImage) : AgentOperation("capture_viewport");
