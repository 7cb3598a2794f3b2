/*
 * Checks a store that keeps records as Markdown files under an orgs/…/workspaces/… folder tree and
 * journals each local write as a pending operation. A server copy written over a record whose
 * operation is still pending is set aside in a conflict folder, and the local file stays as it
 * was. Once that operation is marked applied, the server copy replaces the file and becomes the
 * base snapshot. The other tests cover the front-matter format the store writes and how a card
 * refresh is split into removals, updates and additions.
 */
using Slate.Windows.Core;

namespace Slate.Windows.Core.Tests;

public sealed class LocalSlateStoreTests
{
    /// <summary>
    /// Shared by all three tests; its first two values show up as the "acme" and "main" segments of
    /// every path asserted below.
    /// </summary>
    private readonly SlateWorkspaceRef workspace = new("acme", "main", "org-1", "ws-1");

    /// <summary>
    /// Always id "card-1", status "open" and body "Body"; callers that need another id change it
    /// with a with-expression.
    /// </summary>
    private static SlateRecord Card(SlateWorkspaceRef workspace, string title, Dictionary<string, string> frontMatter) =>
        new("card-1", SlateRecordKind.TaskCard, workspace, title, "open", "Body", frontMatter);

    [Fact]
    public async Task LocalRecordsAreWrittenJournaledReadBackAndKeptAgainstServerCopies()
    {
        using var temp = new TempRoot();
        var root = temp.Path;
        var store = new LocalSlateStore(root);
        // Bootstrap lays out the .slate folder checked below, and a second call must return an
        // equal device rather than a new one.
        var device = await store.BootstrapAsync();
        foreach (var path in new[] { "device.json", "sync-state.json", "ops", "base", "conflicts" })
        {
            Assert.True(Path.Exists(Path.Combine(root, ".slate", path)), path);
        }
        Assert.Equal(device, await store.BootstrapAsync());

        // The returned operation is what later gets marked applied; its RelativePath uses forward
        // slashes even on Windows.
        var operation = await store.WriteRecordAsync(Card(workspace, "Local title", new() { ["source"] = "shell" }), "shell_write", device.Id);
        var chat = new SlateRecord("msg-1", SlateRecordKind.ChatMessage, workspace, "Message", "open", "Hello\nthere", new Dictionary<string, string> { ["threadId"] = "design" });
        await store.WriteRecordAsync(chat, "shell_write", device.Id);

        var cardPath = Path.Combine(root, "orgs", "acme", "workspaces", "main", "board", "cards", "card-1.md");
        Assert.True(File.Exists(cardPath));
        // Chat messages are filed by the threadId front-matter value, here under threads/design.
        Assert.True(File.Exists(Path.Combine(root, "orgs", "acme", "workspaces", "main", "chat", "threads", "design", "messages", "msg-1.md")));
        // Pending operations come back in write order, card first, then message.
        Assert.Equal(["card-1", "msg-1"], (await store.PendingOperationsAsync()).Select(o => o.RecordId));
        Assert.Equal("orgs/acme/workspaces/main/board/cards/card-1.md", operation.RelativePath);

        var card = Assert.Single(await store.ReadRecordsAsync(SlateRecordKind.TaskCard, workspace));
        // The store adds type "task-card" to the front matter beside the caller's own "source"
        // key.
        Assert.Equal(("Local title", "Body", "shell", "task-card"), (card.Title, card.Body, card.FrontMatter!["source"], card.FrontMatter["type"]));
        var message = Assert.Single(await store.ReadRecordsAsync(SlateRecordKind.ChatMessage, workspace));
        Assert.Equal(("Hello\nthere", "design"), (message.Body, message.FrontMatter!["threadId"]));
        Assert.Equal("Hello\nthere", (await store.ReadRecordAsync(SlateRecordKind.ChatMessage, "msg-1", workspace))!.Body);

        var localText = await File.ReadAllTextAsync(cardPath);
        var server = Card(workspace, "Server title", new() { ["serverId"] = "card-1" });
        // card-1's operation is still pending here, so a conflict must come back and the local
        // file must stay byte for byte the same.
        var conflict = await store.WriteServerRecordPreservingLocalAsync(server);
        Assert.NotNull(conflict);
        Assert.Equal(localText, await File.ReadAllTextAsync(cardPath));
        var conflictDirectory = Path.Combine(root, conflict.RelativePath);
        // Ordering the file names keeps the check independent of directory listing order.
        Assert.Equal(["base.md", "conflict.json", "local.md", "server.md"], Directory.GetFiles(conflictDirectory).Select(Path.GetFileName).Order());
        Assert.Equal(localText, await File.ReadAllTextAsync(Path.Combine(conflictDirectory, "local.md")));

        // With the operation applied, nothing local is pending, so the same server copy is written
        // straight through (null) and becomes the base snapshot.
        await store.AppendOperationStatusAsync(operation, SlateOperationStatus.Applied);
        Assert.DoesNotContain(await store.PendingOperationsAsync(), o => o.Id == operation.Id);
        Assert.Null(await store.WriteServerRecordPreservingLocalAsync(server));
        Assert.Equal("Server title", (await store.ReadRecordAsync(SlateRecordKind.TaskCard, "card-1", workspace))!.Title);
        Assert.Equal(await File.ReadAllTextAsync(cardPath), await store.ReadBaseSnapshotAsync(SlateRecordKind.TaskCard, "card-1"));

        // A local edit made while a server copy is written is kept on disk or set aside in a
        // conflict, never overwritten.
        for (var i = 0; i < 3; i++)
        {
            // A new id each round means earlier rounds and card-1's state cannot decide the
            // outcome.
            var edit = Card(workspace, "Edit", new()) with { Id = $"race-{i}" };
            // Not awaited yet, so the local write and the server write below can interleave.
            var localWrite = store.WriteRecordAsync(edit, "shell_edit", device.Id);
            var serverConflict = await store.WriteServerRecordPreservingLocalAsync(server with { Id = edit.Id });
            await localWrite;
            // With no conflict, the local write must still have ended up on disk, so the title
            // read back is "Edit", not "Server title".
            if (serverConflict is null)
            {
                Assert.Equal("Edit", (await store.ReadRecordAsync(SlateRecordKind.TaskCard, edit.Id, workspace))!.Title);
            }
        }
    }

    [Fact]
    public void MarkdownFrontMatterRoundTripsAndPlainTextIsAllBody()
    {
        // The empty value checks that a blank entry survives rendering and parsing.
        var frontMatter = new Dictionary<string, string> { ["id"] = "a", ["updatedAt"] = "2026-12-14T01:02:03.0000000+00:00", ["empty"] = "" };
        // The third body has a "---" line of its own, which must stay in the body and not end the
        // front matter.
        foreach (var body in new[] { "", "one line", "first\n\n---\nlast\n" })
        {
            var parsed = MarkdownDocument.Parse(new MarkdownDocument(frontMatter, body).Render());
            Assert.Equal(frontMatter, parsed.FrontMatter);
            Assert.Equal(body, parsed.Body);
        }

        // CRLF line endings must still be read as front matter.
        var windowsText = MarkdownDocument.Parse("---\r\nid: b\r\n---\r\nbody");
        Assert.Equal("b", windowsText.FrontMatter["id"]);
        // Text without an opening delimiter and front matter that is never closed are both
        // returned whole as body.
        foreach (var plain in new[] { "just text: with colon", "---\nid: unclosed" })
        {
            var parsed = MarkdownDocument.Parse(plain);
            Assert.Empty(parsed.FrontMatter);
            Assert.Equal(plain, parsed.Body);
        }
    }

    [Fact]
    public void RefreshPlanSplitsRemovesUpdatesAndAdds()
    {
        var records = new[] { "b", "c" }.Select(id => Card(workspace, id, new()) with { Id = id }).ToList();
        // Old ids a,b against records b,c: a is removed, b updated, c added.
        var diff = SurfaceCardRefreshPlan.Compute(["a", "b"], records);
        Assert.Equal(["a"], diff.Removes);
        Assert.Equal(["b"], diff.Updates);
        Assert.Equal(["c"], diff.Adds);
        // A null previous list stands for a first refresh, so both records are adds.
        var first = SurfaceCardRefreshPlan.Compute(null, records);
        Assert.Equal((0, 0, 2), (first.Removes.Count, first.Updates.Count, first.Adds.Count));
    }
}
