#if NETFRAMEWORK
namespace DaltaLor;

/// <summary>The float math that the plug-in calls and net48 lacks.</summary>
internal static class MathF
{
    public static float Abs(float value) => Math.Abs(value);

    public static float Ceiling(float value) => (float)Math.Ceiling(value);
}

/// <summary>Compares objects by reference, as the newer BCL type of this name does.</summary>
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj!);
}
#endif
