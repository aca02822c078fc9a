namespace DaltaLor.Core;

/// <summary>
/// An exception with no proof that the one-shot plan commit ended elsewhere. A timeout or a
/// nonzero ShellAction/Grasshopper exit may have occurred after the document command started.
/// HermesBackend must not replay the plan automatically.
/// </summary>
public sealed class CanvasPlanOutcomeUnknownException : Exception
{
    /// <summary>
    /// The inner exception is kept so the unknown commit outcome can still be traced.
    /// </summary>
    public CanvasPlanOutcomeUnknownException(string message, Exception innerException)
        : base(message, innerException) { }
}
