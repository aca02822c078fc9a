namespace DaltaLor.Core;

/// <summary>
/// Bounded authority evidence for one exact, fresh structural confirmation event. It does not execute
/// or preflight a plan and cannot itself authorize a production Grasshopper transaction.
/// </summary>
public sealed record FullStationStructuralConfirmationGrant(
    string ContractVersion,
    Guid ReviewId,
    FullStationConfirmationReceipt Receipt,
    DateTimeOffset ConfirmedAtUtc,
    DateTimeOffset ExpiresAtUtc
)
{
    /// <summary>
    /// Grant records are tagged with this version string to identify their contract.
    /// </summary>
    public const string CurrentContractVersion = "daltalor-full-station-confirmation-grant/v1";
}
