// A small working replacement of the Slate HTTP API, plus plain stand-ins of the browser sign-in
// page and the Firebase custom-token sign-in, for running and testing the client here. State is
// held in memory, loaded at start from seed.json (or the path given with --seed); every answer is
// computed from that state.
using System.Text.Json.Nodes;

// Serves a chain of one-time values: the sign-in page adds a fresh code to codes, the exchange
// removes that code and adds a custom token, and the custom-token sign-in removes that token and
// adds an id token. Each value works once, and the id token is the bearer that the /api/v1 group
// filter checks on every data call; the exchange route is mapped on the app, outside that group,
// so it needs none. One lock, gate, guards the sets and the state, and each answer is a deep clone
// so callers never hold live state.
await SlateApiStubApp.Create(args).RunAsync();

public static class SlateApiStubApp
{
    /// <summary>
    /// Builds the app; the caller starts it (tests pass --urls http://127.0.0.1:0 for a free port).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var state = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        var app = builder.Build();
        var gate = new object();
        var codes = new HashSet<string>();
        var customTokens = new HashSet<string>();
        var idTokens = new HashSet<string>();
        var user = state["user"]!;

        app.MapGet("/desktop/sign-in", (string redirect_uri) =>
        {
            var code = NewId("code");
            lock (gate) codes.Add(code);
            return Results.Redirect($"{redirect_uri}?code={Uri.EscapeDataString(code)}");
        });

        app.MapPost("/api/v1/auth/desktop/exchange", (JsonObject body) =>
        {
            lock (gate)
            {
                if (!codes.Remove((string?)body["code"] ?? ""))
                {
                    return Results.Json(new { error = "invalid_code" }, statusCode: 401);
                }

                var customToken = NewId("custom");
                customTokens.Add(customToken);
                return Results.Ok(new JsonObject { ["customToken"] = customToken, ["firebase"] = state["firebase"]!.DeepClone() });
            }
        });

        app.MapPost("/v1/accounts:signInWithCustomToken", (string? key, JsonObject body) =>
        {
            lock (gate)
            {
                if (key != (string?)state["firebase"]!["apiKey"] || !customTokens.Remove((string?)body["token"] ?? ""))
                {
                    return Results.BadRequest(new { error = new { message = "INVALID_CUSTOM_TOKEN" } });
                }

                // The id token here is a plain random string, where Firebase issues a signed JWT,
                // and this stub never drops it from idTokens, so it keeps working past the 3600
                // seconds it reports.
                var idToken = NewId("id");
                idTokens.Add(idToken);
                return Results.Ok(new { idToken, refreshToken = NewId("refresh"), expiresIn = "3600", localId = (string?)user["id"], email = (string?)user["email"] });
            }
        });

        // Every data call needs a bearer token that this stand-in issued.
        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            bool known;
            lock (gate) known = header.StartsWith("Bearer ", StringComparison.Ordinal) && idTokens.Contains(header["Bearer ".Length..]);
            return known ? await next(context) : Results.Json(new { error = "unauthorized" }, statusCode: 401);
        });

        api.MapGet("/me", () =>
        {
            lock (gate)
            {
                var me = Navigation(state);
                me["activeOrganization"] = state["organizations"]!.AsArray().FirstOrDefault(o => (string?)o!["id"] == (string?)state["activeOrganizationId"])?.DeepClone();
                me["activeWorkspace"] = Workspaces(state).FirstOrDefault(w => (string?)w["id"] == (string?)state["activeWorkspaceId"]) is { } active ? Summary(active) : null;
                return Results.Ok(me);
            }
        });

        api.MapGet("/navigation", () =>
        {
            lock (gate) return Results.Ok(Navigation(state));
        });

        api.MapGet("/home/feed", (string? organizationId, string? workspaceId) => InWorkspace(organizationId, workspaceId, workspace =>
            Results.Ok(new JsonObject { ["items"] = workspace["feed"]!.DeepClone(), ["flattenedItems"] = new JsonArray() })));

        api.MapGet("/notifications", (string? organizationId, string? workspaceId) => InWorkspace(organizationId, workspaceId, workspace =>
            Results.Ok(new JsonObject { ["items"] = workspace["notifications"]!.DeepClone() })));

        api.MapGet("/tasks/board", (string? organizationId, string? workspaceId) => InWorkspace(organizationId, workspaceId, workspace => Results.Ok(new JsonObject
        {
            ["board"] = workspace["boards"]![0]?.DeepClone(),
            ["boards"] = workspace["boards"]!.DeepClone(),
            ["lists"] = workspace["lists"]!.DeepClone(),
            ["tasks"] = workspace["tasks"]!.DeepClone()
        })));

        api.MapGet("/chat/threads", (string? organizationId, string? workspaceId) => InWorkspace(organizationId, workspaceId, workspace =>
            Results.Ok(new JsonObject { ["items"] = new JsonArray(workspace["threads"]!.AsArray().Select(thread => (JsonNode)new JsonObject
            {
                ["id"] = thread!["id"]!.DeepClone(),
                ["title"] = thread["title"]?.DeepClone(),
                ["kind"] = thread["kind"]?.DeepClone(),
                ["status"] = thread["status"]?.DeepClone()
            }).ToArray()) })));

        api.MapGet("/chat/threads/{threadId}/messages", (string threadId, string? organizationId, string? workspaceId, int? limit) => InThread(organizationId, workspaceId, threadId, thread =>
        {
            var messages = thread["messages"]!.AsArray().Select(message => Message(threadId, message!)).ToList();
            return Results.Ok(new JsonObject { ["items"] = new JsonArray(messages.TakeLast(limit ?? messages.Count).ToArray()) });
        }));

        api.MapPost("/tasks", (JsonObject body) => InWorkspace((string?)body["organizationId"], (string?)body["workspaceId"], workspace =>
        {
            var title = (string?)body["title"];
            if (string.IsNullOrWhiteSpace(title))
            {
                return Results.BadRequest(new { error = "title_required" });
            }

            var boards = workspace["boards"]!.AsArray();
            var board = (string?)body["boardId"] is { } boardId ? boards.FirstOrDefault(b => (string?)b!["id"] == boardId) : boards.FirstOrDefault();
            if (board is null)
            {
                return Results.NotFound(new { error = "board_not_found" });
            }

            var task = new JsonObject
            {
                ["id"] = NewId("task"),
                ["title"] = title,
                ["description"] = body["description"]?.DeepClone(),
                ["status"] = "open",
                ["boardId"] = board["id"]!.DeepClone(),
                ["listId"] = body["listId"]?.DeepClone(),
                ["stage"] = body["stage"]?.DeepClone(),
                ["revision"] = 1
            };
            workspace["tasks"]!.AsArray().Add(task);
            return Results.Json(task.DeepClone(), statusCode: 201);
        }));

        api.MapPatch("/tasks/{taskId}", (string taskId, JsonObject body) => InWorkspace((string?)body["organizationId"], (string?)body["workspaceId"], workspace =>
        {
            if (workspace["tasks"]!.AsArray().FirstOrDefault(t => (string?)t!["id"] == taskId) is not JsonObject task)
            {
                return Results.NotFound(new { error = "task_not_found" });
            }

            var revision = (int)task["revision"]!;
            if ((int?)body["expectedRevision"] is { } expected && expected != revision)
            {
                return Results.Json(task.DeepClone(), statusCode: 409);
            }

            foreach (var (field, value) in body["patch"]?.AsObject() ?? new JsonObject())
            {
                if (value is not null)
                {
                    task[field] = value.DeepClone();
                }
            }

            task["revision"] = revision + 1;
            return Results.Ok(task.DeepClone());
        }));

        api.MapPost("/chat/threads/{threadId}/messages", (string threadId, JsonObject body) => InThread((string?)body["organizationId"], (string?)body["workspaceId"], threadId, thread =>
        {
            var messages = thread["messages"]!.AsArray();
            var clientMessageId = (string?)body["clientMessageId"];
            // A retried send with the same client message id gets the message it already made.
            if (clientMessageId is not null && messages.FirstOrDefault(m => (string?)m!["clientMessageId"] == clientMessageId) is { } existing)
            {
                return Results.Ok(Message(threadId, existing));
            }

            var message = new JsonObject { ["id"] = NewId("msg"), ["threadId"] = threadId, ["clientMessageId"] = clientMessageId, ["body"] = body["body"]?.DeepClone(), ["status"] = "sent" };
            messages.Add(message);
            return Results.Json(message.DeepClone(), statusCode: 201);
        }));

        // A workspace is found only inside the organization the request names.
        IResult InWorkspace(string? organizationId, string? workspaceId, Func<JsonObject, IResult> handle)
        {
            lock (gate)
            {
                var workspace = Workspaces(state).FirstOrDefault(w => (string?)w["id"] == workspaceId && (string?)w["organizationId"] == organizationId);
                return workspace is null ? Results.NotFound(new { error = "workspace_not_found" }) : handle(workspace);
            }
        }

        IResult InThread(string? organizationId, string? workspaceId, string threadId, Func<JsonObject, IResult> handle) =>
            InWorkspace(organizationId, workspaceId, workspace =>
                workspace["threads"]!.AsArray().FirstOrDefault(t => (string?)t!["id"] == threadId) is JsonObject thread
                    ? handle(thread)
                    : Results.NotFound(new { error = "thread_not_found" }));

        return app;
    }

    private static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    private static JsonNode Message(string threadId, JsonNode message)
    {
        var copy = message.DeepClone().AsObject();
        copy["threadId"] = threadId;
        return copy;
    }

    /// <summary>
    /// The user's organizations and workspaces.
    /// </summary>
    private static JsonObject Navigation(JsonObject state) => new()
    {
        ["organizations"] = state["organizations"]!.DeepClone(),
        ["workspaces"] = new JsonArray(Workspaces(state).Select(Summary).ToArray())
    };

    private static IEnumerable<JsonObject> Workspaces(JsonObject state) => state["workspaces"]!.AsArray().Select(w => w!.AsObject());

    /// <summary>
    /// A workspace as the API lists it, without its data.
    /// </summary>
    private static JsonNode? Summary(JsonObject workspace) => new JsonObject
    {
        ["id"] = workspace["id"]?.DeepClone(),
        ["slug"] = workspace["slug"]?.DeepClone(),
        ["name"] = workspace["name"]?.DeepClone(),
        ["organizationId"] = workspace["organizationId"]?.DeepClone()
    };
}
