/*
 * Holds the state of one agent session bound to a project folder: its id, the root resolved once
 * to a full path, file access, the human prompt and prior discussion, plus counters, a work log,
 * trace entries, approved reads and pending actions that code in this assembly updates through
 * internal setters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using DaltaLor.Core;

namespace DaltaLor.Core;

public sealed class HermesFolderAgentSession
{
    internal HermesFolderAgentSession(string rootDirectory, HermesProjectFileAccess files, string prompt,
        string priorDiscussion)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        SessionId = Guid.NewGuid().ToString("N");
        BoundRootDirectory = Path.GetFullPath(rootDirectory);
        Files = files;
        Prompt = prompt;
        PriorDiscussion = priorDiscussion;
    }

    public string SessionId { get; }
    public string BoundRootDirectory { get; }
    public int Steps { get; internal set; }
    public int Writes { get; internal set; }
    public string RequestId { get; internal set; } = string.Empty;
    public string LatestEffectivePrompt { get; internal set; } = string.Empty;
    internal StringBuilder WorkLog { get; } = new();
    internal List<string> TraceItems { get; } = [];
    public string HumanPrompt => Prompt;
    public HermesProjectPendingAction? PendingAction { get; internal set; }
    public bool IsComplete { get; internal set; }
    /// <summary>
    /// Trace exposes the TraceItems list itself, so later additions show through.
    /// </summary>
    public IReadOnlyList<string> Trace => TraceItems;
    internal HermesProjectFileAccess Files { get; }
    internal string Prompt { get; }
    internal string PriorDiscussion { get; }
    /// <summary>
    /// Keys compare ordinally ignoring case, so paths differing only in case share one entry.
    /// </summary>
    internal Dictionary<string, HermesProjectReadResult> ApprovedReads { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal HermesProjectAgentAction? PendingRawAction { get; set; }
}
