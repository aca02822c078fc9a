using System.Diagnostics;
using System.Text;

namespace DaltaLor.Plugin.Tests;

/// <summary>Runs a script in the Grasshopper host stand-in under Mono, with the built plug-in, as a user starts it.</summary>
internal sealed class Host : IDisposable
{
    public static readonly string Repository = FindRepository();

    public Host()
    {
        Folder = Directory.CreateTempSubdirectory("daltalor-plugin").FullName;
    }

    /// <summary>A temp folder; the document is saved as Folder/Test.gh and its project is Folder/DaltaLor.</summary>
    public string Folder { get; }

    public string Document => Path.Combine(Folder, "Test.gh");

    public string Project => Path.Combine(Folder, "DaltaLor");

    public string Run(string script, IDictionary<string, string>? environment = null)
    {
        var scriptPath = Path.Combine(Folder, "script.txt");
        File.WriteAllText(scriptPath, script.Replace("{doc}", Document).Replace("{folder}", Folder));
        using var process = Process.Start(Start(scriptPath, environment))!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Xlib's locale warning under Xvfb is noise, not the program's output.
        return error.Result.Replace("Could not set X locale modifiers\n", "") + output;
    }

    /// <summary>The host stand-in under Mono with this folder as HOME; script "-" reads commands from standard input.</summary>
    public ProcessStartInfo Start(string script, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = script == "-", RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, WorkingDirectory = Folder,
        };
        start.ArgumentList.Add(Path.Combine(Repository, "stubs/GrasshopperHost/bin/Debug/net48/GrasshopperHost.exe"));
        start.ArgumentList.Add(Path.Combine(Repository, "DaltaLor/bin/Debug/net48/DaltaLor.dll"));
        start.ArgumentList.Add(script);
        start.Environment["HOME"] = Folder;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(Folder, "local");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            start.Environment[name] = value;
        return start;
    }

    public string ReadProjectFile(string relativePath) => File.ReadAllText(Path.Combine(Project, relativePath));

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    private static string FindRepository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "DaltaLor.sln")))
            directory = directory.Parent;
        return directory.FullName;
    }
}

/// <summary>The host stand-in reading commands from standard input, so a test can act (write files, start servers) between them.</summary>
internal class LiveHost : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private int _marks;

    protected Host Host { get; }

    public LiveHost(Host host, IDictionary<string, string>? environment = null)
    {
        Host = host;
        _process = Process.Start(host.Start("-", environment))!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.Append(e.Data).Append('\n'); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.Append(e.Data).Append('\n'); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Runs the commands ({doc} is the document), then a marker "pump N" of its own, and returns what they printed;
    /// with no commands, waits until everything sent before has run.</summary>
    public string Send(params string[] commands)
    {
        int from;
        lock (_output) from = _output.Length;
        var lines = string.Join('\n', commands).Split('\n');
        do _marks++; while (lines.Contains($"pump {_marks}"));
        foreach (var command in commands.Append($"pump {_marks}"))
            _process.StandardInput.WriteLine(command.Replace("{doc}", Host.Document));
        _process.StandardInput.Flush();
        var clock = Stopwatch.StartNew();
        while (true)
        {
            lock (_output)
            {
                var text = _output.ToString(from, _output.Length - from);
                if (text.Contains($"> pump {_marks}\n")) return text;
                if (clock.Elapsed > TimeSpan.FromSeconds(60) || _process.HasExited) throw new TimeoutException("host did not finish: " + text);
            }
            Thread.Sleep(50);
        }
    }

    /// <summary>Closes standard input and returns all the host printed once it has exited.</summary>
    public string Finish()
    {
        _process.StandardInput.Close();
        _process.WaitForExit();
        lock (_output) return _output.ToString();
    }

    public void Dispose()
    {
        try { _process.StandardInput.Close(); if (!_process.WaitForExit(20000)) _process.Kill(true); }
        finally { _process.Dispose(); }
    }
}
