using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Slate.Windows.Core;

/// <summary>
/// Desktop sign-in: the browser page hands the app a one-time code, the code is exchanged with the
/// Slate API for a Firebase custom token, and that token is signed in with Firebase's identity
/// toolkit for the session tokens.
/// </summary>
public sealed class DesktopAuthClient
{
    private readonly SlateApiClient api;
    private readonly ISlateHttpTransport transport;
    private readonly Uri identityToolkitUri;

    public DesktopAuthClient(SlateApiClient api, ISlateHttpTransport transport, Uri? identityToolkitUri = null)
    {
        this.api = api;
        this.transport = transport;
        this.identityToolkitUri = identityToolkitUri ?? new Uri("https://identitytoolkit.googleapis.com/v1/");
    }

    public Uri CreateBrowserSignInUri(string client) =>
        new($"{api.BaseUri.ToString().TrimEnd('/')}/desktop/sign-in?client={Uri.EscapeDataString(client)}&redirect_uri={Uri.EscapeDataString("slate://auth")}");

    public async Task<SlateSessionTokens> ExchangeDesktopCodeAsync(string code, string deviceName, string appVersion, CancellationToken cancellationToken = default)
    {
        var desktop = SlateApiClient.Decode<SlateDesktopExchangeResponse>(await api.SendJsonAsync(
            "/api/v1/auth/desktop/exchange",
            HttpMethod.Post,
            new SlateDesktopExchangeRequest(code, DeviceName: deviceName, AppVersion: appVersion),
            requireToken: false,
            cancellationToken: cancellationToken));

        // The identity toolkit's method name holds a colon, so the address is joined as text.
        var signInUri = new Uri($"{identityToolkitUri.ToString().TrimEnd('/')}/accounts:signInWithCustomToken?key={Uri.EscapeDataString(desktop.Firebase.ApiKey)}");
        using var request = new HttpRequestMessage(HttpMethod.Post, signInUri)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { token = desktop.CustomToken, returnSecureToken = true }, SlateJson.Options), Encoding.UTF8, "application/json")
        };
        var firebase = SlateApiClient.Decode<FirebaseCustomTokenExchangeResponse>(await transport.SendAsync(request, cancellationToken));
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(double.Parse(firebase.ExpiresIn, CultureInfo.InvariantCulture));
        return new SlateSessionTokens(firebase.IdToken, firebase.RefreshToken, expiresAt, firebase.LocalId, firebase.Email!);
    }
}
