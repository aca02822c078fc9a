/*
 * Enumerates four dispatch outcomes; the zero default is Completed, the first member.
 */
using System.Text.Json.Serialization;

namespace DaltaLor.Core;

public enum RestrictedAcpDispatchState
{
    Completed,
    Cancelled,
    TimedOut,
    Failed
}
