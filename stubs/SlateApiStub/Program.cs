// A small working replacement of the Slate HTTP API, plus plain stand-ins of the browser sign-in
// page and the Firebase custom-token sign-in, for running and testing the client here. State is
// held in memory, loaded at start from seed.json (or the path given with --seed); every answer is
// computed from that state.
using System.Text.Json.Nodes;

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
                var workspaces = Workspaces(state).Select(Summary).ToArray();
                return Results.Ok(new JsonObject
                {
                    ["organizations"] = state["organizations"]!.DeepClone(),
                    ["workspaces"] = new JsonArray(workspaces),
                    ["activeOrganization"] = state["organizations"]!.AsArray().FirstOrDefault(o => (string?)o!["id"] == (string?)state["activeOrganizationId"])?.DeepClone(),
                    ["activeWorkspace"] = Workspaces(state).FirstOrDefault(w => (string?)w["id"] == (string?)state["activeWorkspaceId"]) is { } active ? Summary(active) : null
                });
            }
        });

        return app;
    }

    private static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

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
