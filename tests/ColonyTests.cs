// A running colony: viewer requests, pool refill, status sync, a ban, the Twitch tab and labels.
using RimWorld;
using Verse;
using WorldOfRim.Example;
using WorldOfRim.Infrastructure;
using WorldOfRim.Pawns;
using Xunit;
using static WorldOfRim.Tests.Session;

namespace WorldOfRim.Tests;

[Collection("session")]
public class ColonyTests
{
    static Pawn Viewer(string twitchId) => TwitchPawnData.Instance.FindPawnByTwitchId(twitchId);
    static string Status(string requestId) =>
        HostStart.Server.Table("pawn_requests").Single(r => r["id"].ToString() == requestId)["status"].ToString();
    static string Request(string twitchId, string spawnType) => HostStart.Server.Insert("pawn_requests",
        $"{{\"channel_id\":\"100000001\",\"twitch_id\":\"{twitchId}\",\"viewer_name\":\"V{twitchId}\",\"pawn_config\":{{\"name\":\"V{twitchId}\"}},\"spawn_type\":\"{spawnType}\",\"status\":\"pending\"}}")["id"].ToString();

    [Fact]
    public void ViewersArriveTakeTheirStatusesAndABanBringsAReplacement()
    {
        Run("world", "generate", "pawns 3", "start", "tick 300");
        // Followers without a character get one, and the unnamed pool is refilled.
        WaitFor(() => Logged("Generated 1 pawns for Twitch viewers") && Logged("Pawn pool refilled"));
        Assert.Single(HostStart.Server.Table("world_pawns"), r => r["twitch_id"].ToString() == "200000006");
        Assert.True(HostStart.Server.Table("pawn_pool").Count > 2);
        // When the stored characters can't be read, none is overwritten.
        string Stored() => HostStart.Server.Table("world_pawns").Single(r => r["twitch_id"].ToString() == "200000001")["pawn_config"].ToJsonString();
        string alice = Stored();
        HostStart.Server.Unavailable = "GET /rest/v1/world_pawns";
        try { TwitchPawnGenerator.FetchAndGeneratePawns(); WaitFor(() => !TwitchPawnGenerator.Generating); }
        finally { HostStart.Server.Unavailable = null; }
        Assert.Equal(alice, Stored());

        // The pending drop-pod request arrives, is reported spawned and recorded in the pool.
        WaitFor(() => { Run("tick 1"); return Logged("Pawn 'SubDave' spawned via DropPod"); });
        Pawn dave = Viewer("200000004");
        Assert.Equal("Sub", ((NameTriple)dave.Name).First);
        WaitFor(() => Status("5f1d2c3b-4a59-4e68-8d7c-0b1a2c3d4e5f") == "spawned");
        Assert.Contains(Find.LetterStack.letters, l => l.text.Contains("Dave arrived by drop pod"));

        // Roles from Helix became statuses and first names.
        foreach (var p in Find.CurrentMap.mapPawns.AllPawns.Where(p => TwitchPawnData.Instance.TryGetInfo(p, out _)))
        {
            TwitchPawnData.Instance.TryGetInfo(p, out var info);
            Assert.Equal(TwitchStatusHelper.ToLabel(TwitchStatusHelper.Parse(info.status)), ((NameTriple)p.Name).First);
        }

        // The banned viewer walks in; the next sync strikes him down and a replacement arrives in his gear.
        WaitFor(() => { Run("tick 30"); return Viewer("200000006") != null; });
        Pawn frank = Viewer("200000006");
        var gear = frank.apparel.WornApparel.Select(a => a.def).ToList();
        int before = Find.CurrentMap.mapPawns.AllPawns.Count(p => !p.Dead);
        Run("tick 3800");
        WaitFor(() => { Run("tick 1"); return frank.Dead; });
        Assert.Equal(before, Find.CurrentMap.mapPawns.AllPawns.Count(p => !p.Dead));
        Assert.Contains(frank.health.hediffSet.hediffs, h => h.def.defName == "WoR_BannedFromTwitch");
        Assert.Contains(Find.LetterStack.letters, l => l.def == LetterDefOf.Death && l.text.Contains("Frank"));
        var replacement = Find.CurrentMap.mapPawns.AllPawns.Last();
        Assert.All(gear, g => Assert.Contains(replacement.apparel.WornApparel, a => a.def == g));
        // A viewer's death is reported; a resurrection bought for it brings the pawn back.
        // Another pawn of the same viewer stays registered; the death is still reported once.
        const string daveRequest = "5f1d2c3b-4a59-4e68-8d7c-0b1a2c3d4e5f";
        TwitchPawnData.Instance.TryGetInfo(dave, out var daveInfo);
        TwitchPawnData.Instance.RegisterPawn(frank, new TwitchInfo { twitchId = "200000004" });
        TwitchPawnData.Instance.RegisterPawn(dave, daveInfo);
        Viewer("200000004").Kill(null);
        WaitFor(() => { Run("tick 60"); return Status(daveRequest) == "dead"; });
        SupabaseClient.Patch(SupabaseClient.SupabaseUrl + "/rest/v1/pawn_requests?id=eq." + daveRequest, "{\"status\":\"waiting-resurrect\"}", false);
        WaitFor(() => { Run("tick 60"); return Status(daveRequest) == "resurrected"; });
        Assert.False(Viewer("200000004").Dead);
        Assert.DoesNotContain(HostStart.Server.Table("pawn_requests"), r => r["twitch_id"]?.ToString() == "200000004" && r["status"]?.ToString() == "dead");

        // A raid arrives in a hostile faction, not in the colony; a stranger in black arrives in black.
        // An older pending row that can't be read holds neither back.
        HostStart.Server.Insert("pawn_requests", "{\"channel_id\":\"100000001\",\"twitch_id\":\"200000007\",\"status\":\"pending\"}");
        string raid = Request("200000009", "raid_edge_walk"), stranger = Request("200000008", "stranger_in_black");
        WaitFor(() => { Run("tick 60"); return Status(raid) == "spawned" && Status(stranger) == "spawned"; });
        Assert.True(Viewer("200000009").Faction.HostileTo(Faction.OfPlayer));
        Assert.Contains(Viewer("200000008").apparel.WornApparel, a => a.def.defName == "Apparel_CowboyHat");
    }

    [Fact]
    public void TwitchTabFetchesFollowAndSubscriptionAndViewerLabelsAreNameplates()
    {
        // The first pawns come from the viewer pool, the last are the game's own.
        Run("world", "generate", "pawns 6", "start");
        Pawn pawn = Find.CurrentMap.mapPawns.AllPawns.Last(PawnBuilder.IsTwitchPawn);
        Pawn other = Find.CurrentMap.mapPawns.AllPawns.Last(p => !PawnBuilder.IsTwitchPawn(p));
        TwitchPawnData.Instance.RegisterPawn(pawn, new TwitchInfo { twitchId = "200000004", status = "subscriber", subMonths = 5 });
        Find.Selector.Select(pawn);
        TwitchPawnData.Instance.TryGetInfo(pawn, out var info);
        // A failed request changes nothing, and a later draw tries again.
        int fetches = Count("TwitchTab fetch");
        HostStart.Server.Unavailable = "GET /helix/subscriptions?broadcaster_id=100000001&user_id=";
        try { Run("tabs"); WaitFor(() => Count("TwitchTab fetch") > fetches); }
        finally { HostStart.Server.Unavailable = null; }
        Assert.Equal(("subscriber", 5, false), (info.status, info.subMonths, info.followLoaded));
        // The details are applied on the game's thread, between frames.
        static int Subs() => HostStart.Server.Requests().Count(r => r.Contains("subscriptions?broadcaster_id=100000001&user_id=200000004"));
        int subs = Subs();
        Run("tabs");
        Assert.True(SpinWait.SpinUntil(() => Subs() > subs, 5000));
        Thread.Sleep(200);
        Assert.False(info.followLoaded);
        WaitFor(() => { Run("tabs"); return info.followLoaded; });
        Assert.True(info.followMonths > 12);
        Assert.True(info.subMonths >= 1);

        var output = new StringWriter();
        var console = Console.Out;
        HostInput.Quiet = false;
        Console.SetOut(output);
        try { Run("labels"); }
        finally { Console.SetOut(console); HostInput.Quiet = true; }
        // The viewer's label is drawn on a plate bordered in the subscriber colour; the other keeps the game's.
        Assert.DoesNotContain("label: " + pawn.LabelShort, output.ToString());
        Assert.Contains("| " + pawn.LabelShort, output.ToString());
        Assert.Contains("label: " + other.LabelShort, output.ToString());
        var plate = (UnityEngine.Texture2D)UnityEngine.GUI.lastDrawn;
        var edge = plate.GetPixel(0, plate.height / 2);
        var sub = TwitchStatusHelper.ToTabColor(TwitchStatus.Subscriber);
        Assert.Equal((sub.r, sub.g, sub.b), (edge.r, edge.g, edge.b));
    }
}
