namespace DaltaLor.Core;

/// <summary>
/// Finds the Python that runs the Whisper worker: the executable named by the setting, else the
/// machine's python3 (python) on PATH. EnvironmentDirectory is the environment prefix that holds
/// the interpreter's bin or Scripts folder.
/// </summary>
public static class WhisperRuntimeLocator
{
    public const string PythonPathVariable = "DALTALOR_WHISPER_PYTHON";

    public static WhisperRuntimeInfo Locate()
    {
        var configured = Environment.GetEnvironmentVariable(PythonPathVariable)?.Trim();
        if (!string.IsNullOrEmpty(configured))
        {
            return File.Exists(configured)
                ? Found(Path.GetFullPath(configured), "setting " + PythonPathVariable)
                : new(false, string.Empty, string.Empty, $"{PythonPathVariable} points at '{configured}', which does not exist.");
        }

        var names = Path.DirectorySeparatorChar == '\\'
            ? new[] { "python3.exe", "python.exe" }
            : new[] { "python3", "python" };
        foreach (var name in names)
        {
            foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                var candidate = directory.Length == 0 ? string.Empty : Path.Combine(directory, name);
                if (File.Exists(candidate))
                    return Found(Path.GetFullPath(candidate), "PATH");
            }
        }

        return new(false, string.Empty, string.Empty,
            $"No Python for the local Whisper worker was found. Install Python 3 with numpy, sounddevice and faster-whisper, or set {PythonPathVariable} to its python executable.");
    }

    private static WhisperRuntimeInfo Found(string python, string source)
    {
        var binDirectory = Path.GetDirectoryName(python) ?? string.Empty;
        var name = Path.GetFileName(binDirectory);
        // A venv keeps python in bin/ or Scripts/ below its prefix; a Windows base install keeps
        // it in the prefix itself.
        var environment = name.Equals("bin", StringComparison.OrdinalIgnoreCase) || name.Equals("Scripts", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(binDirectory) ?? binDirectory
            : binDirectory;
        return new(true, python, environment, $"Using Python '{python}' from {source}.");
    }
}
