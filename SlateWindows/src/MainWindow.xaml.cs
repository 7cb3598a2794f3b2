/*
 * Runs the Slate desktop window over a local folder store. At startup it bootstraps the device,
 * reads any prior sync state, completes a pending sign-in and draws the current surface's records
 * as cards. Button handlers change the shared fields currentWorkspace, currentSurface,
 * _editingRecordId and _liveCards, then call UpdateConflictsDisplayAsync and RefreshSurfaceAsync
 * to redraw. A FileSystemWatcher on the store root redraws the surface through the UI dispatcher
 * whenever files change. The local agent server is built for one workspace, so a workspace change
 * rebuilds it on the same port with the same session token.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using WinRT;
using Slate.Windows.Core;
using Windows.System;
using Windows.Storage.Pickers;
using System.Net.Http;

namespace Slate.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Record reads and writes go through this store. The watcher, the conflict count, the
    /// sync-state file and the note also use DefaultRootPath directly, so they see the same folder.
    /// </summary>
    private readonly LocalSlateStore store = new(LocalSlateStore.DefaultRootPath);
    /// <summary>
    /// This is the starting workspace until a bootstrap or a workspace switch replaces it.
    /// </summary>
    private SlateWorkspaceRef currentWorkspace = new("demo", "main", "demo", "main");
    /// <summary>
    /// Set by BootstrapAsync in InitializeAsync and null until then. While it is null, writes use
    /// "shell" as the device id and agent mode will not start.
    /// </summary>
    private SlateDevice? device;
    /// <summary>
    /// This field and _mcpSessionToken are set together when agent mode starts and cleared together
    /// when it stops. Workspace changes rebuild the server only when both are set.
    /// </summary>
    private LocalMcpServer? mcpServer;
    private string? _mcpSessionToken;
    /// <summary>
    /// The saved session's IdToken is read from here on each authenticated request, and its Email
    /// or UserId is shown in AuthText.
    /// </summary>
    private readonly ISlateTokenStore _tokenStore = new WindowsCredentialTokenStore();
    /// <summary>
    /// The Slate API and Firebase identity toolkit addresses; SLATE_API_URL and SLATE_IDENTITY_URL
    /// point the window at another server, such as stubs/SlateApiStub.
    /// </summary>
    private static readonly Uri ApiBaseUri = new(Environment.GetEnvironmentVariable("SLATE_API_URL") ?? "https://api.example");
    /// <summary>
    /// Null when SLATE_IDENTITY_URL is unset. It is only passed to DesktopAuthClient when a code is
    /// exchanged.
    /// </summary>
    private static readonly Uri? IdentityToolkitUri = Environment.GetEnvironmentVariable("SLATE_IDENTITY_URL") is { } identity ? new Uri(identity) : null;
    /// <summary>
    /// One HttpClient serves every API client this window makes, so connections are reused.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new();
    /// <summary>
    /// These values must match the nav buttons' Tag strings. Any value not matched in the switches
    /// is treated as FeedItem.
    /// </summary>
    private string currentSurface = "Home";
    /// <summary>
    /// SelectNavButton resets this button's background before it highlights the next one.
    /// </summary>
    private Button? selectedNavButton;

    /// <summary>
    /// When this is non-null, Save rewrites the record with this id instead of creating a new one.
    /// It is cleared by navigation, a workspace change, Add and a successful Save.
    /// </summary>
    private string? _editingRecordId;
    /// <summary>
    /// Workspaces are offered as buttons only when this list holds more than one entry.
    /// </summary>
    private List<SlateWorkspaceRef> _availableWorkspaces = new();
    /// <summary>
    /// New chat messages are stamped with this thread id. It resets to "general" when leaving Chat
    /// and changes when a thread header is clicked or a chat record is loaded for editing.
    /// </summary>
    private string _currentChatThread = "general";
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Maps a record id to its card in ContentPanel for the diffed surfaces. It must be cleared
    /// whenever ContentPanel is cleared. Otherwise a stale id would be planned as an update to a
    /// detached card, and that record would never reappear.
    /// </summary>
    private readonly Dictionary<string, Border> _liveCards = new(StringComparer.Ordinal);

    /// <summary>
    /// These brushes are looked up in the application resources on each access and cast to
    /// SolidColorBrush.
    /// </summary>
    private static SolidColorBrush ContentTextBrush =>
        (SolidColorBrush)Application.Current.Resources["SlateTextSecondaryBrush"];

    private static SolidColorBrush ContentPrimaryBrush =>
        (SolidColorBrush)Application.Current.Resources["SlateTextPrimaryBrush"];

    private static SolidColorBrush CardSurfaceBrush =>
        (SolidColorBrush)Application.Current.Resources["SlateSurfaceBrush"];

    private static SolidColorBrush CardBorderBrush =>
        (SolidColorBrush)Application.Current.Resources["SlateBorderBrush"];

    /// <summary>
    /// authCode comes from activation when the app was launched by a sign-in redirect.
    /// </summary>
    public MainWindow(string? authCode = null)
    {
        InitializeComponent();
        // Highlights Home to match currentSurface's starting value.
        SelectNavButton(HomeNav);
        FolderText.Text = LocalSlateStore.DefaultRootPath;
        // InitializeAsync is not awaited, so the window appears before the store is ready and
        // device stays null until BootstrapAsync finishes.
        _ = InitializeAsync(authCode);
    }

    private async Task InitializeAsync(string? authCode = null)
    {
        // The device is bootstrapped first, and the demo workspace folder is ensured, before
        // anything reads or writes records.
        device = await store.BootstrapAsync();
        store.EnsureWorkspace(currentWorkspace);

        // Read prior sync state (from earlier sign-in/bootstrap) for launch banner + log
        string? lastBootstrapAt = null;
        try
        {
            // sync-state.json is read as a flat string map, and only its lastBootstrapAt key is
            // used.
            var stateFile = Path.Combine(LocalSlateStore.DefaultRootPath, ".slate", "sync-state.json");
            if (File.Exists(stateFile))
            {
                var json = await File.ReadAllTextAsync(stateFile);
                try
                {
                    // The inner catch covers malformed JSON and the outer catch covers I/O errors.
                    // Either way lastBootstrapAt stays null and the status line is unchanged.
                    var state = JsonSerializer.Deserialize<Dictionary<string, string>>(json, SlateJson.Options);
                    if (state != null && state.TryGetValue("lastBootstrapAt", out lastBootstrapAt))
                    {
                        StatusText.Text = $"Prior bootstrap: {lastBootstrapAt}";
                    }
                }
                catch { /* ignore */ }
            }
        }
        catch { }

        // Handle auth code from auto-launch (slate:// or AppActivation) after full startup
        if (!string.IsNullOrWhiteSpace(authCode))
        {
            // This is awaited before the token store is read below, so AuthText reflects a session
            // saved by this exchange.
            await TryCompleteSignInAsync(authCode);
        }

        await EnsureDataExposureNoteAsync();
        var saved = await _tokenStore.ReadAsync();
        AuthText.Text = saved is not null ? $"Signed in ({saved.Email ?? saved.UserId})" : "Signed out";
        // Until a bootstrap returns the server's list, only the current workspace is known, so
        // RenderWorkspaceList draws no buttons.
        _availableWorkspaces = new List<SlateWorkspaceRef> { currentWorkspace };
        RefreshWorkspaceChrome();
        SetupWatcher();
        await UpdateConflictsDisplayAsync();
        await RefreshSurfaceAsync();

        // Console log mirroring UI state at launch
        var syncNote = string.IsNullOrEmpty(lastBootstrapAt) ? "" : $" SyncState={lastBootstrapAt}";
        Console.WriteLine($"[LAUNCH-STATE] Auth={AuthText?.Text ?? "null"} Ws={WorkspaceText?.Text ?? "null"} Conflicts={ConflictsText?.Text ?? "null"} Surface={currentSurface}{syncNote}");
        Console.WriteLine($"[SYNC-STATE] lastBootstrapAt={lastBootstrapAt ?? "none (file may not exist yet)"}");
    }

    /// <summary>
    /// Starts browser sign-in. The API client has a token provider that returns null because no
    /// session exists yet. The code comes back later through HandleProtocolAuthCodeAsync or a
    /// relaunch with authCode.
    /// </summary>
    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        var client = new DesktopAuthClient(
            new SlateApiClient(ApiBaseUri, ct => Task.FromResult<string?>(null), new HttpClientSlateTransport(SharedHttpClient)),
            new HttpClientSlateTransport(SharedHttpClient));
        var uri = client.CreateBrowserSignInUri("slate-windows");
        await Launcher.LaunchUriAsync(uri);
        StatusText.Text = "Opened Slate sign-in in your browser. Return here after sign-in.";
    }

    /// <summary>
    /// Asks the server for the signed-in user's workspace, writes its records into the store and
    /// adopts it as the current workspace.
    /// </summary>
    private async void OnBootstrap(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = "Loading bootstrap...";
            var apiClient = CreateAuthenticatedApiClient();
            var bootstrap = new SlateBootstrapService(apiClient, store);
            var result = await bootstrap.BootstrapAsync();
            // A workspace change drops the edit, as navigation does, so Save never writes the
            // edited record's id into the other workspace.
            if (result.Workspace != currentWorkspace)
            {
                EditTitle.Text = "";
                EditBody.Text = "";
                _editingRecordId = null;
            }
            currentWorkspace = result.Workspace;
            store.EnsureWorkspace(currentWorkspace);
            // A null list from the server falls back to the current workspace alone.
            _availableWorkspaces = result.AvailableWorkspaces?.ToList() ?? new List<SlateWorkspaceRef> { currentWorkspace };
            // The cards are cleared so the next refresh builds every card for the new workspace
            // instead of diffing against the old workspace's ids.
            _liveCards.Clear();
            ContentPanel.Children.Clear();
            StatusText.Text = $"Bootstrapped {result.RecordsWritten} records for {result.Workspace.WorkspaceSlug}.";
            // The router is built for one workspace, so the agent server is replaced on a
            // workspace change. It reuses the same port and session token, so a connected agent's
            // address and token still match.
            if (mcpServer != null && _mcpSessionToken != null)
            {
                mcpServer.Dispose();
                var router = new LocalMcpRouter(store, currentWorkspace, _mcpSessionToken);
                mcpServer = new LocalMcpServer(router, mcpServer.Port);
                mcpServer.Start();
            }
            RefreshWorkspaceChrome();
            await UpdateConflictsDisplayAsync();
            await RefreshSurfaceAsync();
        }
        catch (Exception ex)
        {
            // API failures show only their status code; any other exception shows its message.
            StatusText.Text = ex is SlateApiException api ? $"Auth/API error {api.StatusCode}" : ex.Message;
        }
    }

    /// <summary>
    /// The token provider reads the store on every call, so a sign-in completed after this client
    /// was made is still used.
    /// </summary>
    private SlateApiClient CreateAuthenticatedApiClient()
    {
        Func<CancellationToken, Task<string?>> accessToken = async ct => (await _tokenStore.ReadAsync(ct))?.IdToken;
        return new SlateApiClient(ApiBaseUri, accessToken, new HttpClientSlateTransport(SharedHttpClient));
    }

    /// <summary>
    /// Saves the edit form as a record of the current surface's kind, either as a new local id or
    /// over the record being edited.
    /// </summary>
    private async void OnSaveEditRecord(object sender, RoutedEventArgs e)
    {
        try
        {
            var title = EditTitle.Text?.Trim();
            var body = EditBody.Text ?? "";
            if (string.IsNullOrWhiteSpace(title))
            {
                StatusText.Text = "Title required for local record.";
                return;
            }
            // Folder and Home, like any unmatched surface, map to FeedItem. This mapping matches
            // OnAddLocalRecord and RefreshSurfaceAsync.
            var kind = currentSurface switch
            {
                "Chat" => SlateRecordKind.ChatMessage,
                "Notifications" => SlateRecordKind.Notification,
                "Board" => SlateRecordKind.TaskCard,
                _ => SlateRecordKind.FeedItem
            };
            var frontMatter = new Dictionary<string, string>(StringComparer.Ordinal) { ["source"] = "shell" };
            if (kind == SlateRecordKind.ChatMessage)
            {
                frontMatter["threadId"] = _currentChatThread;
            }
            bool isEdit = _editingRecordId != null;
            string id = _editingRecordId ?? ("local-" + LocalSlateStore.ShortId());
            if (isEdit)
            {
                // Kind and workspace are the current ones. This matches the edited record because
                // navigation and a workspace change always clear _editingRecordId.
                SlateRecord existing = await store.ReadRecordAsync(kind, id, currentWorkspace);
                // The existing front matter is copied so keys such as serverId and lastSyncedAt
                // survive the edit, and source is overwritten with "shell". If the record or its
                // front matter is missing, the fresh front matter built above is kept.
                if (existing?.FrontMatter != null)
                {
                    frontMatter = new Dictionary<string, string>(existing.FrontMatter, StringComparer.Ordinal) { ["source"] = "shell" };
                    if (kind == SlateRecordKind.ChatMessage && !frontMatter.ContainsKey("threadId"))
                    {
                        frontMatter["threadId"] = _currentChatThread;
                    }
                }
            }
            // Status is written as "open" on both new and edited records.
            var record = new SlateRecord(id, kind, currentWorkspace, title, "open", body, frontMatter);
            // The second argument labels the write as an edit or a new write. Before the device is
            // ready, "shell" stands in as the device id.
            await store.WriteRecordAsync(record, isEdit ? "shell_edit" : "shell_write", device?.Id ?? "shell");
            EditTitle.Text = "";
            EditBody.Text = "";
            _editingRecordId = null;
            await UpdateConflictsDisplayAsync();
            await RefreshSurfaceAsync();
            StatusText.Text = isEdit ? "Record updated locally." : "New local record written.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// The code exchange needs no token, so the API client gets a null provider. The session is
    /// saved before the labels change, so a failure while saving also shows as "Sign-in failed".
    /// </summary>
    private async Task TryCompleteSignInAsync(string code)
    {
        try
        {
            var client = new DesktopAuthClient(
                new SlateApiClient(ApiBaseUri, _ => Task.FromResult<string?>(null), new HttpClientSlateTransport(SharedHttpClient)),
                new HttpClientSlateTransport(SharedHttpClient),
                IdentityToolkitUri);
            var session = await client.ExchangeDesktopCodeAsync(code, "WindowsDesktop", "0.1.0.3");
            await _tokenStore.SaveAsync(session);
            AuthText.Text = $"Signed in ({session.Email ?? session.UserId})";
            StatusText.Text = "Sign-in complete.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Sign-in failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Called while the window is already open, when a protocol activation brings a new code. A
    /// blank code is ignored.
    /// </summary>
    public async Task HandleProtocolAuthCodeAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }
        await TryCompleteSignInAsync(code);
    }

    /// <summary>
    /// Watches the whole root, .slate included, so writes from this window, sync or an agent all
    /// trigger a redraw. Each event queues its own refresh, so one save can cause several. If setup
    /// throws, the window runs without live refresh.
    /// </summary>
    private void SetupWatcher()
    {
        try
        {
            _watcher?.Dispose();
            var root = LocalSlateStore.DefaultRootPath;
            // The folder is created first because the FileSystemWatcher constructor throws for a
            // directory that does not exist.
            Directory.CreateDirectory(root);
            _watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _watcher.Changed += (_, __) => RefreshOnUiThread();
            _watcher.Created += (_, __) => RefreshOnUiThread();
            _watcher.Deleted += (_, __) => RefreshOnUiThread();
            _watcher.Renamed += (_, __) => RefreshOnUiThread();
            _watcher.EnableRaisingEvents = true;
        }
        catch { }
    }

    /// <summary>
    /// Watcher events arrive on pool threads, so the redraw is queued on the window's dispatcher,
    /// where UI elements may be touched.
    /// </summary>
    private void RefreshOnUiThread()
    {
        try
        {
            this.DispatcherQueue?.TryEnqueue(async () =>
            {
                await RefreshSurfaceAsync();
            });
        }
        catch { }
    }

    /// <summary>
    /// Counts folders at any depth under .slate/conflicts whose name is exactly 14 digits, a hyphen
    /// and lowercase hex. For example, "12345678901234-0f" counts, while "12345678901234-0F" and
    /// "notes" do not. Any I/O error shows "Conflicts: ?".
    /// </summary>
    private async Task UpdateConflictsDisplayAsync()
    {
        try
        {
            var root = LocalSlateStore.DefaultRootPath;
            var conflictsDir = Path.Combine(root, ".slate", "conflicts");
            int count = 0;
            if (Directory.Exists(conflictsDir))
            {
                var dirs = Directory.EnumerateDirectories(conflictsDir, "*", SearchOption.AllDirectories);
                // Conflict folders follow LocalSlateStore.CreateConflictAsync naming: yyyyMMddHHmmss-hex (e.g. 20260604225907-1a2b)
                count = dirs.Count(d => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(d), @"^\d{14}-[0-9a-f]+$"));
            }
            ConflictsText.Text = count > 0 ? $"Conflicts: {count} (tap Clear or inspect .slate/conflicts)" : "No conflicts";
        }
        catch
        {
            ConflictsText.Text = "Conflicts: ?";
        }
    }

    /// <summary>
    /// The note is written only when the file is missing, so an existing note keeps its text.
    /// WriteAllTextAsync does not create the .slate folder, so if that folder is absent the catch
    /// leaves no note.
    /// </summary>
    private async Task EnsureDataExposureNoteAsync()
    {
        try
        {
            var note = Path.Combine(LocalSlateStore.DefaultRootPath, ".slate", "DATA-EXPOSURE-NOTE.txt");
            if (!File.Exists(note))
            {
                const string text = "LOCAL FOLDER STORAGE: Records, operation logs, and conflicts are plaintext Markdown and JSONL files under Documents\\Slate. The signed-in Windows user and local tools can read and edit them. runFullTrust is used for protocol activation, Credential Manager, and folder access. Agent Mode uses a per-session local token. See docs/local-first-paradigm.md and docs/folder-contract.md. Slate does not encrypt these files; Windows account permissions still apply. Avoid shared Windows accounts for club data.";
                await File.WriteAllTextAsync(note, text);
            }
        }
        catch { }
    }

    /// <summary>
    /// Recursively deletes the whole conflicts folder and then recounts, which shows "No
    /// conflicts". Nothing is sent to the server.
    /// </summary>
    private async void OnClearConflicts(object sender, RoutedEventArgs e)
    {
        try
        {
            var conflictsDir = Path.Combine(LocalSlateStore.DefaultRootPath, ".slate", "conflicts");
            if (Directory.Exists(conflictsDir))
            {
                Directory.Delete(conflictsDir, true);
            }
            await UpdateConflictsDisplayAsync();
            StatusText.Text = "Conflicts cleared (local only).";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Writes a placeholder record of the current surface's kind. The edit form is cleared first,
    /// so the next Save does not overwrite a previously selected record.
    /// </summary>
    private async void OnAddLocalRecord(object sender, RoutedEventArgs e)
    {
        try
        {
            EditTitle.Text = "";
            EditBody.Text = "";
            _editingRecordId = null;
            var id = "local-" + LocalSlateStore.ShortId();
            var kind = currentSurface switch
            {
                "Chat" => SlateRecordKind.ChatMessage,
                "Notifications" => SlateRecordKind.Notification,
                "Board" => SlateRecordKind.TaskCard,
                _ => SlateRecordKind.FeedItem
            };
            var frontMatter = new Dictionary<string, string> { ["source"] = "shell" };
            if (kind == SlateRecordKind.ChatMessage)
            {
                frontMatter["threadId"] = _currentChatThread;
            }
            var record = new SlateRecord(id, kind, currentWorkspace, $"New {kind} from shell", "open", "Written from Slate Windows.", frontMatter);
            await store.WriteRecordAsync(record, "shell_write", device?.Id ?? "shell");
            await UpdateConflictsDisplayAsync();
            await RefreshSurfaceAsync();
            StatusText.Text = "New local card written.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Pushes pending operations for the current workspace only. The status shows the result's
    /// counts, and the conflicts line is then recounted from disk.
    /// </summary>
    private async void OnSync(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = "Syncing...";
            var apiClient = CreateAuthenticatedApiClient();
            var sync = new SlateSyncEngine(apiClient, store, currentWorkspace);
            var result = await sync.SyncPendingOperationsAsync();
            StatusText.Text = $"Sync: {result.Applied} applied, {result.Failed} failed, {result.Conflicts.Count} conflicts.";
            await UpdateConflictsDisplayAsync();
            await RefreshSurfaceAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Only buttons whose Tag is a string switch surfaces. The edit form and the cards are cleared
    /// so the new surface builds all its cards fresh.
    /// </summary>
    private async void OnNavClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string surface)
        {
            SelectNavButton(btn);
            currentSurface = surface;
            EditTitle.Text = "";
            EditBody.Text = "";
            _editingRecordId = null;
            if (currentSurface != "Chat")
            {
                _currentChatThread = "general";
            }
            _liveCards.Clear();
            ContentPanel.Children.Clear();
            await RefreshSurfaceAsync();
        }
    }

    /// <summary>
    /// The highlight is a new solid brush for the chosen button, and the previous button goes back
    /// to transparent.
    /// </summary>
    private void SelectNavButton(Button button)
    {
        if (selectedNavButton != null)
        {
            selectedNavButton.Background = new SolidColorBrush(Colors.Transparent);
        }
        selectedNavButton = button;
        button.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 30, 41, 59));
    }

    /// <summary>
    /// Reads the current surface's records and redraws ContentPanel. Folder shows the root path, an
    /// empty result shows a message, Chat is rebuilt in full, and every other surface is diffed
    /// against _liveCards.
    /// </summary>
    private async Task RefreshSurfaceAsync()
    {
        IReadOnlyList<SlateRecord> records = currentSurface switch
        {
            "Board" => await store.ReadRecordsAsync(SlateRecordKind.TaskCard, currentWorkspace),
            "Chat" => await store.ReadRecordsAsync(SlateRecordKind.ChatMessage, currentWorkspace),
            "Notifications" => await store.ReadRecordsAsync(SlateRecordKind.Notification, currentWorkspace),
            "Folder" => Array.Empty<SlateRecord>(),
            _ => await store.ReadRecordsAsync(SlateRecordKind.FeedItem, currentWorkspace)
        };

        if (currentSurface == "Folder")
        {
            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(CreateContentTextBlock(LocalSlateStore.DefaultRootPath, false));
            _liveCards.Clear();
            return;
        }

        if (records.Count == 0)
        {
            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(CreateContentTextBlock("No " + currentSurface.ToLowerInvariant() + " records in the local folder yet.", true));
            _liveCards.Clear();
            return;
        }

        if (currentSurface == "Chat")
        {
            // Chat: group and organize by threadId from front matter when present
            ContentPanel.Children.Clear();
            _liveCards.Clear();
            // Records with a missing or blank threadId fall under "general". Groups are ordered by
            // key ordinally, so threads "b", "A" and "general" appear as "A", "b", "general".
            var groups = records
                .GroupBy(r => r.FrontMatter != null && r.FrontMatter.TryGetValue("threadId", out var t) && !string.IsNullOrWhiteSpace(t) ? t : "general")
                .OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in groups)
            {
                var threadLabel = new Button
                {
                    Content = $"=== Thread: {g.Key} ===",
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 8, 0, 4)
                };
                // Clicking a thread header only chooses the thread for new messages; it does not
                // filter the list.
                threadLabel.Click += (_, __) =>
                {
                    _currentChatThread = g.Key;
                    StatusText.Text = $"Chat thread selected: {_currentChatThread}.";
                };
                ContentPanel.Children.Add(threadLabel);
                foreach (var record in g)
                {
                    var card = CreateRecordCard(record);
                    // Chat cards capture their record directly because Chat is rebuilt on every
                    // refresh, and they are never added to _liveCards.
                    card.Tapped += (_, __) => LoadIntoEditForm(record);
                    ContentPanel.Children.Add(card);
                }
            }
            return;
        }

        // SurfaceCardRefreshPlan gets the ids of the cards on screen and the records just read.
        // The loops below apply its removes, updates and adds in that order.
        var plan = SurfaceCardRefreshPlan.Compute(_liveCards.Keys.ToList(), records);

        // Perform plan: removes, updates changed, adds new (smart diff - no wipe)
        foreach (var id in plan.Removes)
        {
            // A card is removed from the panel only if it is still a child there.
            if (_liveCards.Remove(id, out var border) && ContentPanel.Children.Contains(border))
            {
                ContentPanel.Children.Remove(border);
            }
        }

        foreach (var id in plan.Updates)
        {
            if (_liveCards.TryGetValue(id, out var border))
            {
                // The record is found by id among the records just read, and its card is rewritten
                // in place, keeping its position.
                var record = records.First(r => r.Id == id);
                UpdateCardContent(border, record);
            }
        }

        foreach (var id in plan.Adds)
        {
            var record = records.First(r => r.Id == id);
            var card = CreateRecordCard(record);
            // The card's Tag holds its latest record, so a tap after an in-place update loads
            // the current content.
            card.Tapped += (_, __) => LoadIntoEditForm((SlateRecord)card.Tag);
            _liveCards[id] = card;
            // New cards are appended at the end, so on-screen order follows when cards were added,
            // not the order of the records.
            ContentPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Depends on CreateRecordCard's layout: child 0 is the title, 1 the body and 2 the meta line.
    /// With any other layout only Tag changes. The title format here must stay the same as in
    /// CreateRecordCard.
    /// </summary>
    private static void UpdateCardContent(Border border, SlateRecord record)
    {
        border.Tag = record;
        if (border.Child is not StackPanel panel || panel.Children.Count < 3) return;
        if (panel.Children[0] is TextBlock title)
        {
            title.Text = record.Kind == SlateRecordKind.ChatMessage && record.FrontMatter != null && record.FrontMatter.TryGetValue("threadId", out var th) && !string.IsNullOrWhiteSpace(th)
                ? $"[Chat/{th}] {record.Title}"
                : $"[{record.Kind}] {record.Title}";
        }
        if (panel.Children[1] is TextBlock bodyBlock)
        {
            bodyBlock.Text = record.Body;
        }
        if (panel.Children[2] is TextBlock meta)
        {
            meta.Text = BuildCardMeta(record);
        }
    }

    /// <summary>
    /// Builds a card whose Tag holds its record, with title, body and meta text blocks in the order
    /// that UpdateCardContent expects.
    /// </summary>
    private Border CreateRecordCard(SlateRecord record)
    {
        var card = new Border
        {
            Background = CardSurfaceBrush,
            BorderBrush = CardBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(6),
            Tag = record
        };

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = record.Kind == SlateRecordKind.ChatMessage && record.FrontMatter != null && record.FrontMatter.TryGetValue("threadId", out var th) && !string.IsNullOrWhiteSpace(th)
                ? $"[Chat/{th}] {record.Title}"
                : $"[{record.Kind}] {record.Title}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ContentPrimaryBrush
        });
        stack.Children.Add(new TextBlock
        {
            Text = record.Body,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ContentTextBrush
        });
        stack.Children.Add(new TextBlock
        {
            Text = BuildCardMeta(record),
            FontSize = 9,
            Foreground = (SolidColorBrush)Application.Current.Resources["SlateTextMutedBrush"]
        });
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Joins the parts with two spaces and always ends with the edit hint. For example, status
    /// "open", a serverId, source "shell" and no lastSyncedAt give "status: open  synced  shell
    /// (select to edit)". lastSyncedAt is cut to its first ten characters.
    /// </summary>
    private static string BuildCardMeta(SlateRecord record)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(record.Status))
            parts.Add($"status: {record.Status}");
        if (record.FrontMatter != null)
        {
            if (record.FrontMatter.TryGetValue("serverId", out var sid) && !string.IsNullOrWhiteSpace(sid))
                parts.Add("synced");
            if (record.FrontMatter.TryGetValue("lastSyncedAt", out var last) && !string.IsNullOrWhiteSpace(last))
                parts.Add($"synced: {last.Substring(0, Math.Min(10, last.Length))}");
            if (record.FrontMatter.TryGetValue("source", out var src) && !string.IsNullOrWhiteSpace(src))
                parts.Add(src);
        }
        parts.Add("(select to edit)");
        return string.Join("  ", parts);
    }

    /// <summary>
    /// Save later uses the current surface's kind with this id. That matches the record's kind
    /// because navigation clears the id.
    /// </summary>
    private void LoadIntoEditForm(SlateRecord record)
    {
        _editingRecordId = record.Id;
        EditTitle.Text = record.Title ?? "";
        EditBody.Text = record.Body ?? "";
        if (currentSurface == "Chat" && record.FrontMatter != null && record.FrontMatter.TryGetValue("threadId", out var th) && !string.IsNullOrWhiteSpace(th))
        {
            _currentChatThread = th;
        }
        StatusText.Text = $"Editing {record.Kind} (Save will write local update).";
    }

    /// <summary>
    /// Muted text uses SlateTextMutedBrush; otherwise SlateTextSecondaryBrush is used.
    /// </summary>
    private static TextBlock CreateContentTextBlock(string text, bool muted = false)
    {
        var tone = muted ? "SlateTextMutedBrush" : "SlateTextSecondaryBrush";
        return new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (SolidColorBrush)Application.Current.Resources[tone]
        };
    }

    /// <summary>
    /// Stops the server if it is running; otherwise starts one. Each start makes a new session
    /// token, a GUID in "N" form with 32 hex digits, and the server chooses its port. Stopping
    /// discards the token, so a restarted server needs the new one.
    /// </summary>
    private void OnToggleAgentMode(object sender, RoutedEventArgs e)
    {
        if (mcpServer != null)
        {
            mcpServer.Dispose();
            mcpServer = null;
            _mcpSessionToken = null;
            McpText.Text = "Agent Mode Off";
            AgentModeButton.Content = "Enable Agent Mode";
            return;
        }

        if (device is null)
        {
            StatusText.Text = "Local device is not initialized yet.";
            return;
        }
        _mcpSessionToken = Guid.NewGuid().ToString("N");
        var router = new LocalMcpRouter(store, currentWorkspace, _mcpSessionToken);
        mcpServer = new LocalMcpServer(router);
        mcpServer.Start();
        McpText.Text = $"Agent Mode On: localhost:{mcpServer.Port} (token set; do not share)";
        AgentModeButton.Content = "Disable Agent Mode";
    }

    private void RefreshWorkspaceChrome()
    {
        WorkspaceText.Text = $"Workspace: {currentWorkspace.OrganizationSlug}/{currentWorkspace.WorkspaceSlug}";
        RenderWorkspaceList();
    }

    /// <summary>
    /// Rebuilds the buttons from scratch. Each button captures its own workspace for
    /// SwitchWorkspaceAsync.
    /// </summary>
    private void RenderWorkspaceList()
    {
        WorkspaceListPanel.Children.Clear();
        if (_availableWorkspaces.Count <= 1) return;
        foreach (var ws in _availableWorkspaces)
        {
            var btn = new Button
            {
                Content = $"{ws.OrganizationSlug}/{ws.WorkspaceSlug}",
                FontSize = 9,
                Foreground = new SolidColorBrush(Colors.DarkSlateGray),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(2)
            };
            btn.Click += async (_, __) => await SwitchWorkspaceAsync(ws);
            WorkspaceListPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// The local state and the UI change before any network call, so the switch takes effect even
    /// when the bootstrap below fails. If the chosen workspace is not in the list, the list is
    /// replaced by that workspace alone.
    /// </summary>
    private async Task SwitchWorkspaceAsync(SlateWorkspaceRef ws)
    {
        currentWorkspace = ws;
        store.EnsureWorkspace(currentWorkspace);
        WorkspaceText.Text = $"Workspace: {currentWorkspace.OrganizationSlug}/{currentWorkspace.WorkspaceSlug}";
        EditTitle.Text = "";
        EditBody.Text = "";
        _editingRecordId = null;
        _liveCards.Clear();
        ContentPanel.Children.Clear();
        if (mcpServer != null && _mcpSessionToken != null)
        {
            mcpServer.Dispose();
            var router = new LocalMcpRouter(store, currentWorkspace, _mcpSessionToken);
            mcpServer = new LocalMcpServer(router, mcpServer.Port);
            mcpServer.Start();
        }
        // Bootstrap the new workspace from cloud so cards and data come along (not just header name change)
        // The listed workspaces stay offered when the bootstrap fails, so the user can switch back.
        _availableWorkspaces = _availableWorkspaces.Contains(currentWorkspace) ? _availableWorkspaces : new List<SlateWorkspaceRef> { currentWorkspace };
        try
        {
            var apiClient = CreateAuthenticatedApiClient();
            var bootstrap = new SlateBootstrapService(apiClient, store);
            // Bootstraps the chosen workspace by its organization and workspace ids, so its cloud
            // records are written locally.
            var result = await bootstrap.BootstrapAsync(currentWorkspace.OrganizationId, currentWorkspace.WorkspaceId);
            // An empty workspace list from the server keeps the current list rather than
            // emptying it.
            if (result.AvailableWorkspaces != null && result.AvailableWorkspaces.Any())
            {
                _availableWorkspaces = result.AvailableWorkspaces.ToList();
            }
            StatusText.Text = $"Switched + bootstrapped {result.RecordsWritten} records for {currentWorkspace.WorkspaceSlug}.";
            RefreshWorkspaceChrome();
        }
        catch
        {
            // Fall back if offline or not logged in — local data still applies
            StatusText.Text = $"Switched to {currentWorkspace.WorkspaceSlug} (local data; use Bootstrap button for cloud data).";
            RefreshWorkspaceChrome(); // update list even on fallback
        }
        await UpdateConflictsDisplayAsync();
        await RefreshSurfaceAsync();
    }
}
