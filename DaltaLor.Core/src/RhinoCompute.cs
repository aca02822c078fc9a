/*
 * Talks to a Rhino Compute server through a caller-supplied HttpClient. The constructor fixes that
 * client's base address. ProbeAsync reads the plain-text healthcheck and the JSON version
 * document. CreateBaseballSphereAsync validates its numbers, posts them as a JSON argument array
 * and checks that the reply carries geometry. Both calls use relative paths resolved against the
 * shared base address, so the constructor's rewrite of BaseAddress must happen before any request
 * is sent. HTTP errors surface from the status checks, and payloads of the wrong shape surface as
 * InvalidDataException.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DaltaLor.Core;

public sealed record RhinoComputeProbeResult(
    Uri Server,
    string Health,
    string RhinoVersion,
    string ComputeVersion);

public sealed record RhinoComputeGeometryResult(
    string GeometryJson,
    int? Archive3dm,
    int? SerializationVersion);

public sealed class RhinoComputeClient
{
    /// <summary>
    /// The path has no leading slash, so it is appended to the base address's path instead of
    /// replacing it.
    /// </summary>
    private const string BaseballSphereEndpoint =
        "rhino/geometry/brep/createbaseballsphere-point3d_double_double";

    /// <summary>
    /// A null naming policy keeps property names as written, so the center object serializes with
    /// capital X, Y and Z.
    /// </summary>
    private static readonly JsonSerializerOptions ComputeJson = new()
    {
        PropertyNamingPolicy = null
    };

    private readonly HttpClient _httpClient;

    public RhinoComputeClient(HttpClient httpClient, Uri? server = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);

        _httpClient = httpClient;
        // Precedence is the explicit server first, then any BaseAddress already on the client,
        // then the local default on port 6500.
        var configuredServer = server ?? httpClient.BaseAddress ?? new Uri("http://localhost:6500/");
        _httpClient.BaseAddress = EnsureTrailingSlash(configuredServer);
    }

    public async Task<RhinoComputeProbeResult> ProbeAsync(CancellationToken cancellationToken = default)
    {
        // A non-success status throws here, before the version endpoint is called. The body is
        // kept as text and trimmed below.
        var health = await _httpClient
            .GetStringAsync("healthcheck", cancellationToken)
            .ConfigureAwait(false);

        using var versionResponse = await _httpClient
            .GetAsync("version", cancellationToken)
            .ConfigureAwait(false);
        // Checking the status before parsing keeps an error page from reaching the JSON parser.
        versionResponse.EnsureSuccessStatusCode();

        using var versionStream = await versionResponse.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var document = await JsonDocument
            .ParseAsync(versionStream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var root = document.RootElement;
        // The constructor always assigns BaseAddress, so the null-forgiving operator holds here.
        return new RhinoComputeProbeResult(
            _httpClient.BaseAddress!,
            health.Trim(),
            ReadRequiredString(root, "rhino"),
            ReadRequiredString(root, "compute"));
    }

    /// <summary>
    /// Calls Rhino Compute's stateless coordinate-based sphere builder.
    /// The response is returned as Compute's serialized ON_Geometry JSON so
    /// consumers can decode the exact public SDK type they expect.
    /// </summary>
    public async Task<RhinoComputeGeometryResult> CreateBaseballSphereAsync(
        double x,
        double y,
        double z,
        double radius,
        double tolerance,
        CancellationToken cancellationToken = default)
    {
        // NaN and infinities are rejected. Any bad coordinate is reported under the parameter name
        // x.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            throw new ArgumentOutOfRangeException(nameof(x), "The sphere center must be finite.");
        }
        // The radius must be strictly positive, so zero is rejected.
        if (!double.IsFinite(radius) || radius <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), "The radius must be finite and greater than zero.");
        }
        // Unlike the radius, a tolerance of exactly zero is accepted.
        if (!double.IsFinite(tolerance) || tolerance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), "The tolerance must be finite and non-negative.");
        }

        // Compute's HttpAPI posts function arguments as a stateless JSON array.
        object[] arguments = [new { X = x, Y = y, Z = z }, radius, tolerance];
        // With center (1,2,3), radius 5 and tolerance 0.01, the body is
        // [{"X":1,"Y":2,"Z":3},5,0.01].
        using var response = await _httpClient
            .PostAsJsonAsync(BaseballSphereEndpoint, arguments, ComputeJson, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // The body is read as a string, not a stream, because the whole text is returned to the
        // caller.
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;

        // The reply is accepted only if it is an object whose "data" property is a non-blank
        // string.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(data.GetString()))
        {
            throw new InvalidDataException("Rhino Compute returned no serialized geometry data.");
        }

        // The full response text is returned, not just "data". The two version fields are null
        // when they are absent.
        return new RhinoComputeGeometryResult(
            responseJson,
            ReadOptionalInt32(root, "archive3dm"),
            ReadOptionalInt32(root, "version"));
    }

    /// <summary>
    /// Relative URIs cannot serve as a base address, so they throw. An address that already ends in
    /// a slash is returned unchanged.
    /// </summary>
    private static Uri EnsureTrailingSlash(Uri server)
    {
        if (!server.IsAbsoluteUri)
        {
            throw new ArgumentException("The Rhino Compute server address must be absolute.", nameof(server));
        }

        var uriText = server.AbsoluteUri;
        return uriText.EndsWith("/", StringComparison.Ordinal) ? server : new Uri(uriText + "/");
    }

    private static string ReadRequiredString(JsonElement root, string name)
    {
        // Only a JSON string is accepted, so a numeric or null "rhino" value throws just like a
        // missing one.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"Rhino Compute version response has no '{name}' value.");
        }

        return value.GetString()!;
    }

    /// <summary>
    /// Yields null when the property is absent, or when its number does not fit an Int32 (such as
    /// 3.5 or 2147483648).
    /// </summary>
    private static int? ReadOptionalInt32(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) && value.TryGetInt32(out var result)
            ? result
            : null;
    }
}
