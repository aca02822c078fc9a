/*
 * Checks whether a station definition's compute block fits the single supported local compute
 * operation, and returns a list of error messages instead of throwing. Validate resolves the
 * execution target, then checks the operation name and the server address. It then checks that
 * each referenced input and output exists with item access and the expected type. IsSupported is
 * true exactly when that list is empty.
 */
namespace DaltaLor.Core;

public static class StationComputeContract
{
    public static IReadOnlyList<string> Validate(StationDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var errors = new List<string>();
        var compute = definition.Compute;
        string executionTarget;
        // A failing execution contract leaves the target empty, so the compute checks still run
        // and no error is added for it here.
        try
        {
            executionTarget = ExecutionContract.Resolve(
                definition.ExecutionMode,
                definition.Execution
            ).Target;
        }
        catch (ExecutionContractException)
        {
            executionTarget = string.Empty;
        }

        // Without a compute block, the only possible error is a local_compute target that needs
        // one; any other target with no block passes.
        if (compute is null)
        {
            if (string.Equals(
                    executionTarget,
                    "local_compute",
                    StringComparison.Ordinal
                ))
            {
                errors.Add(
                    "execution.target 'local_compute' requires a compute block."
                );
            }

            return errors;
        }

        if (!compute.Operation.Equals(
                "brep.create_baseball_sphere",
                StringComparison.Ordinal
            ))
        {
            errors.Add(
                $"compute.operation '{compute.Operation}' is unsupported; expected 'brep.create_baseball_sphere'."
            );
        }

        if (!Uri.TryCreate(compute.Server, UriKind.Absolute, out var serverUri) ||
            serverUri.Scheme != Uri.UriSchemeHttp)
        {
            errors.Add("compute.server must be an absolute HTTP address.");
        }
        else if (!serverUri.IsLoopback)
        {
            errors.Add("The first local_compute slice only accepts a loopback compute.server address.");
        }
        else if (serverUri.Port != 6500)
        {
            errors.Add(
                "Automatic local_compute startup currently requires loopback port 6500."
            );
        }

        ValidateParameter(
            definition.Inputs,
            compute.CenterInput,
            "compute.centerInput",
            "point",
            errors);
        ValidateParameter(
            definition.Inputs,
            compute.RadiusInput,
            "compute.radiusInput",
            "number",
            errors);
        ValidateParameter(
            definition.Inputs,
            compute.ToleranceInput,
            "compute.toleranceInput",
            "number",
            errors);
        ValidateParameter(
            definition.Outputs,
            compute.GeometryOutput,
            "compute.geometryOutput",
            "brep",
            errors);
        return errors;
    }

    public static bool IsSupported(StationDefinition definition)
    {
        return Validate(definition).Count == 0;
    }

    /// <summary>
    /// A reference must name an existing parameter, matched by id case-insensitively, with access
    /// "item" and the expected type. An empty id or a missing parameter adds one error and skips
    /// the remaining checks for that field.
    /// </summary>
    private static void ValidateParameter(
        IReadOnlyCollection<StationParameterDefinition> parameters,
        string id,
        string field,
        string expectedType,
        ICollection<string> errors)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            errors.Add($"{field} is required.");
            return;
        }

        var parameter = parameters.FirstOrDefault(candidate =>
            candidate.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (parameter is null)
        {
            errors.Add($"{field} references missing parameter '{id}'.");
            return;
        }

        if (!parameter.Access.Equals("item", StringComparison.OrdinalIgnoreCase) ||
            !parameter.Type.Equals(expectedType, StringComparison.OrdinalIgnoreCase))
        {
            errors.Add(
                $"{field} '{id}' must reference an item {expectedType} parameter."
            );
        }
    }
}
