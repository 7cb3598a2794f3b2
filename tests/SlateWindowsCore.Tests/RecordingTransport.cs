using Slate.Windows.Core;

namespace Slate.Windows.Core.Tests;

/// <summary>
/// Keeps the last request sent and answers it with a fixed response.
/// </summary>
public sealed class RecordingTransport(SlateHttpResponse response) : ISlateHttpTransport
{
    public HttpRequestMessage? Request { get; private set; }

    public Task<SlateHttpResponse> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Request = request;
        return Task.FromResult(response);
    }
}
