/*
 * Holds one dotted operation name as a compile-time string constant.
 */
namespace DaltaLor.Core;

public static class StationComputeOperation
{
    public const string CreateBaseballSphere = "brep.create_baseball_sphere";
}
