/*
 * Performs the first sync for a signed-in user and writes the results into LocalSlateStore. It
 * reads /me and resolves the target workspace through SlateApiNormalizer. It then fetches
 * navigation, the home feed, notifications, the task board, chat threads and each thread's
 * messages. Only the /me request can fail the whole call: the others go through TryFetchAsync,
 * where a SlateApiException just skips that section. Conflicts the store reports while writing are
 * returned along with every workspace listed in /me.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Slate.Windows.Core;

/// <summary>
/// First-use fetch/store bridge.
/// </summary>
public sealed class SlateBootstrapService
{
    private readonly SlateApiClient api;
    private readonly LocalSlateStore store;
    private readonly SlateApiNormalizer normalizer;

    /// <summary>
    /// A default SlateApiNormalizer is created when none is passed.
    /// </summary>
    public SlateBootstrapService(SlateApiClient api, LocalSlateStore store, SlateApiNormalizer? normalizer = null)
    {
        this.api = api;
        this.store = store;
        this.normalizer = normalizer ?? new SlateApiNormalizer();
    }

    public async Task<SlateBootstrapResult> BootstrapAsync(string? preferredOrganizationId = null, string? preferredWorkspaceId = null, int chatMessageLimit = 50, CancellationToken cancellationToken = default)
    {
        // Called directly rather than through TryFetchAsync, so an API failure here ends the
        // bootstrap before anything is stored.
        var me = await api.FetchAsync<SlateMeResponse>("/api/v1/me", new Dictionary<string, string?> { ["includeNavigation"] = "true" }, cancellationToken);
        var workspace = normalizer.Workspace(me, preferredOrganizationId, preferredWorkspaceId);
        var orgId = workspace.OrganizationId ?? preferredOrganizationId ?? "";
        // Query parameters shared by every later request. workspaceId is added only when the
        // resolved ref or the caller supplies a non-blank value.
        var common = new Dictionary<string, string?> { ["organizationId"] = orgId };
        if (!string.IsNullOrWhiteSpace(workspace.WorkspaceId ?? preferredWorkspaceId)) common["workspaceId"] = workspace.WorkspaceId ?? preferredWorkspaceId;

        // Navigation is requested, but its body is discarded.
        _ = await TryFetchAsync<object>("/api/v1/navigation", common, cancellationToken);
        var home = await TryFetchAsync<SlateHomeFeedResponse>("/api/v1/home/feed", common, cancellationToken);
        var notifications = await TryFetchAsync<SlateNotificationsListResponse>("/api/v1/notifications", common, cancellationToken);
        var board = await TryFetchAsync<SlateTaskBoardResponse>("/api/v1/tasks/board", common, cancellationToken);
        var chatThreads = await TryFetchAsync<SlateChatThreadsListResponse>("/api/v1/chat/threads", common, cancellationToken);

        var records = new List<SlateRecord>();
        if (home is not null) records.AddRange(normalizer.FeedRecords(home, workspace));
        if (notifications is not null) records.AddRange(normalizer.NotificationRecords(notifications, workspace));
        if (board is not null) records.AddRange(normalizer.BoardRecords(board, workspace));
        if (chatThreads is not null)
        {
            records.AddRange(normalizer.ChatThreadRecords(chatThreads, workspace));
            // Messages are fetched one thread at a time, using the shared parameters plus limit.
            // The merge builds a new dictionary each time, so common itself is not changed. A
            // thread whose fetch fails contributes no messages.
            foreach (var thread in chatThreads.Items)
            {
                var messages = await TryFetchAsync<SlateChatMessagesListResponse>($"/api/v1/chat/threads/{Uri.EscapeDataString(thread.Id)}/messages", common.Concat(new Dictionary<string, string?> { ["limit"] = chatMessageLimit.ToString(CultureInfo.InvariantCulture) }).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal), cancellationToken);
                if (messages is not null) records.AddRange(normalizer.ChatMessageRecords(messages, workspace, thread.Id));
            }
        }

        // The workspace is ensured before any record is written. Records are then written one by
        // one in the order collected: feed, notifications, board, threads, messages. A non-null
        // return from the store is kept as a conflict.
        store.EnsureWorkspace(workspace);
        var conflicts = new List<SlateConflict>();
        foreach (var record in records)
        {
            var conflict = await store.WriteServerRecordPreservingLocalAsync(record, cancellationToken);
            if (conflict is not null) conflicts.Add(conflict);
        }
        // The resolved workspace is listed first. The other /me workspaces follow, skipping the
        // one with the same id, and each is paired with its organization, or else the active
        // organization or a demo one.
        var visibleWorkspaces = new List<SlateWorkspaceRef> { workspace };
        foreach (var item in me.Workspaces ?? new List<SlateApiWorkspace>())
        {
            if (item.Id == workspace.WorkspaceId) continue;
            var org = (me.Organizations ?? new List<SlateApiOrganization>()).FirstOrDefault(o => o.Id == item.OrganizationId) ?? me.ActiveOrganization ?? new SlateApiOrganization(item.OrganizationId ?? "demo", "demo", "Demo");
            visibleWorkspaces.Add(new SlateWorkspaceRef(Slug(org.Slug ?? org.Name ?? org.Id), Slug(item.Slug ?? item.Name ?? item.Id), org.Id ?? "", item.Id ?? ""));
        }
        // The count covers every collected record, including those that produced conflicts.
        return new SlateBootstrapResult(workspace, visibleWorkspaces, conflicts, records.Count);
    }

    /// <summary>
    /// Returns default, which is null for reference types, only on SlateApiException. Any other
    /// exception propagates to the caller.
    /// </summary>
    private async Task<T?> TryFetchAsync<T>(string path, IReadOnlyDictionary<string, string?> query, CancellationToken cancellationToken)
    {
        try { return await api.FetchAsync<T>(path, query, cancellationToken); }
        catch (SlateApiException) { return default; }
    }

    /// <summary>
    /// Follows the same rules as the normalizer's Slug, except that a null, empty or whitespace
    /// input returns "workspace" before the regex runs.
    /// </summary>
    internal static string Slug(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "workspace";
        var slug = Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9._-]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(slug) ? "workspace" : slug;
    }
}
