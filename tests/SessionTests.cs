// The jobs, run through the example's own commands over the backend stand-in.
using System.Reflection;
using System.Text.Json.Nodes;
using RimWorld;
using Verse;
using WorldOfRim.Example;
using WorldOfRim.Infrastructure;
using WorldOfRim.Pawns;
using WorldOfRim.Stubs.Backend;
using Xunit;
using static WorldOfRim.Tests.Session;

namespace WorldOfRim.Tests;

/// <summary>
/// Shares the session fixture with the colony tests, so these tests run against one signed-in mod
/// and backend. Tables, pool, registry and settings left by one test are what the next test sees.
/// </summary>
[Collection("session")]
public class SessionTests
{
    static BackendServer Server => HostStart.Server;
    /// <summary>
    /// Returns the rows whose column, read as text, equals value. Rows lacking the column or
    /// holding null in it are skipped.
    /// </summary>
    static List<Dictionary<string, JsonNode>> Rows(string table, string column, string value) =>
        Server.Table(table).Where(r => r.TryGetValue(column, out var v) && v?.ToString() == value).ToList();

    [Fact]
    public void ConnectEndsConnectedAndARefusalLeavesTheModDisconnected()
    {
        Assert.Equal("TestStreamer", TwitchAuth.StreamerName);
        Assert.Equal("100000001", Main.Settings.channelId);
        try
        {
            // The flag is reset in finally, so a failed assertion cannot leave sign-in refused for
            // the later tests sharing the session.
            Server.RefuseAuthorization = true;
            Run("settings", "click Disconnect", "click Connect");
            WaitFor(() => Logged("Twitch OAuth denied"));
            // A refusal leaves neither the Twitch sign-in nor the backend token in place.
            Assert.False(TwitchAuth.IsAuthenticated);
            Assert.Null(SupabaseClient.SupabaseToken);
            Run("close");
        }
        finally { Server.RefuseAuthorization = false; }
        // Signing in again restores the connected state the other tests rely on.
        Connect();
        Assert.Equal("TestStreamer", TwitchAuth.StreamerName);
    }

    [Fact]
    public void SavedSessionIsWrittenRestoredAndValidated()
    {
        // The mod's settings are saved as a single XML file in the data folder, and the access
        // token must be in it for a later start to restore the session.
        string file = Directory.GetFiles(Scribe.DataDir, "Mod_fr.ixlelin.worldofrim_*.xml").Single();
        Assert.Contains(Main.Settings.twitchAccessToken, File.ReadAllText(file));
        TwitchAuth.RestoreFromSettings();
        WaitFor(() => Logged("restored session as TestStreamer"));
        Assert.True(TwitchAuth.IsAuthenticated);

        // A start that cannot reach the backend keeps the saved session for the next start.
        int failed = Count("Twitch: refresh failed"), restored = Count("restored session as TestStreamer");
        // Reflection sets the private expiry to DateTime.MinValue, so the next restore treats the
        // token as expired and tries a refresh instead of reusing it.
        typeof(TwitchAuth).GetField("_tokenValidUntil", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
        // Points the client at a free port with nothing listening, so the refresh fails to
        // connect.
        BackendRedirect.Install("http://127.0.0.1:" + BackendServer.FreePort());
        try
        {
            TwitchAuth.RestoreFromSettings();
            WaitFor(() => Count("Twitch: refresh failed") > failed);
        }
        finally { BackendRedirect.Install(Server.BaseUrl); }
        // The failed refresh must not clear the saved refresh token, and the restore that follows
        // succeeds with it.
        Assert.NotEmpty(Main.Settings.twitchRefreshToken);
        TwitchAuth.RestoreFromSettings();
        WaitFor(() => Count("restored session as TestStreamer") > restored);
        Assert.True(TwitchAuth.IsAuthenticated);
    }

    [Fact]
    public void ClientWritesCountsAndReportsFailures()
    {
        var rows = new List<string> { "{\"def_name\":\"T1\",\"lang\":\"xx\",\"label\":\"a\"}", "{\"def_name\":\"T2\",\"lang\":\"xx\",\"label\":\"b\"}" };
        // UpsertBatch returns the number of rows written. The second call hits the same
        // def_name,lang key, so it replaces the label rather than adding a row.
        Assert.Equal(2, SupabaseClient.UpsertBatch("translations", "def_name,lang", rows));
        Assert.Equal(1, SupabaseClient.UpsertBatch("translations", "def_name,lang", new List<string> { "{\"def_name\":\"T1\",\"lang\":\"xx\",\"label\":\"c\"}" }));
        var t1 = Rows("translations", "def_name", "T1");
        Assert.Equal("c", Assert.Single(t1)["label"].ToString());

        // GetOrCreateMod returns a positive id, and the same id on a second call with the same
        // name.
        long id = SupabaseClient.GetOrCreateMod("Test Mod");
        Assert.True(id > 0);
        Assert.Equal(id, SupabaseClient.GetOrCreateMod("Test Mod"));

        // An unknown table gives a null result with the HTTP status at the start of LastError, and
        // a batch sent to it reports zero rows written.
        Assert.Null(SupabaseClient.Get(SupabaseClient.SupabaseUrl + "/rest/v1/no-such-table!", false));
        Assert.StartsWith("404", SupabaseClient.LastError);
        Assert.Equal(0, SupabaseClient.UpsertBatch("no-such-table!", "id", rows));
    }

    [Fact]
    public void PoolLoadsFromTheBackendAndStartingPawnsComeFromIt()
    {
        // The loaded pool holds the seeded viewer rows, including a pawn config that names its
        // weapon.
        Assert.Contains(WorldPawnPool.AllPawns, e => e.twitchId == "200000001" && e.pawnConfigJson.Contains("Gun_Autopistol"));
        Run("world", "generate", "pawns 2");
        Pawn before = StartingPawnUtility.StartingAndOptionalPawns[1];
        // Randomizing slot 1 must swap in a different pawn object. Every starting pawn's last name
        // must match the name of some viewer in the pool.
        Run("randomize 1");
        Assert.NotSame(before, StartingPawnUtility.StartingAndOptionalPawns[1]);
        var names = WorldPawnPool.AllPawns.Select(e => e.twitchName).ToList();
        foreach (var p in StartingPawnUtility.StartingAndOptionalPawns)
            Assert.Contains(((NameTriple)p.Name).Last, names);
    }

    [Fact]
    public void FailedPoolLoadKeepsThePreviousList()
    {
        // Keeps the list reference so the failed reload can be shown to leave the very same object
        // in place, not just equal contents.
        var before = WorldPawnPool.AllPawns;
        BackendRedirect.Install("http://127.0.0.1:" + BackendServer.FreePort());
        try
        {
            Run("settings", "click Reload pool");
            WaitFor(() => Logged("WorldPawnPool load failed"));
            // Waiting for Loading to clear as well makes sure the failed load has finished before
            // the client is pointed back at the backend.
            WaitFor(() => !WorldPawnPool.Loading);
        }
        finally { BackendRedirect.Install(Server.BaseUrl); Run("close"); }
        Assert.Same(before, WorldPawnPool.AllPawns);
        Assert.True(WorldPawnPool.Loaded);
    }

    [Fact]
    public void DeployQueueKeepsOrderAndNames()
    {
        // The first entry is queued from another thread, and that thread is joined before the
        // second entry is queued. This fixes the order the queue must keep across threads.
        var worker = new Thread(() => WorldPawnPool.EnqueueDeploy("q1", "1", "First", "{}"));
        worker.Start();
        worker.Join();
        WorldPawnPool.EnqueueDeploy("q2", "2", "Second", "{}");
        Assert.Equal(new[] { "First", "Second" }, WorldPawnPool.GetDeployQueueNames().TakeLast(2));
    }

    [Fact]
    public void RegistrySurvivesSaveAndLoad()
    {
        Run("world", "generate", "pawns 2", "start");
        var pawns = Find.CurrentMap.mapPawns.AllPawns;
        TwitchPawnData.Instance.RegisterPawn(pawns[0], new TwitchInfo { twitchId = "900000001", status = "vip" });
        TwitchPawnData.Instance.RegisterPawn(pawns[1], new TwitchInfo { twitchId = "900000002", status = "moderator" });
        // A unique temporary file keeps runs apart, and saving then loading it rebuilds the
        // registry from what was written.
        string file = Path.Combine(Path.GetTempPath(), "wor-registry-" + Guid.NewGuid() + ".xml");
        Run("save " + file, "load " + file);

        var data = TwitchPawnData.Instance;
        foreach (var (id, status) in new[] { ("900000001", "vip"), ("900000002", "moderator") })
        {
            Pawn pawn = data.FindPawnByTwitchId(id);
            Assert.NotNull(pawn);
            Assert.True(data.TryGetInfo(pawn, out var info));
            Assert.Equal(status, info.status);
        }
        // A viewer's earlier pawn leaving the registry does not take the later one's link with it.
        Pawn earlier = data.FindPawnByTwitchId("900000001"), later = data.FindPawnByTwitchId("900000002");
        // The later pawn is linked to the earlier pawn's id and then the earlier pawn is
        // unregistered; the id must still lead to the later pawn.
        data.RegisterPawn(later, new TwitchInfo { twitchId = "900000001" });
        data.UnregisterPawn(earlier);
        Assert.Same(later, data.FindPawnByTwitchId("900000001"));
    }

    [Fact]
    public void UploadsDefsTranslationsAndTextures()
    {
        var paths = Server.Table("textures").Select(t => t["storage_path"].ToString()).ToList();
        Assert.Contains("World_of_Rim/ModIcon/fr_ixlelin_worldofrim_none.png", paths);
        Assert.Contains("Core/Hair/Bob_none.png", paths);
        Assert.Contains("Core/WornBody/Apparel_Pants_Male_north.png", paths);
        // Every uploaded texture's stored object must begin with the PNG signature bytes.
        foreach (string path in paths)
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Server.StorageObject("textures/" + path).Take(4));
        Assert.Equal("1.0.0", Rows("mods", "name", "World of Rim").Single()["version"].ToString());
        Assert.NotEmpty(Server.Table("hair_styles"));
        Assert.Contains(Server.Table("translations"), r => r["def_name"].ToString() == "Kind");

        // Switching the language must post translations again, so a POST count above the one taken
        // here shows the re-upload.
        int posts = Server.Requests().Count(r => r.StartsWith("POST /rest/v1/translations"));
        Run("language English");
        WaitFor(() => Server.Requests().Count(r => r.StartsWith("POST /rest/v1/translations")) > posts);
    }

    [Fact]
    public void FailedTextureUploadsGetNoRowsAndLeaveTheModOutdated()
    {
        long mod = SupabaseClient.GetOrCreateMod("Retry Mod");
        var texture = new TextureData { ModId = mod, ModName = "Retry Mod", DefName = "Thing", Category = "Items", PngBytes = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' } };
        // UploadInBackground is private and static, so it is called through reflection with the
        // texture list and a mod-name-to-version map.
        var upload = typeof(WorldOfRim.Extraction.TextureExtractor).GetMethod("UploadInBackground", BindingFlags.NonPublic | BindingFlags.Static);
        var args = new object[] { new List<TextureData> { texture }, new Dictionary<string, string> { ["Retry Mod"] = "2.0" } };
        string Version() => Rows("mods", "name", "Retry Mod").Single().GetValueOrDefault("version")?.ToString();
        // Every storage POST fails during this call, so no texture row may be written and the
        // mod's version must stay unset.
        Server.Unavailable = "POST /storage/";
        try { upload.Invoke(null, args); }
        finally { Server.Unavailable = null; }
        Assert.Empty(Rows("textures", "mod_id", mod.ToString()));
        Assert.Null(Version());
        // The next run uploads what is missing and only then marks the version stored.
        upload.Invoke(null, args);
        Assert.Single(Rows("textures", "mod_id", mod.ToString()));
        Assert.Equal("2.0", Version());
    }

    [Fact]
    public void BugReportRefusesAnEmptyMessageAndSendsAWrittenOne()
    {
        int before = Server.Table("bug_reports").Count;
        // With nothing typed, Send writes no row.
        Run("settings", "click Report a bug", "click Send");
        Assert.Equal(before, Server.Table("bug_reports").Count);
        // Fills the typed text at index 1 and redraws, so the window picks up the message before
        // Send is clicked.
        HostInput.TypedText[1] = "The pod never opened";
        Run("draw", "click Send");
        var row = Server.Table("bug_reports").Last();
        Assert.Equal("The pod never opened", row["message"].ToString());
        Assert.Equal("100000001", row["channel_id"].ToString());
        Run("close", "close");
    }

    [Fact]
    public void SpawnConfigIsFetchedEditedAndSaved()
    {
        string seeded = Rows("streamer_config", "channel_id", "100000001").Single()["spawn_config"].ToJsonString();
        Run("settings");
        // Draws the window, toggles the first checkbox and keeps drawing until the edited config
        // is saved. The stored spawn_config must then differ from the seeded one.
        Run("draw 3", "check 0", "draw 70");
        WaitFor(() => Logged("Config saved to Supabase"));
        Run("close");
        Assert.NotEqual(seeded, Rows("streamer_config", "channel_id", "100000001").Single()["spawn_config"].ToJsonString());
    }

    [Fact]
    public void WorldCreationUsesPoolFactionsWithColoursLeadersAndRelations()
    {
        // Opening world creation lists the pool's factions, and generating the world then applies
        // their colour, leader and relations.
        Run("world");
        var page = Find.WindowStack.Windows.OfType<Page_CreateWorldParams>().Single();
        Assert.Contains(page.Factions, d => d.fixedName == "Mod Wardens");
        // The game's own configurable factions stay beside the pool's.
        Assert.Contains(FactionGenerator.ConfigurableFactions, d => d.defName == "OutlanderCivil" && d.fixedName == null);
        Run("generate");
        var wardens = Find.FactionManager.AllFactionsListForReading.Single(f => f.Name == "Mod Wardens");
        var hands = Find.FactionManager.AllFactionsListForReading.Single(f => f.Name == "Green Hands");
        // The red channel must be 0x33 / 255, compared to three places.
        Assert.Equal(0x33 / 255f, wardens.color.r, 3);
        Assert.Equal("ModAlice", ((NameTriple)wardens.leader.Name).Last);
        // The relation between the two pool factions is an alliance with a base goodwill of 80.
        Assert.Equal(FactionRelationKind.Ally, wardens.RelationWith(hands).kind);
        Assert.Equal(80, wardens.RelationWith(hands).baseGoodwill);
    }
}
