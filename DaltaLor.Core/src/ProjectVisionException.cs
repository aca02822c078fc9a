namespace DaltaLor.Core;

/// <summary>Raised when a vision card cannot be read or written safely.</summary>
public sealed class ProjectVisionException : Exception
{
    /// <summary>
    /// Use when the card itself cannot be handled; no inner cause is kept.
    /// </summary>
    public ProjectVisionException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying read or write failure as the inner exception.
    /// </summary>
    public ProjectVisionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
