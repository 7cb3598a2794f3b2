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

/// <summary>
/// The slugs name the local folders; the server ids may be null when the API did not give them.
/// </summary>
public sealed record SlateWorkspaceRef(
    string OrganizationSlug,
    string WorkspaceSlug,
    string? OrganizationId,
    string? WorkspaceId);

public sealed record SlateRecord(
    string Id,
    SlateRecordKind Kind,
    SlateWorkspaceRef Workspace,
    string Title,
    string Status,
    string Body,
    IReadOnlyDictionary<string, string>? FrontMatter);
