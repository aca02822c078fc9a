/*
 * Immutable record pairing an answer string with a trace string.
 */
namespace DaltaLor.Core;

public sealed record DaltaLorAcpRunResult(string Answer, string Trace);
