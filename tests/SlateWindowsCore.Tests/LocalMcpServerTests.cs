/*
 * Starts the local MCP server over a LocalSlateStore and calls its tools as JSON posts of a tool
 * name and string arguments to the loopback port. Only workspace_status answers without the
 * session token; the test checks writing, listing, pending operations, an update that keeps front
 * matter, the rejection of bad calls, and a restart for another workspace on the same port.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Slate.Windows.Core;

namespace Slate.Windows.Core.Tests;

public sealed class LocalMcpServerTests
{

    [Fact]
    public async Task AgentModeServesToolsOnLoopbackBehindTheSessionToken()
    {
        using var temp = new TempRoot();
        var root = temp.Path;
        var store = new LocalSlateStore(root);
        await store.BootstrapAsync();
        var token = Guid.NewGuid().ToString("N");
        // Started as MainWindow.OnToggleAgentMode does.
        var server = new LocalMcpServer(new LocalMcpRouter(store, new SlateWorkspaceRef("acme", "main", "org-1", "ws-1"), token));
        // The port is read from server.Port after Start, and the Call helper keeps reading it from
        // this first server.
        server.Start();
        using var http = new HttpClient();

        async Task<(HttpStatusCode Status, JsonElement Body)> Call(string tool, Dictionary<string, string> arguments)
        {
            using var response = await http.PostAsJsonAsync($"http://127.0.0.1:{server.Port}/", new { tool, arguments });
            return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
        }

        var status = await Call("workspace_status", new());
        Assert.Equal((HttpStatusCode.OK, "acme/main"), (status.Status, status.Body.GetProperty("message").GetString()));
        // Without the token the router answers 400 with a message starting auth required.
        var refused = await Call("list_records", new());
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.StartsWith("auth required", refused.Body.GetProperty("message").GetString());

        var written = await Call("write_record", new() { ["token"] = token, ["id"] = "agent-1", ["title"] = "From agent", ["body"] = "Draft" });
        Assert.Equal(HttpStatusCode.OK, written.Status);
        // A record written by an agent lands as a task card under the workspace's board folder.
        Assert.True(File.Exists(Path.Combine(root, "orgs", "acme", "workspaces", "main", "board", "cards", "agent-1.md")));
        var listed = await Call("list_records", new() { ["token"] = token });
        Assert.Equal("From agent", listed.Body.GetProperty("records")[0].GetProperty("title").GetString());
        var pending = await Call("pending_operations", new() { ["token"] = token });
        // The write is also queued as a pending operation for the sync engine.
        Assert.Equal("agent-1", pending.Body.GetProperty("operations")[0].GetProperty("recordId").GetString());

        var synced = new SlateRecord("card-9", SlateRecordKind.TaskCard, new("acme", "main", "org-1", "ws-1"), "Synced", "open", "", new Dictionary<string, string> { ["serverId"] = "task-9" });
        await store.WriteRecordAsync(synced, "shell_write", "test");
        var updated = await Call("update_record", new() { ["token"] = token, ["id"] = "card-9", ["title"] = "Edited", ["body"] = "Final" });
        Assert.Equal(HttpStatusCode.OK, updated.Status);
        var fetched = (await Call("get_record", new() { ["token"] = token, ["id"] = "card-9" })).Body.GetProperty("records")[0];
        Assert.Equal(("Edited", "Final"), (fetched.GetProperty("title").GetString(), fetched.GetProperty("body").GetString()));
        // The update changed title and body but kept the stored serverId.
        Assert.Equal("task-9", fetched.GetProperty("frontMatter").GetProperty("serverId").GetString());

        // A missing id and an unknown tool both give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("get_record", new() { ["token"] = token })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("delete_everything", new() { ["token"] = token })).Status);

        // A workspace switch restarts it on the same port with the same token, as MainWindow does.
        server.Dispose();
        // Reusing the old port lets Call, which still reads the disposed server's Port, reach the
        // restarted one.
        using var restarted = new LocalMcpServer(new LocalMcpRouter(store, new SlateWorkspaceRef("bravo", "club", "org-2", "ws-2"), token), server.Port);
        restarted.Start();
        Assert.Equal("bravo/club", (await Call("workspace_status", new())).Body.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.OK, (await Call("list_records", new() { ["token"] = token })).Status);
    }
}
