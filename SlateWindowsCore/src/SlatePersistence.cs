using System.Text;
using System.Text.Json;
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

/// <summary>
/// Serializer settings for every file and request: web defaults (camelCase, case-insensitive) with
/// enums written by their wire values. JsonLineOptions keeps each value on one line for the ops
/// journal.
/// </summary>
public static class SlateJson
{
    public static JsonSerializerOptions Options { get; } = Create(writeIndented: true);
    public static JsonSerializerOptions JsonLineOptions { get; } = Create(writeIndented: false);

    private static JsonSerializerOptions Create(bool writeIndented) =>
        new(JsonSerializerDefaults.Web)
        {
            WriteIndented = writeIndented,
            Converters = { new JsonStringEnumConverter() }
        };
}

public sealed record SlateOperation(
    string Id,
    string DeviceId,
    string OperationType,
    SlateRecordKind RecordKind,
    string RecordId,
    string RelativePath,
    DateTimeOffset CreatedAt,
    SlateOperationStatus Status,
    string? BeforeHash,
    string AfterHash,
    IReadOnlyDictionary<string, string>? Payload);

public sealed record SlateConflict(
    string Id,
    SlateRecordKind RecordKind,
    string RecordId,
    string Reason,
    DateTimeOffset CreatedAt,
    string RelativePath);

public sealed record SlateDevice(string Id, DateTimeOffset CreatedAt, string AppVersion);

/// <summary>
/// A record file: a "---" fenced block of "key: value" lines, then the body. Text that does not
/// open with the fence is all body.
/// </summary>
public sealed record MarkdownDocument(IReadOnlyDictionary<string, string> FrontMatter, string Body)
{
    private const string Fence = "---";

    public string Render()
    {
        var builder = new StringBuilder().Append(Fence).Append('\n');
        foreach (var pair in FrontMatter)
        {
            builder.Append(pair.Key).Append(": ").Append(pair.Value).Append('\n');
        }

        return builder.Append(Fence).Append('\n').Append(Body).ToString();
    }

    public static MarkdownDocument Parse(string text)
    {
        var frontMatter = new Dictionary<string, string>(StringComparer.Ordinal);
        var lines = text.Split('\n');
        if (lines[0].TrimEnd('\r') != Fence)
        {
            return new MarkdownDocument(frontMatter, text);
        }

        for (var index = 1; index < lines.Length; index++)
        {
            var line = lines[index].TrimEnd('\r');
            if (line == Fence)
            {
                return new MarkdownDocument(frontMatter, string.Join('\n', lines.Skip(index + 1)));
            }

            // Only the first colon separates, so values such as ISO times keep theirs.
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                var value = line[(colon + 1)..];
                frontMatter[line[..colon].Trim()] = value.StartsWith(' ') ? value[1..] : value;
            }
        }

        // An unclosed fence is not front matter.
        return new MarkdownDocument(new Dictionary<string, string>(StringComparer.Ordinal), text);
    }
}
