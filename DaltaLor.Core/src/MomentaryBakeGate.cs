namespace DaltaLor.Core;

/// <summary>
/// Turns sampled Bake button states into one pulse: true only when some button is pressed and
/// none was at the previous sample.
/// </summary>
public sealed class MomentaryBakeGate
{
    private bool _held;

    public bool Sample(IEnumerable<bool> pressed)
    {
        bool any = pressed.Any(value => value);
        bool pulse = any && !_held;
        _held = any;
        return pulse;
    }

    public void Reset() => _held = false;
}
