using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace Slate.Windows.Core;

/// <summary>
/// Status values appended per operation; the sync engine writes Syncing, then Applied, Conflicted
/// or Failed.
/// </summary>
public enum SlateOperationStatus
{
    /// Wire value "pending"
    [JsonStringEnumMemberName("pending")]
    Pending,
    /// Wire value "syncing"
    [JsonStringEnumMemberName("syncing")]
    Syncing,
    /// Wire value "applying"
    [JsonStringEnumMemberName("applying")]
    Applying,
    /// Wire value "applied"
    [JsonStringEnumMemberName("applied")]
    Applied,
    /// Wire value "conflicted"
    [JsonStringEnumMemberName("conflicted")]
    Conflicted,
    /// Wire value "failed"
    [JsonStringEnumMemberName("failed")]
    Failed,
}

/// <summary>
/// The wire names are hyphenated lowercase strings, so renaming a member does not change its stored
/// or sent value, but changing a string does.
/// </summary>
public enum SlateRecordKind
{
    /// Wire value "feed-item"
    [JsonStringEnumMemberName("feed-item")]
    FeedItem,
    /// Wire value "task-card"
    [JsonStringEnumMemberName("task-card")]
    TaskCard,
    /// Wire value "task-list"
    [JsonStringEnumMemberName("task-list")]
    TaskList,
    /// Wire value "chat-message"
    [JsonStringEnumMemberName("chat-message")]
    ChatMessage,
    /// Wire value "notification"
    [JsonStringEnumMemberName("notification")]
    Notification,
}
