using System.Web;
using Microsoft.AspNetCore.Builder;
using Slate.Windows.Core;

namespace Slate.Windows.Core.Tests;

/// <summary>
/// The Slate API stand-in (stubs/SlateApiStub) started in-process on a free loopback port.
/// </summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private StubServer(WebApplication app) => this.app = app;

    public Uri BaseUri => new(app.Urls.First());

    public static async Task<StubServer> StartAsync()
    {
        var app = SlateApiStubApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StubServer(app);
    }

    public SlateApiClient Client(string? token) =>
        new(BaseUri, _ => Task.FromResult(token), new HttpClientSlateTransport(new HttpClient()));

    public DesktopAuthClient Auth() => new(Client(null), new HttpClientSlateTransport(new HttpClient()), new Uri(BaseUri, "v1/"));

    /// <summary>
    /// Opens the browser sign-in page as the window does and reads the code from its redirect.
    /// </summary>
    public async Task<string> BrowserSignInCodeAsync()
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await browser.GetAsync(Auth().CreateBrowserSignInUri("slate-windows"));
        return HttpUtility.ParseQueryString(response.Headers.Location!.Query)["code"]!;
    }

    public async Task<SlateSessionTokens> SignInAsync() =>
        await Auth().ExchangeDesktopCodeAsync(await BrowserSignInCodeAsync(), "WindowsDesktop", "0.1.0.3");

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
