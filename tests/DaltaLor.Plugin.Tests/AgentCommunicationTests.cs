/*
 * Drives the Grasshopper host through command scripts and checks what Agent Communication and the
 * AI Station print. Manual-file tests run Answer on a background task while the host script runs.
 * Answer finds the request in the mailbox inbox, reads its JSON front matter, and writes a
 * matching response to the outbox. ACP tests first install the agent into the host folder and then
 * run the host through RunIsolated. RunIsolated starts a local model server inside a private
 * network namespace that lasts as long as the host. Section splits the combined output into the
 * output of each print command, in order, so assertions can address each print by index.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DaltaLor.Plugin.Tests;

/// <summary>Agent Communication and the AI Station's agent mailbox: manual files, and the restricted ACP run with the
/// Hermes stand-in and the bridge. ACP runs get their own network namespace, with the Ollama stand-in on its fixed port.</summary>
public sealed class AgentCommunicationTests : IDisposable
{
    /// <summary>
    /// The one model name the local model server is started with (--models) and that the tests
    /// expect to see listed and selected.
    /// </summary>
    private const string Model = "qwen2.5-coder:7b";
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// The mailbox directories inbox, outbox, sessions and archive all sit under this folder.
    /// </summary>
    private string Mailbox => Path.Combine(_host.Project, "agent", "mailbox");

    [Fact]
    public void ManualFilesRoundTripShowsTheAnswerAndKeepsTheHistoryThroughSaveAndReopen()
    {
        // Started before the script so it can poll the inbox while the host is still running;
        // Result later waits for the request id.
        var agent = Task.Run(() => Answer("The project has one Station."));
        // Send is pressed and released, then pump 3000 gives Answer time to reply. Allow is
        // pressed with nothing pending, and the document is saved and reopened to check the
        // restored history before Clear is pressed.
        var output = _host.Run("""
            new {doc}
            place Agent Communication as a
            pump
            set "Agent Prompt" "Summarise the project files."
            set "Send to Agent" true
            solve
            set "Send to Agent" false
            pump 3000
            solve
            print a
            set "Allow One ACP Request" true
            solve
            set "Allow One ACP Request" false
            solve
            print a
            save
            open {doc}
            solve
            print Agent Communication
            set "Clear Agent Results" true
            solve
            print Agent Communication
            """);
        var request = agent.Result;
        // Section 0 is the first print a, after the answer has been accepted.
        var answered = Section(output, 0);
        Assert.Contains("Latest Answer: 1 item(s)\n    {0} The project has one Station.", answered);
        Assert.Contains("{0} User: Summarise the project files. | Agent: The project has one Station.", answered);
        Assert.Contains("Turns: 1 item(s)\n    {0} 1", answered);
        Assert.Contains($"Accepted completed response from tester: {request}.response.md", answered);
        // Section 1 follows the Allow press made without any pending ACP request.
        Assert.Contains("{0} No exact ACP permission request is pending; Allow changed nothing.", Section(output, 1));
        // Section 2 follows the reopen, so the answer and the request status come back from the
        // saved document and the mailbox.
        var reopened = Section(output, 2);
        Assert.Contains("Latest Answer: 1 item(s)\n    {0} The project has one Station.", reopened);
        Assert.Contains($"Restored terminal mailbox request {request} with status completed.", reopened);
        var cleared = Section(output, 3);
        // After Clear the turn count drops to 0.
        Assert.Contains("Turns: 1 item(s)\n    {0} 0", cleared);
        Assert.Contains("Displayed agent results cleared. Mailbox audit files were not deleted.", cleared);
        // Clear keeps the mailbox files: the request stays in the inbox, and the response is
        // archived with the same text it had in the outbox.
        Assert.True(File.Exists(Path.Combine(Mailbox, "inbox", request + ".request.md")));
        Assert.Equal(File.ReadAllText(Path.Combine(Mailbox, "outbox", request + ".response.md")), File.ReadAllText(Path.Combine(Mailbox, "archive", request + ".response.md")));
    }

    [Fact]
    public void ClearWaitsForAPendingRequestAndACancelledRequestRefusesItsLateAnswer()
    {
        // afterCancel makes Answer wait until the session is marked cancelled, so its response
        // arrives only after Cancel.
        var agent = Task.Run(() => Answer("Too late.", afterCancel: true));
        // Clear is pressed while the request is still pending and must be refused. Cancel follows,
        // and pump 3000 lets the late answer arrive.
        var output = _host.Run("""
            new {doc}
            place Agent Communication as a
            pump
            set "Agent Prompt" "Count the stations."
            set "Send to Agent" true
            solve
            set "Clear Agent Results" true
            solve
            print a
            set "Cancel Request" true
            solve
            pump 3000
            solve
            print a
            """);
        var request = agent.Result;
        Assert.Contains("Results were not cleared because a request is pending. Wait for it or press Cancel.", Section(output, 0));
        var late = Section(output, 1);
        Assert.Contains($"Agent response rejected: Request '{request}' is already 'cancelled'; this response is not accepted.", late);
        Assert.Contains("Turns: 1 item(s)\n    {0} 0", late);
        // Session files are named after the request id without its hyphens.
        Assert.Contains("\"error\": \"Human pressed Cancel in GL Agent Communication.\"", File.ReadAllText(Path.Combine(Mailbox, "sessions", request.Replace("-", "") + ".json")));
    }

    [Fact]
    public void AcpRoundTripRunsTheAgentThroughTheBridgeAndPublishesItsAnswer()
    {
        // The agent is installed under the host folder, which RunIsolated makes the HOME of the
        // host process.
        InstallHermes();
        // The first print shows the model list after pump 1500. The ACP send is then given 6000 ms
        // of pumping to run the agent through the bridge.
        var output = RunIsolated("""
            new {doc}
            place Agent Communication as a
            pump 1500
            print Exact Local Model
            set "Agent Adapter" acp
            set "Agent Prompt" "Please write notes to project/hermes-notes.md about AGENTS.md."
            set "Send to Agent" true
            solve
            set "Send to Agent" false
            pump 6000
            solve
            print a
            """);
        Assert.Contains("{0} " + Model, Section(output, 0)); // the model list of the Ollama stand-in
        var answered = Section(output, 1);
        // The agent's permission request was answered with a JSON-RPC error, whose code -32601 is
        // the standard code for an unknown method.
        Assert.Contains("Latest Answer: 1 item(s)\n    {0} Permission request answered with {\"code\": -32601", answered);
        Assert.Contains($"files in the project (custom:{Model}).", answered);
        Assert.Contains("Read AGENTS.md (sha256 ", answered);
        Assert.Contains("Wrote project/hermes-notes.md (sha256 ", answered);
        // The status shows, in order, the model selection, the prompt, the refused permission
        // request and the completed prompt.
        Assert.Contains("Exact local model selected: " + Model + ". Sending the explicit prompt to Hermes. Denied unexpected ACP request 'session/request_permission'. Hermes prompt completed.", answered);
        Assert.Contains("Accepted completed response from Hermes via restricted ACP: ", answered);
        Assert.Contains("Turns: 1 item(s)\n    {0} 1", answered);
        Assert.StartsWith("# Notes", _host.ReadProjectFile("project/hermes-notes.md"));
        // The exact human prompt is kept under agent/acp, word for word.
        Assert.Equal("Please write notes to project/hermes-notes.md about AGENTS.md.", _host.ReadProjectFile("agent/acp/current-human-instruction.txt"));
    }

    [Fact]
    public void AiStationSendsToTheMailboxByFilesAndByRestrictedAcp()
    {
        InstallHermes();
        // This answer is typed station_code_candidate, which is what the AI Station waits for.
        var agent = Task.Run(() => Answer("var unused = 1;", responseType: "station_code_candidate"));
        // The first send goes by mailbox files and is rejected. The adapter is then switched to
        // restricted ACP and a second send is made.
        var output = RunIsolated("""
            new {doc}
            place DaltaLor AI Station as s
            pump 1500
            solve
            set Prompt "Make the sphere radius twice as large."
            set "Send To Agent Mailbox" true
            solve
            set "Send To Agent Mailbox" false
            pump 3000
            solve
            print s
            set "Reject Agent Candidate" true
            solve
            set "Agent Adapter" Restricted ACP (exact; no fallback)
            set "Send To Agent Mailbox" true
            solve
            set "Send To Agent Mailbox" false
            pump 6000
            solve
            print s
            """);
        // Waiting here makes sure the manual response was written before the outbox is counted.
        agent.Wait();
        var manual = Section(output, 0);
        Assert.Contains("Adapter: manual_files\nExpected response: station_code_candidate", manual);
        Assert.Contains("Review it, then press Accept Agent Candidate or Reject Agent Candidate.", manual);
        var acp = Section(output, 1);
        Assert.Contains("{0} Agent candidate received from Hermes via restricted ACP.", acp);
        Assert.Contains("Adapter: acp", acp);
        Assert.Contains("## RESTRICTED ACP", acp);
        Assert.Contains("Read AGENTS.md (sha256 ", acp);
        // Two responses are expected in the outbox: one written by Answer and one from the ACP
        // run.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(Mailbox, "outbox"), "*.response.md").Length);
    }

    [Fact]
    public void AcpRefusesTheOAuthChannelAMissingAgentAndAnInstallWithoutItsMarker()
    {
        // Run before any install, so the first send must fail because no agent is found. The
        // second send picks a channel marked unavailable and must fail without falling back, and
        // the document is saved for the second script.
        var output = RunIsolated("""
            new {doc}
            place Agent Communication as a
            pump 1500
            set "Agent Adapter" acp
            set "Agent Prompt" "Hello."
            set "Send to Agent" true
            solve
            set "Send to Agent" false
            solve
            print a
            set "Model Channel" OpenAI OAuth (Hermes) - unavailable pending safety gates
            set "Send to Agent" true
            solve
            set "Send to Agent" false
            solve
            print a
            save
            """);
        Assert.Contains("Send failed closed: Official Hermes ACP executable was not found in the normal local Hermes installation.", Section(output, 0));
        Assert.Matches("Send failed closed: .*unavailable.*No fallback was selected", Section(output, 1));
        // Neither failed send may leave a request in the inbox.
        Assert.Empty(Directory.GetFiles(Path.Combine(Mailbox, "inbox")));

        InstallHermes();
        var marker = Path.Combine(_host.Folder, "local/hermes/hermes-agent/run_agent.py");
        // Changing _V1 to _V0 in the installed run_agent.py makes the install lack the matching
        // profile, while the agent can still be found.
        File.WriteAllText(marker, File.ReadAllText(marker).Replace("_V1", "_V0"));
        // Reopens the saved document, switches to a local channel and sends again.
        output = RunIsolated("""
            open {doc}
            solve
            set "Model Channel" Ollama Local
            set "Agent Adapter" acp
            set "Agent Prompt" "Hello."
            set "Send to Agent" true
            solve
            set "Send to Agent" false
            pump 2000
            solve
            print Agent Communication
            """);
        var refused = Section(output, 0);
        Assert.Contains("{0} Restricted ACP failed closed: The installed Hermes version does not contain the matching restricted DaltaLor ACP profile.", refused);
        // Only the second run created a session, and that session ends cancelled.
        Assert.Contains("\"status\": \"cancelled\"", File.ReadAllText(Directory.GetFiles(Path.Combine(Mailbox, "sessions")).Single()));
    }

    [Fact]
    public void RefreshLocalAcpModelListFindsALaterStartedOllama()
    {
        // The model server starts 2 s late, so at the first print after 1 s the list holds one
        // empty item. The menu refresh, made after a further 2500 ms pump, then lists the model.
        var output = RunIsolated("""
            new {doc}
            place Agent Communication as a
            pump 1000
            print Exact Local Model
            pump 2500
            menu a Refresh local ACP model list
            pump 1500
            print Exact Local Model
            """, ollamaDelaySeconds: 2);
        // The single empty item is printed as "{0} " with nothing after it.
        Assert.EndsWith("Exact Local Model: 1 item(s)\n    {0} ", Section(output, 0));
        Assert.Contains("click 'Refresh local ACP model list'", output);
        Assert.Contains("{0} " + Model, Section(output, 1));
    }

    /// <summary>Acts as a file-capable agent: waits for the request (and, if asked, its cancellation), then writes the response.</summary>
    private string Answer(string content, bool afterCancel = false, string responseType = "markdown")
    {
        // The inbox may not exist yet when polling starts, so its absence counts as no request.
        var inbox = Path.Combine(Mailbox, "inbox");
        // One clock covers both waits, so finding the request and waiting for the cancel together
        // get 30 s.
        var clock = Stopwatch.StartNew();
        string? path = null;
        while ((path = Directory.Exists(inbox) ? Directory.GetFiles(inbox, "*.request.md").FirstOrDefault() : null) is null && clock.Elapsed < TimeSpan.FromSeconds(30))
            Thread.Sleep(50);
        Assert.NotNull(path);
        // A short pause before reading, so the request file is complete when it is read.
        Thread.Sleep(100);
        var text = File.ReadAllText(path);
        // The request starts with "---json\n", whose 8 characters are skipped; the JSON runs up to
        // the first "\n---\n".
        var request = JsonNode.Parse(text[8..text.IndexOf("\n---\n", StringComparison.Ordinal)])!;
        var id = (string)request["requestId"]!;
        // The session file is named after the request id without hyphens, as the host writes it.
        var session = Path.Combine(Mailbox, "sessions", id.Replace("-", "") + ".json");
        // With afterCancel, polls the session until it shows "cancelled" or the shared 30 s run
        // out.
        while (afterCancel && !File.ReadAllText(session).Contains("\"cancelled\"") && clock.Elapsed < TimeSpan.FromSeconds(30))
            Thread.Sleep(50);
        // The response envelope copies the request id, project id and station id from the request
        // and reports status completed.
        var envelope = new JsonObject
        {
            ["schemaVersion"] = 1, ["protocolVersion"] = "1.0", ["messageType"] = "response", ["requestId"] = id,
            ["projectId"] = (string)request["projectId"]!, ["stationId"] = (string)request["stationId"]!, ["status"] = "completed",
            ["responseType"] = responseType, ["agentName"] = "tester",
        };
        // Written in the same front-matter layout as the request: the JSON header between ---
        // lines, then the content.
        File.WriteAllText(Path.Combine(Mailbox, "outbox", id + ".response.md"), $"---json\n{envelope.ToJsonString()}\n---\n\n{content}\n");
        // The id lets the test find the matching mailbox files and status lines.
        return id;
    }

    private void InstallHermes()
    {
        // Runs the install script with sh and gives it the target folder under the host folder,
        // where the host will look with HOME and XDG_DATA_HOME set below.
        using var install = Process.Start("sh", [Path.Combine(Host.Repository, "stubs/hermes-acp/install.sh"), Path.Combine(_host.Folder, "local/hermes/hermes-agent")]);
        install.WaitForExit();
        // A failed install fails the test at once instead of later inside the host.
        Assert.Equal(0, install.ExitCode);
    }

    /// <summary>Runs the host as Host.Run does, in a network namespace of its own where the Ollama stand-in serves the fixed port.</summary>
    private string RunIsolated(string script, int ollamaDelaySeconds = 0)
    {
        // The script goes to a file because the host takes a script path; {doc} and {folder} are
        // replaced first.
        var scriptPath = Path.Combine(_host.Folder, "script.txt");
        File.WriteAllText(scriptPath, script.Replace("{doc}", _host.Document).Replace("{folder}", _host.Folder));
        // unshare -rn runs the command as a mapped root in new user and network namespaces, so the
        // model server's fixed port cannot meet any other process.
        var start = new ProcessStartInfo("unshare")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = _host.Folder,
        };
        // After sh -c and the command string, the paths become $0 to $3 in the command: $0 is the
        // host exe, $1 the plugin dll, $2 the script and $3 the model server. The command brings
        // loopback up and starts the server after the delay. It then runs the host under mono,
        // stops the server and exits with the host's code.
        foreach (var argument in new[]
        {
            "-rn", "sh", "-c",
            $"ip link set lo up; (sleep {ollamaDelaySeconds}; exec dotnet \"$3\" --models {Model} >/dev/null) & o=$!; mono \"$0\" \"$1\" \"$2\"; r=$?; kill $o 2>/dev/null; exit $r",
            Path.Combine(Host.Repository, "stubs/GrasshopperHost/bin/Debug/net48/GrasshopperHost.exe"),
            Path.Combine(Host.Repository, "DaltaLor/bin/Debug/net48/DaltaLor.dll"), scriptPath,
            Path.Combine(Host.Repository, "stubs/ollama/bin/Debug/net10.0/OllamaStandIn.dll"),
        })
            start.ArgumentList.Add(argument);
        // HOME and XDG_DATA_HOME point into the host folder, so the host looks for the installed
        // agent under local/hermes.
        start.Environment["HOME"] = _host.Folder;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_host.Folder, "local");
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill and block the process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Standard error is appended after standard output, so error text appears only after all
        // sections.
        return output + error.Result;
    }

    /// <summary>The output of the n-th print command of the script.</summary>
    private static string Section(string output, int index)
    {
        // Splitting on the echoed print command puts the text before the first print into
        // parts[0], so print n is parts[n + 1]; Section(output, 1) is the second print.
        var parts = output.Split("\n> print ");
        Assert.True(parts.Length > index + 1, "fewer print commands ran than expected:\n" + output);
        var section = parts[index + 1];
        // The section stops where the next echoed command of any known kind begins, or runs to the
        // end of the output.
        var end = Regex.Match(section, "\n> (new|open|save|place|set|wire|solve|print|objects|menu|pump|answer)\\b");
        return end.Success ? section[..end.Index] : section;
    }
}
