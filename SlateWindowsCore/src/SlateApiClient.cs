/*
 * Builds and sends JSON requests against a base URI. SlateApiClient assembles each request with a
 * URI and sorted query, an Accept header, a per-request id and a per-client correlation id, an
 * optional bearer token and an optional UTF-8 JSON body, then hands it to an ISlateHttpTransport.
 * HttpClientSlateTransport sends the request and copies the reply into a status code, body text
 * and a case-insensitive header map. Decode turns that reply into a typed value or a
 * SlateApiException.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Slate.Windows.Core;

/// <summary>
/// Carries the status code for non-2xx replies and for client-side failures: 401 when no token is
/// available and 500 when decoding yields null.
/// </summary>
public sealed class SlateApiException : Exception
{
    public SlateApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

public sealed class HttpClientSlateTransport : ISlateHttpTransport
{
    private readonly HttpClient httpClient;

    public HttpClientSlateTransport(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<SlateHttpResponse> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The response is disposed when this method returns, so the body and headers are copied
        // out first.
        using var response = await httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Response and content headers are merged into one map, and multi-valued headers are
        // joined with commas.
        var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(
            pair => pair.Key,
            pair => string.Join(",", pair.Value),
            StringComparer.OrdinalIgnoreCase);
        return new SlateHttpResponse((int)response.StatusCode, body, headers);
    }
}

public sealed class SlateApiClient
{
    private readonly Func<CancellationToken, Task<string?>> bearerTokenProvider;
    private readonly ISlateHttpTransport transport;

    public SlateApiClient(Uri baseUri, Func<CancellationToken, Task<string?>> bearerTokenProvider, ISlateHttpTransport transport)
    {
        BaseUri = baseUri;
        this.bearerTokenProvider = bearerTokenProvider;
        this.transport = transport;
        // Fixed for the lifetime of this client, so every request shares it, while X-Request-Id is
        // new for each request. The N format gives "windows-" followed by 32 hex digits.
        CorrelationId = $"windows-{Guid.NewGuid():N}";
    }

    public Uri BaseUri { get; }
    public string CorrelationId { get; }

    public async Task<HttpRequestMessage> BuildRequestAsync(
        string path,
        HttpMethod? method = null,
        IReadOnlyDictionary<string, string>? query = null,
        string? body = null,
        bool requireToken = true,
        CancellationToken cancellationToken = default)
    {
        var uri = BuildUri(path, query);
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Add("X-Request-Id", $"windows-{Guid.NewGuid():N}");
        request.Headers.Add("X-Correlation-Id", CorrelationId);
        if (requireToken)
        {
            // The provider is awaited for every request. A null or whitespace token fails with 401
            // before anything is sent.
            var token = await bearerTokenProvider(cancellationToken);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new SlateApiException(401, "Authentication is required.");
            }

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        return request;
    }

    public async Task<SlateHttpResponse> SendAsync(
        string path,
        HttpMethod? method = null,
        IReadOnlyDictionary<string, string>? query = null,
        string? body = null,
        bool requireToken = true,
        CancellationToken cancellationToken = default)
    {
        // The request is disposed once the transport returns, so the transport must read all it
        // needs before that.
        using var request = await BuildRequestAsync(path, method, query, body, requireToken, cancellationToken);
        return await transport.SendAsync(request, cancellationToken);
    }

    public async Task<T> FetchAsync<T>(string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(path, null, query, null, true, cancellationToken);
        return Decode<T>(response);
    }

    internal static T Decode<T>(SlateHttpResponse response)
    {
        // Any status outside 200–299 throws, with the raw body as the message.
        if (response.StatusCode is < 200 or >= 300)
        {
            throw new SlateApiException(response.StatusCode, response.Body);
        }

        // A JSON literal null deserializes to null, which is reported as a 500.
        return JsonSerializer.Deserialize<T>(response.Body, SlateJson.Options) ?? throw new SlateApiException(500, "Slate response could not be decoded.");
    }

    public async Task<SlateHttpResponse> SendJsonAsync<T>(
        string path,
        HttpMethod method,
        T body,
        bool requireToken = true,
        CancellationToken cancellationToken = default)
    {
        // Serialized with the same SlateJson.Options that Decode uses.
        var json = JsonSerializer.Serialize(body, SlateJson.Options);
        return await SendAsync(path, method, null, json, requireToken, cancellationToken);
    }

    public async Task<IReadOnlyList<HttpRequestMessage>> BootstrapRequestsAsync(string organizationId, string? workspaceId, CancellationToken cancellationToken = default)
    {
        var common = new Dictionary<string, string>
        {
            ["organizationId"] = organizationId
        };
        // A blank workspaceId is left out of the shared query.
        if (!string.IsNullOrWhiteSpace(workspaceId))
        {
            common["workspaceId"] = workspaceId;
        }

        // Only builds the requests and does not send them. The token provider is awaited once per
        // request, six times in sequence, and the caller owns the returned messages. The /me
        // request takes only includeNavigation and no organization.
        return
        [
            await BuildRequestAsync("/api/v1/me", query: new Dictionary<string, string> { ["includeNavigation"] = "true" }, cancellationToken: cancellationToken),
            await BuildRequestAsync("/api/v1/navigation", query: common, cancellationToken: cancellationToken),
            await BuildRequestAsync("/api/v1/home/feed", query: common, cancellationToken: cancellationToken),
            await BuildRequestAsync("/api/v1/notifications", query: common, cancellationToken: cancellationToken),
            await BuildRequestAsync("/api/v1/tasks/board", query: common, cancellationToken: cancellationToken),
            await BuildRequestAsync("/api/v1/chat/threads", query: common, cancellationToken: cancellationToken)
        ];
    }

    private Uri BuildUri(string path, IReadOnlyDictionary<string, string>? query)
    {
        var baseText = BaseUri.ToString().TrimEnd('/');
        var uriBuilder = new UriBuilder(path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : $"{baseText}/{path.TrimStart('/')}");
        // Blank values are dropped and keys are sorted ordinally, so {workspaceId:"w",
        // organizationId:"o"} becomes "organizationId=o&workspaceId=w".
        var pairs = (query ?? new Dictionary<string, string>())
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}");
        var queryText = string.Join("&", pairs);
        // The query is set only when it is non-empty. A non-empty query replaces any query already
        // in the path.
        if (!string.IsNullOrWhiteSpace(queryText))
        {
            uriBuilder.Query = queryText;
        }

        return uriBuilder.Uri;
    }
}
