/*
 * Opens the project's rendering folders and its PNG or JPEG images through the operating system
 * shell, but only inside fixed folders under the workspace root. The public entry points choose a
 * path: one passed in directly, a preferred path, or the newest image in a folder. OpenImage then
 * resolves that path, confirms it lies in the required folder, checks its extension, size, reparse
 * attribute and leading bytes, and only then starts the shell. The folder openers go through
 * RequireExactDirectory, which also walks the directory chain looking for reparse points.
 * OpenImportedResultOnce keeps a process-wide, lock-guarded set of result paths so that each
 * result is opened at most once unless the open fails.
 */
using DaltaLor.Core;

namespace DaltaLor;

internal static class ProjectLocalRenderingArtifactOpener
{
    /// <summary>
    /// Extensions are compared ignoring case, so "A.PNG" passes; the leading dot matches what
    /// Path.GetExtension returns.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg"];
    private static readonly object OpenGate = new();
    /// <summary>
    /// Holds the full paths that OpenImportedResultOnce has opened, compared ignoring case, and is
    /// shared by every workspace and touched only under OpenGate. An entry is removed only when the
    /// open that added it fails.
    /// </summary>
    private static readonly HashSet<string> OpenedImportedResults = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the inputs folder against the workspace root, then hands the folder path to the
    /// shell; UseShellExecute lets the operating system open it with its default handler instead of
    /// running it as a program.
    /// </summary>
    internal static void OpenCaptureFolder(ViewportRenderWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = RequireExactDirectory(workspace.RootDirectory, workspace.InputsDirectory),
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Captured images must sit under the inputs folder; every check happens in OpenImage.
    /// </summary>
    internal static void OpenCapturedImage(ViewportRenderWorkspace workspace, string imagePath)
        => OpenImage(workspace, imagePath, workspace.InputsDirectory);

    internal static void OpenResultsFolder(ViewportRenderWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = RequireExactDirectory(workspace.RootDirectory, workspace.ResultsDirectory),
            UseShellExecute = true
        });
    }

    internal static string OpenLastRendering(ViewportRenderWorkspace workspace, string preferredResultPath)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // A preferred result wins if it exists, has an image extension and lies in the results
        // folder. Otherwise the image written most recently directly in that folder is used. Only
        // path, existence and extension are checked here, so a chosen file that fails OpenImage's
        // size or content checks throws instead of falling back to another image.
        string? image = FirstExistingImage(preferredResultPath, workspace.ResultsDirectory)
            ?? FindNewestImage(workspace.ResultsDirectory);
        if (image is null)
        {
            throw new FileNotFoundException("No imported rendering exists yet.");
        }

        OpenImage(workspace, image, workspace.ResultsDirectory);
        return image;
    }

    internal static string OpenLastImage(
        ViewportRenderWorkspace workspace,
        string preferredResultPath,
        string preferredCapturePath)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // The fallback order is preferred result, preferred capture, newest result, newest
        // capture, and the first non-null candidate wins. For example, an existing older preferred
        // result is chosen over a newer capture.
        string? image = FirstExistingImage(preferredResultPath, workspace.ResultsDirectory)
            ?? FirstExistingImage(preferredCapturePath, workspace.InputsDirectory)
            ?? FindNewestImage(workspace.ResultsDirectory)
            ?? FindNewestImage(workspace.InputsDirectory);
        if (image is null)
        {
            throw new FileNotFoundException("No captured viewport or imported rendering exists yet.");
        }

        // The folder used for validation follows from where the image lies: anything under the
        // results folder is checked there, and everything else is checked against the inputs
        // folder.
        string requiredDirectory = IsChildPath(workspace.ResultsDirectory, image)
            ? workspace.ResultsDirectory
            : workspace.InputsDirectory;
        OpenImage(workspace, image, requiredDirectory);
        return image;
    }

    internal static void OpenImportedResult(ViewportRenderWorkspace workspace, string resultPath)
        => OpenImage(workspace, resultPath, workspace.ResultsDirectory);

    internal static bool OpenImportedResultOnce(ViewportRenderWorkspace workspace, string resultPath)
    {
        // The path is normalized before it is recorded, so a relative path and its absolute form
        // count as one entry.
        string fullPath = Path.GetFullPath(resultPath);
        lock (OpenGate)
        {
            // The path is reserved under the lock before opening and the lock is not held during
            // the shell start. If two calls for the same file run at once, one Add succeeds and
            // the other call returns false.
            if (!OpenedImportedResults.Add(fullPath))
            {
                return false;
            }
        }

        try
        {
            OpenImage(workspace, fullPath, workspace.ResultsDirectory);
            return true;
        }
        catch
        {
            lock (OpenGate)
            {
                // A failed open releases the reservation so a later call can try again; the
                // exception is then rethrown unchanged.
                OpenedImportedResults.Remove(fullPath);
            }

            throw;
        }
    }

    private static void OpenImage(ViewportRenderWorkspace workspace, string imagePath, string requiredDirectory)
    {
        // The required folder is checked again on every call, so a folder removed, or swapped for
        // a reparse point, after an earlier check is still caught.
        string containingDirectory = RequireExactDirectory(workspace.RootDirectory, requiredDirectory);
        string fullPath = Path.GetFullPath(imagePath);
        // Containment is tested on the resolved path, so "results\..\..\x.png" is rejected once
        // GetFullPath has collapsed the dots.
        if (!IsChildPath(containingDirectory, fullPath))
        {
            throw new InvalidDataException("The image is outside its fixed project rendering folder.");
        }

        if (!ImageExtensions.Contains(Path.GetExtension(fullPath), StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Only project-local PNG or JPEG images can be opened.");
        }

        var info = new FileInfo(fullPath);
        // The limit is 50 × 1024 × 1024 = 52,428,800 bytes. A zero-length file is rejected as
        // well, and a missing file shows Exists as false.
        if (!info.Exists || info.Length <= 0 || info.Length > 50L * 1024L * 1024L)
        {
            throw new InvalidDataException("The project rendering image is missing, empty or exceeds 50 MB.");
        }

        // Only the file itself is checked here; its parent folders were already walked by
        // RequireExactDirectory.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The project rendering image may not be a reparse point.");
        }

        // Content is checked last, after the cheaper metadata tests, so a non-image renamed to
        // .png still fails before the shell receives it.
        ValidateImageMagic(fullPath);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = fullPath,
            UseShellExecute = true
        });
    }

    private static string RequireExactDirectory(string renderingRoot, string directory)
    {
        string root = Path.GetFullPath(renderingRoot);
        string full = Path.GetFullPath(directory);
        // IsChildPath accepts the root itself, so directory may equal renderingRoot.
        if (!IsChildPath(root, full) || !Directory.Exists(full))
        {
            throw new DirectoryNotFoundException("The fixed project rendering folder does not exist.");
        }

        EnsureNoReparsePoint(root, full);
        return full;
    }

    /// <summary>
    /// Walks up from directory through each parent and checks the reparse attribute at every level,
    /// including the root, stopping once it reaches the root. The comparison ignores case and
    /// trailing separators. Running out of parents without meeting the root means directory is not
    /// below it.
    /// </summary>
    private static void EnsureNoReparsePoint(string rootDirectory, string directory)
    {
        string normalizedRoot = Path.GetFullPath(rootDirectory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var cursor = new DirectoryInfo(directory);
        while (cursor is not null)
        {
            if ((cursor.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("The fixed project rendering path may not contain a reparse point.");
            }

            string normalized = cursor.FullName.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            if (normalized.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            cursor = cursor.Parent;
        }

        throw new InvalidDataException("The fixed project rendering folder is outside its rendering root.");
    }

    private static string? FirstExistingImage(string? path, string requiredDirectory)
    {
        // The checks stop at the first failure, so a null or blank path returns null before any
        // file system call. Relative paths resolve against the current directory.
        if (string.IsNullOrWhiteSpace(path)
            || !File.Exists(path)
            || !IsChildPath(requiredDirectory, path)
            || !ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        return Path.GetFullPath(path);
    }

    private static string? FindNewestImage(string directory)
    {
        // Only files directly in the folder are considered, ordered by last write time in UTC. A
        // missing folder, or one with no PNG or JPEG files, gives null.
        return Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
                .Where(path => ImageExtensions.Contains(
                    Path.GetExtension(path),
                    StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault()
            : null;
    }

    private static bool IsChildPath(string rootDirectory, string candidate)
    {
        string normalizedRoot = Path.GetFullPath(
            rootDirectory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        string normalizedCandidate = Path.GetFullPath(candidate);
        // Example with root C:\proj\render: C:\proj\render\results\a.png gives results\a.png and
        // passes; C:\proj\b.png gives ..\b.png and fails; a path on D: comes back rooted and
        // fails; the root itself gives "." and passes.
        string relative = Path.GetRelativePath(normalizedRoot, normalizedCandidate);
        return !relative.Equals("..", StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    private static void ValidateImageMagic(string path)
    {
        // Reads at most eight bytes. PNG needs all eight to match the fixed signature table, while
        // JPEG needs only its three start bytes, so a read that returns fewer than three bytes
        // fails both.
        Span<byte> buffer = stackalloc byte[8];
        using (FileStream stream = File.OpenRead(path))
        {
            int read = stream.Read(buffer);
            bool png = read >= 8
                && buffer.SequenceEqual(new byte[]
                {
                    0x89, 0x50, 0x4E, 0x47,
                    0x0D, 0x0A, 0x1A, 0x0A
                });
            bool jpeg = read >= 3
                && buffer[0] == 0xFF
                && buffer[1] == 0xD8
                && buffer[2] == 0xFF;
            if (!png && !jpeg)
            {
                throw new InvalidDataException("The project rendering image is not a valid PNG or JPEG.");
            }
        }
    }
}
