/*
 * Defines the languages available for station guidance text and the two kinds of station text,
 * guide and code, as plain enums.
 */
using System.IO.Compression;
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using DaltaLor.Core;
using DaltaLor.Runtime;
using GH_IO.Serialization;
using Rhino;
using Rhino.Geometry;

namespace DaltaLor;

internal enum DaltaLorGuidanceLanguage
{
    German,
    English,
    SwissGerman,
    Bavarian,
    Chinese,
    Japanese,
    LowGerman
}

/// <summary>
/// Separates a station's guide text from its code text.
/// </summary>
internal enum DaltaLorStationTextKind
{
    Guide,
    Code
}
