using System.Text;
using System.Text.Json;

namespace DaltaLor.Core;

/// <summary>
/// The one bounded file route of the MCP bridge and Hermes Secure: canonical paths inside a fixed root,
/// no links, no secret-like files, stale-SHA checks, pre-write backups and an audit log.
/// </summary>
public sealed class HermesProjectFileAccess
{
    private const int MaximumReadCharacters = 100_000, MaximumTextBytes = 4 * 1024 * 1024, MaximumWriteBytes = 1024 * 1024;
    private const int MaximumSearchBytes = 1024 * 1024, MaximumSearchFiles = 2000, MaximumQueryCharacters = 200;
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly string[] SecretFolders = [".git", ".ssh", ".gnupg", ".aws", ".azure", ".kube", ".docker", ".hermes", ".codex", ".config"];
    private static readonly string[] SecretNames = ["id_rsa", "id_dsa", "id_ecdsa", "id_ed25519", "known_hosts", "authorized_keys", ".netrc", ".npmrc", ".pypirc", ".git-credentials"];
    private static readonly string[] SecretExtensions = [".pem", ".key", ".pfx", ".p12", ".ppk", ".kdbx", ".jks", ".keystore"];
    private static readonly string[] SecretWords = ["secret", "credential", "password", "token", "apikey", "api_key"];
    // Host-owned state and the write-authority source; an agent write there would forge evidence or authority.
    private static readonly string[] ProtectedWriteParts = ["/agent/acp/", "/agent/backups/", "/agent/audit.jsonl/", "/assist/reload/"];
    private static readonly string[] ImageFolders = ["geometry_references/user/", "geometry_references/from_chat/", "rendering/viewport_inputs/"];

    private readonly string _root;
    private readonly bool _approvedFolder;
    private readonly Dictionary<string, HermesStationEditCapsule> _capsules = new(StringComparer.OrdinalIgnoreCase);

    private HermesProjectFileAccess(string root, bool approvedFolder)
    {
        _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        _approvedFolder = approvedFolder;
        if (!Directory.Exists(_root)) throw new HermesProjectFileAccessException("The bound folder does not exist.");
    }

    public static HermesProjectFileAccess ForDaltaLorProjectRoot(string root)
    {
        var access = new HermesProjectFileAccess(root, false);
        if (!Path.GetFileName(access._root).Equals("DaltaLor", StringComparison.OrdinalIgnoreCase))
            throw new HermesProjectFileAccessException("Project mode requires a generated DaltaLor root.");
        return access;
    }

    public static HermesProjectFileAccess ForExplicitlyApprovedFolder(string root)
    {
        var access = new HermesProjectFileAccess(root, true);
        if (access._root.StartsWith(@"\\", StringComparison.Ordinal) || Path.GetPathRoot(access._root) == access._root + Path.DirectorySeparatorChar || access._root == "")
            throw new HermesProjectFileAccessException("Approve one dedicated local folder, not a drive root or network location.");
        return access;
    }

    public void PrecheckList(string relativeDirectory)
    {
        if (!Directory.Exists(Resolve(relativeDirectory).Full)) throw new HermesProjectFileAccessException("LIST_PATH: directory not found.");
    }

    public void PrecheckRead(string relativePath) => RequireTextFile(Resolve(relativePath).Full);

    public void PrecheckSearch(string query, string relativeDirectory)
    {
        if (string.IsNullOrWhiteSpace(query) || query.Length > MaximumQueryCharacters || query.Any(char.IsControl))
            throw new HermesProjectFileAccessException($"SEARCH_QUERY: use 1..{MaximumQueryCharacters} characters of plain text.");
        PrecheckList(relativeDirectory);
    }

    /// <summary>Returns true when the target already exists; then its current SHA-256 must be supplied.</summary>
    public bool PrecheckWrite(string relativePath, string content, string? expectedSha256)
    {
        var full = ResolveWrite(relativePath).Full;
        if (StrictUtf8.GetByteCount(content ?? "") > MaximumWriteBytes) throw new HermesProjectFileAccessException("WRITE_SIZE: content exceeds 1 MiB.");
        if (IsStationFile(full)) throw new HermesProjectFileAccessException("WRITE_STATION: active station.md is changed only through a task-bound stationCandidate.");
        if (Directory.Exists(full)) throw new HermesProjectFileAccessException("WRITE_PATH: target is a directory.");
        if (!File.Exists(full))
        {
            if (!string.IsNullOrWhiteSpace(expectedSha256)) throw new HermesProjectFileAccessException("WRITE_STALE: the file does not exist; omit expectedSha256 for a new file.");
            return false;
        }
        RequireCurrentSha(full, expectedSha256);
        return true;
    }

    public string List(string relativeDirectory, int maximumEntries)
    {
        var (full, shown, absolute) = Resolve(relativeDirectory);
        PrecheckList(relativeDirectory);
        var lines = new List<string>();
        var pending = new Queue<string>([full]);
        var truncated = false;
        while (pending.Count > 0 && !truncated)
        {
            var directory = pending.Dequeue();
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory).OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
            {
                if (IsSensitive(Relative(entry)) || IsLink(entry)) continue;
                if (lines.Count >= maximumEntries) { truncated = true; break; }
                var isDirectory = Directory.Exists(entry);
                lines.Add(Show(entry, absolute) + (isDirectory ? "/" : $" ({new FileInfo(entry).Length} bytes)"));
                if (isDirectory) pending.Enqueue(entry);
            }
        }
        return $"LIST {shown}\n" + (lines.Count == 0 ? "(empty)" : string.Join("\n", lines))
            + (truncated ? $"\n[truncated after {maximumEntries} entries; list a narrower directory]" : "");
    }

    public string Search(string query, string relativeDirectory, int maximumResults)
    {
        PrecheckSearch(query, relativeDirectory);
        var (full, shown, absolute) = Resolve(relativeDirectory);
        var hits = new List<string>();
        var scanned = 0;
        var truncated = false;
        foreach (var file in EnumerateFiles(full))
        {
            if (++scanned > MaximumSearchFiles) { truncated = true; break; }
            if (new FileInfo(file).Length > MaximumSearchBytes || !TryReadText(file, out var text)) continue;
            var lines = text.Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                if (!lines[index].Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                if (hits.Count >= maximumResults) { truncated = true; break; }
                var line = lines[index].Trim();
                hits.Add($"{Show(file, absolute)}:{index + 1}: {(line.Length > 200 ? line[..200] + "…" : line)}");
            }
            if (truncated) break;
        }
        return $"SEARCH \"{query}\" in {shown}\n" + (hits.Count == 0 ? "(no matches)" : string.Join("\n", hits))
            + (truncated ? "\n[truncated; narrow the directory or query]" : "");
    }

    public HermesProjectReadResult Read(string relativePath, string? stationEditTask = null, string? recordKey = null)
    {
        var (full, shown, _) = Resolve(relativePath);
        RequireTextFile(full);
        if (!TryReadText(full, out var text)) throw new HermesProjectFileAccessException("READ_FORMAT: not a UTF-8 text file.");
        var sha = StationFileFingerprint.ComputeSha256(full);
        Audit(full, "read", sha);
        if (!string.IsNullOrWhiteSpace(recordKey))
        {
            try { return new HermesProjectReadResult(shown, CanvasRecordQuery.Select(Path.GetFileName(full), text, recordKey!), sha, false); }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
            { throw new HermesProjectFileAccessException("RECORD_QUERY_FORMAT: the published record file is not in the expected shape."); }
        }
        var truncated = text.Length > MaximumReadCharacters;
        var content = truncated ? text[..MaximumReadCharacters] : text;
        if (truncated) sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(content)));
        var project = ProjectRootOf(full);
        var projectRelative = project is null ? null : Path.GetRelativePath(project, full).Replace('\\', '/');
        HermesStationEditCapsule? stationCapsule = null;
        if (!string.IsNullOrWhiteSpace(stationEditTask))
        {
            if (!_approvedFolder) throw new HermesProjectFileAccessException("STATION_CAPSULE: stationEditTask is not available in restricted project mode.");
            if (truncated || project is null || !IsStationFile(full)) throw new HermesProjectFileAccessException("STATION_CAPSULE: stationEditTask applies only to one complete active station.md.");
            stationCapsule = CreateStationCapsule(project, full, text, sha, stationEditTask!.Trim());
        }
        var taskCapsule = _approvedFolder && project is not null && projectRelative is "AGENTS.md" or "project/project_manifest.json" or "canvas/OVERVIEW.md"
            ? TryBuildTaskCapsule(project!) : null;
        var journal = projectRelative is null ? null : ProjectProofHints.ForJournalRead(projectRelative, text, project);
        return new HermesProjectReadResult(shown, content, sha, truncated, stationCapsule, taskCapsule, journal);
    }

    public HermesProjectWriteResult Write(string relativePath, string content, string? expectedSha256)
    {
        PrecheckWrite(relativePath, content, expectedSha256);
        var (full, shown, absolute) = ResolveWrite(relativePath);
        var project = ProjectRootOf(full);
        var projectRelative = project is null ? "" : Path.GetRelativePath(project, full).Replace('\\', '/');
        string? planId = null;
        try { if (project is not null && projectRelative.StartsWith("canvas/requests/pending/", StringComparison.OrdinalIgnoreCase)) planId = CanvasPlanParser.Parse(content).PlanId; }
        catch (CanvasPlanException exception) { throw new HermesProjectFileAccessException(exception.Message); }
        var (sha, backup) = WriteText(full, content, absolute);
        var receipt = planId is null ? null : CanvasPlanReceiptWaiter.Wait(project!, planId, CanvasPlanParser.ComputeSha256(content), StationReloadProofWaiter.DefaultTimeout);
        return new HermesProjectWriteResult(shown, sha, backup!, null!, receipt!, ProjectProofHints.ForWrite(projectRelative, content)!);
    }

    public HermesProjectWriteResult WriteStationCandidate(string relativePath, string candidate, string? expectedSha256, string stationEditCapsuleId)
    {
        if (!_approvedFolder) throw new HermesProjectFileAccessException("STATION_CAPSULE: Station candidates are not available in restricted project mode; use mailbox candidates.");
        var (full, shown, absolute) = ResolveWrite(relativePath);
        if (!_capsules.TryGetValue(stationEditCapsuleId?.Trim() ?? "", out var capsule))
            throw new HermesProjectFileAccessException("STATION_CAPSULE: unknown or already used capsule; read station.md once with the exact stationEditTask.");
        if (DateTimeOffset.UtcNow > capsule.ExpiresUtc || !Path.GetFullPath(capsule.StationFilePath).Equals(full, StringComparison.OrdinalIgnoreCase))
            throw new HermesProjectFileAccessException("STATION_CAPSULE: capsule expired or bound to another Station file.");
        if (StrictUtf8.GetByteCount(candidate ?? "") > MaximumWriteBytes) throw new HermesProjectFileAccessException("WRITE_SIZE: content exceeds 1 MiB.");
        RequireCurrentSha(full, expectedSha256);
        if (!capsule.SourceSha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new HermesProjectFileAccessException("WRITE_STALE: expectedSha256 differs from the capsule source SHA.");
        ParsedStation active, next;
        try { active = StationParser.ParseFile(full); next = StationParser.Parse(candidate!); }
        catch (StationFormatException exception) { throw new HermesProjectFileAccessException("STATION_FORMAT: " + exception.Message); }
        if (next.Definition.StationId != active.Definition.StationId || next.Definition.Name != active.Definition.Name || next.Definition.Nickname != active.Definition.Nickname)
            throw new HermesProjectFileAccessException("STATION_IDENTITY: keep the stable Station ID, name and nickname unchanged.");
        _capsules.Remove(capsule.CapsuleId);
        var (sha, backup) = WriteText(full, candidate!, absolute);
        var reload = StationReloadProofWaiter.Wait(full, active.Definition.StationId, sha, shown, StationReloadProofWaiter.DefaultTimeout);
        return new HermesProjectWriteResult(shown, sha, backup!, reload);
    }

    public ProjectImageResult ReadImage(string projectDirectory, string relativePath)
    {
        var project = ProjectDirectory(projectDirectory);
        var normalized = relativePath.Replace('\\', '/');
        if (Path.IsPathRooted(relativePath) || normalized.Contains(':') || normalized.Split('/').Any(p => p is "" or "." or "..")
            || !ImageFolders.Any(p => normalized.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            || Path.GetExtension(normalized).ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg"))
            throw new HermesProjectFileAccessException("IMAGE_PATH: select one PNG/JPEG under geometry_references/user, geometry_references/from_chat or rendering/viewport_inputs.");
        if (!File.Exists(Path.Combine(project, "project", "project_manifest.json")))
            throw new HermesProjectFileAccessException("REFERENCE_PROJECT: confirmed generated project required.");
        var full = Contain(Path.Combine(project, normalized));
        if (!File.Exists(full) || new FileInfo(full).Length is < 8 or > 32 * 1024 * 1024)
            throw new HermesProjectFileAccessException("IMAGE_SIZE: image missing, empty or above 32 MiB.");
        var bytes = File.ReadAllBytes(full);
        var (width, height, mime) = ImageSize(bytes);
        return new ProjectImageResult(normalized, ProjectReferenceReader.Sha(bytes), width, height, mime, Convert.ToBase64String(bytes));
    }

    public byte[] ReadPdfBytes(string projectDirectory, string relativePath)
        => ProjectReferenceReader.ReadBytes(ProjectDirectory(projectDirectory), relativePath, ".pdf");

    public ProjectTableResult ReadTable(string projectDirectory, string relativePath, string sheet, int startRow, int rowCount)
        => ProjectTableReader.Read(ProjectDirectory(projectDirectory), relativePath, sheet, startRow, rowCount);

    public RenderImageIngressResult StageRenderImage(string projectDirectory, string captureName, string imageBase64)
        => RenderImageIngress.Stage(ProjectDirectory(projectDirectory), captureName, imageBase64);

    public void RecordApprovalDecision(string action, string relativePath, string approvalId, bool approved, string reason)
        => AppendAudit(Path.Combine(_root, "agent", "audit.jsonl"), new { utc = DateTimeOffset.UtcNow, kind = "approval", action, path = relativePath, approvalId, approved, reason });

    private (string Full, string Shown, bool Absolute) Resolve(string path)
    {
        path = (path ?? "").Trim();
        var absolute = Path.IsPathRooted(path);
        if (absolute && !_approvedFolder) throw new HermesProjectFileAccessException("PATH: use a root-relative path in project mode.");
        var normalized = path.Replace('\\', '/');
        if (normalized.Split('/').Any(part => part == "..") || path.Any(char.IsControl) || (!absolute && normalized.Contains(':')))
            throw new HermesProjectFileAccessException("PATH: traversal-free paths inside the bound folder only.");
        var full = Contain(absolute ? path : Path.Combine(_root, path.Length == 0 ? "." : path));
        return (full, Show(full, absolute), absolute);
    }

    private string Contain(string path)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (!full.Equals(_root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new HermesProjectFileAccessException("PATH: the path leaves the bound folder.");
        if (IsSensitive(Relative(full))) throw new HermesProjectFileAccessException("PATH_SENSITIVE: credential-like or repository metadata paths are not accessible.");
        for (var current = full; current.Length > _root.Length; current = Path.GetDirectoryName(current)!)
            if (IsLink(current)) throw new HermesProjectFileAccessException("PATH_LINK: symbolic links and junctions are not followed.");
        return full;
    }

    private (string Full, string Shown, bool Absolute) ResolveWrite(string path)
    {
        var resolved = Resolve(path);
        var slashed = "/" + Relative(resolved.Full).ToLowerInvariant() + "/";
        if (resolved.Full.Equals(_root, StringComparison.OrdinalIgnoreCase) || ProtectedWriteParts.Any(slashed.Contains))
            throw new HermesProjectFileAccessException("WRITE_PROTECTED: host-owned backups, audit, authority and reload evidence are read-only.");
        return resolved;
    }

    private string ProjectDirectory(string projectDirectory)
    {
        var full = Contain(Path.Combine(_root, string.IsNullOrWhiteSpace(projectDirectory) ? "." : projectDirectory));
        if (!Directory.Exists(full)) throw new HermesProjectFileAccessException("REFERENCE_PROJECT: confirmed generated project required.");
        return full;
    }

    private (string Sha, string? Backup) WriteText(string full, string content, bool absolute)
    {
        var owner = ProjectRootOf(full) ?? _root;
        string? backup = null, audited = null;
        if (File.Exists(full))
        {
            var target = Path.Combine(owner, "agent", "backups", Path.GetRelativePath(owner, full) + "." + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'") + ".bak");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(full, target, false);
            backup = Show(target, absolute);
            audited = Relative(target);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temporary = full + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, content, StrictUtf8);
            File.Move(temporary, full, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        var sha = StationFileFingerprint.ComputeSha256(full);
        Audit(full, "write", sha, audited);
        return (sha, backup);
    }

    private HermesStationEditCapsule CreateStationCapsule(string project, string full, string text, string sha, string task)
    {
        if (task.Length > 4000) throw new HermesProjectFileAccessException("STATION_CAPSULE: stationEditTask exceeds 4000 characters.");
        ParsedStation station;
        try { station = StationParser.Parse(text); }
        catch (StationFormatException exception) { throw new HermesProjectFileAccessException("STATION_FORMAT: " + exception.Message); }
        var now = DateTimeOffset.UtcNow;
        var manifest = TryLoadManifest(project);
        var capsule = new HermesStationEditCapsule(
            "daltalor-station-edit-capsule/v2", Guid.NewGuid().ToString("N"), manifest?.ProjectId ?? "", manifest?.ProjectName ?? "",
            station.Definition.StationId, full, sha, task, "stationCandidate", Interface(station.Definition),
            ["Keep Station ID, name and nickname unchanged.", "Every declared output is set from the current inputs only.", "The candidate parses, compiles and reloads as Activated."],
            ["context.Get<T>(id, fallback)", "context.GetList<T>(id)", "context.GetTree<T>(id)", "context.Set(id, value)", "context.SetList<T>(id, values)", "context.SetTree<T>(id, tree)", "context.Report(message)"],
            ["agent/knowledge/STATION_CONTEXT_API.md", "agent/knowledge/RHINOCOMMON_CODING_GUIDE.md"],
            "Submit one complete stationCandidate with this CapsuleId and SourceSha256 as expectedSha256; the capsule is single-use and expires in 15 minutes.",
            now, now + HermesFolderAgent.ApprovalLifetime);
        _capsules[capsule.CapsuleId] = capsule;
        return capsule;
    }

    private static HermesProjectTaskCapsule? TryBuildTaskCapsule(string project)
    {
        var manifest = TryLoadManifest(project);
        if (manifest is null) return null;
        var manifestPath = Path.Combine(project, "project", "project_manifest.json");
        var graphPath = Path.Combine(project, "canvas", "graph.full.json");
        CanvasGraphSnapshot? graph = null;
        try { if (File.Exists(graphPath)) graph = JsonSerializer.Deserialize<CanvasGraphSnapshot>(File.ReadAllText(graphPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { }
        var stations = new List<HermesProjectStationCapsule>();
        foreach (var entry in manifest.Stations)
        {
            var path = Path.Combine(project, "active", "stations", LastSegment(entry.StationDirectory), LastSegment(entry.StationFilePath) is { Length: > 0 } name ? name : "station.md");
            IReadOnlyList<HermesStationConnectorContract> ports = [];
            try { if (File.Exists(path)) ports = Interface(StationParser.ParseFile(path).Definition); }
            catch (StationFormatException) { }
            stations.Add(new HermesProjectStationCapsule(entry.InstanceId, entry.StationId, entry.Name, path,
                File.Exists(path) ? StationFileFingerprint.ComputeSha256(path) : "", ports));
        }
        var nodes = (graph?.Nodes ?? []).Where(node => node.IsDaltaLor && !node.IsDaltaLorInfrastructure).Select(node => new HermesCanvasNodeCapsule(
            node.ObjectId, node.ComponentGuid ?? "", node.NickName ?? node.Name ?? "", node.X, node.Y, node.Width, node.Height,
            node.Inputs.Concat(node.Outputs).Select(port => new HermesCanvasPortCapsule(port.PortId, port.Direction, port.Index, port.NickName, port.TypeName, port.Access)).ToArray())).ToArray();
        return new HermesProjectTaskCapsule("daltalor-project-task-capsule/v1", manifest.ProjectId, manifest.ProjectName, manifestPath,
            StationFileFingerprint.ComputeSha256(manifestPath), graphPath, graph?.GraphSha256 ?? "", stations, nodes,
            "Reuse this capsule for the current task; re-read manifest, graph or catalogs only after a receipt reports a stale graph, stale SHA or structural change.");
    }

    private static ProjectManifest? TryLoadManifest(string project)
    {
        try { return ProjectManifestStore.Load(Path.Combine(project, "project", "project_manifest.json")); }
        catch (Exception exception) when (exception is ProjectManifestException or IOException or UnauthorizedAccessException) { return null; }
    }

    private static IReadOnlyList<HermesStationConnectorContract> Interface(StationDefinition definition)
        => definition.Inputs.Select((p, i) => new HermesStationConnectorContract("input", i, p.Id, p.Type, p.Access))
            .Concat(definition.Outputs.Select((p, i) => new HermesStationConnectorContract("output", i, p.Id, p.Type, p.Access))).ToArray();

    private void RequireCurrentSha(string full, string? expectedSha256)
    {
        if (!File.Exists(full)) throw new HermesProjectFileAccessException("WRITE_PATH: the file does not exist.");
        if (!StationFileFingerprint.IsValidSha256(expectedSha256))
            throw new HermesProjectFileAccessException("WRITE_STALE: an existing file requires its current expectedSha256 from a complete read.");
        var current = StationFileFingerprint.ComputeSha256(full);
        if (!current.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new HermesProjectFileAccessException($"WRITE_STALE: the file changed; current SHA-256 is {current}. Read it again before writing.");
    }

    private void RequireTextFile(string full)
    {
        if (!File.Exists(full)) throw new HermesProjectFileAccessException("READ_PATH: file not found.");
        if (new FileInfo(full).Length > MaximumTextBytes) throw new HermesProjectFileAccessException("READ_SIZE: text files above 4 MiB are not read.");
    }

    private static bool TryReadText(string full, out string text)
    {
        try { text = StrictUtf8.GetString(File.ReadAllBytes(full)).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { text = ""; return false; }
        return !text.Contains('\0');
    }

    private IEnumerable<string> EnumerateFiles(string directory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
        {
            if (IsSensitive(Relative(entry)) || IsLink(entry)) continue;
            if (File.Exists(entry)) yield return entry;
            else foreach (var file in EnumerateFiles(entry)) yield return file;
        }
    }

    private string? ProjectRootOf(string full)
    {
        for (var current = Path.GetDirectoryName(full); current is not null && current.Length >= _root.Length; current = Path.GetDirectoryName(current))
            if (Path.GetFileName(current).Equals("DaltaLor", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(current, "project", "project_manifest.json")))
                return current;
        return _approvedFolder ? null : _root;
    }

    private void Audit(string full, string kind, string sha, string? backup = null)
        => AppendAudit(Path.Combine(ProjectRootOf(full) ?? _root, "agent", "audit.jsonl"), new { utc = DateTimeOffset.UtcNow, kind, path = Relative(full), sha256 = sha, backup });

    private static void AppendAudit(string path, object record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, JsonSerializer.Serialize(record) + "\n", StrictUtf8);
    }

    private static (int Width, int Height, string Mime) ImageSize(byte[] b)
    {
        if (b.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && b.Length >= 24)
            return (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23], "image/png");
        if (b[0] == 0xFF && b[1] == 0xD8)
            for (var i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) { i++; continue; }
                var marker = b[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                    return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6], "image/jpeg");
                i += marker is 0x01 or (>= 0xD0 and <= 0xD8) ? 2 : 2 + (b[i + 2] << 8 | b[i + 3]);
            }
        throw new HermesProjectFileAccessException("IMAGE_FORMAT: only readable PNG/JPEG images are accepted.");
    }

    private static bool IsStationFile(string full)
        => Path.GetFileName(full).Equals("station.md", StringComparison.OrdinalIgnoreCase)
            && full.Replace('\\', '/').Contains("/active/stations/", StringComparison.OrdinalIgnoreCase);

    private static bool IsSensitive(string relative)
    {
        var parts = relative.ToLowerInvariant().Split('/');
        var name = parts[^1];
        return parts.Any(SecretFolders.Contains) || SecretNames.Contains(name) || name.StartsWith(".env", StringComparison.Ordinal)
            || SecretExtensions.Contains(Path.GetExtension(name)) || SecretWords.Any(name.Contains);
    }

    private static bool IsLink(string path)
        => (File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static string LastSegment(string path) => (path ?? "").Replace('\\', '/').TrimEnd('/').Split('/')[^1];

    private string Relative(string full) => full.Length <= _root.Length ? "." : Path.GetRelativePath(_root, full).Replace('\\', '/');

    private string Show(string full, bool absolute) => absolute ? full : Relative(full);
}
