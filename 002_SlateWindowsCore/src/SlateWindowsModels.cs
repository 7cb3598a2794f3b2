using System.Text.Json;

namespace Slate.Windows.Core;

public sealed record SlateSessionTokens(
    string IdToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string UserId,
    string Email);

/// <summary>
/// Record equality checks Arguments with the dictionary's own Equals, not entry by entry.
/// </summary>
public sealed record LocalMcpToolRequest(
    string Tool,
    IReadOnlyDictionary<string, string> Arguments);
