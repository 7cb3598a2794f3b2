/*
 * Checks single rules of the core without a server: how SlateApiClient builds a request and
 * reports an error status, how LocalSlateStore.SafeSegment turns names into folder names, how
 * SlateApiNormalizer chooses a workspace and reads the feed, and how sync treats an operation
 * whose file is gone. A RecordingTransport stands in for HTTP, keeping the request it was sent and
 * answering with a fixed response.
 */
using Slate.Windows.Core;

namespace Slate.Windows.Core.Tests;

public sealed class CoreRulesTests
{
    private static readonly SlateWorkspaceRef Workspace = new("acme", "main", "org-acme", "ws-acme-main");

    [Fact]
    public async Task ApiClientDropsBlankQueryValuesSortsKeysAndThrowsOnErrorStatus()
    {
        // Every request gets this 403, so the call must throw, and the kept request shows what the
        // client built before it did.
        var transport = new RecordingTransport(new SlateHttpResponse(403, "{\"error\":\"forbidden\"}", new Dictionary<string, string>()));
        var client = new SlateApiClient(new Uri("http://127.0.0.1:9/base/"), _ => Task.FromResult<string?>("id-token"), transport);

        var error = await Assert.ThrowsAsync<SlateApiException>(() => client.FetchAsync<SlateMeResponse>("/api/v1/me", new Dictionary<string, string> { ["b"] = "2 3", ["a"] = "1", ["c"] = " " }));

        Assert.Equal((403, "{\"error\":\"forbidden\"}"), (error.StatusCode, error.Message));
        // Keys come out sorted as a then b, the blank c is dropped, "2 3" becomes 2%203, and the
        // path is joined below /base/.
        Assert.Equal("http://127.0.0.1:9/base/api/v1/me?a=1&b=2%203", transport.Request!.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer id-token", transport.Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public void SafeSegmentKeepsInputsThatCleanAlikeApart()
    {
        Assert.Equal("team-a", LocalSlateStore.SafeSegment("team-a"));
        // A name that needs cleaning gets a suffix after its cleaned form, so "Team A" and "team
        // a" do not share a folder.
        Assert.StartsWith("team-a-", LocalSlateStore.SafeSegment("Team A"));
        Assert.NotEqual(LocalSlateStore.SafeSegment("Team A"), LocalSlateStore.SafeSegment("team a"));
        // Input that cleans down to nothing becomes untitled.
        Assert.Equal(["untitled", "untitled"], new[] { " ", "!!!" }.Select(LocalSlateStore.SafeSegment));
    }

    [Fact]
    public void NormalizerPrefersRequestedThenActiveWorkspaceAndFlattenedFeed()
    {
        var normalizer = new SlateApiNormalizer();
        var me = new SlateMeResponse
        {
            Organizations = [new("org-1", "acme", "Acme"), new("org-2", null, "Bravo Club!")],
            Workspaces = [new("ws-1", "main", "Main", "org-1"), new("ws-2", null, "Club Room", "org-2")],
            ActiveWorkspace = new("ws-1", "main", "Main", "org-1")
        };
        // A requested workspace wins over the active one, and missing slugs come from the names:
        // "Bravo Club!" gives bravo-club and "Club Room" gives club-room.
        Assert.Equal(new SlateWorkspaceRef("bravo-club", "club-room", "org-2", "ws-2"), normalizer.Workspace(me, "org-2", "ws-2"));
        Assert.Equal(new SlateWorkspaceRef("acme", "main", "org-1", "ws-1"), normalizer.Workspace(me));
        // With no organizations or workspaces at all, the normalizer falls back to a demo
        // workspace.
        Assert.Equal(new SlateWorkspaceRef("demo", "main", "demo", "main"), normalizer.Workspace(new SlateMeResponse()));

        var items = new SlateHomeFeedResponse { Items = [new() { Id = "item" }] };
        Assert.Equal("item", Assert.Single(normalizer.FeedRecords(items, Workspace)).Id);
        var flattened = items with { FlattenedItems = [new() { Id = "flat", Subtitle = "Sub", Kind = " " }] };
        var record = Assert.Single(normalizer.FeedRecords(flattened, Workspace));
        // Flattened items replace the plain items when present; the title falls back to the id,
        // the subtitle becomes the body, and a blank kind is left out of the front matter.
        Assert.Equal(("flat", "flat", "Sub", false), (record.Id, record.Title, record.Body, record.FrontMatter!.ContainsKey("kind")));
    }

    [Fact]
    public async Task SyncMarksAnOperationWhoseRecordIsGoneAsFailed()
    {
        using var temp = new TempRoot();
        var store = new LocalSlateStore(temp.Path);
        var operation = await store.WriteRecordAsync(new SlateRecord("card", SlateRecordKind.TaskCard, Workspace, "Card", "open", "", null), "shell_write", "windows-test");
        // Deleting the record file leaves its pending operation pointing at nothing.
        File.Delete(Path.Combine(temp.Path, operation.RelativePath));
        var transport = new RecordingTransport(new SlateHttpResponse(201, "{}", new Dictionary<string, string>()));

        var result = await new SlateSyncEngine(new SlateApiClient(new Uri("http://127.0.0.1:9/"), _ => Task.FromResult<string?>("id-token"), transport), store, Workspace).SyncPendingOperationsAsync();

        Assert.Equal((0, 1), (result.Applied, result.Failed));
        // The sync fails the operation before sending anything.
        Assert.Null(transport.Request);
        var latest = Assert.Single(await store.LatestOperationsAsync());
        Assert.Equal((SlateOperationStatus.Failed, "Task record is missing."), (latest.Status, latest.Payload!["statusMessage"]));
    }
}
