// Stand-in for the Supabase backend (PostgREST, storage, edge functions) and Twitch (OAuth, Helix); not the real services.
// This file: the HTTP listener, request/response plumbing, seed loading and the public accessors for tests.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WorldOfRim.Stubs.Backend;

/// <summary>
/// In-memory HTTP server answering the routes the mod calls. All state lives in memory and every
/// answer is computed from it. One lock guards all state; requests are handled on pool threads.
/// </summary>
public partial class BackendServer : IDisposable
{
    public const int DefaultPort = 54321;

    /// <summary>seed.json next to the running assembly (copied to every referencing project's output).</summary>
    public static string DefaultSeedPath => Path.Combine(AppContext.BaseDirectory, "seed.json");

    static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly object gate = new();
    readonly HttpListener listener = new();
    readonly List<string> requestLog = new();
    Thread loop;

    public int Port { get; }
    public string BaseUrl => "http://127.0.0.1:" + Port + "/";

    /// <summary>Requests whose "METHOD /path" starts with this answer 503, as an outage would (for tests).</summary>
    public string Unavailable { get; set; }

    /// <summary>
    /// seedPath null loads <see cref="DefaultSeedPath"/> when that file exists; an empty string
    /// starts with no streamer, no viewers and no rows.
    /// </summary>
    public BackendServer(int port, string seedPath = null)
    {
        Port = port;
        seedPath ??= File.Exists(DefaultSeedPath) ? DefaultSeedPath : "";
        if (seedPath != "") LoadSeed(JsonNode.Parse(File.ReadAllText(seedPath), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).AsObject());
        listener.Prefixes.Add(BaseUrl);
        listener.IgnoreWriteExceptions = true;
    }

    /// <summary>A TCP port that was free a moment ago (for tests).</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public void Start()
    {
        listener.Start();
        loop = new Thread(Loop) { IsBackground = true, Name = "BackendServer" };
        loop.Start();
    }

    public void Stop()
    {
        if (!listener.IsListening) return;
        listener.Stop();
        listener.Close();
        loop?.Join(2000);
    }

    public void Dispose() => Stop();

    void Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch (Exception) { return; } // listener stopped
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    // ------------------------------------------------------------------ public state for tests

    /// <summary>Deep copy of a table's rows (empty for an unknown table).</summary>
    public List<Dictionary<string, JsonNode>> Table(string name)
    {
        lock (gate)
        {
            if (!tables.TryGetValue(name, out var rows)) return new();
            return rows.Select(r => r.ToDictionary(p => p.Key, p => p.Value?.DeepClone())).ToList();
        }
    }

    /// <summary>Inserts one row (JSON object text) as a plain POST would, and answers the stored row.</summary>
    public Dictionary<string, JsonNode> Insert(string table, string rowJson)
    {
        lock (gate)
        {
            var row = InsertRows(table, new List<JsonObject> { JsonNode.Parse(rowJson).AsObject() }, null, false)[0];
            return row.ToDictionary(p => p.Key, p => p.Value?.DeepClone());
        }
    }

    /// <summary>Bytes stored under "bucket/path", or null.</summary>
    public byte[] StorageObject(string key) { lock (gate) return storage.TryGetValue(key, out var b) ? (byte[])b.Clone() : null; }

    public List<string> StorageKeys() { lock (gate) return storage.Keys.ToList(); }

    /// <summary>Every request seen so far, as "METHOD /path?query".</summary>
    public List<string> Requests() { lock (gate) return requestLog.ToList(); }

    // ------------------------------------------------------------------ seed

    void LoadSeed(JsonObject seed)
    {
        if (seed["streamer"] is JsonObject s) Streamer = ParseUser<TwitchUser>(s);
        if (seed["viewers"] is JsonArray vs)
        {
            foreach (JsonObject v in vs)
            {
                var viewer = ParseUser<Viewer>(v);
                viewer.Moderator = v["moderator"]?.GetValue<bool>() ?? false;
                viewer.Vip = v["vip"]?.GetValue<bool>() ?? false;
                viewer.Banned = v["banned"]?.GetValue<bool>() ?? false;
                viewer.BanReason = (string)v["ban_reason"] ?? "";
                viewer.FollowedAt = (string)v["followed_at"];
                if (v["subscription"] is JsonObject sub)
                {
                    viewer.Tier = (string)sub["tier"] ?? "1000";
                    viewer.IsGift = sub["is_gift"]?.GetValue<bool>() ?? false;
                    viewer.PlanName = (string)sub["plan_name"] ?? "Channel Subscription";
                    viewer.GifterId = (string)sub["gifter_id"];
                }
                viewers.Add(viewer);
            }
        }
        if (seed["unique"] is JsonObject uq)
            foreach (var (table, keys) in uq)
                unique[table] = keys.AsArray().Select(k => ((string)k).Split(',').Select(c => c.Trim()).ToArray()).ToList();
        if (seed["tables"] is JsonObject ts)
        {
            foreach (var (name, rows) in ts)
            {
                var list = Rows(name);
                foreach (JsonObject row in rows.AsArray()) list.Add(row.DeepClone().AsObject());
                var firstId = list.Select(r => r["id"]).FirstOrDefault(i => i != null);
                uuidIds[name] = firstId != null && firstId.GetValueKind() == JsonValueKind.String;
                foreach (var r in list)
                    if (r["id"] is JsonValue iv && iv.GetValueKind() == JsonValueKind.Number)
                        nextId[name] = Math.Max(NextId(name), iv.GetValue<long>() + 1);
            }
        }
    }

    /// <summary>
    /// A seed user without created_at gets one fixed creation time, and one without display_name
    /// shows its login; Twitch reports both for every account.
    /// </summary>
    static T ParseUser<T>(JsonObject o) where T : TwitchUser, new() => new T
    {
        Id = (string)o["id"],
        Login = (string)o["login"],
        DisplayName = (string)o["display_name"] ?? (string)o["login"],
        CreatedAt = (string)o["created_at"] ?? "2020-01-01T00:00:00Z",
    };

    // ------------------------------------------------------------------ request plumbing

    internal sealed class Req
    {
        public string Method, Path, RawQuery;
        public List<KeyValuePair<string, string>> Query = new();
        public System.Collections.Specialized.NameValueCollection Headers;
        public byte[] Body;
        public string BodyText => Encoding.UTF8.GetString(Body);
        public string Q(string key) => Query.LastOrDefault(p => p.Key == key).Value;
        public List<string> QAll(string key) => Query.Where(p => p.Key == key).Select(p => p.Value).ToList();
        public string Header(string name) => Headers[name];
    }

    internal sealed class Resp
    {
        public int Status = 200;
        public byte[] Body = Array.Empty<byte>();
        public string ContentType = "application/json; charset=utf-8";
        public Dictionary<string, string> Headers = new();
    }

    /// <summary>Thrown by handlers; answered as {"message": ...} with the given status.</summary>
    internal sealed class HttpError(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    void Handle(HttpListenerContext ctx)
    {
        Resp resp;
        // Every error body built here holds only a message field, whereas PostgREST errors also
        // carry code, details and hint fields.
        try
        {
            var req = ReadRequest(ctx.Request);
            // Each request is routed under the one gate lock, so requests are handled one at a
            // time, unlike the real services.
            lock (gate)
            {
                string line = req.Method + " " + req.Path + (req.RawQuery.Length > 0 ? "?" + req.RawQuery : "");
                requestLog.Add(line);
                resp = Unavailable != null && line.StartsWith(Unavailable) ? Json(503, new JsonObject { ["message"] = "unavailable" }) : Route(req);
            }
        }
        catch (HttpError e) { resp = Json(e.Status, new JsonObject { ["message"] = e.Message }); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        { resp = Json(400, new JsonObject { ["message"] = "bad request: " + e.Message }); }
        catch (Exception e) { resp = Json(500, new JsonObject { ["message"] = e.Message }); }
        try
        {
            var r = ctx.Response;
            r.StatusCode = resp.Status;
            foreach (var (k, v) in resp.Headers) r.Headers[k] = v;
            if (resp.Body.Length > 0) r.ContentType = resp.ContentType;
            r.ContentLength64 = resp.Body.Length;
            r.OutputStream.Write(resp.Body, 0, resp.Body.Length);
            r.Close();
        }
        catch (Exception) { /* client went away */ }
    }

    static Req ReadRequest(HttpListenerRequest r)
    {
        string raw = r.RawUrl ?? "/";
        int q = raw.IndexOf('?');
        var req = new Req
        {
            Method = r.HttpMethod.ToUpperInvariant(),
            Path = Uri.UnescapeDataString(q < 0 ? raw : raw[..q]),
            RawQuery = q < 0 ? "" : raw[(q + 1)..],
            Headers = r.Headers,
        };
        req.Query = ParseForm(req.RawQuery);
        using var ms = new MemoryStream();
        r.InputStream.CopyTo(ms);
        req.Body = ms.ToArray();
        return req;
    }

    /// <summary>Parses a=b&amp;c=d (query string or form body); '+' reads as a space.</summary>
    internal static List<KeyValuePair<string, string>> ParseForm(string s)
    {
        var list = new List<KeyValuePair<string, string>>();
        foreach (var part in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            string k = eq < 0 ? part : part[..eq], v = eq < 0 ? "" : part[(eq + 1)..];
            list.Add(new(Unesc(k), Unesc(v)));
        }
        return list;
        static string Unesc(string x) => Uri.UnescapeDataString(x.Replace('+', ' '));
    }

    Resp Route(Req req)
    {
        string p = req.Path;
        if (p.StartsWith("/rest/v1/")) return Rest(req, p["/rest/v1/".Length..].Trim('/'));
        if (p.StartsWith("/storage/v1/object/")) return Storage(req, p["/storage/v1/object/".Length..]);
        if (p == "/functions/v1/twitch-auth") return EdgeAuth(req);
        if (p == "/functions/v1/twitch-ebs") return EdgeEbs(req);
        if (p == "/oauth2/authorize") return Authorize(req);
        if (p == "/oauth2/validate") return Validate(req);
        if (p.StartsWith("/helix/")) return Helix(req, p["/helix/".Length..].Trim('/'));
        throw new HttpError(404, "no route for " + req.Method + " " + p);
    }

    // ------------------------------------------------------------------ helpers

    internal static Resp Json(int status, JsonNode body) =>
        new() { Status = status, Body = Encoding.UTF8.GetBytes(body.ToJsonString(JsonOut)) };

    internal static Resp Empty(int status) => new() { Status = status };

    static void RequireMethod(Req req, params string[] methods)
    {
        if (!methods.Contains(req.Method)) throw new HttpError(405, "method " + req.Method + " not allowed on " + req.Path);
    }

    static JsonObject BodyObject(Req req)
    {
        if (req.Body.Length == 0) throw new HttpError(400, "empty body");
        return JsonNode.Parse(req.BodyText) as JsonObject ?? throw new HttpError(400, "body must be a JSON object");
    }

    static string Token(int bytes = 18) =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', 'a').Replace('/', 'b').ToLowerInvariant();

    static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);
}
