/*
 * Records a finished job: its ID, success flag, exit code, answer, optional diagnostic and finish
 * time.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;

namespace DaltaLor.Core;

public sealed record HermesJobResult(string JobId, bool Success, int ExitCode, string Answer, string? Diagnostic, DateTimeOffset? FinishedUtc);
