/*
 * Runs the Ollama-facing components (Ollama Prompt, Ollama Chat and the AI Station's LLM and agent
 * actions) through Host scripts against an OllamaStandIn process, then checks printed outputs and
 * files under the project folder. Each test gets a fresh Host and at most one server process;
 * StartOllama launches it and waits for its listening line, and Dispose stops it before deleting
 * the folder. A button press is Press formatted with the input name. StartOllama(stopped: true)
 * freezes the server with SIGSTOP after it starts listening, so a request stays open and waiting
 * and cancelling can be seen.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DaltaLor.Plugin.Tests;

/// <summary>The plug-in talks to Ollama at the fixed http://127.0.0.1:11434, so these tests start the stand-in there, one at a time.</summary>
[CollectionDefinition("Ollama on 11434", DisableParallelization = true)]
public sealed class OllamaPortCollection;

/// <summary>
/// Joining the collection above, whose definition disables parallelization, keeps these tests from
/// running alongside tests in other collections, so only one server holds port 11434 at a time.
/// </summary>
[Collection("Ollama on 11434")]
public sealed class OllamaTests : IDisposable
{
    // tiny:1b sorts first; the preference lists pick qwen3:8b for conversation and qwen3-coder:30b for code.
    private const string Models = "tiny:1b,qwen3:8b,qwen3-coder:30b";
    /// <summary>
    /// {0} takes the quoted input name, filled in with string.Format. The trailing newline lets
    /// callers append further commands directly, as in Press + "print a".
    /// </summary>
    private const string Press = "set \"{0}\" true\nsolve\nset \"{0}\" false\nsolve\n";
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test has its own temp folder and
    /// HOME.
    /// </summary>
    private readonly Host _host = new();
    /// <summary>
    /// Null while no server runs; StopOllama relies on this to return early.
    /// </summary>
    private Process? _ollama;

    public void Dispose()
    {
        // The server is stopped before the folder is removed, so a server frozen by a test does
        // not stay bound to the port for the next test.
        StopOllama();
        _host.Dispose();
    }

    [Fact]
    public void OllamaPromptLoadsModelsOnInsertAndAnswersTheSentPrompt()
    {
        StartOllama();
        // $$ makes {{...}} the interpolation, so single-brace {doc} stays literal for Host.Run to
        // replace with the document path.
        var output = _host.Run($$"""
            new {doc}
            place Ollama Prompt as p
            pump 1000
            set Prompt What is a cube?
            {{string.Format(Press, "Send Prompt")}}
            pump 1000
            solve
            print p
            """);
        // No Model input is set, yet the answer names qwen3:8b, the conversation pick from the
        // three served models. The answer text is the model name followed by the prompt.
        Assert.Contains("Answer: 1 item(s)\n    {0} qwen3:8b: What is a cube?", output);
        Assert.Contains("Used Model: 1 item(s)\n    {0} qwen3:8b", output);
        Assert.Matches(@"Status: 1 item\(s\)\n    \{0\} Completed with qwen3:8b in [\d.]+ s; 4 input / 5 output tokens\.", output);
        // The catalog is listed in ordinal order: '-' sorts before ':', so qwen3-coder:30b comes
        // before qwen3:8b, and tiny:1b comes last.
        Assert.Contains("Available Models: 3 item(s)\n    {0} qwen3-coder:30b | qwen3:8b | tiny:1b", output);
    }

    [Fact]
    public void OllamaPromptRunsOffTheUiThreadAndCancelsFromItsMenu()
    {
        StartOllama(stopped: true); // the request stays open: the stand-in takes it but never answers
        // p is printed right after the press, with no pump, so the waiting message and status are
        // caught while the request is still open.
        var output = _host.Run($$"""
            new {doc}
            place Ollama Prompt as p
            pump 300
            set p.Model qwen3:8b
            set Prompt Are you there?
            {{string.Format(Press, "Send Prompt")}}
            print p
            menu p Cancel current Ollama request
            pump 500
            solve
            print p
            """);
        Assert.Contains("message: Local LLM thinking...", output);
        Assert.Contains("{0} Waiting for qwen3:8b on local Ollama...", output);
        Assert.Contains("click 'Cancel current Ollama request'", output);
        Assert.Contains("Status: 1 item(s)\n    {0} Cancellation requested.", output);
        // Seeing the final "done" shows the script ran to its end instead of hanging on the
        // unanswered request.
        Assert.Contains("\ndone\n", output);
    }

    [Fact]
    public void OllamaPromptWithoutServerReportsItAndRefreshFindsTheStartedServer()
    {
        // One long-lived host process lets the server be started between the two Send calls while
        // the component keeps its state.
        using var live = new LiveHost(_host);
        var before = live.Send($$"""
            new {doc}
            place Ollama Prompt as p
            pump 500
            set p.Model qwen3:8b
            set Prompt Hello
            {{string.Format(Press, "Send Prompt")}}
            pump 1000
            solve
            print p
            """);
        // With nothing listening, both the request error and the failed model catalog read are
        // reported in the outputs, and the host does not fail.
        Assert.Contains("{0} Ollama error: Ollama request failed at http://127.0.0.1:11434/: Connection refused", before);
        Assert.Contains("Model list unavailable: Cannot read the local Ollama model catalog", before);
        StartOllama();
        // The embedded newlines become separate command lines when Send writes them to standard
        // input.
        var after = live.Send("menu p Refresh installed Ollama models\npump 1000\nsolve\nprint p");
        Assert.Contains("Available Models: 3 item(s)\n    {0} qwen3-coder:30b | qwen3:8b | tiny:1b", after);
    }

    [Fact]
    public void OllamaChatKeepsTurnsThroughSaveAndReopenAndClearsThem()
    {
        StartOllama();
        var output = _host.Run($$"""
            new {doc}
            place Ollama Chat as c
            pump 1000
            set Prompt first question
            {{string.Format(Press, "Send Prompt")}}
            pump 500
            set Prompt second question
            {{string.Format(Press, "Send Prompt")}}
            pump 500
            solve
            print c
            save
            open {doc}
            pump 500
            solve
            print Ollama Chat
            {{string.Format(Press, "Clear History")}}
            print Ollama Chat
            """);
        // Each assistant answer repeats the model name and the user's question, and Turns counts
        // the two successful turns.
        var turns = "Discussion: 4 item(s)\n    {0} User: first question | Assistant [qwen3:8b]: qwen3:8b: first question\n" +
                    "    {1} User: second question | Assistant [qwen3:8b]: qwen3:8b: second question\n  Turns: 1 item(s)\n    {0} 2";
        // Exactly two matches: one printed before saving and one after reopening, so the restored
        // history is identical to the saved one.
        Assert.Equal(2, Regex.Matches(output, Regex.Escape(turns)).Count);
        Assert.Contains("; 7 input / 3 output tokens.", output); // the second turn sent the first one along
        Assert.Contains("{0} Restored 2 successful local chat turn(s) from the Grasshopper document.", output);
        // After Clear History, the discussion is empty and the turn count is 0.
        Assert.Contains("Discussion: 0 item(s)\n  Turns: 1 item(s)\n    {0} 0", output);
        Assert.Contains("{0} Conversation cleared. The next prompt starts a new local chat.", output);
    }

    [Fact]
    public void AiStationActionModesWriteTheVisionAndTheStationCode()
    {
        StartOllama();
        // The \\n pairs become backslash-n text, so the whole code block stays on one script line.
        // {0} is the sphere radius.
        const string code = "var center = context.Get<Point3d>(\"center\", Point3d.Origin);\\ncontext.Set(\"geometry\", new Sphere(center, {0}).ToBrep());";
        // The four presses run Raw Vision, Vision To Code, Generate / Modify Code and Polish
        // Vision in turn. Each later mode works on the station that the earlier presses left
        // behind.
        var output = _host.Run($$"""
            new {doc}
            save
            place DaltaLor AI Station as a
            pump 1500
            solve
            set "Action Mode" Raw Vision
            set Prompt A bigger sphere:\n```csharp\n{{string.Format(code, "3.0")}}\n```
            {{string.Format(Press, "Run Prompt / Hold Voice")}}
            print a
            set "Action Mode" Vision To Code
            {{string.Format(Press, "Run Prompt / Hold Voice")}}
            pump 1500
            solve
            print a
            set "Action Mode" Generate / Modify Code
            set Prompt ```csharp\n{{string.Format(code, "4.0")}}\n```
            {{string.Format(Press, "Run Prompt / Hold Voice")}}
            pump 1500
            solve
            print a
            set "Action Mode" Polish Vision with LLM
            set "Existing Context" Start New
            set Prompt A smooth ball
            {{string.Format(Press, "Run Prompt / Hold Voice")}}
            pump 1500
            solve
            print a
            """);
        // Exactly one station folder must exist under active/stations.
        var station = Directory.GetDirectories(Path.Combine(_host.Project, "active/stations")).Single();
        Assert.Contains("{0} Raw vision saved unchanged as the Station vision.", output);
        Assert.Contains("{0} Vision > LLM Code: validated code from Direct Ollama / qwen3-coder:30b was written after saving 'Before AI Code'; the Station reloads.", output);
        Assert.Contains("{0} Code Prompt > LLM Code: validated code from Direct Ollama / qwen3-coder:30b was written", output);
        Assert.Contains("new Sphere(center, 4.0)", File.ReadAllText(Path.Combine(station, "station.md")));
        Assert.Contains("{0} Polished Station vision saved from Direct Ollama / qwen3-coder:30b.", output);
        // The polished vision file holds the server's echo under the coder model, so the polish
        // went to qwen3-coder:30b.
        Assert.Equal("qwen3-coder:30b: A smooth ball", File.ReadAllText(Directory.GetFiles(station, "*.vision.md").Single()).Trim());
        // One Before_AI_Code snapshot is expected for each of the two code writes: Vision To Code
        // and Generate / Modify Code.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(station, "history"), "*Before_AI_Code*.station.md").Length);
    }

    [Fact]
    public void AiStationDebugCodeAndAutoDebugRepeatRepairsOfCompileErrors()
    {
        StartOllama();
        // The prompt's code uses an undefined name, and the server echoes it back, so every
        // generated and repaired version fails to compile.
        var output = _host.Run($$"""
            new {doc}
            save
            place DaltaLor AI Station as a
            pump 1500
            solve
            set Prompt ```csharp\ncontext.Set("geometry", missingSphere);\n```
            {{string.Format(Press, "Run Prompt / Hold Voice")}}
            pump 1000
            solve
            print a
            set "Max Repair Attempts" 2
            {{string.Format(Press, "Debug Code")}}
            pump 1000
            solve
            print a
            set "Auto Debug" true
            {{string.Format(Press, "Run Prompt / Hold Voice")}}
            pump 1500
            solve
            print a
            """);
        // The compiler error position and message come from compiling the echoed code inside the
        // station template.
        Assert.Contains("{0} Generated code was rejected after 1 attempt(s); station.md was not changed: (16,33): error CS0103: The name 'missingSphere' does not exist", output);
        Assert.Contains("# LOCAL LLM REQUEST 1\nModel: Direct Ollama / qwen3-coder:30b\nAction: Debug Code", output);
        Assert.Contains("{0} Generated code was rejected after 2 attempt(s)", output);
        Assert.Contains("{0} Generated code was rejected after 3 attempt(s)", output); // generation plus two automatic repairs
        // No rejected attempt reached station.md.
        Assert.DoesNotContain("missingSphere", File.ReadAllText(Directory.GetFiles(_host.Project, "station.md", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void AiStationReportsAMissingServerAndCancelsFromItsMenu()
    {
        // The same script runs twice: first with no server, then with a frozen server.
        var script = $$"""
            new {doc}
            save
            place DaltaLor AI Station as a
            pump 1500
            solve
            set "a.AI Ollama Model" qwen3:8b
            set Prompt A cube
            {{string.Format(Press, "Run Prompt / Hold Voice")}}
            print a
            """;
        // The added pump, solve and print let the connection failure reach the printed status.
        Assert.Contains("{0} Code Prompt > LLM Code failed: Ollama request failed at http://127.0.0.1:11434/: Connection refused", _host.Run(script + "\npump 1000\nsolve\nprint a"));
        StartOllama(stopped: true);
        // Cancelling right after the press, then listing the menu with "menu a", shows that the
        // cancel item is disabled once the action has stopped.
        var output = _host.Run(script + "\nmenu a Cancel current AI Station action\nmenu a");
        Assert.Contains("{0} Waiting for Direct Ollama / qwen3:8b to perform Code Prompt > LLM Code...", output);
        Assert.Contains("click 'Cancel current AI Station action'", output);
        Assert.Contains("  Cancel current AI Station action (disabled)", output); // the status then shows the restarted Whisper worker's state
        Assert.Contains("\ndone\n", output);
    }

    [Fact]
    public void AiStationAgentCandidateIsRejectedOrAcceptedThroughItsInputs()
    {
        // A live host is needed because the test writes response files into the mailbox between
        // commands.
        using var live = new LiveHost(_host);
        live.Send("new {doc}\nsave\nplace DaltaLor AI Station as a\npump 1500\nsolve\nset Prompt Make it bigger");
        // Answer first checks that the send reports the waiting request, then writes a radius-5
        // candidate for it.
        Answer(live.Send(string.Format(Press, "Send To Agent Mailbox") + "print a"), "context.Set(\"geometry\", new Sphere(Point3d.Origin, 5.0).ToBrep());");
        var rejected = live.Send("pump 1500\nsolve\nprint a\n" + string.Format(Press, "Reject Agent Candidate") + "print a");
        Assert.Contains("Review it, then press Accept Agent Candidate or Reject Agent Candidate.", rejected);
        Assert.Contains("{0} Agent candidate rejected. Station vision and station.md were not changed.", rejected);
        Answer(live.Send(string.Format(Press, "Send To Agent Mailbox") + "print a"), "context.Set(\"geometry\", new Sphere(Point3d.Origin, 6.0).ToBrep());");
        var accepted = live.Send("pump 1500\nsolve\n" + string.Format(Press, "Accept Agent Candidate") + "print a");
        // The accepted candidate passed all gates and replaced the station code.
        Assert.Contains("{0} Agent code candidate accepted after interface, parser, compiler and fingerprint gates; the Station reloads.", accepted);
        var markdown = File.ReadAllText(Directory.GetFiles(_host.Project, "station.md", SearchOption.AllDirectories).Single());
        Assert.Contains("6.0", markdown);
        // The rejected radius-5 candidate never reached station.md.
        Assert.DoesNotContain("5.0", markdown);
    }

    /// <summary>Writes a completed response for the newest request in the mailbox inbox, as a file agent does.</summary>
    private void Answer(string sent, string content)
    {
        // Fails early if the press did not queue a mailbox request.
        Assert.Contains("waits in agent/mailbox/inbox for a file-capable agent", sent);
        var mailbox = Path.Combine(_host.Project, "agent/mailbox");
        // The newest request by write time is taken, so the second round answers its own request
        // and not one left from the first round.
        var request = new DirectoryInfo(Path.Combine(mailbox, "inbox")).GetFiles("*.request.md").OrderBy(f => f.LastWriteTimeUtc).Last();
        // The request's JSON header sits between the first "---json" line and the next "---" line.
        // Singleline lets . match the header's newlines.
        var envelope = System.Text.Json.Nodes.JsonNode.Parse(Regex.Match(File.ReadAllText(request.FullName), "^---json\n(.*?)\n---\n", RegexOptions.Singleline).Groups[1].Value)!;
        // The checksum is lowercase hex SHA-256 of the UTF-8 content bytes. contentCharacters uses
        // string Length, which equals the byte count for this ASCII content.
        var sha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
        Directory.CreateDirectory(Path.Combine(mailbox, "outbox"));
        // The response keeps the request's file stem and copies its requestId, projectId,
        // stationId and expected response type. Doubled braces in the interpolated strings write
        // literal JSON braces.
        File.WriteAllText(Path.Combine(mailbox, "outbox", request.Name.Replace(".request.md", ".response.md")),
            $"---json\n{{\"schemaVersion\":1,\"protocolVersion\":\"1.0\",\"messageType\":\"response\",\"requestId\":\"{envelope["requestId"]}\",\"projectId\":\"{envelope["projectId"]}\"," +
            $"\"stationId\":\"{envelope["stationId"]}\",\"status\":\"completed\",\"responseType\":\"{envelope["expectedResponseType"]}\",\"agentName\":\"test agent\",\"contentCharacters\":{content.Length},\"contentSha256\":\"{sha}\"}}\n---\n\n{content}\n");
    }

    private void StartOllama(bool stopped = false)
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        // Runs the server built under stubs/ollama with the test's model list.
        foreach (var argument in new[] { Path.Combine(Host.Repository, "stubs/ollama/bin/Debug/net10.0/OllamaStandIn.dll"), "--models", Models })
            start.ArgumentList.Add(argument);
        _ollama = Process.Start(start)!;
        // Reading the first output line blocks until the server reports it is listening, so no
        // script starts before the port is bound.
        Assert.StartsWith("Ollama stand-in listening on http://127.0.0.1:11434/", _ollama.StandardOutput.ReadLine());
        // A stopped process's listening socket can still accept connections at the OS level, but
        // nothing reads from them, so requests wait until cancelled.
        if (stopped) Signal("STOP");
    }

    private void StopOllama()
    {
        if (_ollama is null) return;
        Signal("CONT");
        _ollama.Kill();
        _ollama.WaitForExit();
        _ollama.Dispose();
        // Cleared so a second call, or Dispose after a test that already stopped the server,
        // returns early.
        _ollama = null;
    }

    /// <summary>
    /// Runs the system kill command with the signal name and waits for it, so the signal is sent
    /// before the test goes on.
    /// </summary>
    private void Signal(string name) => Process.Start("kill", $"-{name} {_ollama!.Id}")!.WaitForExit();
}
