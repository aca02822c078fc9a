/*
 * Both enums start with None at 0, which is therefore their default.
 */
namespace DaltaLor.Core;

public enum StationParameterDirection
{
    None,
    Input,
    Output
}

public enum StationReadableNameSource
{
    None,
    Baseline,
    ComponentNickname,
    StationDefinition,
    FolderName
}
