/*
 * Runs the bootstrap and the sync engine against the stub server, with a real LocalSlateStore in a
 * temporary folder. The first test checks what a bootstrap writes per record kind, that a local
 * edit made before it survives as a conflict, and that a second bootstrap can switch to another
 * workspace. The second test drives pending local writes through SyncPendingOperationsAsync and
 * checks the applied, failed and conflicted counts, the front matter written back, and what the
 * server then holds.
 */
using Slate.Windows.Core;

namespace Slate.Windows.Core.Tests;

public sealed class BootstrapAndSyncTests
{
    private static readonly SlateWorkspaceRef Acme = new("acme", "main", "org-acme", "ws-acme-main");

    /// <summary>
    /// Ids are sorted so that the assertions do not depend on the order in which the store reads
    /// records back.
    /// </summary>
    private static async Task<IReadOnlyList<string>> Ids(LocalSlateStore store, SlateRecordKind kind, SlateWorkspaceRef workspace) =>
        (await store.ReadRecordsAsync(kind, workspace)).Select(r => r.Id).Order().ToList();

    /// <summary>
    /// Writes a local edit of a stored record as MainWindow's Save does: stored front matter kept.
    /// </summary>
    private static async Task EditAsync(LocalSlateStore store, SlateRecordKind kind, string id, string title)
    {
        var existing = (await store.ReadRecordAsync(kind, id, Acme))!;
        // Copying the stored front matter carries keys such as serverId and expectedRevision into
        // the edit, so the sync engine can still match it to the server task; only source is
        // overwritten.
        var frontMatter = new Dictionary<string, string>(existing.FrontMatter!, StringComparer.Ordinal) { ["source"] = "shell" };
        await store.WriteRecordAsync(new SlateRecord(id, kind, Acme, title, "open", existing.Body, frontMatter), "shell_edit", "windows-test");
    }

    [Fact]
    public async Task BootstrapWritesTheWorkspaceKeepsLocalEditsAndSwitchesWorkspace()
    {
        await using var stub = await StubServer.StartAsync();
        using var temp = new TempRoot();
        var store = new LocalSlateStore(temp.Path);
        await store.BootstrapAsync();
        // Written before any bootstrap, so the server's task-oars arrives over a record that
        // already holds a local change.
        var local = new SlateRecord("task-oars", SlateRecordKind.TaskCard, Acme, "Oars (local)", "open", "", new Dictionary<string, string> { ["source"] = "shell" });
        await store.WriteRecordAsync(local, "shell_write", "windows-test");
        // Signing in through the stub yields an id token that the stub recognises as a bearer on
        // its data routes.
        var bootstrap = new SlateBootstrapService(stub.Client((await stub.SignInAsync()).IdToken), store);

        var result = await bootstrap.BootstrapAsync();

        Assert.Equal(Acme, result.Workspace);
        Assert.Equal(["acme/main", "bravo/club"], result.AvailableWorkspaces.Select(w => $"{w.OrganizationSlug}/{w.WorkspaceSlug}"));
        Assert.Equal(12, result.RecordsWritten);
        Assert.Equal(["coaches", "feed-minutes", "feed-regatta", "general"], await Ids(store, SlateRecordKind.FeedItem, Acme));
        Assert.Equal(["note-dues"], await Ids(store, SlateRecordKind.Notification, Acme));
        Assert.Equal(["list-done", "list-todo"], await Ids(store, SlateRecordKind.TaskList, Acme));
        Assert.Equal(["task-oars", "task-trailer"], await Ids(store, SlateRecordKind.TaskCard, Acme));
        Assert.Equal(["client-msg-1", "msg-2", "msg-3"], await Ids(store, SlateRecordKind.ChatMessage, Acme));
        Assert.True(File.Exists(Path.Combine(temp.Path, "orgs", "acme", "workspaces", "main", "chat", "threads", "coaches", "messages", "msg-3.md")));
        // The stub gives each seeded or new task a revision, and the bootstrap stores it as the
        // revision a later edit must expect.
        Assert.Equal("1", (await store.ReadRecordAsync(SlateRecordKind.TaskCard, "task-trailer", Acme))!.FrontMatter!["expectedRevision"]);
        // The local task-oars is reported as a conflict rather than overwritten, as the next
        // assertion shows by its title.
        Assert.Equal("task-oars", Assert.Single(result.Conflicts).RecordId);
        Assert.Equal("Oars (local)", (await store.ReadRecordAsync(SlateRecordKind.TaskCard, "task-oars", Acme))!.Title);

        var bravo = result.AvailableWorkspaces[1];
        // Passing the ids of the second listed workspace makes the bootstrap fetch and write that
        // workspace instead of the active one.
        var switched = await bootstrap.BootstrapAsync(bravo.OrganizationId, bravo.WorkspaceId);
        Assert.Equal(bravo, switched.Workspace);
        Assert.Equal(["feed-simul", "general"], await Ids(store, SlateRecordKind.FeedItem, bravo));
        Assert.Equal(["task-boards"], await Ids(store, SlateRecordKind.TaskCard, bravo));
    }

    [Fact]
    public async Task SyncPostsPatchesConflictsAndFailsUnsupportedKinds()
    {
        await using var stub = await StubServer.StartAsync();
        using var temp = new TempRoot();
        var store = new LocalSlateStore(temp.Path);
        await store.BootstrapAsync();
        var api = stub.Client((await stub.SignInAsync()).IdToken);
        var bootstrap = new SlateBootstrapService(api, store);
        await bootstrap.BootstrapAsync();
        var sync = new SlateSyncEngine(api, store, Acme);
        var shell = new Dictionary<string, string> { ["source"] = "shell" };

        await store.WriteRecordAsync(new SlateRecord("local-card", SlateRecordKind.TaskCard, Acme, "Order cox box", "open", "Batteries", shell), "shell_write", "windows-test");
        await store.WriteRecordAsync(new SlateRecord("local-chat", SlateRecordKind.ChatMessage, Acme, "Message", "open", "See you at 7", new Dictionary<string, string> { ["threadId"] = "general" }), "shell_write", "windows-test");
        var feedOperation = await store.WriteRecordAsync(new SlateRecord("local-feed", SlateRecordKind.FeedItem, Acme, "Local note", "open", "", shell), "shell_write", "windows-test");
        var first = await sync.SyncPendingOperationsAsync();
        // The new card and the chat message count as applied, while the feed item, a kind with no
        // server write, counts as failed.
        Assert.Equal((2, 1, 0), (first.Applied, first.Failed, first.Conflicts.Count));
        var created = (await store.ReadRecordAsync(SlateRecordKind.TaskCard, "local-card", Acme))!.FrontMatter!;
        Assert.StartsWith("task-", created["serverId"]);
        Assert.Equal("1", created["revision"]);
        var feedStatus = (await store.LatestOperationsAsync()).Single(o => o.Id == feedOperation.Id);
        // The failure reason is kept in the operation's payload under statusMessage.
        Assert.Equal((SlateOperationStatus.Failed, "HTTP 501"), (feedStatus.Status, feedStatus.Payload!["statusMessage"]));
        var messages = await api.FetchAsync<SlateChatMessagesListResponse>("/api/v1/chat/threads/general/messages", new Dictionary<string, string> { ["organizationId"] = "org-acme", ["workspaceId"] = "ws-acme-main" });
        // The last message in the thread is the one just sent, with the local record id used as
        // its client message id.
        Assert.Equal(("See you at 7", "local-chat"), (messages.Items[^1].Body, messages.Items[^1].ClientMessageId));

        // Someone else moves the trailer card on the server before the local edit is synced.
        var remote = new SlateUpdateTaskRequest("org-acme", "ws-acme-main", "board-ops", null, new SlateTaskPatch("Book the big trailer", null, null, null, null));
        // This patch raises task-trailer's server revision from 1 to 2, while the local record
        // still expects 1.
        Assert.Equal(200, (await api.SendJsonAsync("/api/v1/tasks/task-trailer", HttpMethod.Patch, remote)).StatusCode);
        await EditAsync(store, SlateRecordKind.TaskCard, "local-card", "Order two cox boxes");
        await EditAsync(store, SlateRecordKind.TaskCard, "task-trailer", "Book trailer for Sunday");
        var trailerOperation = (await store.PendingOperationsAsync()).Single(o => o.RecordId == "task-trailer");
        // The local-card edit expects revision 1 and matches, so it is applied; the task-trailer
        // edit expects 1 against the server's 2 and comes back as a 409.
        var second = await sync.SyncPendingOperationsAsync();

        Assert.Equal((1, 0), (second.Applied, second.Failed));
        var conflict = Assert.Single(second.Conflicts);
        // A conflict leaves the server's copy as server.md inside the conflict folder, next to the
        // local record.
        Assert.True(File.Exists(Path.Combine(temp.Path, conflict.RelativePath, "server.md")));
        Assert.Equal(SlateOperationStatus.Conflicted, (await store.LatestOperationsAsync()).Single(o => o.Id == trailerOperation.Id).Status);
        var board = await api.FetchAsync<SlateTaskBoardResponse>("/api/v1/tasks/board", new Dictionary<string, string> { ["organizationId"] = "org-acme", ["workspaceId"] = "ws-acme-main" });
        var patched = board.Tasks.Single(t => t.Id == created["serverId"]);
        Assert.Equal(("Order two cox boxes", 2), (patched.Title, patched.Revision));
        Assert.Equal("2", (await store.ReadRecordAsync(SlateRecordKind.TaskCard, "local-card", Acme))!.FrontMatter!["expectedRevision"]);

        // The server's echo of the sent message lands on the same local record.
        await bootstrap.BootstrapAsync();
        // Exactly one record holds the sent body, so the server's echo of the message did not add
        // a second copy.
        Assert.Single(await store.ReadRecordsAsync(SlateRecordKind.ChatMessage, Acme), r => r.Body == "See you at 7");
    }
}
