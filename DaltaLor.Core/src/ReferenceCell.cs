/*
 * A cell address with optional value and formula text.
 */
namespace DaltaLor.Core;

public sealed record ReferenceCell(
    string Address,
    string? Value,
    string? Formula);
