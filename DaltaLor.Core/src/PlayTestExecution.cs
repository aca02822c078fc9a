/*
 * Declares a host contract whose edit methods each take a parameter direction, and mostly an
 * identifier with an expected host instance id, alongside a rollback state type that carries a
 * snapshot.
 */
namespace DaltaLor.Core;

public interface IFullStationHostTransactionAdapter
{
    /// <summary>
    /// The returned value has the type RollbackTransaction accepts, so a caller can keep it and
    /// pass it back later.
    /// </summary>
    IFullStationHostRollbackState CaptureRollbackState(string sourceFingerprint);
    FullStationHostSnapshot CaptureSnapshot(string sourceFingerprint);
    void BeginTransaction(string transactionName);
    /// <summary>
    /// The expected host instance id is passed beside the parameter id in every method that targets
    /// an existing parameter.
    /// </summary>
    void UpdateExisting(StationParameterDirection direction, string parameterId, string expectedHostInstanceId, StationParameterDefinition candidateDefinition);
    void Add(StationParameterDirection direction, StationParameterDefinition candidateDefinition, int targetIndex);
    void Remove(StationParameterDirection direction, string parameterId, string expectedHostInstanceId);
    void Replace(StationParameterDirection direction, string parameterId, string expectedHostInstanceId, StationParameterDefinition candidateDefinition, int targetIndex);
    void MoveExisting(StationParameterDirection direction, string parameterId, string expectedHostInstanceId, int targetIndex);
    void CommitTransaction();
    void RollbackTransaction(IFullStationHostRollbackState rollbackState);
}

public interface IFullStationHostRollbackState
{
    FullStationHostSnapshot Snapshot { get; }
}
