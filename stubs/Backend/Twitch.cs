// Stand-in for Twitch (id.twitch.tv OAuth, api.twitch.tv Helix) and the backend's sign-in edge
// functions (twitch-auth, twitch-ebs); not the real services.
using System.Text.Json.Nodes;

namespace WorldOfRim.Stubs.Backend;

public class TwitchUser
{
    public string Id, Login, DisplayName, CreatedAt;
}

/// <summary>A viewer of the seeded streamer's channel and their standing there.</summary>
public class Viewer : TwitchUser
{
    public bool Moderator, Vip, Banned;
    public string BanReason = "";
    /// <summary>ISO time the viewer followed; null when not following.</summary>
    public string FollowedAt;
    /// <summary>"1000", "2000" or "3000"; null when not subscribed.</summary>
    public string Tier;
    public bool IsGift;
    public string PlanName, GifterId;
}

/// <summary>Tokens answered by the sign-in function.</summary>
public class TokenSet
{
    public string AccessToken, RefreshToken, SupabaseToken, SupabaseRefreshToken, UserId;
}

public partial class BackendServer
{
    public const int AccessTokenSeconds = 14400;

    sealed class Grant
    {
        public string UserId, ClientId, RedirectUri;
        public string[] Scopes;
        public DateTime Expires;
    }

    readonly List<Viewer> viewers = new();
    readonly Dictionary<string, Grant> codes = new(), accessTokens = new(), refreshTokens = new();
    readonly Dictionary<string, string> supabaseTokens = new(); // token -> user id

    public TwitchUser Streamer { get; private set; } = new() { Id = "100000001", Login = "teststreamer", DisplayName = "TestStreamer", CreatedAt = "2020-01-01T00:00:00Z" };

    /// <summary>When true, /oauth2/authorize redirects back with error=access_denied.</summary>
    public bool RefuseAuthorization { get; set; }

    TokenSet NewTokens(Grant from)
    {
        var g = new Grant { UserId = from.UserId, ClientId = from.ClientId, Scopes = from.Scopes, Expires = DateTime.UtcNow.AddSeconds(AccessTokenSeconds) };
        var t = new TokenSet { AccessToken = Token(), RefreshToken = Token(30), SupabaseToken = "sb." + Token(24), SupabaseRefreshToken = Token(24), UserId = g.UserId };
        accessTokens[t.AccessToken] = g;
        refreshTokens[t.RefreshToken] = g;
        supabaseTokens[t.SupabaseToken] = g.UserId;
        return t;
    }

    TwitchUser User(string id) => Streamer.Id == id ? Streamer : viewers.FirstOrDefault(v => v.Id == id);

    // ------------------------------------------------------------------ edge functions

    /// <summary>POST {"action":"exchange","code","redirect_uri"} or {"action":"refresh","refresh_token"}.</summary>
    Resp EdgeAuth(Req req)
    {
        RequireMethod(req, "POST");
        var body = BodyObject(req);
        TokenSet t = (string)body["action"] switch
        {
            "exchange" => NewTokens(TakeCode((string)body["code"], (string)body["redirect_uri"])),
            "refresh" => NewTokens(TakeRefresh((string)body["refresh_token"])),
            var a => throw new HttpError(400, "unknown action '" + a + "'"),
        };
        var user = User(t.UserId);
        return Json(200, new JsonObject
        {
            ["access_token"] = t.AccessToken, ["refresh_token"] = t.RefreshToken, ["expires_in"] = AccessTokenSeconds,
            ["twitch_id"] = t.UserId, ["twitch_login"] = user?.Login, ["twitch_name"] = user?.DisplayName,
            ["supabase_token"] = t.SupabaseToken, ["supabase_refresh_token"] = t.SupabaseRefreshToken,
        });
    }

    Grant TakeCode(string code, string redirectUri)
    {
        if (code == null || !codes.Remove(code, out var g) || g.Expires < DateTime.UtcNow) throw new HttpError(400, "Invalid authorization code");
        if (g.RedirectUri != null && redirectUri != g.RedirectUri) throw new HttpError(400, "Parameter redirect_uri does not match registered URI");
        return g;
    }

    Grant TakeRefresh(string refresh)
    {
        if (refresh == null || !refreshTokens.Remove(refresh, out var g)) throw new HttpError(400, "Invalid refresh token");
        return g;
    }

    /// <summary>POST {"feature":"pawn","action":"register-channel","channel_id","channel_name"} with a Twitch bearer token.</summary>
    Resp EdgeEbs(Req req)
    {
        RequireMethod(req, "POST");
        var grant = Bearer(req, requireClientId: false);
        var body = BodyObject(req);
        if ((string)body["action"] != "register-channel") throw new HttpError(400, "unknown action '" + (string)body["action"] + "'");
        string channel = (string)body["channel_id"];
        if (channel != grant.UserId) throw new HttpError(403, "token does not belong to channel " + channel);
        var row = Rows("streamer_config").FirstOrDefault(r => Eq(r["channel_id"], channel));
        bool created = row == null;
        if (created)
            row = InsertRows("streamer_config", new() { new JsonObject
            {
                ["channel_id"] = channel, ["slots_max"] = 5, ["max_pawns_per_viewer"] = 1, ["spawn_cooldown_minutes"] = 10,
                ["max_pending_requests"] = 20, ["spawn_config"] = new JsonObject(), ["bits_products"] = new JsonArray(),
            } }, null, false)[0];
        row["channel_name"] = (string)body["channel_name"];
        return Json(200, new JsonObject { ["ok"] = true, ["channel_id"] = channel, ["created"] = created });
    }

    // ------------------------------------------------------------------ id.twitch.tv

    Resp Authorize(Req req)
    {
        RequireMethod(req, "GET");
        string redirect = req.Q("redirect_uri"), state = req.Q("state");
        // Only presence is checked here. The client ID need not be a registered application, and
        // redirect_uri is not compared with any registered URL. Twitch rejects a redirect_uri that
        // does not match one registered for the client.
        if (string.IsNullOrEmpty(req.Q("client_id"))) throw new HttpError(400, "missing client_id");
        if (string.IsNullOrEmpty(redirect)) throw new HttpError(400, "missing redirect_uri");
        if (req.Q("response_type") != "code") throw new HttpError(400, "unsupported response_type");
        var scopes = (req.Q("scope") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string query;
        if (RefuseAuthorization)
            query = "error=access_denied&error_description=" + Uri.EscapeDataString("The user denied you access");
        else
        {
            string code = Token();
            // Every code is issued for the seeded streamer at once, with no sign-in or consent
            // page. On Twitch, the code belongs to whichever user signs in and approves.
            codes[code] = new Grant { UserId = Streamer.Id, ClientId = req.Q("client_id"), RedirectUri = redirect, Scopes = scopes, Expires = DateTime.UtcNow.AddMinutes(10) };
            query = "code=" + code + "&scope=" + Uri.EscapeDataString(string.Join(' ', scopes));
        }
        if (state != null) query += "&state=" + Uri.EscapeDataString(state);
        var resp = Empty(302);
        resp.Headers["Location"] = redirect + (redirect.Contains('?') ? "&" : "?") + query;
        return resp;
    }

    /// <summary>GET with Authorization: OAuth &lt;token&gt; (or Bearer).</summary>
    Resp Validate(Req req)
    {
        RequireMethod(req, "GET");
        var auth = req.Header("Authorization") ?? "";
        string token = auth.StartsWith("OAuth ") ? auth[6..] : auth.StartsWith("Bearer ") ? auth[7..] : null;
        if (token == null || !accessTokens.TryGetValue(token, out var g) || g.Expires < DateTime.UtcNow)
            throw new HttpError(401, "invalid access token");
        return Json(200, new JsonObject
        {
            ["client_id"] = g.ClientId ?? "", ["login"] = User(g.UserId)?.Login, ["user_id"] = g.UserId,
            ["scopes"] = new JsonArray(g.Scopes.Select(s => (JsonNode)s).ToArray()),
            ["expires_in"] = (int)(g.Expires - DateTime.UtcNow).TotalSeconds,
        });
    }

    // ------------------------------------------------------------------ api.twitch.tv/helix

    Grant Bearer(Req req, bool requireClientId = true)
    {
        var auth = req.Header("Authorization") ?? "";
        if (!auth.StartsWith("Bearer ") || !accessTokens.TryGetValue(auth[7..], out var g) || g.Expires < DateTime.UtcNow)
            throw new HttpError(401, "Invalid OAuth token");
        if (requireClientId)
        {
            string cid = req.Header("Client-Id");
            if (string.IsNullOrEmpty(cid)) throw new HttpError(401, "Client-Id header required");
            if (g.ClientId != null && cid != g.ClientId) throw new HttpError(401, "Client ID and OAuth token do not match");
        }
        return g;
    }

    Resp Helix(Req req, string endpoint)
    {
        RequireMethod(req, "GET");
        var grant = Bearer(req);
        if (endpoint == "users") return HelixUsers(req, grant);
        var (scope, include, row) = endpoint switch
        {
            "moderation/moderators" => ("moderation:read", (Func<Viewer, bool>)(v => v.Moderator), (Func<Viewer, JsonObject>)(v => UserRow(v))),
            "channels/vips" => ("channel:read:vips", v => v.Vip, v => UserRow(v)),
            "moderation/banned" => ("moderation:read", v => v.Banned, v => BannedRow(v)),
            "subscriptions" => ("channel:read:subscriptions", v => v.Tier != null, v => SubRow(v)),
            "channels/followers" => ("moderator:read:followers", v => v.FollowedAt != null, v => FollowRow(v)),
            _ => throw new HttpError(404, "unknown Helix endpoint " + endpoint),
        };
        if (!grant.Scopes.Contains(scope)) throw new HttpError(401, "Missing scope: " + scope);
        string broadcaster = req.Q("broadcaster_id");
        if (string.IsNullOrEmpty(broadcaster)) throw new HttpError(400, "Missing required parameter \"broadcaster_id\"");
        bool isStreamer = broadcaster == Streamer.Id;
        // A moderator's token is accepted for every endpoint here. On Twitch, Get Moderators, Get
        // VIPs and Get Broadcaster Subscriptions need the broadcaster's own token.
        if (grant.UserId != broadcaster && !(isStreamer && viewers.Any(v => v.Id == grant.UserId && v.Moderator)))
            throw new HttpError(403, "token user is neither the broadcaster nor one of its moderators");

        var users = req.QAll("user_id");
        var matching = (isStreamer ? viewers : new List<Viewer>()).Where(include).Where(v => users.Count == 0 || users.Contains(v.Id)).ToList();
        if (endpoint == "channels/followers") matching = matching.OrderByDescending(v => v.FollowedAt, StringComparer.Ordinal).ToList();

        int first = int.TryParse(req.Q("first") ?? "20", out var f) && f >= 1 && f <= 100 ? f : throw new HttpError(400, "first must be 1..100");
        // The cursor is a plain decimal offset into the matching list, such as "20" after a first
        // page of 20. Twitch cursors are opaque strings.
        int offset = int.TryParse(req.Q("after") ?? "0", out var a) && a >= 0 ? a : throw new HttpError(400, "invalid cursor");
        var page = matching.Skip(offset).Take(first).ToList();
        var pagination = new JsonObject();
        if (offset + page.Count < matching.Count) pagination["cursor"] = (offset + page.Count).ToString();

        var result = new JsonObject { ["data"] = new JsonArray(page.Select(v => (JsonNode)row(v)).ToArray()), ["pagination"] = pagination };
        if (endpoint is "subscriptions" or "channels/followers") result["total"] = matching.Count;
        if (endpoint == "subscriptions") result["points"] = matching.Sum(v => v.Tier == "3000" ? 6 : v.Tier == "2000" ? 2 : 1);
        return Json(200, result);
    }

    Resp HelixUsers(Req req, Grant grant)
    {
        var ids = req.QAll("id");
        var logins = req.QAll("login").Select(l => l.ToLowerInvariant()).ToList();
        if (ids.Count + logins.Count > 100) throw new HttpError(400, "at most 100 id and login values");
        IEnumerable<TwitchUser> all = viewers.Prepend(Streamer);
        var found = ids.Count + logins.Count == 0
            ? all.Where(u => u.Id == grant.UserId)
            : all.Where(u => ids.Contains(u.Id) || logins.Contains(u.Login));
        return Json(200, new JsonObject
        {
            ["data"] = new JsonArray(found.Select(u => (JsonNode)new JsonObject
            {
                // Profile and offline image URLs and the description are always empty, and
                // view_count is 0. broadcaster_type is "affiliate" for the streamer and empty for
                // everyone else, whatever Twitch would report.
                ["id"] = u.Id, ["login"] = u.Login, ["display_name"] = u.DisplayName, ["type"] = "",
                ["broadcaster_type"] = u == Streamer ? "affiliate" : "", ["description"] = "",
                ["profile_image_url"] = "", ["offline_image_url"] = "", ["view_count"] = 0, ["created_at"] = u.CreatedAt,
            }).ToArray()),
        });
    }

    static JsonObject UserRow(TwitchUser v) => new() { ["user_id"] = v.Id, ["user_login"] = v.Login, ["user_name"] = v.DisplayName };

    JsonObject BannedRow(Viewer v)
    {
        var o = UserRow(v);
        o["expires_at"] = ""; o["created_at"] = v.CreatedAt; o["reason"] = v.BanReason;
        // The moderator shown is the first moderator in the list, or the streamer if there is
        // none, for every ban. Twitch reports the moderator who actually issued that ban.
        var mod = viewers.FirstOrDefault(m => m.Moderator) ?? (TwitchUser)Streamer;
        o["moderator_id"] = mod.Id; o["moderator_login"] = mod.Login; o["moderator_name"] = mod.DisplayName;
        return o;
    }

    JsonObject SubRow(Viewer v)
    {
        var gifter = v.GifterId == null ? null : User(v.GifterId);
        var o = new JsonObject { ["broadcaster_id"] = Streamer.Id, ["broadcaster_login"] = Streamer.Login, ["broadcaster_name"] = Streamer.DisplayName };
        o["gifter_id"] = gifter?.Id ?? ""; o["gifter_login"] = gifter?.Login ?? ""; o["gifter_name"] = gifter?.DisplayName ?? "";
        o["is_gift"] = v.IsGift; o["plan_name"] = v.PlanName; o["tier"] = v.Tier;
        foreach (var (k, val) in UserRow(v)) o[k] = val?.DeepClone();
        return o;
    }

    static JsonObject FollowRow(Viewer v)
    {
        var o = UserRow(v);
        o["followed_at"] = v.FollowedAt;
        return o;
    }
}
