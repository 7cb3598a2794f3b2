using System.Runtime.InteropServices;
using System.Text.Json;
using Slate.Windows.Core;
using Windows.Security.Credentials;

namespace Slate.Windows;

/// <summary>
/// Keeps the session tokens in Windows Credential Manager: one credential holding them as JSON.
/// </summary>
public sealed class WindowsCredentialTokenStore : ISlateTokenStore
{
    private const string Resource = "Slate Windows";
    private const string UserName = "session";

    public Task SaveAsync(SlateSessionTokens tokens, CancellationToken cancellationToken = default)
    {
        new PasswordVault().Add(new PasswordCredential(Resource, UserName, JsonSerializer.Serialize(tokens, SlateJson.Options)));
        return Task.CompletedTask;
    }

    public Task<SlateSessionTokens?> ReadAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Find() is { } credential ? JsonSerializer.Deserialize<SlateSessionTokens>(credential.Password, SlateJson.Options) : null);

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (Find() is { } credential)
        {
            new PasswordVault().Remove(credential);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The vault throws "element not found" when no credential is saved.
    /// </summary>
    private static PasswordCredential? Find()
    {
        try
        {
            return new PasswordVault().Retrieve(Resource, UserName);
        }
        catch (COMException)
        {
            return null;
        }
    }
}
