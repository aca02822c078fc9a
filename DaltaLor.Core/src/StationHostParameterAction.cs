namespace DaltaLor.Core;

/// <summary>
/// One meaning-level parameter action derived by comparing a current station to a desired station.
/// <para>
/// This is deliberately plan/preview data only: it does not create IR parameters,
/// reposition terminals, replace wires, or apply a structural station change.
/// </para>
/// </summary>
public sealed record StationHostParameterAction(
    StationParameterDirection Direction,
    string ParameterId,
    StationHostParameterActionKind Kind,
    int? BeforeIndex,
    int? AfterIndex,
    string BeforeType,
    string AfterType,
    string BeforeAccess,
    string AfterAccess,
    bool PreservesParameterInstance,
    bool PreservesExistingWires,
    bool RequiresWireSnapshot,
    string Message);
