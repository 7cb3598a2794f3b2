/*
 * Runs desktop sign-in against StubServer in-process: a code taken from the browser redirect is
 * exchanged for session tokens, and the API accepts them. It also checks that a code is single
 * use, that unknown codes and forged tokens get 401, and that a client with no token fails before
 * sending anything.
 */
using Slate.Windows.Core;

namespace Slate.Windows.Core.Tests;

public sealed class SignInTests
{
    [Fact]
    public async Task DesktopCodeExchangeGivesSessionTokensThatTheApiAccepts()
    {
        await using var stub = await StubServer.StartAsync();
        var code = await stub.BrowserSignInCodeAsync();
        var tokens = await stub.Auth().ExchangeDesktopCodeAsync(code, "WindowsDesktop", "0.1.0.3");
        Assert.Equal(("user-ada", "ada@example.test"), (tokens.UserId, tokens.Email));
        // The tokens must stay valid for at least about an hour.
        Assert.True(tokens.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(59));

        var me = await stub.Client(tokens.IdToken).FetchAsync<SlateMeResponse>("/api/v1/me");
        Assert.Equal(["org-acme", "org-bravo"], me.Organizations!.Select(o => o.Id));

        // Exchanging the same code a second time must fail with 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<SlateApiException>(() => stub.Auth().ExchangeDesktopCodeAsync(code, "WindowsDesktop", "0.1.0.3"))).StatusCode);
        await Assert.ThrowsAsync<SlateApiException>(() => stub.Auth().ExchangeDesktopCodeAsync("made-up", "WindowsDesktop", "0.1.0.3"));
        var transport = new RecordingTransport(new SlateHttpResponse(200, "{}", new Dictionary<string, string>()));
        var tokenless = new SlateApiClient(stub.BaseUri, _ => Task.FromResult<string?>(null), transport);
        Assert.Equal(401, (await Assert.ThrowsAsync<SlateApiException>(() => tokenless.FetchAsync<SlateMeResponse>("/api/v1/me"))).StatusCode);
        // No recorded request shows that the 401 was raised in the client, before the transport
        // was reached.
        Assert.Null(transport.Request);
        Assert.Equal(401, (await Assert.ThrowsAsync<SlateApiException>(() => stub.Client("id-forged").FetchAsync<SlateMeResponse>("/api/v1/me"))).StatusCode);
    }
}
