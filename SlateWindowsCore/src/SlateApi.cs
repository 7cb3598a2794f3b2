/*
 * Immutable records that System.Text.Json binds to fixed camelCase keys: a custom token with
 * Firebase client settings, the tokens it exchanges for, error bodies and a bootstrap summary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Slate.Windows.Core;

/// <summary>
/// Each attribute pins the JSON key, so renaming a C# property leaves the wire format unchanged.
/// </summary>
public sealed record SlateFirebaseClientConfig(
    [property: JsonPropertyName("apiKey")] string ApiKey,
    [property: JsonPropertyName("authDomain")] string AuthDomain,
    [property: JsonPropertyName("projectId")] string ProjectId,
    [property: JsonPropertyName("storageBucket")] string StorageBucket,
    [property: JsonPropertyName("messagingSenderId")] string MessagingSenderId,
    [property: JsonPropertyName("appId")] string AppId);

public sealed record SlateDesktopExchangeResponse(
    [property: JsonPropertyName("customToken")] string CustomToken,
    [property: JsonPropertyName("firebase")] SlateFirebaseClientConfig Firebase);

/// <summary>
/// ExpiresIn is held as a string and must be parsed before use as a lifetime; Email may be null.
/// </summary>
public sealed record FirebaseCustomTokenExchangeResponse(
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresIn")] string ExpiresIn,
    [property: JsonPropertyName("localId")] string LocalId,
    [property: JsonPropertyName("email")] string? Email);

/// <summary>
/// Raw JsonElement fields let error bodies of any JSON shape, or none, deserialize without a fixed
/// schema.
/// </summary>
public sealed record SlateApiErrorPayload(
    [property: JsonPropertyName("error")] JsonElement? Error,
    [property: JsonPropertyName("details")] JsonElement? Details);

public sealed record SlateBootstrapResult(
    SlateWorkspaceRef Workspace,
    IReadOnlyList<SlateWorkspaceRef> AvailableWorkspaces,
    IReadOnlyList<SlateConflict> Conflicts,
    int RecordsWritten);
