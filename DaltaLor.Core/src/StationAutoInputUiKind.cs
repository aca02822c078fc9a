/*
 * Holds seven distinct values, the later names being aliases; Enum.ToString on a shared value may
 * return either name.
 */
namespace DaltaLor.Core;

public enum StationAutoInputUiKind
{
    None,
    Slider,
    Toggle,
    Panel,
    Button,
    ValueList,
    GeometryInput,
    Geometry = GeometryInput,
    Action = Button,
    Text = Panel,
    Dropdown = ValueList,
    Number = Slider,
    Boolean = Toggle,
    Enumeration = ValueList
}
