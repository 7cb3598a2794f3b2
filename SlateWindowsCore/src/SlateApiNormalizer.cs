/*
 * Turns Slate API response objects into SlateRecord values tied to a SlateWorkspaceRef, and picks
 * which organization and workspace that ref points at. Workspace resolves the ref from the /me
 * response. Each *Records method maps one response type to records and builds a metadata
 * dictionary that Compact strips of blank values. Every record carries source "slate-api" and a
 * lastSyncedAt stamp from LocalSlateStore.IsoNow, while Slug produces the URL-style names used in
 * the workspace ref.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Slate.Windows.Core;

namespace Slate.Windows.Core;

/// <summary>
/// Converts server responses into local Slate records.
/// </summary>
public sealed class SlateApiNormalizer
{
    /// <summary>
    /// Each choice falls through four steps: first the item whose Id equals the preferred id, then
    /// the active one from the response, then the first listed, and finally a made-up demo/main
    /// entry that carries the preferred id if one was given. Organization and workspace are chosen
    /// independently, so the chosen workspace is not checked against the chosen organization.
    /// </summary>
    public SlateWorkspaceRef Workspace(SlateMeResponse me, string? preferredOrganizationId = null, string? preferredWorkspaceId = null)
    {
        var orgs = me.Organizations ?? Array.Empty<SlateApiOrganization>();
        var workspaces = me.Workspaces ?? Array.Empty<SlateApiWorkspace>();
        var org = orgs.FirstOrDefault(item => item.Id == preferredOrganizationId) ?? me.ActiveOrganization ?? orgs.FirstOrDefault() ?? new SlateApiOrganization(preferredOrganizationId ?? "demo", "demo", "Demo");
        var workspace = workspaces.FirstOrDefault(item => item.Id == preferredWorkspaceId) ?? me.ActiveWorkspace ?? workspaces.FirstOrDefault() ?? new SlateApiWorkspace(preferredWorkspaceId ?? "main", "main", "Main", org.Id);
        // Slug sources prefer Slug, then Name, then Id. For example, an organization named "Acme
        // Corp!" with no slug becomes "acme-corp".
        return new SlateWorkspaceRef(Slug(org.Slug ?? org.Name ?? org.Id), Slug(workspace.Slug ?? workspace.Name ?? workspace.Id), org.Id, workspace.Id);
    }

    /// <summary>
    /// Uses FlattenedItems when it has any entries, otherwise Items. A missing title falls back to
    /// the id and status to "open", and the body tries Body, then Subtitle, then an empty string.
    /// </summary>
    public IReadOnlyList<SlateRecord> FeedRecords(SlateHomeFeedResponse response, SlateWorkspaceRef workspace)
        => (response.FlattenedItems.Count > 0 ? response.FlattenedItems : response.Items).Select(item => new SlateRecord(item.Id, SlateRecordKind.FeedItem, workspace, item.Title ?? item.Id, item.Status ?? "open", item.Body ?? item.Subtitle ?? "", Compact(new Dictionary<string, string>
        {
            ["serverId"] = item.Id,
            ["kind"] = item.Kind,
            ["priority"] = item.Priority,
            ["href"] = item.Href,
            ["source"] = "slate-api",
            ["lastSyncedAt"] = LocalSlateStore.IsoNow()
        }))).ToList();

    public IReadOnlyList<SlateRecord> BoardRecords(SlateTaskBoardResponse response, SlateWorkspaceRef workspace)
    {
        // Board-level id, used for lists and tasks that lack their own BoardId. It is null when
        // the response has neither a board nor any boards.
        var boardId = response.Board?.Id ?? response.Boards.FirstOrDefault()?.Id;
        var lists = response.Lists.Select(list => new SlateRecord(list.Id, SlateRecordKind.TaskList, workspace, list.Title ?? list.Id, list.Status ?? "active", "", Compact(new Dictionary<string, string>
        {
            ["serverId"] = list.Id,
            ["boardId"] = list.BoardId ?? boardId,
            ["position"] = list.Position?.ToString(CultureInfo.InvariantCulture),
            ["revision"] = list.Revision?.ToString(CultureInfo.InvariantCulture),
            ["source"] = "slate-api",
            ["lastSyncedAt"] = LocalSlateStore.IsoNow()
        })));
        // The list key takes ListId, or Stage when there is no list id. Both revision and
        // expectedRevision copy the server revision, formatted with invariant culture.
        var tasks = response.Tasks.Select(task => new SlateRecord(task.Id, SlateRecordKind.TaskCard, workspace, task.Title ?? task.Id, task.Status ?? "open", task.Description ?? "", Compact(new Dictionary<string, string>
        {
            ["serverId"] = task.Id,
            ["boardId"] = task.BoardId ?? boardId,
            ["list"] = task.ListId ?? task.Stage,
            ["listId"] = task.ListId,
            ["stage"] = task.Stage,
            ["priority"] = task.Priority,
            ["revision"] = task.Revision?.ToString(CultureInfo.InvariantCulture),
            ["expectedRevision"] = task.Revision?.ToString(CultureInfo.InvariantCulture),
            ["source"] = "slate-api",
            ["lastSyncedAt"] = LocalSlateStore.IsoNow()
        })));
        // All lists come before all tasks in the result.
        return lists.Concat(tasks).ToList();
    }

    public IReadOnlyList<SlateRecord> NotificationRecords(SlateNotificationsListResponse response, SlateWorkspaceRef workspace)
        => response.Items.Select(notification => new SlateRecord(notification.Id, SlateRecordKind.Notification, workspace, notification.Title ?? notification.Id, notification.Status ?? "unread", notification.Body ?? "", Compact(new Dictionary<string, string>
        {
            ["serverId"] = notification.Id,
            ["category"] = notification.Category,
            ["priority"] = notification.Priority,
            ["source"] = "slate-api",
            ["lastSyncedAt"] = LocalSlateStore.IsoNow()
        }))).ToList();

    /// <summary>
    /// Threads are stored as FeedItem records, and the recordRole entry "chat-thread" is what sets
    /// them apart from home-feed items. The body is a generated "Thread {id}" string.
    /// </summary>
    public IReadOnlyList<SlateRecord> ChatThreadRecords(SlateChatThreadsListResponse response, SlateWorkspaceRef workspace)
        => response.Items.Select(thread => new SlateRecord(thread.Id, SlateRecordKind.FeedItem, workspace, thread.Title ?? "Chat thread", thread.Status ?? "active", $"Thread {thread.Id}", Compact(new Dictionary<string, string>
        {
            ["serverId"] = thread.Id,
            ["recordRole"] = "chat-thread",
            ["threadId"] = thread.Id,
            ["kind"] = thread.Kind,
            ["source"] = "slate-api",
            ["lastSyncedAt"] = LocalSlateStore.IsoNow()
        }))).ToList();

    /// <summary>
    /// The record id is ClientMessageId when present, else the server Id, which is also kept in
    /// serverId. threadId falls back to the threadId argument.
    /// </summary>
    public IReadOnlyList<SlateRecord> ChatMessageRecords(SlateChatMessagesListResponse response, SlateWorkspaceRef workspace, string threadId)
        => response.Items.Select(message => new SlateRecord(message.ClientMessageId ?? message.Id, SlateRecordKind.ChatMessage, workspace, "Message", message.Status ?? "sent", message.Body ?? "", Compact(new Dictionary<string, string>
        {
            ["serverId"] = message.Id,
            ["threadId"] = message.ThreadId ?? threadId,
            ["clientMessageId"] = message.ClientMessageId,
            ["source"] = "slate-api",
            ["lastSyncedAt"] = LocalSlateStore.IsoNow()
        }))).ToList();

    /// <summary>
    /// Drops entries whose value is null, empty or whitespace, so missing server fields leave no
    /// key at all rather than a blank one. Keys compare ordinally.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Compact(IReadOnlyDictionary<string, string?> input)
        => input.Where(pair => !string.IsNullOrWhiteSpace(pair.Value)).ToDictionary(pair => pair.Key, pair => pair.Value!, StringComparer.Ordinal);

    private static string Slug(string value)
    {
        // Lowercases the value and replaces each run of characters outside a-z, 0-9, dot,
        // underscore and dash with one dash, then trims dashes from both ends. A result that ends
        // up empty becomes "workspace".
        var slug = Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9._-]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(slug) ? "workspace" : slug;
    }
}
