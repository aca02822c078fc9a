using System.Diagnostics;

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
        start.ArgumentList.Add(Path.Combine(Repository, "001_DaltaLor/bin/Debug/net48/DaltaLor.dll"));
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
