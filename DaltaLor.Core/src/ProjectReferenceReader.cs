/*
 * Loads a user-selected geometry reference from a generated DaltaLor project and hashes bytes with
 * SHA-256. Each path, project, format, link or size check fails with an InvalidDataException whose
 * message starts with a code.
 */
using System.Security.Cryptography;

namespace DaltaLor.Core;

public static class ProjectReferenceReader
{
    /// <summary>Reads only a normal root file approved for the statement being committed.</summary>
    public static byte[] ReadBytes(string root, string relative, params string[] extensions)
    {
        root = Path.GetFullPath(root);
        var normalized = relative.Replace('\\', '/');
        // The relative path must not be rooted or contain a colon, must have no empty, "." or ".."
        // segment (so "a//b" fails), and must start under geometry_references/user/ or from_chat/.
        if (Path.IsPathRooted(relative) || relative.Contains(':') || normalized.Split('/').Any(p => p is "" or "." or "..")
            || !new[] { "geometry_references/user/", "geometry_references/from_chat/" }.Any(p => normalized.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("REFERENCE_PATH: select an exact file under geometry_references/user or from_chat.");
        // UNC roots are refused, and the root must be a folder named DaltaLor holding
        // project/project_manifest.json.
        if (root.StartsWith(@"\\") || !Path.GetFileName(root).Equals("DaltaLor", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(root, "project", "project_manifest.json")))
            throw new InvalidDataException("REFERENCE_PROJECT: confirmed generated project required.");
        var path = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops a sibling such as "DaltaLor2" from passing the prefix check.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("REFERENCE_FORMAT: unsupported path or format.");
        // Every existing entry from the file up through the root's ancestors is checked, so a
        // reparse point such as a symbolic link or junction anywhere on the path is refused.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("REFERENCE_PATH: linked paths are not supported.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over 32 MiB are refused; the cap also keeps the int cast below in
        // range.
        if (stream.Length is < 1 or > 32 * 1024 * 1024) throw new InvalidDataException("REFERENCE_SIZE: limit is 32 MiB.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
