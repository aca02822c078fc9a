/*
 * Builds the reference text handed to code generation for a station: a fixed list of the
 * StationContext API, the mapping from declared parameter types to Rhino types, short recipes for
 * some Rhino types, and optional RhinoCommon XML signatures. SelectRhinoTypes picks those Rhino
 * types from the station's declared inputs and outputs plus keyword and type-name hits in the
 * request text. Its sorted result decides which recipes are written and is also returned alongside
 * the text.
 */
namespace DaltaLor.Core;

using System.Text;

public static class AiStationApiGrounding
{
    public static AiStationApiGroundingResult Build(
        ParsedStation station,
        IEnumerable<string> requestFragments,
        string? rhinoCommonXmlContext = null)
    {
        ArgumentNullException.ThrowIfNull(station);
        ArgumentNullException.ThrowIfNull(requestFragments);

        // Blank fragments are dropped first; the remaining fragments feed type selection only and
        // do not appear in the output text.
        var normalizedRequest = requestFragments.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        // Computed once and used both for the recipes and in the returned result, so the two
        // always agree.
        var rhinoTypes = SelectRhinoTypes(station, normalizedRequest);
        var builder = new StringBuilder();
        builder.AppendLine("DALTALOR STATIONCONTEXT API - THIS LIST IS COMPLETE");
        builder.AppendLine("- T context.Get<T>(string id, T fallback)");
        builder.AppendLine("- IReadOnlyList<T> context.GetList<T>(string id)");
        builder.AppendLine("- DataTree<T> context.GetTree<T>(string id)");
        builder.AppendLine("- void context.Set(string id, object value)");
        builder.AppendLine("- void context.SetList<T>(string id, IEnumerable<T> values)");
        builder.AppendLine("- void context.SetTree<T>(string id, DataTree<T> tree)");
        builder.AppendLine("- void context.Report(string message)");
        builder.AppendLine("- void context.ReportProgress(double progressFromZeroToOne)");
        builder.AppendLine("- void context.ThrowIfCancellationRequested()");
        builder.AppendLine("There is NO ReportType, MessageType, RuntimeMessageLevel or other DaltaLor.Runtime reporting type. Never invent one.");
        builder.AppendLine();
        builder.AppendLine("DECLARED TYPE MAPPING");
        builder.AppendLine("number=double; integer=int; boolean=bool; text=string; point=Point3d; vector=Vector3d; plane=Plane; curve=Curve; brep=Brep; mesh=Mesh; geometry=GeometryBase.");
        builder.AppendLine("The object passed to context.Set must be compatible with the declared output type.");
        // Circle, Box and Sphere recipes appear only when the request text triggers them, because
        // declared types never add those three names.
        AppendRecipes(builder, rhinoTypes);

        if (!string.IsNullOrWhiteSpace(rhinoCommonXmlContext))
        {
            builder.AppendLine();
            builder.AppendLine("SELECTED LOCAL RHINOCOMMON XML SIGNATURES");
            builder.AppendLine(rhinoCommonXmlContext.Trim());
        }

        // The final Trim removes the trailing newline left by the last AppendLine.
        return new AiStationApiGroundingResult(builder.ToString().Trim(), rhinoTypes);
    }

    public static IReadOnlyList<string> SelectRhinoTypes(ParsedStation station, IEnumerable<string> requestFragments)
    {
        ArgumentNullException.ThrowIfNull(station);
        ArgumentNullException.ThrowIfNull(requestFragments);

        // Fragments are joined with newlines and lowercased so the lowercase keywords and
        // lowercased type names match regardless of case. Matching is by plain substring, so
        // "outline" contains "line" and adds Line, Curve and Point3d.
        var text = string.Join('\n', requestFragments).ToLowerInvariant();
        // Ordinal set removes duplicates when the same type comes from a declared parameter, a
        // keyword group and a name match.
        var selected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var parameter in station.Definition.Inputs.Concat(station.Definition.Outputs))
        {
            // Declared types come first; number, integer, boolean and text add nothing here
            // because they map to non-Rhino types.
            AddDeclaredType(selected, parameter.Type);
        }

        AddWhen(text, selected, ["circle", "kreis", "circular", "rund"], ["Circle", "Curve", "NurbsCurve", "Plane", "Point3d", "Vector3d", "Brep"]);
        AddWhen(text, selected, ["box", "cube", "cuboid", "quader", "würfel", "wuerfel"], ["Box", "BoundingBox", "Plane", "Interval", "Point3d", "Brep"]);
        AddWhen(text, selected, ["sphere", "kugel"], ["Sphere", "Point3d", "Brep"]);
        AddWhen(text, selected, ["curve", "kurve"], ["Curve", "NurbsCurve"]);
        AddWhen(text, selected, ["mesh", "netz"], ["Mesh"]);
        AddWhen(text, selected, ["surface", "fläche", "flaeche"], ["Surface", "Brep"]);
        AddWhen(text, selected, ["line", "linie"], ["Line", "Curve", "Point3d"]);
        AddWhen(text, selected, ["rectangle", "rechteck"], ["Rectangle3d", "Plane", "Curve"]);

        foreach (var type in KnownRhinoTypes)
        {
            // Also a substring test: "polyline" adds Polyline here and, through the line keywords
            // above, Line, Curve and Point3d as well.
            if (text.Contains(type.ToLowerInvariant(), StringComparison.Ordinal))
            {
                selected.Add(type);
            }
        }

        // Ordinal sorting makes the order independent of the set's insertion order, so equal
        // inputs give equal lists.
        return selected.OrderBy(value => value, StringComparer.Ordinal).ToArray();
    }

    private static void AddDeclaredType(ISet<string> selected, string declaredType)
    {
        // Trimmed and lowercased so " Curve " and "CURVE" map the same way; any type without a
        // case adds nothing.
        switch (declaredType.Trim().ToLowerInvariant())
        {
            case "point":
                selected.Add("Point3d");
                break;
            case "vector":
                selected.Add("Vector3d");
                break;
            case "plane":
                selected.Add("Plane");
                break;
            case "curve":
                selected.Add("Curve");
                selected.Add("NurbsCurve");
                break;
            case "brep":
                selected.Add("Brep");
                break;
            case "mesh":
                selected.Add("Mesh");
                break;
            case "geometry":
                selected.Add("GeometryBase");
                break;
        }
    }

    private static void AddWhen(
        string text,
        ISet<string> selected,
        IReadOnlyList<string> keywords,
        IReadOnlyList<string> types)
    {
        // Keywords are compared ordinally against already lowercased text, so they must be written
        // in lowercase to ever match.
        if (!keywords.Any(keyword => text.Contains(keyword, StringComparison.Ordinal)))
        {
            return;
        }

        foreach (var type in types)
        {
            selected.Add(type);
        }
    }

    /// <summary>
    /// Type names are matched exactly and case-sensitively against the Rhino names produced by
    /// SelectRhinoTypes.
    /// </summary>
    private static void AppendRecipes(StringBuilder builder, IReadOnlyCollection<string> types)
    {
        builder.AppendLine();
        builder.AppendLine("VERIFIED RHINOCOMMON RECIPES - USE ONLY WHEN RELEVANT");

        if (types.Contains("Circle"))
        {
            builder.AppendLine("Circle circle = new Circle(new Plane(center, Vector3d.ZAxis), radius);");
            builder.AppendLine("NurbsCurve circleCurve = circle.ToNurbsCurve();");
            builder.AppendLine("For a declared Brep output: Brep[] planar = Brep.CreatePlanarBreps(circleCurve, 0.001); check planar.Length before using planar[0]. Circle has no ToBrep method.");
        }

        if (types.Contains("Box"))
        {
            builder.AppendLine("Box box = new Box(new Plane(center, Vector3d.ZAxis), new Interval(-halfX, halfX), new Interval(-halfY, halfY), new Interval(-halfZ, halfZ));");
            builder.AppendLine("Brep boxBrep = box.ToBrep(); A Point3d alone is not a valid Box constructor argument.");
        }

        if (types.Contains("Sphere"))
        {
            builder.AppendLine("Sphere sphere = new Sphere(center, radius); Brep sphereBrep = sphere.ToBrep();");
        }

        // Written on every call, even when no recipe above applies.
        builder.AppendLine("Diagnostics are plain strings only: context.Report(\"message\");");
    }

    /// <summary>
    /// Each name is lowercased before the substring test in SelectRhinoTypes.
    /// </summary>
    private static readonly string[] KnownRhinoTypes =
    [
        "Arc",
        "BoundingBox",
        "Box",
        "Brep",
        "Circle",
        "Curve",
        "Cylinder",
        "GeometryBase",
        "Interval",
        "Line",
        "Mesh",
        "NurbsCurve",
        "Plane",
        "Point3d",
        "Polyline",
        "Rectangle3d",
        "Sphere",
        "Surface",
        "Transform",
        "Vector3d"
    ];
}
