/*
 * Keeps an in-memory snapshot of backend factions, the Twitch ids of their members and the
 * relations between them. Reload fetches all three tables on a new thread, parses them, attaches
 * each member to its faction, and then swaps the new lists in under poolLock while setting Loaded.
 * The static constructor starts the first load when the mod starts, and readers can take a list
 * copy through GetFactionsCopy.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Verse;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.Factions;

/// <summary>
/// Global cache of factions on the WoR backend. Loaded in the background at mod start
/// and on each Reload. Thread-safe (background loads, main-thread reads).
/// </summary>
[StaticConstructorOnStartup]
public static class WorldFactionPool
{
    /// <summary>
    /// Reload replaces this list as a whole rather than editing it in place; a failed load leaves
    /// the previous lists.
    /// </summary>
    public static List<FactionEntry> AllFactions = new List<FactionEntry>();
    public static List<FactionRelationEntry> AllRelations = new List<FactionRelationEntry>();
    public static bool Loaded { get; private set; }
    public static bool Loading { get; private set; }

    /// <summary>
    /// Guards the swap of both lists and Loaded, and the copy made in GetFactionsCopy.
    /// </summary>
    private static readonly object poolLock = new object();

    static WorldFactionPool()
    {
        Reload();
    }

    public static void Reload()
    {
        // A call made while a load is in flight is ignored, not queued.
        if (Loading) return;
        Loading = true;

        new Thread(() =>
        {
            try
            {
                // The three requests run one after another; if any of them, or the parsing,
                // throws, nothing is swapped in and the error is logged.
                string fUrl = SupabaseClient.SupabaseUrl + "/rest/v1/world_factions?select=*";
                string fJson = SupabaseClient.Get(fUrl, false);

                string mUrl = SupabaseClient.SupabaseUrl + "/rest/v1/world_faction_members?select=*";
                string mJson = SupabaseClient.Get(mUrl, false);

                string rUrl = SupabaseClient.SupabaseUrl + "/rest/v1/world_faction_relations?select=*";
                string rJson = SupabaseClient.Get(rUrl, false);

                var factions = ParseFactions(fJson);
                var members = ParseMembers(mJson);
                var relations = ParseRelations(rJson);

                // Attach members to factions
                var byId = new Dictionary<string, FactionEntry>();
                // If two factions share an id, members attach to the later one in the response,
                // though both stay in the list.
                foreach (var f in factions) byId[f.id] = f;
                foreach (var m in members)
                {
                    // Members whose faction_id matches no loaded faction are dropped.
                    if (byId.TryGetValue(m.factionId, out var f))
                        f.memberTwitchIds.Add(m.twitchId);
                }

                lock (poolLock)
                {
                    AllFactions = factions;
                    AllRelations = relations;
                    Loaded = true;
                }
                Log.Message($"[WorldOfRim] WorldFactionPool: loaded {factions.Count} factions, {members.Count} members, {relations.Count} relations.");
            }
            catch (Exception ex)
            {
                Log.Error($"[WorldOfRim] WorldFactionPool load failed: {ex.Message}");
            }
            finally
            {
                // Reset in finally so that a failed load still allows another Reload.
                Loading = false;
            }
        }).Start();
    }

    /// <summary>
    /// Returns a new list that the caller can iterate while a reload swaps AllFactions; the
    /// FactionEntry objects themselves are shared.
    /// </summary>
    public static List<FactionEntry> GetFactionsCopy()
    {
        lock (poolLock) return new List<FactionEntry>(AllFactions);
    }

    private static List<FactionEntry> ParseFactions(string json)
    {
        var list = new List<FactionEntry>();
        // A null response or one that is exactly an empty array yields an empty list; rows without
        // an id or faction_def are skipped.
        if (json == null || json == "[]") return list;
        foreach (var obj in JsonParser.SplitObjects(json))
        {
            var f = new FactionEntry();
            f.id = JsonParser.ExtractString(obj, "id");
            f.name = JsonParser.ExtractString(obj, "name");
            f.factionDef = JsonParser.ExtractString(obj, "faction_def");
            f.color = JsonParser.ExtractString(obj, "color");
            f.leaderTwitchId = JsonParser.ExtractString(obj, "leader_twitch_id");
            f.description = JsonParser.ExtractString(obj, "description");
            f.iconPath = JsonParser.ExtractString(obj, "icon_path");
            if (f.id != null && f.factionDef != null) list.Add(f);
        }
        return list;
    }

    private static List<FactionMemberEntry> ParseMembers(string json)
    {
        var list = new List<FactionMemberEntry>();
        if (json == null || json == "[]") return list;
        foreach (var obj in JsonParser.SplitObjects(json))
        {
            var m = new FactionMemberEntry();
            m.factionId = JsonParser.ExtractString(obj, "faction_id");
            m.twitchId = JsonParser.ExtractString(obj, "twitch_id");
            // role defaults to member when the field is absent.
            m.role = JsonParser.ExtractString(obj, "role") ?? "member";
            if (m.factionId != null && m.twitchId != null) list.Add(m);
        }
        return list;
    }

    private static List<FactionRelationEntry> ParseRelations(string json)
    {
        var list = new List<FactionRelationEntry>();
        if (json == null || json == "[]") return list;
        foreach (var obj in JsonParser.SplitObjects(json))
        {
            var r = new FactionRelationEntry();
            r.factionAId = JsonParser.ExtractString(obj, "faction_a");
            r.factionBId = JsonParser.ExtractString(obj, "faction_b");
            r.relationKind = JsonParser.ExtractString(obj, "relation_kind") ?? "neutral";
            string gw = JsonParser.ExtractNumber(obj, "goodwill");
            // goodwill stays 0 when the field is missing or is not an integer.
            if (gw != null) int.TryParse(gw, out r.goodwill);
            if (r.factionAId != null && r.factionBId != null) list.Add(r);
        }
        return list;
    }
}

public class FactionEntry
{
    public string id;
    public string name;
    public string factionDef;
    public string color;
    public string leaderTwitchId;
    public string description;
    public string iconPath;
    /// <summary>
    /// Filled during Reload from the members table; it starts empty.
    /// </summary>
    public List<string> memberTwitchIds = new List<string>();
}

public class FactionMemberEntry
{
    public string factionId;
    public string twitchId;
    public string role;
}

public class FactionRelationEntry
{
    public string factionAId;
    public string factionBId;
    public string relationKind;
    public int goodwill;
}
