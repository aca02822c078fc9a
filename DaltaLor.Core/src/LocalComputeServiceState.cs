/*
 * Enumerates six service states; since members count up from 0, default(LocalComputeServiceState)
 * is NotInstalled.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public enum LocalComputeServiceState
{
    NotInstalled,
    Stopped,
    Starting,
    HealthyOwned,
    HealthyExternal,
    Faulted
}
