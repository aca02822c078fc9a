using System.Collections.Generic;

namespace DaltaLor;

internal sealed record DaltaLorVariantSourceUpdateSummary(
    int UpdatedCount,
    int UnchangedCount,
    int SkippedCount,
    IReadOnlyList<string> Warnings);
