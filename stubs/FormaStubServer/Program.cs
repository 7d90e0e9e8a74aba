// Stand-in for the remote servers the code calls: the site-design API gateway (elements, proposals,
// sites, integrate, upload storage, sign-in), the web app hosts (add-in version check, terrain
// textures), the user-profile host and the error-reporting host. One HTTPS server answers for all of
// their names (stubs/setup.sh maps them to 127.0.0.1); it loads a seed folder and keeps in memory
// what clients write.
// Usage: FormaStubServer --seed <folder> [--urls https://127.0.0.1:443] [--certs /etc/formastub]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FormaStubServer;
using Microsoft.AspNetCore.Mvc;

const int TokenLifetime = 3600;
string[] webHosts = ["app.autodeskforma.eu", "app.autodeskforma.com", "forma.aus.autodesk.com"];

var builder = WebApplication.CreateBuilder(args);
var s = new Store(builder.Configuration["seed"] ?? throw new ArgumentException("--seed <folder> is required"));
string certs = builder.Configuration["certs"] ?? "/etc/formastub";
if (builder.Configuration["urls"] == null)
    builder.WebHost.UseUrls("https://127.0.0.1:443");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h =>
    h.ServerCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.crt"), Path.Combine(certs, "server.key"))));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var api = app.MapGroup("/").RequireHost("developer.api.autodesk.com");
var web = app.MapGroup("/").RequireHost(webHosts);
var profile = app.MapGroup("/").RequireHost("api.userprofile.autodesk.com");
var sentry = app.MapGroup("/").RequireHost("sentry.example");

// ---- Sign-in: authorization code with PKCE (S256), refresh, user info, logout ----

api.MapGet("/authentication/v2/authorize", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    string? clientId = q["client_id"], redirectUri = q["redirect_uri"], state = q["state"], hint = q["login_hint"];
    if (string.IsNullOrEmpty(clientId) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
        return Err(400, "client_id and an absolute redirect_uri are required.");
    string Back(string query) => redirectUri + (redirectUri!.Contains('?') ? "&" : "?") + query + (state != null ? "&state=" + E(state) : "");
    if (q["response_type"] != "code")
        return Results.Redirect(Back("error=unsupported_response_type"));
    if (string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256")
        return Results.Redirect(Back("error=invalid_request"));
    lock (s)
    {
        // There is no login page: login_hint (a user's sub or email) picks the user, else the seed's first user signs in.
        var user = s.Users.FirstOrDefault(u => hint == null || (string?)u!["sub"] == hint || (string?)u!["email"] == hint);
        if (user == null)
            return Results.Redirect(Back("error=access_denied"));
        string code = Store.NewSecret();
        s.Codes[code] = new Grant((string)user["sub"]!, clientId, redirectUri!, q["code_challenge"]!, DateTime.UtcNow.AddMinutes(5));
        return Results.Redirect(Back("code=" + E(code)));
    }
});

api.MapPost("/authentication/v2/token", async (HttpContext ctx) =>
{
    if (!ctx.Request.HasFormContentType)
        return Err(400, "Expected a form body.");
    var f = await ctx.Request.ReadFormAsync();
    string? clientId = f["client_id"];
    lock (s)
    {
        string user;
        switch ((string?)f["grant_type"])
        {
            case "authorization_code":
                // A code is used once, by the client and redirect URI it was issued to, with the verifier of its challenge.
                if (!s.Codes.Remove(f["code"].ToString(), out var g) || g.Expires < DateTime.UtcNow || g.ClientId != clientId
                    || g.RedirectUri != f["redirect_uri"] || Challenge(f["code_verifier"].ToString()) != g.Challenge)
                    return OAuthErr("invalid_grant");
                user = g.User;
                break;
            case "refresh_token":
                // A refresh token is used once; the answer carries the next one.
                if (!s.Refreshes.Remove(f["refresh_token"].ToString(), out var r) || r.ClientId != clientId)
                    return OAuthErr("invalid_grant");
                user = r.User;
                break;
            default:
                return OAuthErr("unsupported_grant_type");
        }
        string access = Store.NewSecret(), refresh = Store.NewSecret();
        s.Tokens[access] = new Session(user, DateTime.UtcNow.AddSeconds(TokenLifetime));
        s.Refreshes[refresh] = new Refresh(user, clientId!);
        return Results.Json(new JsonObject { ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = TokenLifetime, ["refresh_token"] = refresh });
    }
});

api.MapGet("/authentication/v2/logout", (string? post_logout_redirect_uri) =>
    post_logout_redirect_uri != null ? Results.Redirect(post_logout_redirect_uri) : Results.Text("Signed out.", "text/plain"));

profile.MapGet("/userinfo", (HttpContext ctx) =>
{
    lock (s)
        return UserOf(ctx) is { } user ? Results.Json(s.User(user)!.DeepClone()) : Err(401, "The bearer token is missing, unknown or expired.");
});

// ---- Proposals ----

api.MapGet("/forma/proposal/v1alpha/proposals", (HttpContext ctx, string? authcontext, int? limit, string? cursorState) =>
{
    lock (s)
    {
        if (Check(ctx, authcontext, out _) is { } err)
            return err;
        int n = limit ?? 100;
        if (n < 1 || n > 100)
            return Err(400, "limit must be between 1 and 100.");
        // Latest revisions ordered by id; the cursor is the last id of the previous page.
        var rest = s.Latest.Values.Select(u => u.Split(':')).Where(p => p[2] == "proposal" && p[3] == authcontext)
            .Where(p => cursorState == null || string.CompareOrdinal(p[4], cursorState) > 0)
            .OrderBy(p => p[4], StringComparer.Ordinal).ToList();
        var page = rest.Take(n).Select(p => s.Elements[string.Join(":", p)]).ToList();
        var pagination = new JsonObject { ["limit"] = n };
        if (rest.Count > n)
            pagination["nextUrl"] = $"https://{ctx.Request.Host}{ctx.Request.Path}?authcontext={E(authcontext!)}&limit={n}&cursorState={E(rest[n - 1][4])}";
        var results = page.Select(e => (JsonNode?)new JsonObject
        {
            ["urn"] = (string?)e["urn"],
            ["metadata"] = e["metadata"]?.DeepClone(),
            ["properties"] = new JsonObject { ["category"] = "proposal", ["name"] = e["properties"]?["name"]?.DeepClone() },
            ["children"] = e["children"]?.DeepClone() ?? new JsonArray(),
        });
        return Results.Json(new JsonObject { ["results"] = new JsonArray(results.ToArray()), ["pagination"] = pagination });
    }
});

api.MapPut("/forma/proposal/v1alpha/proposals/{proposalId}/revisions/{revision}",
    (HttpContext ctx, string proposalId, string revision, string? authcontext, [FromBody] JsonObject body) =>
{
    lock (s)
    {
        if (Check(ctx, authcontext, out string user) is { } err)
            return err;
        if (!s.Latest.TryGetValue($"urn:adsk-forma-elements:proposal:{authcontext}:{proposalId}", out var latest))
            return Err(404, $"Proposal {proposalId} not found.");
        if (latest.Split(':')[5] != revision)
            return Err(412, $"Revision {revision} of proposal {proposalId} is not its latest revision.");
        JsonObject? terrain = ChildRef(body["terrain"]), baseRef = ChildRef(body["base"]);
        var children = (body["children"] as JsonArray)?.Select(ChildRef).ToList();
        if (terrain == null || baseRef == null || children == null || children.Contains(null))
            return Err(400, "terrain, base and children, each with urn and key, are required.");
        List<JsonObject> refs = [terrain, baseRef, .. children!.Select(c => c!)];
        if (refs.FirstOrDefault(c => !s.Elements.ContainsKey((string)c["urn"]!)) is { } missing)
            return Err(400, $"Element {missing["urn"]} not found.");
        if (refs.Select(c => (string)c["key"]!).Distinct().Count() != refs.Count)
            return Err(400, "Child keys must be unique.");
        if (((string)terrain["urn"]!).Split(':')[2] != "terrain" || ((string)baseRef["urn"]!).Split(':')[2] != "group")
            return Err(412, "terrain must come from the terrain system and base from the group system.");
        var element = new JsonObject
        {
            ["metadata"] = new JsonObject { ["predecessor"] = latest, ["createdAt"] = Now(), ["createdBy"] = user },
            ["properties"] = new JsonObject { ["category"] = "proposal", ["name"] = (string?)body["name"] ?? (string?)s.Elements[latest]["properties"]?["name"] },
            ["children"] = new JsonArray(refs.ToArray<JsonNode?>()),
        };
        return Results.Json(new JsonObject { ["urn"] = s.AddRevision("proposal", authcontext!, proposalId, element) });
    }
});

// ---- Elements and blobs ----

api.MapGet("/forma/element-service/v1alpha/elements/{urn}", (HttpContext ctx, string urn, string? authcontext, bool? recursive) =>
{
    lock (s)
    {
        if (Check(ctx, authcontext, out _) is { } err)
            return err;
        if (Store.Parse(urn)?[3] != authcontext || !s.Elements.ContainsKey(urn))
            return Err(404, $"Element {urn} not found.");
        var found = new JsonObject();
        var queue = new Queue<string>([urn]);
        while (queue.TryDequeue(out var u))
        {
            if (found.ContainsKey(u) || !s.Elements.TryGetValue(u, out var e))
                continue;
            found[u] = e.DeepClone();
            if (recursive == true)
                foreach (var c in e["children"]?.AsArray() ?? [])
                    queue.Enqueue((string)c!["urn"]!);
        }
        return Results.Json(new JsonObject { ["elements"] = found });
    }
});

api.MapPost("/forma/element-service/v1alpha/elements-batch", (HttpContext ctx, string? authcontext, [FromBody] JsonObject body) =>
{
    lock (s)
    {
        if (Check(ctx, authcontext, out _) is { } err)
            return err;
        var urns = (body["urns"] as JsonArray)?.Select(Str).ToList();
        if (urns == null || urns.Contains(null))
            return Err(400, "urns must be a list of strings.");
        JsonObject results = new(), errors = new();
        foreach (var urn in urns.Distinct())
        {
            if (Store.Parse(urn)?[3] == authcontext && s.Elements.TryGetValue(urn!, out var e))
                results[urn!] = e.DeepClone();
            else
                errors[urn!] = new JsonObject { ["code"] = "not_found", ["message"] = $"Element {urn} not found." };
        }
        return Results.Json(new JsonObject { ["results"] = results, ["errors"] = errors });
    }
});

api.MapPost("/forma/element-service/v1alpha/blobs-batch", (HttpContext ctx, string? authcontext, [FromBody] JsonObject body) =>
{
    lock (s)
    {
        if (Check(ctx, authcontext, out _) is { } err)
            return err;
        var items = (body["items"] as JsonArray)?.Select(Str).ToList();
        if (items == null || items.Contains(null))
            return Err(400, "items must be a list of blob ids.");
        // multipart/form-data: one part per found blob named "0", "1", ..., then metadata.json mapping blob ids to part names.
        string boundary = Store.NewId();
        var ms = new MemoryStream();
        void Write(string text) => ms.Write(Encoding.UTF8.GetBytes(text));
        JsonObject results = new(), errors = new();
        foreach (var id in items.Distinct())
        {
            if (!s.Blobs.TryGetValue(id!, out var bytes))
            {
                errors[id!] = new JsonObject { ["code"] = "not_found", ["message"] = $"Blob {id} not found." };
                continue;
            }
            string name = results.Count.ToString();
            results[id!] = new JsonObject { ["responseFieldName"] = name };
            Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"; filename=\"blob\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            ms.Write(bytes);
            Write("\r\n");
        }
        Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"metadata.json\"; filename=\"metadata.json\"\r\nContent-Type: application/json\r\n\r\n");
        Write(new JsonObject { ["results"] = results, ["errors"] = errors }.ToJsonString());
        Write($"\r\n--{boundary}--\r\n");
        return Results.Bytes(ms.ToArray(), $"multipart/form-data; boundary={boundary}");
    }
});

api.MapGet("/forma/element-service/v1alpha/blobs/{blobId}", (HttpContext ctx, string blobId, string? authcontext) =>
{
    lock (s)
    {
        if (Check(ctx, authcontext, out _) is { } err)
            return err;
        return s.Blobs.TryGetValue(blobId, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Err(404, $"Blob {blobId} not found.");
    }
});

// ---- Site and project (the site id is the project id) ----

api.MapGet("/forma/site/v1alpha/sites/{siteId}", (HttpContext ctx, string siteId) =>
{
    lock (s)
        return Check(ctx, siteId, out _) ?? Results.Json(SiteOf(siteId, true));
});

api.MapGet("/forma/project/v1alpha/projects/{projectId}", (HttpContext ctx, string projectId) =>
{
    lock (s)
        return Check(ctx, projectId, out _) ?? Results.Json(SiteOf(projectId, false));
});

// ---- Integrate ----

api.MapPost("/forma/integrate/v2alpha/elements", (HttpContext ctx, string? authcontext, [FromBody] JsonObject body) =>
{
    lock (s)
    {
        if ((Check(ctx, authcontext, out string user) ?? MissingBlob(body)) is { } err)
            return err;
        var metadata = new JsonObject { ["createdAt"] = Now(), ["createdBy"] = user };
        if (body["metadata"]?["licensing"] is JsonObject licensing)
            metadata["licensing"] = licensing.DeepClone();
        var element = new JsonObject
        {
            ["metadata"] = metadata,
            ["properties"] = Merge(null, body["properties"]),
            ["representations"] = Merge(null, body["representations"]),
            ["children"] = Children(body["children"]),
        };
        return Results.Json(new JsonObject { ["urn"] = s.AddRevision("integrate", authcontext!, Store.NewId(), element) }, statusCode: 201);
    }
});

api.MapPost("/forma/integrate/v2alpha/elements/{elementUrn}/update", (HttpContext ctx, string elementUrn, string? authcontext, [FromBody] JsonObject body) =>
{
    lock (s)
    {
        if ((Check(ctx, authcontext, out string user) ?? MissingBlob(body)) is { } err)
            return err;
        var p = Store.Parse(elementUrn);
        if (p?[3] != authcontext || !s.Elements.TryGetValue(elementUrn, out var old))
            return Err(404, $"Element {elementUrn} not found.");
        if (p![2] != "integrate")
            return Err(400, "Only elements of the integrate system can be updated.");
        // Properties and representations merge one level deep (null removes a key); children and licensing replace.
        var metadata = new JsonObject { ["predecessor"] = elementUrn, ["createdAt"] = Now(), ["createdBy"] = user };
        if ((body["metadata"]?["licensing"] ?? old["metadata"]?["licensing"]) is JsonObject licensing)
            metadata["licensing"] = licensing.DeepClone();
        var element = new JsonObject
        {
            ["metadata"] = metadata,
            ["properties"] = Merge(old["properties"], body["properties"]),
            ["representations"] = Merge(old["representations"], body["representations"]),
            ["children"] = body["children"] is JsonArray ? Children(body["children"]) : old["children"]?.DeepClone(),
        };
        return Results.Json(new JsonObject { ["urn"] = s.AddRevision("integrate", p[3], p[4], element) }, statusCode: 201);
    }
});

api.MapGet("/forma/integrate/v1alpha/upload-link", (HttpContext ctx, string? authcontext) =>
{
    lock (s)
    {
        if (Check(ctx, authcontext, out _) is { } err)
            return err;
        string id = Store.NewId(), blobId = "blob-" + Store.NewId();
        s.Uploads[id] = blobId;
        return Results.Json(new JsonObject { ["id"] = id, ["url"] = $"https://{ctx.Request.Host}/storage/uploads/{id}", ["blobId"] = blobId });
    }
});

// Stands in for the presigned storage URL: the link id is the credential, so no bearer token.
api.MapPut("/storage/uploads/{id}", async (HttpContext ctx, string id) =>
{
    var ms = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(ms);
    lock (s)
    {
        if (!s.Uploads.TryGetValue(id, out var blobId))
            return Err(404, "Unknown upload link.");
        s.Blobs[blobId] = ms.ToArray();
        return Results.Ok();
    }
});

// ---- Web app hosts: add-in version check, terrain textures ----

web.MapGet("/api/addins/{addin}/version_check/{version}", (string addin, string version) =>
{
    if (s.Addins[addin] is not JsonObject a)
        return Err(404, $"Unknown add-in {addin}.");
    if (ParseVersion(version) is not { } v)
        return Err(400, $"Bad version {version}.");
    int[] latest = ParseVersion((string)a["latestVersion"]!)!, minimum = ParseVersion((string)a["minimumVersion"]!)!;
    string status = Compare(v, minimum) < 0 ? "MUST_UPDATE" : Compare(v, latest) < 0 ? "UPDATE_AVAILABLE" : "UP_TO_DATE";
    return Results.Json(new JsonObject { ["latestVersion"] = new JsonArray(latest.Select(i => (JsonNode?)i).ToArray()), ["status"] = status });
});

web.MapGet("/terraintexture/{type}.jpeg", (HttpContext ctx, string type, string? srid, string? bbox, string? authcontext) =>
{
    // Each web host serves one region's projects.
    string region = ctx.Request.Host.Host switch { "app.autodeskforma.eu" => "EMEA", "forma.aus.autodesk.com" => "AUS", _ => "US" };
    double[][]? box = null;
    try { box = JsonSerializer.Deserialize<double[][]>(bbox ?? ""); } catch (JsonException) { }
    lock (s)
    {
        if (Check(ctx, authcontext, out _, region) is { } err)
            return err;
        string file = Path.Combine(s.SeedDir, "textures", type + ".jpeg");
        if (type is not ("satellite" or "map") || !File.Exists(file))
            return Err(404, $"No {type} texture.");
        if (string.IsNullOrEmpty(srid) || box is not [[var x0, var y0], [var x1, var y1]] || x0 >= x1 || y0 >= y1)
            return Err(400, "srid and bbox [[minX,minY],[maxX,maxY]] are required.");
        string id = Store.NewId();
        s.TextureLinks[id] = file;
        return Results.Json(new JsonObject { ["link"] = $"https://{ctx.Request.Host}/terraintexture/images/{id}.jpeg" });
    }
});

web.MapGet("/terraintexture/images/{id}.jpeg", (string id) =>
{
    lock (s)
        return s.TextureLinks.TryGetValue(id, out var file) ? Results.File(File.ReadAllBytes(file), "image/jpeg") : Err(404, "Unknown texture link.");
});

// ---- Error reporting: envelopes are accepted and dropped ----

sentry.MapPost("/api/{projectId}/envelope", () => Results.Json(new JsonObject()));

app.Run();

// ---- Helpers ----

string? UserOf(HttpContext ctx)
{
    string auth = ctx.Request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") && s.Tokens.TryGetValue(auth[7..], out var t) && t.Expires > DateTime.UtcNow ? t.User : null;
}

// 401 for a token the sign-in did not issue (or expired), 400 without authcontext, 404 for an unknown
// project, 403 when the project's allowedUsers leaves the user out or its region is not the one asked for.
IResult? Check(HttpContext ctx, string? authcontext, out string user, string? region = null)
{
    string? who = UserOf(ctx);
    user = who!;
    if (who == null)
        return Err(401, "The bearer token is missing, unknown or expired.");
    if (string.IsNullOrEmpty(authcontext))
        return Err(400, "authcontext is required.");
    if (!s.Projects.TryGetValue(authcontext, out var project))
        return Err(404, $"Project {authcontext} not found.");
    if (project["allowedUsers"] is JsonArray allowed && !allowed.Any(a => (string?)a == who))
        return Err(403, $"User {who} has no access to project {authcontext}.");
    region ??= ctx.Request.Headers["X-Ads-Region"].FirstOrDefault() ?? "US";
    if (region != ((string?)project["region"] ?? "US"))
        return Err(403, $"Project {authcontext} is not in region {region}.");
    return null;
}

JsonObject SiteOf(string id, bool withProjectId)
{
    var site = s.Projects[id].DeepClone().AsObject();
    site.Remove("region");
    site.Remove("allowedUsers");
    if (withProjectId)
        site["projectId"] = id;
    else
        site.Remove("projectId");
    return site;
}

IResult? MissingBlob(JsonObject body) =>
    (body["representations"] as JsonObject)?.Select(kv => Str((kv.Value as JsonObject)?["blobId"])).FirstOrDefault(b => b != null && !s.Blobs.ContainsKey(b)) is { } blob
        ? Err(400, $"Blob {blob} not found: upload it first.") : null;

static IResult Err(int status, string message) => Results.Json(new JsonObject { ["message"] = message }, statusCode: status);

static IResult OAuthErr(string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: 400);

static string E(string value) => Uri.EscapeDataString(value);

static string Now() => DateTime.UtcNow.ToString("o");

static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? text) ? text : null;

static string Challenge(string verifier) =>
    Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static JsonObject Merge(JsonNode? old, JsonNode? changes)
{
    var merged = old?.DeepClone() as JsonObject ?? new JsonObject();
    foreach (var (key, value) in changes as JsonObject ?? [])
    {
        if (value == null)
            merged.Remove(key);
        else
            merged[key] = value.DeepClone();
    }
    return merged;
}

static JsonObject? ChildRef(JsonNode? node) =>
    node is JsonObject o && Str(o["urn"]) != null && Str(o["key"]) != null ? Merge(null, o) : null;

static JsonArray Children(JsonNode? children) =>
    new((children as JsonArray ?? []).Select(c => (JsonNode?)Merge(null, c)).ToArray());

static int[]? ParseVersion(string version)
{
    var parts = version.Split('.');
    return parts.All(p => int.TryParse(p, out _)) ? parts.Select(int.Parse).ToArray() : null;
}

static int Compare(int[] a, int[] b)
{
    for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
    {
        int c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
        if (c != 0)
            return c;
    }
    return 0;
}
