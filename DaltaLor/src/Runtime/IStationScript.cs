/*
 * The contract that every generated station class implements, run against a StationContext.
 */
namespace DaltaLor.Runtime;

public interface IStationScript
{
    void Run(StationContext context);
}
