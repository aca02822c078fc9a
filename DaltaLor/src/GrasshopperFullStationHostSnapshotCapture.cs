/*
 * Reads the live component's input and output parameters into a Core host snapshot and builds one
 * serialized rollback payload per Station parameter, without changing the host. Capture checks
 * that the loaded Station's markdown still hashes to the given fingerprint, then calls
 * CaptureCurrent. CaptureCurrent runs CaptureDirection for inputs and then outputs, filling one
 * shared snapshot list and one payload dictionary. CaptureDirection matches host parameters to
 * definitions by the ID read from each parameter's Description, and rejects duplicate, unexpected
 * or missing IDs. The SHA-256 of each parameter's serialized bytes is stored in its snapshot.
 */
using System.Security.Cryptography;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GH_IO.Serialization;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>Captures and stages the unchanged complete contract for the one loaded Station.</summary>
internal static class GrasshopperFullStationHostSnapshotCapture
{
    /// <summary>Captures the parameter-only host that owns one loaded Station activation.</summary>
    public static GrasshopperFullStationHostCapture Capture(
        GH_Component component,
        ParsedStation activeStation,
        string sourceFingerprint)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(activeStation);
        if (!StationFileFingerprint.IsValidSha256(sourceFingerprint))
        {
            throw new ArgumentException(
                "Live host capture requires a valid Station source fingerprint.",
                nameof(sourceFingerprint));
        }

        // Rehashing the markdown catches a Station that was reloaded or edited after the
        // fingerprint was chosen. The hex comparison ignores case, so upper-case and lower-case
        // hex digests are treated as equal.
        var actualFingerprint = FullStationCandidate.ComputeSourceSha256(activeStation.Markdown);
        if (!actualFingerprint.Equals(sourceFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new StationFormatException(
                "The loaded Station no longer matches the source fingerprint selected for host capture.");
        }

        return CaptureCurrent(
            component,
            activeStation.Definition.Inputs,
            activeStation.Definition.Outputs,
            sourceFingerprint);
    }

    /// <summary>Captures the authored host contract that must equal the prepared replacement.</summary>
    internal static GrasshopperFullStationHostCapture CaptureCurrent(
        GH_Component component,
        IReadOnlyList<StationParameterDefinition> inputDefinitions,
        IReadOnlyList<StationParameterDefinition> outputDefinitions,
        string sourceFingerprint)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(inputDefinitions);
        ArgumentNullException.ThrowIfNull(outputDefinitions);
        if (!StationFileFingerprint.IsValidSha256(sourceFingerprint))
        {
            throw new ArgumentException(
                "Live host capture requires a valid Station source fingerprint.",
                nameof(sourceFingerprint));
        }

        var snapshots = new List<StationHostParameterSnapshot>();
        // Keys carry a direction prefix, so an input and an output with the same ID do not
        // collide. They are compared case-insensitively, like the IDs themselves.
        Dictionary<string, byte[]> rollbackPayloads = new(StringComparer.OrdinalIgnoreCase);
        // Inputs are captured before outputs, so every input snapshot comes before every output
        // snapshot. If a check throws part way through, both local collections are dropped and
        // nothing is returned.
        CaptureDirection(
            StationParameterDirection.Input,
            inputDefinitions,
            component.Params.Input,
            snapshots,
            rollbackPayloads);
        CaptureDirection(
            StationParameterDirection.Output,
            outputDefinitions,
            component.Params.Output,
            snapshots,
            rollbackPayloads);

        return new GrasshopperFullStationHostCapture(
            FullStationHostSnapshot.Create(sourceFingerprint, snapshots),
            rollbackPayloads);
    }

    private static void CaptureDirection(
        StationParameterDirection direction,
        IReadOnlyList<StationParameterDefinition> definitions,
        IReadOnlyList<IGH_Param> hostParameters,
        ICollection<StationHostParameterSnapshot> snapshots,
        IDictionary<string, byte[]> rollbackPayloads)
    {
        // Identify by a typed, readable description record only. No display
        // name scraping and no synthetic host mutation is permitted.
        var identified = hostParameters
            .Select((parameter, index) => (Parameter: parameter, Index: index))
            .Where(entry => ParameterIdentity.TryReadId(
                entry.Parameter.Description,
                out _))
            .ToArray();
        // With case-insensitive grouping, "Radius" and "radius" count as the same ID, and the
        // first such pair found aborts the capture.
        var duplicate = identified
            .GroupBy(
                entry =>
                {
                    _ = ParameterIdentity.TryReadId(entry.Parameter.Description, out var id);
                    return id!;
                },
                StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new StationFormatException(
                $"The live {direction} host contains duplicate stable parameter ID '{duplicate.Key}'.");
        }

        var expectedIds = definitions
            .Select(definition => definition.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unexpected = identified.FirstOrDefault(entry =>
        {
            _ = ParameterIdentity.TryReadId(entry.Parameter.Description, out var id);
            return !expectedIds.Contains(id!);
        });
        // FirstOrDefault on a value tuple returns a default tuple whose Parameter is null, which
        // here means no unexpected ID was found.
        if (unexpected.Parameter is not null)
        {
            _ = ParameterIdentity.TryReadId(unexpected.Parameter.Description, out var id);
            throw new StationFormatException(
                $"The live {direction} host contains unexpected Station parameter '{id}'.");
        }

        foreach (var definition in definitions)
        {
            var matches = identified
                .Where(entry =>
                    ParameterIdentity.TryReadId(entry.Parameter.Description, out var id) &&
                    id!.Equals(definition.Id, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Duplicates were already rejected, so in practice this catches a definition that has
            // no host parameter (zero matches).
            if (matches.Length != 1)
            {
                throw new StationFormatException(
                    $"The live {direction} host must contain exactly one parameter " +
                    $"'{definition.Id}', found {matches.Length}.");
            }

            var (parameter, index) = matches[0];
            var rollbackPayload = SerializeParameter(parameter);
            var payloadKey = Key(direction, definition.Id);
            // Add throws if the key already exists, so a definition list that repeats an ID fails
            // here even though the host check passed.
            rollbackPayloads.Add(payloadKey, rollbackPayload);
            snapshots.Add(new StationHostParameterSnapshot(
                direction,
                definition.Id,
                parameter.InstanceGuid.ToString("D"),
                index,
                ReadParameterType(parameter),
                ReadAccess(parameter.Access),
                true,
                ReadWireEndpointIds(direction, parameter),
                true,
                PersistentValueSha256: Convert.ToHexString(SHA256.HashData(rollbackPayload)).ToLowerInvariant()));
        }
    }

    private static byte[] SerializeParameter(IGH_Param parameter)
    {
        var chunk = new GH_LooseChunk("DaltaLorParameterRollback");
        var serializable = (GH_IO.GH_ISerializable)parameter;
        // A false return from Write aborts the whole capture, rather than leaving a parameter
        // without a rollback payload.
        if (!serializable.Write(chunk))
        {
            throw new StationFormatException(
                $"Grasshopper refused to serialize host parameter '{parameter.NickName}'.");
        }

        return chunk.Serialize_Binary();
    }

    private static IReadOnlyList<string> ReadWireEndpointIds(
        StationParameterDirection direction,
        IGH_Param parameter)
    {
        // Inputs record their upstream sources and outputs their downstream recipients. Together
        // these give the wires attached on the far side of each parameter.
        var endpoints = direction == StationParameterDirection.Input
            ? parameter.Sources
            : parameter.Recipients;
        // Two wires to the same object collapse to one ID, and sorting makes the list independent
        // of wire order. For example, sources B, A, B become [A, B].
        return endpoints
            .Select(endpoint => endpoint.InstanceGuid.ToString("D"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The first arm matching the runtime type wins. Any type not listed throws, which aborts the
    /// capture for the whole Station.
    /// </summary>
    private static string ReadParameterType(IGH_Param parameter) =>
        parameter switch
        {
            Param_Number => "number",
            Param_Integer => "integer",
            Param_Boolean => "boolean",
            Param_String => "text",
            Param_Point => "point",
            Param_Vector => "vector",
            Param_Plane => "plane",
            Param_Curve => "curve",
            Param_Brep => "brep",
            Param_Mesh => "mesh",
            Param_Geometry => "geometry",
            _ => throw new StationFormatException(
                $"Unsupported live Grasshopper parameter type '{parameter.GetType().FullName}'."),
        };

    private static string ReadAccess(GH_ParamAccess access) =>
        access switch
        {
            GH_ParamAccess.item => "item",
            GH_ParamAccess.list => "list",
            GH_ParamAccess.tree => "tree",
            _ => throw new StationFormatException(
                $"Unsupported live Grasshopper parameter access '{access}'."),
        };

    /// <summary>
    /// For example, Output with "area" gives "Output.area".
    /// </summary>
    private static string Key(StationParameterDirection direction, string parameterId) =>
        $"{direction}.{parameterId}";
}
