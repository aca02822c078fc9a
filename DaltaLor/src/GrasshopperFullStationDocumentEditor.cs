/*
 * Plain data records describe Grasshopper wiring and document objects: a wire target pairs a
 * parameter with an integer index, a parameter record keeps its direction, id, index, the
 * parameter itself and its wires on both sides, and an owned-object record pairs a document object
 * with a byte array. Each hand-written Deconstruct returns the properties in constructor order, so
 * positional patterns and tuple-style assignment work.
 */
using System.Collections.Generic;

namespace DaltaLor;

/// <summary>
/// Record equality compares Parameter with its default comparer and SourceIndex by value.
/// </summary>
internal sealed record GrasshopperFullStationWireTarget
{
    public GrasshopperFullStationWireTarget(
        Grasshopper.Kernel.IGH_Param Parameter,
        int SourceIndex)
    {
        this.Parameter = Parameter;
        this.SourceIndex = SourceIndex;
    }

    public Grasshopper.Kernel.IGH_Param Parameter { get; init; }

    public int SourceIndex { get; init; }

    public void Deconstruct(out Grasshopper.Kernel.IGH_Param Parameter, out int SourceIndex)
    {
        Parameter = this.Parameter;
        SourceIndex = this.SourceIndex;
    }
}

/// <summary>
/// Direction determines whether InputSources or OutputRecipients describes the relevant wires.
/// Record equality compares both lists by reference, so two records built from equal but separate
/// lists are unequal.
/// </summary>
internal sealed record GrasshopperFullStationParameterRollback
{
    public GrasshopperFullStationParameterRollback(
        DaltaLor.Core.StationParameterDirection Direction,
        string ParameterId,
        int Index,
        Grasshopper.Kernel.IGH_Param Parameter,
        IReadOnlyList<Grasshopper.Kernel.IGH_Param> InputSources,
        IReadOnlyList<GrasshopperFullStationWireTarget> OutputRecipients)
    {
        this.Direction = Direction;
        this.ParameterId = ParameterId;
        this.Index = Index;
        this.Parameter = Parameter;
        this.InputSources = InputSources;
        this.OutputRecipients = OutputRecipients;
    }

    public DaltaLor.Core.StationParameterDirection Direction { get; init; }

    public string ParameterId { get; init; }

    public int Index { get; init; }

    public Grasshopper.Kernel.IGH_Param Parameter { get; init; }

    public IReadOnlyList<Grasshopper.Kernel.IGH_Param> InputSources { get; init; }

    /// <summary>
    /// Each recipient keeps its own SourceIndex next to its parameter.
    /// </summary>
    public IReadOnlyList<GrasshopperFullStationWireTarget> OutputRecipients { get; init; }

    public void Deconstruct(
        out DaltaLor.Core.StationParameterDirection Direction,
        out string ParameterId,
        out int Index,
        out Grasshopper.Kernel.IGH_Param Parameter,
        out IReadOnlyList<Grasshopper.Kernel.IGH_Param> InputSources,
        out IReadOnlyList<GrasshopperFullStationWireTarget> OutputRecipients)
    {
        Direction = this.Direction;
        ParameterId = this.ParameterId;
        Index = this.Index;
        Parameter = this.Parameter;
        InputSources = this.InputSources;
        OutputRecipients = this.OutputRecipients;
    }
}

/// <summary>
/// Payload is compared by array reference in record equality, so identical bytes in separate arrays
/// make records unequal.
/// </summary>
internal sealed record GrasshopperFullStationOwnedObjectRollback
{
    public GrasshopperFullStationOwnedObjectRollback(
        Grasshopper.Kernel.IGH_DocumentObject DocumentObject,
        byte[] Payload)
    {
        this.DocumentObject = DocumentObject;
        this.Payload = Payload;
    }

    public Grasshopper.Kernel.IGH_DocumentObject DocumentObject { get; init; }

    /// <summary>
    /// The record keeps the array reference it was given, so later writes to that array show
    /// through this property.
    /// </summary>
    public byte[] Payload { get; init; }

    public void Deconstruct(out Grasshopper.Kernel.IGH_DocumentObject DocumentObject, out byte[] Payload)
    {
        DocumentObject = this.DocumentObject;
        Payload = this.Payload;
    }
}
