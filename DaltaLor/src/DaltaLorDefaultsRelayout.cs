/*
 * Declares option enums and small interfaces through which layout code can read per-object
 * preferences: horizontal gaps, whether to even out widths, whether to center attached defaults
 * and outputs vertically, slider layout mode, station-container use, and a linked-control binding.
 */
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Scope over which agent parameters apply, from every control down to off.
/// </summary>
internal enum AgentParameterScope
{
    AllControls,
    DaltaLorManaged,
    Off
}

internal enum AgentComponentlessOperationMode
{
    SafeTypedActions,
    Off
}

internal interface IDaltaLorAttachedLayoutProfile
{
    float AttachedDefaultsHorizontalGap { get; }
    bool NormalizeAttachedPanelWidths { get; }
    bool CenterAttachedDefaultsVertically { get; }
    float AttachedOutputsHorizontalGap { get; }
    bool NormalizeAttachedOutputPanelWidths { get; }
    bool CenterAttachedOutputsVertically { get; }
}

internal interface ILinkedControlView
{
    LinkedControlBinding Link { get; }
}

internal interface IStationControlLayoutPreference
{
    StationControlLayoutMode InputSliderLayout { get; }
}

internal interface IStationContainerPreference
{
    bool UseStationContainers { get; }
}
