/*
 * Defines the operations an agent request can carry as a record hierarchy that System.Text.Json
 * reads and writes polymorphically, picking the concrete record from the JSON "kind" property.
 * Each record here passes its own kind string to the base constructor, so Kind agrees with the
 * discriminator registered for that record. Most operations keep their requests as raw JsonElement
 * values and leave their shape to the code that runs them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

/// <summary>
/// An object such as {"kind": "validate"} is read as AgentValidateOperation. A kind not listed here
/// maps to none of these records.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(AgentInspectOperation), "inspect_current")]
[JsonDerivedType(typeof(AgentCreateObjectsOperation), "create_objects")]
[JsonDerivedType(typeof(AgentPlaceObjectsOperation), "place_objects")]
[JsonDerivedType(typeof(AgentSetCollisionOperation), "set_collision")]
[JsonDerivedType(typeof(AgentSetSupportPayloadOperation), "set_support_payload")]
[JsonDerivedType(typeof(AgentAttachSupportOperation), "attach_support")]
[JsonDerivedType(typeof(AgentClearSupportPayloadOperation), "clear_support_payload")]
[JsonDerivedType(typeof(AgentReplaceMaterialAssignmentsOperation), "replace_material_assignments")]
[JsonDerivedType(typeof(AgentCreatePhysMaterialOperation), "create_phys_material")]
[JsonDerivedType(typeof(AgentSetPhysMaterialRelationshipOperation), "set_phys_material_relationship")]
[JsonDerivedType(typeof(AgentValidateOperation), "validate")]
[JsonDerivedType(typeof(AgentCacheModGraphOperation), "cache_mod_graph")]
[JsonDerivedType(typeof(AgentSaveCameraOperation), "save_camera")]
[JsonDerivedType(typeof(AgentRestoreCameraOperation), "restore_camera")]
public abstract record AgentOperation
{
    /// <summary>
    /// Only derived records can set the kind. The string passed must equal that record's
    /// JsonDerivedType discriminator, or Kind will disagree with the serialized JSON.
    /// </summary>
    protected AgentOperation(string kind)
    {
        Kind = kind;
    }

    public string Kind { get; }
}

/// <summary>
/// Carries no payload, so the kind alone selects the action.
/// </summary>
public sealed record AgentInspectOperation() : AgentOperation("inspect_current");

/// <summary>
/// Objects stays an unparsed JsonElement and is not checked for structure here.
/// </summary>
public sealed record AgentCreateObjectsOperation(JsonElement Objects) : AgentOperation("create_objects");

public sealed record AgentPlaceObjectsOperation(JsonElement Requests, string PlacementMode) : AgentOperation("place_objects");

public sealed record AgentSetCollisionOperation(JsonElement Requests) : AgentOperation("set_collision");

public sealed record AgentSetSupportPayloadOperation(JsonElement Requests) : AgentOperation("set_support_payload");

public sealed record AgentAttachSupportOperation(JsonElement Requests) : AgentOperation("attach_support");

public sealed record AgentClearSupportPayloadOperation(JsonElement Requests) : AgentOperation("clear_support_payload");

public sealed record AgentReplaceMaterialAssignmentsOperation(JsonElement Requests) : AgentOperation("replace_material_assignments");

/// <summary>
/// Unlike most operations, this one carries typed scalar fields instead of a raw request payload.
/// </summary>
public sealed record AgentCreatePhysMaterialOperation(
    string MaterialAssetGuid,
    string AssetPath,
    float Density) : AgentOperation("create_phys_material");

public sealed record AgentSetPhysMaterialRelationshipOperation(JsonElement Requests) : AgentOperation("set_phys_material_relationship");

/// <summary>
/// Carries no payload, like inspect_current.
/// </summary>
public sealed record AgentValidateOperation() : AgentOperation("validate");

/// <summary>
/// EligibleClasses is read from a JSON array of strings.
/// </summary>
public sealed record AgentCacheModGraphOperation(
    string ModId,
    IReadOnlyList<string> EligibleClasses) : AgentOperation("cache_mod_graph");
