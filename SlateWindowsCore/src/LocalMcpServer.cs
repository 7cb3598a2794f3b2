using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Slate.Windows.Core;

public sealed class LocalMcpServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly LocalMcpRouter router;
    private CancellationTokenSource? cts;

    public LocalMcpServer(LocalMcpRouter router, int port = 0)
    {
        this.router = router;
        this.Port = port == 0 ? Random.Shared.Next(49152, 65500) : port;
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public int Port { get; }

    public void Start()
    {
        // A fresh token source is created on each start, and the accept loop runs in the
        // background without being awaited, so the caller never sees errors thrown inside it.
        cts = new CancellationTokenSource();
        listener.Start();
        _ = Task.Run(() => ServeAsync(cts.Token));
    }

    public void Dispose()
    {
        // Cancelling first lets the loop condition fail, and stopping the listener also clears
        // IsListening for the loop.
        cts?.Cancel();
        if (listener.IsListening)
        {
            listener.Stop();
        }

        listener.Close();
        cts?.Dispose();
    }

    private async Task ServeAsync(CancellationToken cancellationToken)
    {
        // The loop ends when cancellation is requested, when the listener stops listening, or when
        // GetContextAsync throws HttpListenerException.
        while (!cancellationToken.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (HttpListenerException)
            {
                break;
            }

            // The handler is not awaited, so the next connection is accepted at once. Because the
            // token is passed to Task.Run, a handler whose token is already cancelled may never
            // start.
            _ = Task.Run(() => HandleAsync(context, cancellationToken), cancellationToken);
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
            var json = await reader.ReadToEndAsync(cancellationToken);
            // A body of literal JSON null becomes an empty tool name with no arguments, which then
            // passes through the router's token check like any other request.
            var request = JsonSerializer.Deserialize<LocalMcpToolRequest>(json, SlateJson.Options) ?? new LocalMcpToolRequest("", new Dictionary<string, string>());
            var response = await router.HandleAsync(request, cancellationToken);
            var outputJson = JsonSerializer.Serialize(response, SlateJson.Options);
            var bytes = Encoding.UTF8.GetBytes(outputJson);
            context.Response.ContentType = "application/json";
            // Any response that is not Ok, including auth failures, unknown tools and missing ids,
            // is sent as 400.
            context.Response.StatusCode = response.Ok ? 200 : 400;
            await context.Response.OutputStream.WriteAsync(bytes, cancellationToken);
        }
        catch
        {
            // Malformed JSON, store errors and cancellation all become a 500 status with no body.
            context.Response.StatusCode = 500;
        }
        finally
        {
            // Runs on every path, so the connection is always completed even after a failure.
            context.Response.Close();
        }
    }
}

/// <summary>
/// Maps tool names to store calls, scoping every read and write to the workspace given at
/// construction.
/// </summary>
public sealed class LocalMcpRouter
{
    private readonly LocalSlateStore store;
    private readonly SlateWorkspaceRef workspace;
    private readonly string requiredToken;

    public LocalMcpRouter(LocalSlateStore store, SlateWorkspaceRef workspace, string requiredToken)
    {
        this.store = store;
        this.workspace = workspace;
        this.requiredToken = requiredToken;
    }

    public async Task<LocalMcpToolResponse> HandleAsync(LocalMcpToolRequest request, CancellationToken cancellationToken = default)
    {
        // The token must equal requiredToken exactly. Only workspace_status is answered without
        // it.
        if (request.Tool != "workspace_status" && request.Arguments.GetValueOrDefault("token") != requiredToken)
        {
            return new LocalMcpToolResponse(false, "auth required (pass token=<session-secret> for local scope)");
        }

        // Tool names are matched exactly and case-sensitively. sync_now returns only a message and
        // does not touch the store.
        return request.Tool switch
        {
            "workspace_status" => new LocalMcpToolResponse(true, $"{workspace.OrganizationSlug}/{workspace.WorkspaceSlug}"),
            "list_records" => await ListRecordsAsync(request, cancellationToken),
            "write_record" => await WriteRecordAsync(request, cancellationToken),
            "pending_operations" => await PendingOperationsAsync(cancellationToken),
            "sync_now" => new LocalMcpToolResponse(true, "Sync request noted. Start sync from Slate Windows."),
            "get_record" => await GetRecordAsync(request, cancellationToken),
            "update_record" => await UpdateRecordAsync(request, cancellationToken),
            _ => new LocalMcpToolResponse(false, $"Unknown MCP tool: {request.Tool}")
        };
    }

    private async Task<LocalMcpToolResponse> ListRecordsAsync(LocalMcpToolRequest request, CancellationToken cancellationToken)
    {
        var kind = ParseKind(request.Arguments.GetValueOrDefault("kind"));
        var records = await store.ReadRecordsAsync(kind, workspace, cancellationToken);
        return new LocalMcpToolResponse(true, $"Found {records.Count} records.", records);
    }

    private async Task<LocalMcpToolResponse> PendingOperationsAsync(CancellationToken cancellationToken)
    {
        var operations = await store.PendingOperationsAsync(cancellationToken);
        return new LocalMcpToolResponse(true, $"{operations.Count} pending operations.", Operations: operations);
    }

    private async Task<LocalMcpToolResponse> WriteRecordAsync(LocalMcpToolRequest request, CancellationToken cancellationToken)
    {
        // A missing title becomes "Agent record" and a missing body becomes empty.
        var title = request.Arguments.GetValueOrDefault("title") ?? "Agent record";
        var body = request.Arguments.GetValueOrDefault("body") ?? "";
        var kind = ParseKind(request.Arguments.GetValueOrDefault("kind"));
        // A supplied id is used as given; otherwise an id is generated with the agent- prefix.
        var record = new SlateRecord(
            Id: request.Arguments.GetValueOrDefault("id") ?? $"agent-{LocalSlateStore.ShortId()}",
            Kind: kind,
            Workspace: workspace,
            Title: title,
            Status: "open",
            Body: body,
            FrontMatter: kind == SlateRecordKind.ChatMessage
                ? new Dictionary<string, string> { ["source"] = "local-mcp", ["threadId"] = request.Arguments.GetValueOrDefault("threadId") ?? "general" }
                : new Dictionary<string, string> { ["source"] = "local-mcp" });
        // The operation returned by the store is sent back together with the record it wrote.
        var operation = await store.WriteRecordAsync(record, "agent_write_record", "mcp-agent", cancellationToken);
        return new LocalMcpToolResponse(true, "Record written locally.", [record], [operation]);
    }

    private async Task<LocalMcpToolResponse> GetRecordAsync(LocalMcpToolRequest request, CancellationToken cancellationToken)
    {
        var id = request.Arguments.GetValueOrDefault("id");
        // Null, empty or whitespace ids are rejected before the store is called.
        if (string.IsNullOrWhiteSpace(id))
        {
            return new LocalMcpToolResponse(false, "id required");
        }

        // Leaving out kind looks the record up as a TaskCard.
        var kind = ParseKind(request.Arguments.GetValueOrDefault("kind"));
        var record = await store.ReadRecordAsync(kind, id, workspace, cancellationToken);
        return record != null
            ? new LocalMcpToolResponse(true, "Record found.", [record])
            : new LocalMcpToolResponse(false, "Not found");
    }

    private async Task<LocalMcpToolResponse> UpdateRecordAsync(LocalMcpToolRequest request, CancellationToken cancellationToken)
    {
        var id = request.Arguments.GetValueOrDefault("id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return new LocalMcpToolResponse(false, "id required for update");
        }

        var title = request.Arguments.GetValueOrDefault("title") ?? "Updated";
        var body = request.Arguments.GetValueOrDefault("body") ?? "";
        var kind = ParseKind(request.Arguments.GetValueOrDefault("kind"));
        // If no record exists, the update still writes a new one, starting from empty front
        // matter.
        var existing = await store.ReadRecordAsync(kind, id, workspace, cancellationToken);
        // Existing front matter is copied so its other keys survive. Title and body are not
        // merged: a missing title becomes "Updated", a missing body becomes empty, and the status
        // goes back to open.
        var frontMatter = existing?.FrontMatter != null
            ? new Dictionary<string, string>(existing.FrontMatter, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        frontMatter["source"] = "local-mcp-update";
        if (kind == SlateRecordKind.ChatMessage)
        {
            // The argument wins, then the stored threadId, then "general". For example, with no
            // argument and a stored threadId of t1, t1 is kept.
            frontMatter["threadId"] = request.Arguments.GetValueOrDefault("threadId") ?? frontMatter.GetValueOrDefault("threadId") ?? "general";
        }

        var record = new SlateRecord(
            Id: id,
            Kind: kind,
            Workspace: workspace,
            Title: title,
            Status: "open",
            Body: body,
            FrontMatter: frontMatter);
        var operation = await store.WriteRecordAsync(record, "agent_update_record", "mcp-agent", cancellationToken);
        return new LocalMcpToolResponse(true, "Record updated locally.", [record], [operation]);
    }

    /// <summary>
    /// Unknown or missing values fall back to TaskCard, and matching is case-sensitive, so
    /// "Feed-Item" becomes TaskCard.
    /// </summary>
    private static SlateRecordKind ParseKind(string? value) => value switch
    {
        "feed-item" => SlateRecordKind.FeedItem,
        "task-list" => SlateRecordKind.TaskList,
        "chat-message" => SlateRecordKind.ChatMessage,
        "notification" => SlateRecordKind.Notification,
        _ => SlateRecordKind.TaskCard
    };
}
