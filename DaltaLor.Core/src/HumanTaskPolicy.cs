/*
 * Defines a single fixed limit of 64,000 characters as a compile-time constant.
 */
namespace DaltaLor.Core;

public static class HumanTaskPolicy
{
    public const int MaximumCharacters = 64_000;
}
