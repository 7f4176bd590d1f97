// Stand-in wiring for the outside hosts the mod calls (Supabase project, pawn db, bug reports, edge
// functions, Twitch id and Helix): sends their https URLs to the local stand-in server instead.
using System.Net;

#pragma warning disable SYSLIB0014 // WebRequest is what WebClient goes through; it is obsolete but still used

namespace WorldOfRim.Stubs.Backend;

/// <summary>
/// Registers WebRequest prefixes for the mod's hosts so WebClient/WebRequest calls land on the
/// stand-in server: scheme, host and port are replaced by the base URL, path and query are kept.
/// </summary>
public static class BackendRedirect
{
    public const string EnvVar = "WORLDOFRIM_BACKEND_URL";

    public static readonly string[] Hosts =
    {
        "https://your-project.supabase.example/",
        "https://pawn-db.example/",
        "https://bugreports.example/",
        "https://backend.example/",
        "https://id.twitch.tv/",
        "https://api.twitch.tv/",
    };

    static volatile string baseUrl;
    static readonly object gate = new();
    static bool registered;

    /// <summary>Current target ("http://127.0.0.1:54321/"), or null when not redirecting.</summary>
    public static string BaseUrl => baseUrl;

    /// <summary>Installs from the WORLDOFRIM_BACKEND_URL environment variable; false when it is unset.</summary>
    public static bool Install()
    {
        string url = Environment.GetEnvironmentVariable(EnvVar);
        if (string.IsNullOrWhiteSpace(url)) return false;
        Install(url);
        return true;
    }

    /// <summary>Points the mod's hosts at baseUrl. Safe to call again; the latest base URL wins.</summary>
    public static void Install(string url)
    {
        var u = new Uri(url, UriKind.Absolute);
        baseUrl = u.GetLeftPart(UriPartial.Authority) + "/";
        lock (gate)
        {
            if (registered) return;
            foreach (var host in Hosts) WebRequest.RegisterPrefix(host, Creator.Instance);
            registered = true;
        }
    }

    /// <summary>The URL a request for uri is sent to while installed.</summary>
    public static Uri Rewrite(Uri uri)
    {
        string b = baseUrl;
        return b == null ? uri : new Uri(b.TrimEnd('/') + uri.PathAndQuery);
    }

    sealed class Creator : IWebRequestCreate
    {
        public static readonly Creator Instance = new();

        // CreateHttp skips the prefix table, so this cannot loop back into itself.
        public WebRequest Create(Uri uri) => WebRequest.CreateHttp(Rewrite(uri));
    }
}
