/*
 * Lists comparison outcomes for variant pairs and single variants; both enums default to their
 * first member.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public enum VariantPairComparisonState
{
    Same,
    Changed,
    MissingInBaseline,
    MissingInSelected
}

public enum VariantComparisonState
{
    Current,
    Changed,
    MissingStation,
    MissingParameter
}
