/*
 * Defines the vocabulary for a station candidate check: kinds of change, their impact, validation
 * stages, diagnostic severity, and a compiler hook.
 */
using System.Security.Cryptography;

namespace DaltaLor.Core;

public enum StationCandidateChangeKind
{
    SourceFingerprintMismatch,
    StationIdentityChanged,
    SchemaChanged,
    MetadataChanged,
    ExecutionChanged,
    TrustChanged,
    CodeChanged,
    ParameterAdded,
    ParameterRemoved,
    ParameterReordered,
    ParameterTypeChanged,
    ParameterAccessChanged,
    ParameterOptionalityChanged,
    ParameterDefaultChanged,
    ParameterConstraintChanged,
    ParameterUiChanged,
    ParameterDependencyChanged,
    ParameterProjectSourceChanged,
    OptionAdded,
    OptionRemoved,
    OptionReordered,
    OptionChanged
}

/// <summary>
/// Values rise from 0 to 5 in declaration order, so any numeric comparison or sort follows this
/// order and reordering members changes it.
/// </summary>
public enum StationCandidateImpact
{
    Informational,
    Additive,
    Behavioral,
    WireBreaking,
    Destructive,
    SecuritySensitive
}

public enum StationCandidateValidationStage
{
    Request,
    Fingerprint,
    ActiveParse,
    CandidateParse,
    Identity,
    Definition,
    Interface,
    Compile
}

public enum StationCandidateDiagnosticSeverity
{
    Info,
    Error
}

public interface IStationCandidateCompiler
{
    /// <summary>
    /// Returns nothing, so it can signal a failed check only by throwing or through side effects.
    /// </summary>
    void Validate(string code);
}
