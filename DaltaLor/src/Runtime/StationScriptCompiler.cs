/*
 * Turns station code into a runnable CompiledStation. The code is placed inside the Run method of
 * a generated class, compiled in memory with Roslyn against the runtime and Rhino/Grasshopper
 * assemblies, and optionally checked against declared output contracts. Only then is it loaded
 * into a collectible AssemblyLoadContext and instantiated. Compile errors and contract violations
 * both surface as StationCompilationException, and the load context is unloaded if loading or
 * instantiation fails.
 */
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using DaltaLor.Core;

namespace DaltaLor.Runtime;

public sealed class StationScriptCompiler
{
    public CompiledStation Compile(
        string code,
        IReadOnlyList<StationParameterDefinition>? outputDefinitions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);

        // With the $$ raw string only {{...}} interpolates, so the single braces of the template
        // stay literal C#.
        var source = $$"""
        using System;
        using System.Collections;
        using System.Collections.Generic;
        using System.Linq;
        using Grasshopper;
        using Grasshopper.Kernel.Data;
        using Rhino.Geometry;
        using DaltaLor.Runtime;

        namespace DaltaLor.Generated;

        public sealed class GeneratedStationScript : IStationScript
        {
            public void Run(StationContext context)
            {
        {{Indent(code, 8)}}
            }
        }
        """;

        var syntaxTree = CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(LanguageVersion.Latest));
        // The GUID suffix gives each compilation a distinct assembly name, so repeated compiles
        // never clash.
        var compilation = CSharpCompilation.Create(
            $"DaltaLorStation_{Guid.NewGuid():N}",
            [syntaxTree],
            CreateReferences(),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));

        using var stream = new MemoryStream();
        var result = compilation.Emit(stream);
        if (!result.Success)
        {
            // Only error-severity diagnostics are reported; warnings do not block the compile.
            var errors = result.Diagnostics
                .Where(d => d.Severity == DiagnosticSeverity.Error)
                .Select(d => d.ToString());
            throw new StationCompilationException(string.Join(Environment.NewLine, errors));
        }

        // Contracts are checked only after a successful emit, so syntax and type errors are
        // reported first, and no check runs when no definitions are passed.
        if (outputDefinitions is not null)
            ValidateOutputContracts(compilation, syntaxTree, outputDefinitions);

        stream.Position = 0;
        var loadContext = new StationAssemblyLoadContext();
        try
        {
            var assembly = loadContext.LoadFromStream(stream);
            // The name must match the namespace and class written into the template above.
            var type = assembly.GetType("DaltaLor.Generated.GeneratedStationScript", throwOnError: true)!;
            var instance = (IStationScript)Activator.CreateInstance(type)!;
            return new CompiledStation(loadContext, instance);
        }
        catch
        {
            // Unloading here keeps a failed load from leaving the collectible context alive.
            loadContext.Unload();
            throw;
        }
    }

    /// <summary>
    /// Scans every invocation in the generated source and rejects any write to a StationContext
    /// Set, SetList or SetTree that does not match a declared output by ID, access method and value
    /// type.
    /// </summary>
    private static void ValidateOutputContracts(
        CSharpCompilation compilation,
        SyntaxTree syntaxTree,
        IReadOnlyList<StationParameterDefinition> outputDefinitions)
    {
        // ToDictionary throws if two definitions share an ID; IDs are matched case-sensitively.
        var definitions = outputDefinitions.ToDictionary(output => output.Id, StringComparer.Ordinal);
        var model = compilation.GetSemanticModel(syntaxTree, ignoreAccessibility: true);
        foreach (var invocation in syntaxTree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            var symbol = model.GetSymbolInfo(invocation).Symbol as IMethodSymbol;
            if (symbol is null ||
                !symbol.ContainingType.ToDisplayString().Equals(typeof(StationContext).FullName, StringComparison.Ordinal) ||
                symbol.Name is not ("Set" or "SetList" or "SetTree"))
                continue;

            var arguments = invocation.ArgumentList.Arguments;
            // Calls with fewer than two arguments are not inspected.
            if (arguments.Count < 2)
                continue;

            // The ID has to be a compile-time constant string, such as a literal or const, because
            // a runtime value cannot be checked here.
            var identifier = model.GetConstantValue(arguments[0].Expression).Value as string;
            if (identifier is null)
                throw new StationCompilationException(
                    $"Output contract mismatch: context.{symbol.Name} uses a non-constant output ID. Use one declared literal output ID so DaltaLor can verify it before activation.");

            if (!definitions.TryGetValue(identifier, out var contract))
                throw new StationCompilationException(
                    $"Output contract mismatch: context.{symbol.Name} writes undeclared output '{identifier}'.");

            // Access is matched case-insensitively: "list" maps to SetList, "tree" to SetTree, and
            // any other value falls back to Set.
            var expectedMethod = contract.Access.ToLowerInvariant() switch
            {
                "list" => "SetList",
                "tree" => "SetTree",
                _ => "Set"
            };
            if (!symbol.Name.Equals(expectedMethod, StringComparison.Ordinal))
                throw new StationCompilationException(
                    $"Output contract mismatch for '{identifier}': declared access is '{contract.Access}', so use context.{expectedMethod} rather than context.{symbol.Name}.");

            // For a SetList or SetTree call with one type argument, that element type is checked;
            // otherwise the static type of the second argument is used.
            var valueType = symbol.Name is "SetList" or "SetTree" && symbol.TypeArguments.Length == 1
                ? symbol.TypeArguments[0]
                : model.GetTypeInfo(arguments[1].Expression).Type;
            // Example: a contract of integer/item with context.Set("count", 3.5) passes this
            // opaque check because the type is double, but the next check rejects it, since
            // integer does not accept double.
            if (valueType is null || valueType.TypeKind is TypeKind.Dynamic or TypeKind.TypeParameter || valueType.SpecialType == SpecialType.System_Object)
                throw new StationCompilationException(
                    $"Output contract mismatch for '{identifier}': the value type is opaque. Use an explicitly typed {contract.Type} value so DaltaLor can verify it before activation.");
            if (!IsCompatibleOutputType(valueType, contract.Type))
                throw new StationCompilationException(
                    $"Output contract mismatch for '{identifier}': declared {contract.Type}/{contract.Access}, but the code writes {valueType.ToDisplayString()}/{contract.Access}.");
        }
    }

    /// <summary>
    /// Checks a declared output type name, matched case-insensitively, against a Roslyn type
    /// symbol; an unrecognized name matches no type at all.
    /// </summary>
    private static bool IsCompatibleOutputType(ITypeSymbol type, string parameterType)
    {
        // When the type is an annotated Nullable<T>, its underlying T is checked, so int? counts
        // as an integer.
        if (type.NullableAnnotation == NullableAnnotation.Annotated &&
            type is INamedTypeSymbol { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T } nullable)
            type = nullable.TypeArguments[0];

        return parameterType.ToLowerInvariant() switch
        {
            "number" => type.SpecialType is SpecialType.System_SByte or SpecialType.System_Byte or SpecialType.System_Double or SpecialType.System_Single or SpecialType.System_Int16 or SpecialType.System_Int32 or SpecialType.System_Int64 or SpecialType.System_UInt16 or SpecialType.System_UInt32 or SpecialType.System_UInt64 or SpecialType.System_Decimal,
            "integer" => type.SpecialType is SpecialType.System_SByte or SpecialType.System_Byte or SpecialType.System_Int16 or SpecialType.System_Int32 or SpecialType.System_Int64 or SpecialType.System_UInt16 or SpecialType.System_UInt32 or SpecialType.System_UInt64,
            "boolean" => type.SpecialType == SpecialType.System_Boolean,
            "text" => type.SpecialType == SpecialType.System_String,
            "point" => IsOrDerivesFrom(type, "Rhino.Geometry.Point3d"),
            "vector" => IsOrDerivesFrom(type, "Rhino.Geometry.Vector3d"),
            "plane" => IsOrDerivesFrom(type, "Rhino.Geometry.Plane"),
            "curve" => IsOrDerivesFrom(type, "Rhino.Geometry.Curve"),
            "brep" => IsOrDerivesFrom(type, "Rhino.Geometry.Brep"),
            "mesh" => IsOrDerivesFrom(type, "Rhino.Geometry.Mesh"),
            "geometry" => IsOrDerivesFrom(type, "Rhino.Geometry.GeometryBase"),
            _ => false
        };
    }

    /// <summary>
    /// Compares display names along the BaseType chain only, so implemented interfaces are never
    /// matched.
    /// </summary>
    private static bool IsOrDerivesFrom(ITypeSymbol type, string fullTypeName)
    {
        // An array such as Curve[] never matches the geometry type of its elements.
        if (type is IArrayTypeSymbol)
            return false;

        for (var candidate = type as INamedTypeSymbol; candidate is not null; candidate = candidate.BaseType)
            if (candidate.ToDisplayString().Equals(fullTypeName, StringComparison.Ordinal))
                return true;

        return false;
    }

    /// <summary>
    /// Builds the reference set from the host's trusted platform assemblies plus the runtime, LINQ,
    /// Grasshopper, Rhino and StationContext assemblies.
    /// </summary>
    private static IEnumerable<MetadataReference> CreateReferences()
    {
        // Because the comparison ignores case, a path already present in the trusted list is not
        // added twice.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string trusted)
            foreach (var path in trusted.Split(Path.PathSeparator))
                paths.Add(path);

        paths.Add(typeof(object).Assembly.Location);
        paths.Add(typeof(Enumerable).Assembly.Location);
        paths.Add(typeof(Grasshopper.Kernel.Data.GH_Path).Assembly.Location);
        paths.Add(typeof(Rhino.Geometry.Point3d).Assembly.Location);
        paths.Add(typeof(StationContext).Assembly.Location);

        // Paths that do not exist on disk, including an empty Location, are dropped. The query is
        // deferred, so it runs when the compilation consumes it.
        return paths.Where(File.Exists).Select(path => MetadataReference.CreateFromFile(path));
    }

    /// <summary>
    /// Normalizes CRLF to LF, then prefixes every line, blank ones included, and rejoins the lines
    /// with Environment.NewLine. For example, "a\r\nb" with 8 spaces becomes two lines that each
    /// start with eight spaces.
    /// </summary>
    private static string Indent(string value, int spaces)
    {
        var prefix = new string(' ', spaces);
        return string.Join(
            Environment.NewLine,
            value.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n')
                .Select(line => prefix + line));
    }

    private sealed class StationAssemblyLoadContext : AssemblyLoadContext
    {
        /// <summary>
        /// The context must be collectible, or the Unload calls in Compile and CompiledStation
        /// would throw.
        /// </summary>
        public StationAssemblyLoadContext() : base(isCollectible: true)
        {
        }

        /// <summary>
        /// Returning null defers every dependency to the default load context, so the script shares
        /// the host's Rhino, Grasshopper and runtime types.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName) => null;
    }
}

/// <summary>
/// Its message holds either the compiler errors joined by newlines or a single contract-mismatch
/// explanation.
/// </summary>
public sealed class StationCompilationException(string message) : Exception(message);
