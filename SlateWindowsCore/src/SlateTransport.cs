/*
 * Declares the seams for sending HTTP requests and persisting session tokens, plus the plain
 * response record whose StatusCode and Body the sync engine uses to choose each operation's
 * journaled status.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace Slate.Windows.Core;

public interface ISlateHttpTransport
{
    Task<SlateHttpResponse> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);
}

public interface ISlateTokenStore
{
    Task SaveAsync(SlateSessionTokens tokens, CancellationToken cancellationToken = default);
    Task<SlateSessionTokens?> ReadAsync(CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

public sealed record SlateHttpResponse(int StatusCode, string Body, IReadOnlyDictionary<string, string> Headers);
