/*
 * Checks station script code by compiling it and disposing the result, so compile failures surface
 * as exceptions.
 */
using DaltaLor.Core;
using DaltaLor.Runtime;

namespace DaltaLor;

internal sealed class DaltaLorStationCandidateCompiler : IStationCandidateCompiler
{
    public void Validate(string code)
    {
        var scriptCompiler = new StationScriptCompiler();
        using var candidate = scriptCompiler.Compile(code, null);
    }
}
