/*
 * Replays each pending journal operation against the server and records its outcome in the store.
 * SyncPendingOperationsAsync walks the queue in order, appending Syncing and then one final status
 * per operation, while ReplayAsync picks a handler by record kind. Task cards and chat messages
 * are rebuilt from the local record file and sent as JSON. On success the server's id, and for
 * tasks its revision, is written back into the record's front matter. A 409 becomes a stored
 * conflict built from base, local and server text.
 */
using System.Text.Json;

namespace Slate.Windows.Core;

/// Replay queued local journal operations against the server action endpoints.
public sealed class SlateSyncEngine
{
    /// <summary>
    /// All three are fixed at construction and shared by every replay; workspace ids set here
    /// override the ones stored in a record's front matter.
    /// </summary>
    private readonly SlateApiClient api;
    private readonly LocalSlateStore store;
    private readonly SlateWorkspaceRef workspace;

    public SlateSyncEngine(SlateApiClient api, LocalSlateStore store, SlateWorkspaceRef workspace)
    {
        this.api = api;
        this.store = store;
        this.workspace = workspace;
    }

    public async Task<SlateSyncResult> SyncPendingOperationsAsync(CancellationToken cancellationToken = default)
    {
        var applied = 0;
        var failed = 0;
        var conflicts = new List<SlateConflict>();
        // Operations are handled one after another, so a slow request delays every later one, and
        // one operation's failure never stops the rest.
        var pending = await store.PendingOperationsAsync(cancellationToken);
        foreach (var operation in pending)
        {
            try
            {
                // Syncing is appended before the request is sent; cancellation is not caught
                // below, so if it is thrown mid-request that operation's last journaled status
                // stays Syncing.
                await store.AppendOperationStatusAsync(operation, SlateOperationStatus.Syncing, null, cancellationToken);
                var response = await ReplayAsync(operation, cancellationToken);
                // A 409 is checked before success and is counted as neither applied nor failed;
                // the conflict is built from the response body before the Conflicted status is
                // appended.
                if (response.StatusCode == 409)
                {
                    var conflict = await CreateConflictAsync(operation, response.Body, cancellationToken);
                    await store.AppendOperationStatusAsync(operation, SlateOperationStatus.Conflicted, "HTTP 409", cancellationToken);
                    conflicts.Add(conflict);
                    continue;
                }

                if (response.StatusCode is >= 200 and <= 299)
                {
                    await store.AppendOperationStatusAsync(operation, SlateOperationStatus.Applied, null, cancellationToken);
                    applied++;
                    continue;
                }

                // Every other status code lands here, including the 501 replies that ReplayAsync
                // makes up for unsupported kinds, so such an operation is journaled as failed with
                // "HTTP 501".
                await store.AppendOperationStatusAsync(operation, SlateOperationStatus.Failed, $"HTTP {response.StatusCode}", cancellationToken);
                failed++;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Any other exception, such as the InvalidOperationException thrown when the
                // record file is missing, fails just this operation with its message, and the loop
                // goes on.
                await store.AppendOperationStatusAsync(operation, SlateOperationStatus.Failed, error.Message, cancellationToken);
                failed++;
            }
        }

        return new SlateSyncResult(applied, failed, conflicts);
    }

    private Task<SlateHttpResponse> ReplayAsync(SlateOperation operation, CancellationToken cancellationToken)
    {
        // Only task cards and chat messages reach the network; every other kind gets a locally
        // built 501 response and no request is sent.
        return operation.RecordKind switch
        {
            SlateRecordKind.TaskCard => ReplayTaskCardAsync(operation, cancellationToken),
            SlateRecordKind.ChatMessage => ReplayChatMessageAsync(operation, cancellationToken),
            SlateRecordKind.FeedItem => Task.FromResult(new SlateHttpResponse(501, "feed-item outbound not supported (inbound only via bootstrap)", new Dictionary<string, string>())),
            SlateRecordKind.Notification => Task.FromResult(new SlateHttpResponse(501, "notification outbound not supported (inbound only via bootstrap)", new Dictionary<string, string>())),
            SlateRecordKind.TaskList => Task.FromResult(new SlateHttpResponse(501, "task list outbound not implemented", new Dictionary<string, string>())),
            _ => Task.FromResult(new SlateHttpResponse(501, $"Outbound sync not enabled for {LocalSlateStore.KindValue(operation.RecordKind)}", new Dictionary<string, string>())),
        };
    }

    private async Task<SlateHttpResponse> ReplayTaskCardAsync(SlateOperation operation, CancellationToken cancellationToken)
    {
        var record = await store.ReadRecordAsync(SlateRecordKind.TaskCard, operation.RecordId, workspace, cancellationToken)
            ?? throw new InvalidOperationException("Task record is missing.");
        // Workspace values win over front matter; a missing organization id becomes an empty
        // string, while a missing workspace or board id stays null.
        var organizationId = workspace.OrganizationId ?? record.FrontMatter?.GetValueOrDefault("organizationId") ?? "";
        var workspaceId = workspace.WorkspaceId ?? record.FrontMatter?.GetValueOrDefault("workspaceId");
        var boardId = record.FrontMatter?.GetValueOrDefault("boardId") ?? operation.Payload?.GetValueOrDefault("boardId");
        var serverId = record.FrontMatter?.GetValueOrDefault("serverId");

        // A serverId in the front matter means the card already exists on the server, so it is
        // patched; without one it is created with POST.
        if (!string.IsNullOrEmpty(serverId))
        {
            // The parse result is ignored: a missing or non-numeric revision leaves 0, which the
            // request below sends as null. For example, "revision: 7" sends 7, while "revision: x"
            // sends no expected revision.
            _ = int.TryParse(
                record.FrontMatter?.GetValueOrDefault("expectedRevision") ?? record.FrontMatter?.GetValueOrDefault("revision"),
                out var expectedRevision);
            var update = new SlateUpdateTaskRequest(
                organizationId,
                workspaceId,
                boardId,
                expectedRevision == 0 ? null : expectedRevision,
                new SlateTaskPatch(
                    record.Title,
                    record.Body,
                    record.FrontMatter?.GetValueOrDefault("stage") ?? record.FrontMatter?.GetValueOrDefault("list"),
                    record.FrontMatter?.GetValueOrDefault("listId"),
                    record.FrontMatter?.GetValueOrDefault("priority")));
            var patched = await api.SendJsonAsync(
                $"/api/v1/tasks/{Uri.EscapeDataString(serverId)}",
                HttpMethod.Patch,
                update,
                cancellationToken: cancellationToken);
            // The new revision is stamped too, so the next PATCH of this card expects it.
            if (patched.StatusCode is >= 200 and <= 299)
            {
                await TryStampServerMetadataAsync(SlateRecordKind.TaskCard, operation.RecordId, patched.Body, cancellationToken);
            }
            return patched;
        }

        // The create request always sends an empty label list and, unlike the patch, no priority.
        var create = new SlateCreateTaskRequest(
            organizationId,
            workspaceId,
            boardId,
            record.Title,
            record.Body,
            record.FrontMatter?.GetValueOrDefault("stage") ?? record.FrontMatter?.GetValueOrDefault("list"),
            record.FrontMatter?.GetValueOrDefault("listId"),
            Array.Empty<string>());
        var resp = await api.SendJsonAsync(
            "/api/v1/tasks",
            HttpMethod.Post,
            create,
            cancellationToken: cancellationToken);
        // Stamping the new serverId here is what sends this card's next operation down the PATCH
        // path instead of creating it again.
        if (resp.StatusCode is >= 200 and <= 299)
        {
            await TryStampServerMetadataAsync(SlateRecordKind.TaskCard, operation.RecordId, resp.Body, cancellationToken);
        }
        return resp;
    }

    /// <summary>
    /// Reads the response as a task item and rewrites the local record with its id and revision. It
    /// returns quietly when the body has no id or the record is gone. It swallows every exception,
    /// so a failed stamp never changes the HTTP result, but it does leave the card without a
    /// serverId for the next replay.
    /// </summary>
    private async Task TryStampServerMetadataAsync(SlateRecordKind kind, string recordId, string responseBody, CancellationToken cancellationToken)
    {
        try
        {
            var created = JsonSerializer.Deserialize<SlateTaskItem>(responseBody, SlateJson.Options);
            if (created?.Id is not { Length: > 0 })
            {
                return;
            }

            var local = await store.ReadRecordAsync(kind, recordId, workspace, cancellationToken);
            if (local is null)
            {
                return;
            }

            // Copies the existing front matter so that only serverId and, below, the revision keys
            // change.
            var front = new Dictionary<string, string>(local.FrontMatter ?? new Dictionary<string, string>(StringComparer.Ordinal))
            {
                ["serverId"] = created.Id,
            };
            // Both keys get the same value because the patch path reads expectedRevision first and
            // revision second.
            if (created.Revision is { } revision)
            {
                front["expectedRevision"] = revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
                front["revision"] = revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            var stamped = new SlateRecord(local.Id, local.Kind, local.Workspace, local.Title, local.Status, local.Body, front);
            await store.WriteServerRecordAsync(stamped, cancellationToken);
        }
        catch
        {
        }
    }

    private async Task<SlateHttpResponse> ReplayChatMessageAsync(SlateOperation operation, CancellationToken cancellationToken)
    {
        var record = await store.ReadRecordAsync(SlateRecordKind.ChatMessage, operation.RecordId, workspace, cancellationToken)
            ?? throw new InvalidOperationException("Chat message record is missing.");
        // Messages without a threadId are posted to the "general" thread.
        var threadId = record.FrontMatter?.GetValueOrDefault("threadId") ?? "general";
        var organizationId = workspace.OrganizationId ?? record.FrontMatter?.GetValueOrDefault("organizationId") ?? "";
        var workspaceId = workspace.WorkspaceId ?? record.FrontMatter?.GetValueOrDefault("workspaceId");
        // Falls back to the record id, so a retried operation sends the same client message id and
        // the server's echo is stored under the same local id on the next bootstrap.
        var clientMessageId = record.FrontMatter?.GetValueOrDefault("clientMessageId") ?? operation.RecordId;
        var request = new SlateCreateChatMessageRequest(organizationId, workspaceId, clientMessageId, record.Body);
        var resp = await api.SendJsonAsync(
            $"/api/v1/chat/threads/{Uri.EscapeDataString(threadId)}/messages",
            HttpMethod.Post,
            request,
            cancellationToken: cancellationToken);
        if (resp.StatusCode is >= 200 and <= 299)
        {
            await TryStampChatServerIdAsync(operation.RecordId, resp.Body, cancellationToken);
        }
        return resp;
    }

    /// <summary>
    /// Does the same stamping as for tasks, but with the chat item shape and only serverId; all
    /// failures are swallowed here too.
    /// </summary>
    private async Task TryStampChatServerIdAsync(string recordId, string responseBody, CancellationToken cancellationToken)
    {
        try
        {
            var created = JsonSerializer.Deserialize<SlateChatMessageItem>(responseBody, SlateJson.Options);
            if (created?.Id is not { Length: > 0 })
            {
                return;
            }

            var local = await store.ReadRecordAsync(SlateRecordKind.ChatMessage, recordId, workspace, cancellationToken);
            if (local is null)
            {
                return;
            }

            var front = new Dictionary<string, string>(local.FrontMatter ?? new Dictionary<string, string>(StringComparer.Ordinal))
            {
                ["serverId"] = created.Id,
            };
            var stamped = new SlateRecord(local.Id, local.Kind, local.Workspace, local.Title, local.Status, local.Body, front);
            await store.WriteServerRecordAsync(stamped, cancellationToken);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Gathers the three texts for a conflict: the current local record text, the base snapshot and
    /// the server's 409 body. A missing local text or snapshot becomes an empty string, and the
    /// reason is always "revision_conflict".
    /// </summary>
    private async Task<SlateConflict> CreateConflictAsync(SlateOperation operation, string serverBody, CancellationToken cancellationToken)
    {
        var localBody = await store.ReadRecordTextAsync(operation.RecordKind, operation.RecordId, workspace, cancellationToken) ?? "";
        var baseBody = await store.ReadBaseSnapshotAsync(operation.RecordKind, operation.RecordId, cancellationToken) ?? "";
        return await store.CreateConflictAsync(operation.RecordKind, operation.RecordId, "revision_conflict", baseBody, localBody, serverBody, cancellationToken);
    }
}
