/*
 * Holds what a rollback of one Station host needs: the capture, the per-parameter and owned-object
 * rollback entries, and the input and output definitions. Snapshot is read through Capture, so the
 * two cannot disagree.
 */
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Grasshopper-layer rollback companion for a Core-pure host snapshot.
/// </summary>
internal sealed class GrasshopperFullStationHostRollbackState : IFullStationHostRollbackState
{
    internal GrasshopperFullStationHostRollbackState(
        GrasshopperFullStationHostCapture capture,
        IReadOnlyList<GrasshopperFullStationParameterRollback> parameters,
        IReadOnlyList<GrasshopperFullStationOwnedObjectRollback> ownedAutoUiObjects,
        IReadOnlyList<StationParameterDefinition> inputDefinitions,
        IReadOnlyList<StationParameterDefinition> outputDefinitions)
    {
        Capture = capture;
        // ToArray gives this state its own arrays, so later edits to the caller's lists do not
        // change what a rollback will see.
        Parameters = parameters.ToArray();
        OwnedAutoUiObjects = ownedAutoUiObjects.ToArray();
        InputDefinitions = inputDefinitions.ToArray();
        OutputDefinitions = outputDefinitions.ToArray();
    }

    public FullStationHostSnapshot Snapshot => Capture.Snapshot;

    internal GrasshopperFullStationHostCapture Capture { get; }

    internal IReadOnlyList<GrasshopperFullStationParameterRollback> Parameters { get; }

    internal IReadOnlyList<GrasshopperFullStationOwnedObjectRollback> OwnedAutoUiObjects { get; }

    internal IReadOnlyList<StationParameterDefinition> InputDefinitions { get; }

    internal IReadOnlyList<StationParameterDefinition> OutputDefinitions { get; }
}
