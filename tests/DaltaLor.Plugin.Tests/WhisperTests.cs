/*
 * End-to-end tests that drive a scripted Host against the Whisper Transcription and AI Station
 * components, using a synthesized English WAV as a fake microphone and a Python path that points
 * at the stub whisper modules. Each test passes a script to Run, which builds the WAV and starts
 * the host with those environment variables, then reads named values from the printed output with
 * Output. Output takes the first item of the last block printed under that name, so a later print
 * replaces an earlier one. xUnit creates a new instance for each test, so each test gets its own
 * Host, which Dispose releases.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DaltaLor.Plugin.Tests;

/// <summary>Whisper Transcription and the AI Station's voice input through the Python worker, with the stubs/whisper stand-ins and a spoken WAV.</summary>
public sealed class WhisperTests : IDisposable
{
    /// <summary>
    /// The same words are spoken into the WAV and expected back as the transcript and as the AI
    /// prompt.
    /// </summary>
    private const string Words = "one two three four five six seven eight nine ten";
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void HoldingRecordTranscribesTheSpokenWords()
    {
        var output = Run("""
            new {doc}
            place Whisper Transcription as w
            pump 3000
            set "Spoken Language" English
            set "Hold to Record" true
            solve
            pump 4000
            set "Hold to Record" false
            solve
            pump 4000
            print w
            """);
        Assert.Equal(Words, Output(output, "Transcript"));
        Assert.Equal("True", Output(output, "Success"));
        // The audio length must have a single digit before the decimal point, so it has to stay
        // under ten seconds.
        Assert.Matches(@"^Transcribed \d\.\d s of audio in \d+\.\d s with large-v3", Output(output, "Status"));
        var audio = Output(output, "Audio File")!;
        Assert.StartsWith(Path.Combine(_host.Folder, "local", "DaltaLor", "WhisperRecordings"), audio);
        // 16000 samples per second times 2 bytes times 3 seconds is 96000 bytes, so the recording
        // has to hold more than three seconds of 16-bit mono audio.
        Assert.True(new FileInfo(audio).Length > 16000 * 2 * 3);
        // Invariant culture makes the decimal point parse correctly on any machine locale.
        Assert.InRange(double.Parse(Output(output, "Audio Duration")!, System.Globalization.CultureInfo.InvariantCulture), 3.5, 5);
        Assert.Equal("en (100 %)", Output(output, "Detected Language"));
        Assert.StartsWith("large-v3 | CPU / int8", Output(output, "Used Model"));
        Assert.Contains("message: Transcript ready", output);
    }

    [Fact]
    public void AModelThatIsNotInstalledIsReportedAndARestartMakesTheWorkerReadyAgain()
    {
        var output = Run("""
            new {doc}
            place Whisper Transcription as w
            place Panel as m
            set m medium
            wire m "w.Whisper Model"
            pump 3000
            set "Hold to Record" true
            solve
            pump 1000
            set "Hold to Record" false
            solve
            pump 1500
            print w
            menu w Restart local Whisper worker
            pump 2500
            print w
            """);
        // Splitting at the echoed menu click puts the output from before the restart in parts[0]
        // and the output from after it in parts[1].
        var parts = output.Split("click 'Restart local Whisper worker'");
        Assert.Equal("Unsupported local Whisper model: medium", Output(parts[0], "Status"));
        Assert.Equal("False", Output(parts[0], "Success"));
        Assert.Contains("message: Whisper needs attention", parts[0]);
        Assert.StartsWith("Local Whisper ready.", Output(parts[1], "Status"));
        Assert.Contains("message: Hold button to speak", parts[1]);
    }

    [Fact]
    public void CancelWhileRecordingDropsTheRecording()
    {
        var output = Run("""
            new {doc}
            place Whisper Transcription as w
            pump 3000
            menu w
            set "Hold to Record" true
            solve
            pump 1000
            menu w Cancel recording or transcription
            pump 2500
            set "Hold to Record" false
            solve
            pump 1000
            print w
            """);
        // The first menu call runs before recording starts, and at that point the cancel item is
        // listed as disabled.
        Assert.Contains("Cancel recording or transcription (disabled)", output);
        Assert.Contains("click 'Cancel recording or transcription'", output);
        // An empty item still matches Output's pattern, because the space and the captured text
        // are both optional, so it yields an empty string rather than null.
        Assert.Equal(string.Empty, Output(output, "Transcript"));
        Assert.Equal(string.Empty, Output(output, "Audio File"));
        Assert.StartsWith("Local Whisper ready.", Output(output, "Status"));
    }

    [Fact]
    public void HoldingTheAiStationsRunButtonMakesTheTranscriptItsPrompt()
    {
        var output = Run("""
            new {doc}
            save
            place DaltaLor AI Station as a
            pump 3000
            set "Run Prompt / Hold Voice" true
            solve
            pump 4000
            set "Run Prompt / Hold Voice" false
            solve
            pump 4000
            solve
            print Prompt
            print a
            """);
        Assert.Equal(Words, Output(output, "Prompt"));
        Assert.Equal(Words, Output(output, "Latest AI Result"));
    }

    private string Run(string script)
    {
        var wav = Path.Combine(_host.Folder, "speech.wav");
        // espeak-ng writes a temporary WAV, and sox then converts it to the 16 kHz, mono, 16-bit
        // file used as the microphone input.
        Tool("espeak-ng", "-v", "en-us+f2", "-s", "170", "-w", Path.Combine(_host.Folder, "t.wav"), Words);
        Tool("sox", Path.Combine(_host.Folder, "t.wav"), "-r", "16000", "-c", "1", "-b", "16", wav);
        // These variables put the stub whisper package on the Python path, name the WAV to replay
        // as the microphone, and choose the interpreter.
        return _host.Run(script, new Dictionary<string, string>
        {
            ["PYTHONPATH"] = Path.Combine(Host.Repository, "stubs", "whisper"),
            ["DALTALOR_FAKE_MICROPHONE_WAV"] = wav,
            ["DALTALOR_WHISPER_PYTHON"] = "/usr/bin/python3",
        });
    }

    private static void Tool(string name, params string[] arguments)
    {
        // Standard output is redirected and never read, so the tool's output stays out of the test
        // log.
        using var process = Process.Start(new ProcessStartInfo(name, arguments) { RedirectStandardOutput = true })!;
        process.WaitForExit();
        // A nonzero exit code fails the test before the script runs.
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>The first item of the last printed output of that name.</summary>
    private static string? Output(string text, string name) =>
        Regex.Matches(text, $@"^  {Regex.Escape(name)}: \d+ item\(s\)\n    \{{0\}} ?(.*)$", RegexOptions.Multiline)
            .LastOrDefault()?.Groups[1].Value;
}
