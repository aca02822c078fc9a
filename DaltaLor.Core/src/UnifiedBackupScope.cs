/*
 * Backup scopes are single choices, while the Flags content values combine, e.g. Controls |
 * StationMarkdown is 3.
 */
using System.Security.Cryptography;

namespace DaltaLor.Core;

public enum UnifiedBackupScope
{
    Controls,
    StationMarkdown,
    ControlsAndStationMarkdown,
    FullProject
}

[Flags]
public enum UnifiedBackupContent
{
    None = 0,
    Controls = 1,
    StationMarkdown = 2,
    FullProject = 4
}
