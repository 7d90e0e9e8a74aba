// Stand-in for the remote servers' storage: everything the seed folder holds and clients write, in memory.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace FormaStubServer;

record Grant(string User, string ClientId, string RedirectUri, string Challenge, DateTime Expires);
record Session(string User, DateTime Expires);
record Refresh(string User, string ClientId);

class Store
{
    public readonly string SeedDir;
    public readonly JsonArray Users;
    public readonly Dictionary<string, JsonObject> Projects = new();
    public readonly JsonObject Addins;
    /// <summary>
    /// Every element revision by its URN; Latest maps a URN without revision to its newest revision.
    /// </summary>
    public readonly Dictionary<string, JsonObject> Elements = new();
    public readonly Dictionary<string, string> Latest = new();
    public readonly Dictionary<string, byte[]> Blobs = new();
    public readonly Dictionary<string, string> Uploads = new();
    public readonly Dictionary<string, string> TextureLinks = new();
    public readonly Dictionary<string, Grant> Codes = new();
    public readonly Dictionary<string, Session> Tokens = new();
    public readonly Dictionary<string, Refresh> Refreshes = new();

    public Store(string seedDir)
    {
        SeedDir = seedDir;
        Users = Read(Path.Combine(seedDir, "users.json"))!.AsArray();
        Addins = File.Exists(Path.Combine(seedDir, "addins.json")) ? Read(Path.Combine(seedDir, "addins.json"))!.AsObject() : new JsonObject();
        foreach (var f in Files("projects"))
        {
            var p = Read(f)!.AsObject();
            Projects[(string)p["id"]!] = p;
        }
        foreach (var f in Files("elements"))
        {
            var e = Read(f)!.AsObject();
            Elements[(string)e["urn"]!] = e;
        }
        foreach (var f in Files("blobs"))
            Blobs[Path.GetFileName(f)] = File.ReadAllBytes(f);
        var predecessors = Elements.Values.Select(e => (string?)e["metadata"]?["predecessor"]).ToHashSet();
        foreach (var urn in Elements.Keys.Where(u => !predecessors.Contains(u)))
            Latest[WithoutRevision(urn)] = urn;
    }

    static JsonNode? Read(string path) => JsonNode.Parse(File.ReadAllText(path));

    IEnumerable<string> Files(string sub) =>
        Directory.Exists(Path.Combine(SeedDir, sub)) ? Directory.GetFiles(Path.Combine(SeedDir, sub)) : [];

    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));

    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string WithoutRevision(string urn) => string.Join(":", urn.Split(':').Take(5));

    /// <summary>
    /// Splits urn:adsk-forma-elements:{system}:{authcontext}:{id}:{revision}; null for anything else.
    /// </summary>
    public static string[]? Parse(string? urn)
    {
        var p = urn?.Split(':');
        return p is { Length: 6 } && p[0] == "urn" && p[1] == "adsk-forma-elements" ? p : null;
    }

    /// <summary>
    /// Stores a new revision of the element named by system, authcontext and id: one past the highest
    /// numeric revision stored so far.
    /// </summary>
    public string AddRevision(string system, string authcontext, string id, JsonObject element)
    {
        string prefix = $"urn:adsk-forma-elements:{system}:{authcontext}:{id}";
        int last = Elements.Keys.Where(u => WithoutRevision(u) == prefix).Select(u => int.TryParse(u.Split(':')[5], out int r) ? r : 0).DefaultIfEmpty(0).Max();
        string urn = $"{prefix}:{last + 1}";
        element.Insert(0, "urn", urn);
        Elements[urn] = element;
        Latest[prefix] = urn;
        return urn;
    }

    public JsonObject? User(string id) => Users.Select(u => u!.AsObject()).FirstOrDefault(u => (string?)u["sub"] == id);
}
