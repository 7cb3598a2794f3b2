/*
 * Immutable records describe tasks, boards, chat threads and messages, the current user's
 * organizations and workspaces, home feed entries and notifications, plus wrapper records that
 * group them into lists. Each record uses init-only properties or positional parameters, so a
 * value is fixed once built and changes only through a copy made with a with expression. Required
 * identifiers and titles default to empty strings, while optional fields are nullable and stay
 * null when not set.
 */
namespace Slate.Windows.Core;

/// <summary>
/// A lighter task shape than SlateTaskItem: it adds Position for ordering but has no description,
/// list, stage or priority.
/// </summary>
public sealed record SlateTaskListItem
{
    /// <summary>
    /// Strings default to "" rather than null, so callers need no null check.
    /// </summary>
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Status { get; init; } = "";
    public string? BoardId { get; init; }
    /// <summary>
    /// Null here means "not set", which stays distinct from a real 0.
    /// </summary>
    public double? Position { get; init; }
    /// <summary>
    /// Nullable for the same reason as Position, so a missing revision is never confused with
    /// revision 0.
    /// </summary>
    public int? Revision { get; init; }
}

/// <summary>
/// The full task record: it adds description, list, stage and priority but has no Position.
/// </summary>
public sealed record SlateTaskItem
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Description { get; init; }
    public string Status { get; init; } = "";
    public string? BoardId { get; init; }
    public string? ListId { get; init; }
    public string? Stage { get; init; }
    public string? Priority { get; init; }
    public int? Revision { get; init; }
}

public sealed record SlateTaskBoardResponse
{
    /// <summary>
    /// Board holds a single board and Boards holds many; nothing here ties the two together, so
    /// either can be set without the other.
    /// </summary>
    public SlateApiBoard? Board { get; init; }
    /// <summary>
    /// Lists default to a shared empty array, so readers never get null when none is set; record
    /// equality compares these lists by reference, not by contents.
    /// </summary>
    public IReadOnlyList<SlateApiBoard> Boards { get; init; } = Array.Empty<SlateApiBoard>();
    public IReadOnlyList<SlateTaskListItem> Lists { get; init; } = Array.Empty<SlateTaskListItem>();
    public IReadOnlyList<SlateTaskItem> Tasks { get; init; } = Array.Empty<SlateTaskItem>();
}

public sealed record SlateChatThreadItem
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Kind { get; init; }
    public string? Status { get; init; }
}

public sealed record SlateChatThreadsListResponse
{
    public IReadOnlyList<SlateChatThreadItem> Items { get; init; } = Array.Empty<SlateChatThreadItem>();
}

public sealed record SlateChatMessageItem
{
    public string Id { get; init; } = "";
    public string? ThreadId { get; init; }
    public string? ClientMessageId { get; init; }
    public string? Body { get; init; }
    public string? Status { get; init; }
}

public sealed record SlateChatMessagesListResponse
{
    public IReadOnlyList<SlateChatMessageItem> Items { get; init; } = Array.Empty<SlateChatMessageItem>();
}

/// <summary>
/// Positional records take every value through the constructor, so unlike the property-based
/// records Id has no empty-string default.
/// </summary>
public sealed record SlateApiOrganization(string Id, string? Slug, string? Name);

/// <summary>
/// OrganizationId is a plain string, not a link to a SlateApiOrganization record.
/// </summary>
public sealed record SlateApiWorkspace(string Id, string? Slug, string? Name, string? OrganizationId);

/// <summary>
/// Only the board's Id is carried here.
/// </summary>
public sealed record SlateApiBoard
{
    public string Id { get; init; } = "";
}

/// <summary>
/// The lists stay null when the server leaves them out.
/// </summary>
public sealed record SlateMeResponse
{
    public IReadOnlyList<SlateApiOrganization>? Organizations { get; init; }
    public IReadOnlyList<SlateApiWorkspace>? Workspaces { get; init; }
    /// <summary>
    /// The active entries are separate nullable records, not positions in the lists above, so they
    /// can be set even when those lists are null.
    /// </summary>
    public SlateApiOrganization? ActiveOrganization { get; init; }
    public SlateApiWorkspace? ActiveWorkspace { get; init; }
}

public sealed record SlateHomeFeedItem
{
    public string Id { get; init; } = "";
    public string? Title { get; init; }
    public string? Status { get; init; }
    public string? Body { get; init; }
    public string? Subtitle { get; init; }
    public string? Kind { get; init; }
    public string? Priority { get; init; }
    public string? Href { get; init; }
}

public sealed record SlateHomeFeedResponse
{
    public IReadOnlyList<SlateHomeFeedItem> Items { get; init; } = Array.Empty<SlateHomeFeedItem>();
    /// <summary>
    /// Both lists hold the same item type and each defaults to empty on its own; nothing in this
    /// record derives FlattenedItems from Items.
    /// </summary>
    public IReadOnlyList<SlateHomeFeedItem> FlattenedItems { get; init; } = Array.Empty<SlateHomeFeedItem>();
}

public sealed record SlateNotificationItem
{
    public string Id { get; init; } = "";
    public string? Title { get; init; }
    public string? Status { get; init; }
    public string? Body { get; init; }
    public string? Category { get; init; }
    public string? Priority { get; init; }
}

public sealed record SlateNotificationsListResponse
{
    public IReadOnlyList<SlateNotificationItem> Items { get; init; } = Array.Empty<SlateNotificationItem>();
}
