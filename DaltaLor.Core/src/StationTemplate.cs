/*
 * Builds the text of a station file: a JSON definition between "---json" and "---" fences, then a
 * heading, a fixed notice line and a fenced csharp code block. CreateDefault fills in a sphere
 * definition with two optional inputs and one output, writes a matching code body, and passes both
 * to Render. JsonValue turns literal JSON text into the elements used for default and range
 * fields.
 */
using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

public static class StationTemplate
{
    /// <summary>
    /// Indented output puts each JSON property on its own line in the front-matter block.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string CreateDefault(Guid stationId)
    {
        // The "D" format writes the GUID as 32 hex digits split by hyphens, e.g.
        // 00000000-0000-0000-0000-000000000000.
        var definition = new StationDefinition
        {
            StationId = stationId.ToString("D"),
            Name = "Sphere Station",
            Nickname = "Sphere",
            Description = "Creates a RhinoCommon sphere as a Brep.",
            Execution = new StationExecutionSettings(),
            Status = new StationStatus
            {
                State = "experimental",
                Message = "Default definition created; reload to compile and execute."
            },
            Inputs =
            [
                new StationParameterDefinition
                {
                    // The code body reads inputs by these Id strings ("center", "radius"), so an
                    // Id and its context.Get key must change together.
                    Id = "center",
                    Name = "Center",
                    Nickname = "C",
                    Description = "Sphere center.",
                    Type = "point",
                    Access = "item",
                    Optional = true,
                    Default = JsonValue("[0, 0, 0]"),
                    Tags = ["geometry", "position"],
                    SemanticLabel = "sphere center",
                    UiHint = "geometry_input"
                },
                new StationParameterDefinition
                {
                    Id = "radius",
                    Name = "Radius",
                    Nickname = "R",
                    Description = "Sphere radius.",
                    Type = "number",
                    Access = "item",
                    Optional = true,
                    Default = JsonValue("1.0"),
                    Tags = ["geometry", "size"],
                    SemanticLabel = "sphere radius",
                    Unit = "model_units",
                    Min = JsonValue("0.0"),
                    Step = JsonValue("0.1"),
                    UiHint = "slider"
                }
            ],
            Outputs =
            [
                new StationParameterDefinition
                {
                    // This Id is the key the code body passes to context.Set, so both must stay in
                    // step.
                    Id = "geometry",
                    Name = "Geometry",
                    Nickname = "G",
                    Description = "Generated sphere Brep.",
                    Type = "brep",
                    Access = "item",
                    Tags = ["geometry", "output"],
                    SemanticLabel = "sphere geometry"
                }
            ]
        };

        // In this raw string literal, the indentation in front of the closing quotes is removed
        // from every line. The body throws for radius 0.0 or below, even though the slider Min of
        // 0.0 allows zero.
        var code = """
            var center = context.Get<Point3d>("center", Point3d.Origin);
            var radius = context.Get<double>("radius", 1.0);

            if (radius <= 0.0)
                throw new ArgumentOutOfRangeException("radius", "Radius must be greater than zero.");

            context.Set("geometry", new Sphere(center, radius).ToBrep());
            context.Report("Sphere created successfully.");
            """;

        return Render(definition, code, "Default sphere station");
    }

    public static string Render(StationDefinition definition, string code, string heading)
    {
        var builder = new StringBuilder();
        builder.AppendLine("---json");
        // The whole definition is serialized with the indented options, so it sits as multi-line
        // JSON between the two fences.
        builder.AppendLine(JsonSerializer.Serialize(definition, JsonOptions));
        builder.AppendLine("---");
        builder.AppendLine();
        builder.Append("# ").AppendLine(heading);
        builder.AppendLine();
        builder.AppendLine("> Security: this file contains trusted local C# experiment code. It is not sandboxed.");
        builder.AppendLine();
        builder.AppendLine("```csharp");
        // Trim drops leading and trailing blank lines and spaces, so the fence lines sit directly
        // around the code.
        builder.AppendLine(code.Trim());
        builder.AppendLine("```");
        return builder.ToString();
    }

    /// <summary>
    /// Clone is needed because RootElement belongs to the document, which the using declaration
    /// disposes on return. For example, "0.1" becomes a number element that outlives the parse.
    /// </summary>
    private static System.Text.Json.JsonElement JsonValue(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }
}
