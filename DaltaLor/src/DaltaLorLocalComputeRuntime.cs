/*
 * Keeps one process-wide LocalRhinoComputeService, created on first use of the class for loopback
 * HTTP port 6500, and routes every status, start, stop and restart call to it so all callers share
 * one supervisor. EnsureStartedAsync first checks that the caller's requested server matches that
 * fixed endpoint; the other wrappers pass straight through. The service is disposed when the
 * process exits, and GetMenuLabel turns a status into short menu text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DaltaLor.Core;

namespace DaltaLor;

/// <summary>
/// Grasshopper-AppDomain singleton that prevents repeated component instances
/// from racing the package's one automatic-service supervisor.
/// </summary>
internal static class DaltaLorLocalComputeRuntime
{
    private const int DefaultPort = 6500;

    private static readonly LocalRhinoComputeService Service = new(
        LocalRhinoComputeService.GetDefaultExecutablePath(),
        new Uri($"http://localhost:{DefaultPort}/"));

    static DaltaLorLocalComputeRuntime()
    {
        // Disposal happens at process exit, so the shared service's cleanup belongs to the host
        // process and not to any single component.
        AppDomain.CurrentDomain.ProcessExit += delegate
        {
            Service.Dispose();
        };
    }

    public static LocalComputeServiceStatus CachedStatus => Service.CachedStatus;

    public static async Task<LocalComputeServiceStatus> EnsureStartedAsync(
        Uri requestedServer,
        CancellationToken cancellationToken = default)
    {
        ValidateRequestedServer(requestedServer);
        // The requested URI is only validated here. The service that starts is always the fixed
        // one built above.
        return await Service.EnsureStartedAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public static Task<LocalComputeServiceStatus> RefreshAsync(
        CancellationToken cancellationToken = default) => Service.GetStatusAsync(cancellationToken);

    public static Task<LocalComputeServiceStatus> StartAsync(CancellationToken cancellationToken = default)
        => Service.EnsureStartedAsync(cancellationToken: cancellationToken);

    public static Task<LocalComputeServiceStatus> StopAsync(CancellationToken cancellationToken = default)
        => Service.StopOwnedAsync(cancellationToken);

    public static Task<LocalComputeServiceStatus> RestartAsync(CancellationToken cancellationToken = default)
        => Service.RestartOwnedAsync(cancellationToken: cancellationToken);

    public static string GetMenuLabel(LocalComputeServiceStatus status)
    {
        return status.State switch
        {
            LocalComputeServiceState.NotInstalled => "not installed",
            LocalComputeServiceState.Stopped => "stopped",
            LocalComputeServiceState.Starting => "starting",
            LocalComputeServiceState.HealthyOwned => $"healthy · plugin-owned PID {status.OwnedProcessId}",
            LocalComputeServiceState.HealthyExternal => "healthy · external server",
            LocalComputeServiceState.Faulted => "faulted",
            _ => status.State.ToString()
        };
    }

    private static void ValidateRequestedServer(Uri server)
    {
        if (!server.IsAbsoluteUri ||
            !server.IsLoopback ||
            server.Scheme != Uri.UriSchemeHttp ||
            server.Port != DefaultPort)
        {
            throw new InvalidOperationException(
                $"Automatic Local Compute startup currently supports only HTTP loopback port {DefaultPort}.");
        }
    }
}
