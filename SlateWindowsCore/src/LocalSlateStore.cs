/*
 * Keeps records as Markdown files with front matter under a root folder, plus a hidden .slate area
 * that holds the device identity, an append-only operation log split into daily JSON Lines files,
 * base snapshots of the last server text, and conflict folders. Local edits go through
 * WriteRecordAsync, which writes the file and logs a pending operation carrying before and after
 * hashes. Server data goes through the server-write methods, which also refresh the base snapshot.
 * Status changes are appended as new log entries with the same operation id, and readers fold the
 * log so the last entry per id wins. Record, log and conflict writers share one semaphore, and
 * reads run without it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Slate.Windows.Core;

public sealed class LocalSlateStore
{
    /// <summary>
    /// A single-slot semaphore that serializes the mutating methods. It is not reentrant, so a
    /// private Core method must never call a public locked method; doing so would wait on itself
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _mutationLock = new(1, 1);

    /// <summary>
    /// Stores the path as given and creates nothing; folders appear on BootstrapAsync or on the
    /// first write.
    /// </summary>
    public LocalSlateStore(string rootPath)
    {
        RootPath = rootPath;
    }

    public string RootPath { get; }

    /// <summary>
    /// Resolves to a Slate folder inside the current user's Documents folder.
    /// </summary>
    public static string DefaultRootPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Slate");

    /// <summary>
    /// Creates the hidden layout and returns the saved device when device.json parses to a non-null
    /// value; otherwise it makes a new device and overwrites the file. Taking no lock, it is meant
    /// to run at startup.
    /// </summary>
    public async Task<SlateDevice> BootstrapAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(RootPath);
        Directory.CreateDirectory(Path.Combine(RootPath, ".slate"));
        Directory.CreateDirectory(Path.Combine(RootPath, ".slate", "ops"));
        Directory.CreateDirectory(Path.Combine(RootPath, ".slate", "base"));
        Directory.CreateDirectory(Path.Combine(RootPath, ".slate", "conflicts"));
        var devicePath = Path.Combine(RootPath, ".slate", "device.json");
        if (File.Exists(devicePath))
        {
            await using var existing = File.OpenRead(devicePath);
            var loaded = await JsonSerializer.DeserializeAsync<SlateDevice>(existing, SlateJson.Options, cancellationToken);
            if (loaded is not null)
            {
                return loaded;
            }
        }

        // ShortId yields 12 hex characters, so the id looks like windows- followed by 12 lowercase
        // hex digits. sync-state.json is rewritten only on this path, not when an existing device
        // is loaded.
        var next = new SlateDevice($"windows-{ShortId()}", DateTimeOffset.UtcNow, "0.1.0.3");
        await WriteJsonAsync(devicePath, next, cancellationToken);
        await WriteJsonAsync(
            Path.Combine(RootPath, ".slate", "sync-state.json"),
            new Dictionary<string, string> { ["lastBootstrapAt"] = IsoNow() },
            cancellationToken);
        return next;
    }

    /// <summary>
    /// Idempotent, because CreateDirectory does nothing for folders that already exist; it builds
    /// the fixed per-workspace folder set under the slug-cleaned org and workspace names.
    /// </summary>
    public void EnsureWorkspace(SlateWorkspaceRef workspace)
    {
        Directory.CreateDirectory(Path.Combine(WorkspaceRoot(workspace), "home", "feed"));
        Directory.CreateDirectory(Path.Combine(WorkspaceRoot(workspace), "board", "cards"));
        Directory.CreateDirectory(Path.Combine(WorkspaceRoot(workspace), "board", "lists"));
        Directory.CreateDirectory(Path.Combine(WorkspaceRoot(workspace), "chat", "threads"));
        Directory.CreateDirectory(Path.Combine(WorkspaceRoot(workspace), "notifications"));
    }

    /// <summary>
    /// Records a local edit: it writes the rendered file, then appends a Pending operation
    /// describing it. The base snapshot is left untouched, so it still holds the last server text
    /// for later conflict checks.
    /// </summary>
    public async Task<SlateOperation> WriteRecordAsync(SlateRecord record, string operationType, string deviceId, CancellationToken cancellationToken = default)
    {
        await _mutationLock.WaitAsync(cancellationToken);
        try
        {
            EnsureWorkspace(record.Workspace);
            var relativePath = RelativeRecordPath(record);
            var absolutePath = Path.Combine(RootPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);

            // Null when the file is new, which later makes the operation's before-hash null
            // instead of a hash of empty text.
            var before = File.Exists(absolutePath) ? await File.ReadAllTextAsync(absolutePath, cancellationToken) : null;
            // Caller front matter is copied first and the indexer entries then overwrite it, so
            // id, type, title, status, organization and workspace always reflect the record
            // fields, and updatedAt is stamped with the current time.
            var frontMatter = new Dictionary<string, string>(record.FrontMatter ?? new Dictionary<string, string>(), StringComparer.Ordinal)
            {
                ["id"] = record.Id,
                ["type"] = KindValue(record.Kind),
                ["title"] = record.Title,
                ["status"] = record.Status,
                ["organization"] = record.Workspace.OrganizationSlug,
                ["workspace"] = record.Workspace.WorkspaceSlug,
                ["updatedAt"] = IsoNow()
            };
            var rendered = new MarkdownDocument(frontMatter, record.Body).Render();
            await File.WriteAllTextAsync(absolutePath, rendered, Encoding.UTF8, cancellationToken);

            // The path is stored with forward slashes so log entries read the same on every
            // platform; the payload keeps only title and status.
            var operation = new SlateOperation(
                $"op-{ShortId()}",
                deviceId,
                operationType,
                record.Kind,
                record.Id,
                relativePath.Replace(Path.DirectorySeparatorChar, '/'),
                DateTimeOffset.UtcNow,
                SlateOperationStatus.Pending,
                before is null ? null : Sha256(before),
                Sha256(rendered),
                new Dictionary<string, string> { ["title"] = record.Title, ["status"] = record.Status });
            // Called inside the lock so the file write and its log line cannot interleave with
            // another mutation.
            await AppendOperationCoreAsync(operation, cancellationToken);
            return operation;
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    public async Task WriteServerRecordAsync(SlateRecord record, CancellationToken cancellationToken = default)
    {
        await _mutationLock.WaitAsync(cancellationToken);
        try
        {
            await WriteServerRecordCoreAsync(record, cancellationToken);
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <summary>
    /// Expects the lock to be held. It writes the server rendering to the record file and the
    /// identical text to the base snapshot, so a freshly synced record has base equal to local.
    /// </summary>
    private async Task WriteServerRecordCoreAsync(SlateRecord record, CancellationToken cancellationToken)
    {
        EnsureWorkspace(record.Workspace);
        var relativePath = RelativeRecordPath(record);
        var absolutePath = Path.Combine(RootPath, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);
        var rendered = Render(record);
        await File.WriteAllTextAsync(absolutePath, rendered, Encoding.UTF8, cancellationToken);
        await WriteBaseSnapshotAsync(record.Kind, record.Id, rendered, cancellationToken);
    }

    /// <summary>
    /// Applies server data unless the record has a pending local operation and a non-empty local
    /// file. In that case the local file is kept and a conflict folder is written with base, local
    /// and server text. It returns null when the server version was written.
    /// </summary>
    public async Task<SlateConflict> WriteServerRecordPreservingLocalAsync(SlateRecord record, CancellationToken cancellationToken = default)
    {
        await _mutationLock.WaitAsync(cancellationToken);
        try
        {
            // The pending check matches on kind and id only; the workspace plays no part.
            if (await HasPendingOperationAsync(record.Kind, record.Id, cancellationToken))
            {
                var local = await ReadRecordTextAsync(record.Kind, record.Id, record.Workspace, cancellationToken);
                if (!string.IsNullOrEmpty(local))
                {
                    // A missing base snapshot becomes an empty string, so the conflict still gets
                    // a base.md.
                    var baseText = await ReadBaseSnapshotAsync(record.Kind, record.Id, cancellationToken) ?? "";
                    var server = Render(record);
                    return await CreateConflictCoreAsync(record.Kind, record.Id, "pending_local_operation", baseText, local, server, cancellationToken);
                }
            }

            // The check and the write are done under one lock hold, so no local write lands
            // between them.
            await WriteServerRecordCoreAsync(record, cancellationToken);
            return null!;
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <summary>
    /// Returns records of one kind in ordinal file-name order, reading only the top level of the
    /// kind's folder. Chat messages are routed elsewhere because they are spread over thread
    /// folders.
    /// </summary>
    public async Task<IReadOnlyList<SlateRecord>> ReadRecordsAsync(SlateRecordKind kind, SlateWorkspaceRef workspace, CancellationToken cancellationToken = default)
    {
        if (kind == SlateRecordKind.ChatMessage)
        {
            return await ReadChatMessagesAsync(workspace, cancellationToken);
        }

        var directory = Path.Combine(RootPath, RelativeDirectory(kind, workspace));
        if (!Directory.Exists(directory))
        {
            return Array.Empty<SlateRecord>();
        }

        var records = new List<SlateRecord>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.md").Order(StringComparer.Ordinal))
        {
            var document = MarkdownDocument.Parse(await File.ReadAllTextAsync(file, cancellationToken));
            // The front matter id wins over the file name, since file names are slug-cleaned and
            // may differ from the real id; title falls back to the id and status to open.
            var id = document.FrontMatter.TryGetValue("id", out var existingId) ? existingId : Path.GetFileNameWithoutExtension(file);
            records.Add(new SlateRecord(
                id,
                kind,
                workspace,
                document.FrontMatter.GetValueOrDefault("title", id),
                document.FrontMatter.GetValueOrDefault("status", "open"),
                document.Body,
                document.FrontMatter));
        }

        return records;
    }

    /// <summary>
    /// Records come out grouped by thread folder, in the order the file system lists those folders,
    /// and sorted by file name within each.
    /// </summary>
    private async Task<IReadOnlyList<SlateRecord>> ReadChatMessagesAsync(SlateWorkspaceRef workspace, CancellationToken cancellationToken)
    {
        // Chat messages live in per-thread sub-folders (chat/threads/{threadId}/messages/),
        // so every thread's messages folder is walked.
        var records = new List<SlateRecord>();
        var baseDir = Path.Combine("orgs", SafeSegment(workspace.OrganizationSlug), "workspaces", SafeSegment(workspace.WorkspaceSlug));
        var threadsRoot = Path.Combine(RootPath, baseDir, "chat", "threads");

        var directories = new List<string>();
        if (Directory.Exists(threadsRoot))
        {
            foreach (var threadDir in Directory.EnumerateDirectories(threadsRoot))
            {
                var dir = Path.Combine(threadDir, "messages");
                if (Directory.Exists(dir))
                {
                    directories.Add(dir);
                }
            }
        }

        // This fallback is the general thread's messages folder, which the loop above already adds
        // when it exists; Distinct drops the second copy so those messages are not read twice.
        var fallback = Path.Combine(RootPath, RelativeDirectory(SlateRecordKind.ChatMessage, workspace));
        if (Directory.Exists(fallback))
        {
            directories.Add(fallback);
        }

        foreach (var directory in directories.Distinct(StringComparer.Ordinal))
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*.md").Order(StringComparer.Ordinal))
            {
                var document = MarkdownDocument.Parse(await File.ReadAllTextAsync(file, cancellationToken));
                var id = document.FrontMatter.TryGetValue("id", out var existingId) ? existingId : Path.GetFileNameWithoutExtension(file);
                records.Add(new SlateRecord(
                    id,
                    SlateRecordKind.ChatMessage,
                    workspace,
                    document.FrontMatter.GetValueOrDefault("title", id),
                    document.FrontMatter.GetValueOrDefault("status", "open"),
                    document.Body,
                    document.FrontMatter));
            }
        }

        return records;
    }

    /// <summary>
    /// Expects the lock to be held. The file is picked by the UTC calendar day of CreatedAt, so an
    /// entry created just before UTC midnight goes into that day's file even when local time has
    /// moved past midnight.
    /// </summary>
    private async Task AppendOperationCoreAsync(SlateOperation operation, CancellationToken cancellationToken = default)
    {
        var opsDirectory = Path.Combine(RootPath, ".slate", "ops");
        Directory.CreateDirectory(opsDirectory);
        var day = operation.CreatedAt.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var path = Path.Combine(opsDirectory, day + ".jsonl");
        var line = JsonSerializer.Serialize(operation, SlateJson.JsonLineOptions) + Environment.NewLine;
        // The log is only ever appended to; earlier lines are never rewritten, and status changes
        // arrive as new lines.
        await File.AppendAllTextAsync(path, line, Encoding.UTF8, cancellationToken);
    }

    public async Task AppendOperationAsync(SlateOperation operation, CancellationToken cancellationToken = default)
    {
        await _mutationLock.WaitAsync(cancellationToken);
        try
        {
            await AppendOperationCoreAsync(operation, cancellationToken);
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <summary>
    /// Filters the folded log, so an operation counts as pending only if its latest entry says
    /// Pending.
    /// </summary>
    public async Task<IReadOnlyList<SlateOperation>> PendingOperationsAsync(CancellationToken cancellationToken = default)
    {
        var latest = await LatestOperationsAsync(cancellationToken);
        return latest
            .Where(operation => operation.Status == SlateOperationStatus.Pending)
            .OrderBy(operation => operation.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Folds every log line into one entry per operation id. The yyyy-MM-dd file names sort by date
    /// under ordinal order and lines are read top to bottom, so the last line seen for an id wins.
    /// Blank lines are skipped, and a malformed line makes the deserializer throw.
    /// </summary>
    public async Task<IReadOnlyList<SlateOperation>> LatestOperationsAsync(CancellationToken cancellationToken = default)
    {
        var opsDirectory = Path.Combine(RootPath, ".slate", "ops");
        if (!Directory.Exists(opsDirectory))
        {
            return Array.Empty<SlateOperation>();
        }

        var operations = new Dictionary<string, SlateOperation>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(opsDirectory, "*.jsonl").Order(StringComparer.Ordinal))
        {
            foreach (var line in await File.ReadAllLinesAsync(file, cancellationToken))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var operation = JsonSerializer.Deserialize<SlateOperation>(line, SlateJson.Options);
                if (operation is not null)
                {
                    operations[operation.Id] = operation;
                }
            }
        }

        // Sorted by the CreatedAt of the winning entry, which for a status update is the time of
        // that update rather than of the original edit.
        return operations.Values.OrderBy(operation => operation.CreatedAt).ToList();
    }

    /// <summary>
    /// Appends a copy of the operation with the same id, a new status and CreatedAt set to now, so
    /// it supersedes earlier entries when the log is folded. A blank message leaves the copied
    /// payload as is, so any earlier statusMessage carries over.
    /// </summary>
    public Task AppendOperationStatusAsync(SlateOperation operation, SlateOperationStatus status, string? message = null, CancellationToken cancellationToken = default)
    {
        var payload = new Dictionary<string, string>(operation.Payload ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(message))
        {
            payload["statusMessage"] = message;
        }

        return AppendOperationAsync(operation with { CreatedAt = DateTimeOffset.UtcNow, Status = status, Payload = payload }, cancellationToken);
    }

    /// <summary>
    /// Takes no lock of its own, which lets WriteServerRecordPreservingLocalAsync call it while
    /// holding the semaphore.
    /// </summary>
    public async Task<bool> HasPendingOperationAsync(SlateRecordKind recordKind, string recordId, CancellationToken cancellationToken = default)
    {
        return (await PendingOperationsAsync(cancellationToken)).Any(operation =>
            operation.RecordKind == recordKind && operation.RecordId == recordId);
    }

    /// <summary>
    /// Returns null when no file exists. Non-chat records are found through the same slug-cleaned
    /// id that RelativeRecordPath uses for writing.
    /// </summary>
    public async Task<string?> ReadRecordTextAsync(SlateRecordKind kind, string recordId, SlateWorkspaceRef workspace, CancellationToken cancellationToken = default)
    {
        if (kind == SlateRecordKind.ChatMessage)
        {
            var path = FindChatMessagePath(workspace, recordId);
            return path is null ? null : await File.ReadAllTextAsync(path, cancellationToken);
        }

        var primaryPath = Path.Combine(RootPath, RelativeDirectory(kind, workspace), SafeSegment(recordId) + ".md");
        return File.Exists(primaryPath) ? await File.ReadAllTextAsync(primaryPath, cancellationToken) : null;
    }

    /// <summary>
    /// Returns the first thread folder whose messages folder holds the file. Thread folders are not
    /// sorted, so when the same id exists in two threads, the one returned depends on listing
    /// order.
    /// </summary>
    private string? FindChatMessagePath(SlateWorkspaceRef workspace, string recordId)
    {
        var filename = SafeSegment(recordId) + ".md";
        var baseDir = Path.Combine("orgs", SafeSegment(workspace.OrganizationSlug), "workspaces", SafeSegment(workspace.WorkspaceSlug));
        var threadsRoot = Path.Combine(RootPath, baseDir, "chat", "threads");
        if (Directory.Exists(threadsRoot))
        {
            foreach (var threadDir in Directory.EnumerateDirectories(threadsRoot))
            {
                var candidate = Path.Combine(threadDir, "messages", filename);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        var fallbackCandidate = Path.Combine(RootPath, RelativeDirectory(SlateRecordKind.ChatMessage, workspace), filename);
        return File.Exists(fallbackCandidate) ? fallbackCandidate : null;
    }

    /// <summary>
    /// The front matter id is preferred over the id that was asked for, and missing title and
    /// status get the same defaults as ReadRecordsAsync.
    /// </summary>
    public async Task<SlateRecord?> ReadRecordAsync(SlateRecordKind kind, string recordId, SlateWorkspaceRef workspace, CancellationToken cancellationToken = default)
    {
        var text = await ReadRecordTextAsync(kind, recordId, workspace, cancellationToken);
        if (text is null)
        {
            return null;
        }

        var document = MarkdownDocument.Parse(text);
        return new SlateRecord(
            document.FrontMatter.GetValueOrDefault("id", recordId),
            kind,
            workspace,
            document.FrontMatter.GetValueOrDefault("title", recordId),
            document.FrontMatter.GetValueOrDefault("status", "open"),
            document.Body,
            document.FrontMatter);
    }

    /// <summary>
    /// The snapshot path depends only on kind and id, so records with equal ids in different
    /// workspaces map to one snapshot file.
    /// </summary>
    public Task<string?> ReadBaseSnapshotAsync(SlateRecordKind kind, string recordId, CancellationToken cancellationToken = default)
    {
        var path = BaseSnapshotPath(kind, recordId);
        return File.Exists(path) ? ReadTextOrNullAsync(path, cancellationToken) : Task.FromResult<string?>(null);
    }

    private static async Task<string?> ReadTextOrNullAsync(string path, CancellationToken cancellationToken)
    {
        return await File.ReadAllTextAsync(path, cancellationToken);
    }

    /// <summary>
    /// Locked wrapper around CreateConflictCoreAsync for callers outside the store.
    /// </summary>
    public async Task<SlateConflict> CreateConflictAsync(
        SlateRecordKind recordKind,
        string recordId,
        string reason,
        string? @base,
        string local,
        string server,
        CancellationToken cancellationToken = default)
    {
        await _mutationLock.WaitAsync(cancellationToken);
        try
        {
            return await CreateConflictCoreAsync(recordKind, recordId, reason, @base, local, server, cancellationToken);
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    /// <summary>
    /// Expects the lock to be held. Each call makes a new folder named by UTC second plus a random
    /// ShortId, so two conflicts in the same second still get separate folders. The three texts go
    /// to base.md, local.md and server.md, and conflict.json holds the metadata.
    /// </summary>
    private async Task<SlateConflict> CreateConflictCoreAsync(
        SlateRecordKind recordKind,
        string recordId,
        string reason,
        string? @base,
        string local,
        string server,
        CancellationToken cancellationToken)
    {
        var id = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{ShortId()}";
        var relativeDirectory = Path.Combine(".slate", "conflicts", KindValue(recordKind), SafeSegment(recordId), id);
        var directory = Path.Combine(RootPath, relativeDirectory);
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "base.md"), @base, Encoding.UTF8, cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(directory, "local.md"), local, Encoding.UTF8, cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(directory, "server.md"), server, Encoding.UTF8, cancellationToken);
        var conflict = new SlateConflict(
            id,
            recordKind,
            recordId,
            reason,
            DateTimeOffset.UtcNow,
            relativeDirectory.Replace(Path.DirectorySeparatorChar, '/'));
        await WriteJsonAsync(Path.Combine(directory, "conflict.json"), conflict, cancellationToken);
        return conflict;
    }

    private string WorkspaceRoot(SlateWorkspaceRef workspace) =>
        Path.Combine(RootPath, "orgs", SafeSegment(workspace.OrganizationSlug), "workspaces", SafeSegment(workspace.WorkspaceSlug));

    /// <summary>
    /// Unknown kinds fall back to the workspace folder itself. Plain chat messages map to the
    /// general thread.
    /// </summary>
    private string RelativeDirectory(SlateRecordKind kind, SlateWorkspaceRef workspace)
    {
        var baseDir = Path.Combine("orgs", SafeSegment(workspace.OrganizationSlug), "workspaces", SafeSegment(workspace.WorkspaceSlug));
        return kind switch
        {
            SlateRecordKind.FeedItem => Path.Combine(baseDir, "home", "feed"),
            SlateRecordKind.TaskCard => Path.Combine(baseDir, "board", "cards"),
            SlateRecordKind.TaskList => Path.Combine(baseDir, "board", "lists"),
            SlateRecordKind.ChatMessage => Path.Combine(baseDir, "chat", "threads", "general", "messages"),
            SlateRecordKind.Notification => Path.Combine(baseDir, "notifications"),
            _ => baseDir
        };
    }

    /// <summary>
    /// Every segment passes through SafeSegment, so ids and thread ids with spaces or separators
    /// cannot form extra path levels.
    /// </summary>
    private string RelativeRecordPath(SlateRecord record)
    {
        // Chat messages nest under their own thread directory, so a record whose
        // frontmatter carries a threadId must be written there rather than in the
        // flat directory used by every other record kind.
        if (record.Kind == SlateRecordKind.ChatMessage &&
            record.FrontMatter?.TryGetValue("threadId", out var threadId) == true &&
            !string.IsNullOrWhiteSpace(threadId))
        {
            return Path.Combine(
                "orgs",
                SafeSegment(record.Workspace.OrganizationSlug),
                "workspaces",
                SafeSegment(record.Workspace.WorkspaceSlug),
                "chat",
                "threads",
                SafeSegment(threadId),
                "messages",
                SafeSegment(record.Id) + ".md");
        }

        return Path.Combine(RelativeDirectory(record.Kind, record.Workspace), SafeSegment(record.Id) + ".md");
    }

    /// <summary>
    /// Unlike the local path, this does not stamp updatedAt. TryAdd sets lastSyncedAt only when the
    /// server front matter lacks it, so a server-supplied value is kept.
    /// </summary>
    private string Render(SlateRecord record)
    {
        var frontMatter = new Dictionary<string, string>(record.FrontMatter ?? new Dictionary<string, string>(), StringComparer.Ordinal)
        {
            ["id"] = record.Id,
            ["type"] = KindValue(record.Kind),
            ["title"] = record.Title,
            ["status"] = record.Status,
            ["organization"] = record.Workspace.OrganizationSlug,
            ["workspace"] = record.Workspace.WorkspaceSlug
        };
        frontMatter.TryAdd("lastSyncedAt", IsoNow());
        return new MarkdownDocument(frontMatter, record.Body).Render();
    }

    /// <summary>
    /// Creates the per-kind snapshot folder on first use and replaces any earlier snapshot.
    /// </summary>
    private Task WriteBaseSnapshotAsync(SlateRecordKind kind, string recordId, string text, CancellationToken cancellationToken)
    {
        var path = BaseSnapshotPath(kind, recordId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return File.WriteAllTextAsync(path, text, Encoding.UTF8, cancellationToken);
    }

    private string BaseSnapshotPath(SlateRecordKind kind, string recordId) =>
        Path.Combine(RootPath, ".slate", "base", KindValue(kind), SafeSegment(recordId) + ".md");

    /// <summary>
    /// File.Create truncates an existing file, so the JSON replaces the old content instead of
    /// being mixed with it.
    /// </summary>
    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, SlateJson.Options, cancellationToken);
    }

    /// <summary>
    /// These strings appear in front matter type values and in snapshot and conflict folder names.
    /// An unmapped kind falls back to its enum name.
    /// </summary>
    public static string KindValue(SlateRecordKind kind) => kind switch
    {
        SlateRecordKind.FeedItem => "feed-item",
        SlateRecordKind.TaskCard => "task-card",
        SlateRecordKind.TaskList => "task-list",
        SlateRecordKind.ChatMessage => "chat-message",
        SlateRecordKind.Notification => "notification",
        _ => kind.ToString()
    };

    /// <summary>
    /// Turns text into one lowercase path segment made of ASCII letters, digits, dash, dot and
    /// underscore; every other character becomes a dash, and dashes at the ends are trimmed. Blank
    /// input, or input that cleans to nothing, gives untitled, so "!!!" gives untitled.
    /// </summary>
    public static string SafeSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "untitled";
        }

        var builder = new StringBuilder(value.Length);
        var lower = value.Trim().ToLowerInvariant();
        foreach (var c in lower)
        {
            builder.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-');
        }

        var cleaned = builder.ToString().Trim('-');
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return "untitled";
        }

        // Any input that cleaning changed gets a dash and the first four hex digits of its
        // SHA-256, so "A" and "a" land in different segments. For example, task-1 stays task-1,
        // while "My Notes" becomes my-notes followed by a dash and four hex digits.
        if (value != value.Trim() || value.ToLowerInvariant() != value || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')))
        {
            var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 4).ToLowerInvariant();
            cleaned += "-" + suffix;
        }

        return cleaned;
    }

    /// <summary>
    /// Round-trip ISO 8601 text in UTC, such as the form used for updatedAt and lastSyncedAt.
    /// </summary>
    public static string IsoNow() => DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Six random bytes from the cryptographic generator, giving 12 lowercase hex characters.
    /// </summary>
    public static string ShortId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    /// <summary>
    /// Lowercase 64-character hex SHA-256 of the UTF-8 bytes; used for the operation before and
    /// after hashes.
    /// </summary>
    public static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
