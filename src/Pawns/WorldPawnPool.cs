/*
 * Keeps an in-memory snapshot of the viewers' stored characters (the world_pawns table) and the
 * queue of viewer pawns waiting to be deployed. Reload fetches the table on a new thread, parses
 * it and swaps the new list in under poolLock while setting Loaded; RunIfReady starts the first
 * load once the streamer is signed in. UpsertPawn records a spawned viewer in the pool and the
 * table. The deploy queue is only filled and read here; nothing takes entries off it yet.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Verse;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.Pawns
{
    /// <summary>One world_pawns row: a viewer and the pawn configuration PawnBuilder reads.</summary>
    public class WorldPawnEntry
    {
        public string twitchId;
        public string twitchName;
        public string pawnConfigJson;
        /// <summary>Celebrity pawns are never handed out as starting pawns; false when the row says nothing.</summary>
        public bool isCelebrity;
    }

    public static class WorldPawnPool
    {
        /// <summary>
        /// Reload replaces this list as a whole; UpsertPawn edits it in place. Readers that walk
        /// it lock poolLock.
        /// </summary>
        public static List<WorldPawnEntry> AllPawns = new List<WorldPawnEntry>();
        public static bool Loaded { get; private set; }
        public static bool Loading { get; private set; }

        public static readonly object poolLock = new object();

        private static readonly List<DeployEntry> deployQueue = new List<DeployEntry>();

        private class DeployEntry
        {
            public string requestId;
            public string twitchId;
            public string name;
            public string pawnConfigJson;
        }

        /// <summary>Loads the pool once the streamer is signed in and it has not been loaded yet.</summary>
        public static void RunIfReady()
        {
            if (Loaded) return;
            if (!TwitchAuth.IsAuthenticated || string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) return;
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
                    string json = SupabaseClient.Get(SupabaseClient.SupabaseUrl + "/rest/v1/world_pawns?select=*", false);
                    if (json == null) throw new Exception(SupabaseClient.LastError ?? "no response");
                    var pawns = ParsePawns(json);
                    lock (poolLock)
                    {
                        AllPawns = pawns;
                        Loaded = true;
                    }
                    Log.Message($"[WorldOfRim] WorldPawnPool: loaded {pawns.Count} viewer pawns.");
                }
                catch (Exception ex)
                {
                    Log.Error($"[WorldOfRim] WorldPawnPool load failed: {ex.Message}");
                }
                finally
                {
                    Loading = false;
                }
            }) { IsBackground = true, Name = "WorldOfRim_PawnPool" }.Start();
        }

        /// <summary>A random entry of the pool, or null when it is empty. kind is the caller's purpose ("faction").</summary>
        public static WorldPawnEntry GetRandomPawn(string kind)
        {
            lock (poolLock)
            {
                if (AllPawns.Count == 0) return null;
                return AllPawns[new System.Random().Next(AllPawns.Count)];
            }
        }

        /// <summary>Adds or replaces the viewer's entry and upserts the world_pawns row on twitch_id.</summary>
        public static void UpsertPawn(string twitchId, string name, string pawnConfigJson)
        {
            if (string.IsNullOrEmpty(twitchId) || string.IsNullOrEmpty(pawnConfigJson)) return;
            lock (poolLock)
            {
                var entry = AllPawns.Find(e => e.twitchId == twitchId);
                if (entry == null) AllPawns.Add(entry = new WorldPawnEntry { twitchId = twitchId });
                entry.twitchName = name;
                entry.pawnConfigJson = pawnConfigJson;
            }
            string row = "{\"twitch_id\":\"" + SupabaseClient.EscapeJsonPublic(twitchId) + "\"" +
                ",\"twitch_name\":\"" + SupabaseClient.EscapeJsonPublic(name) + "\"" +
                ",\"pawn_config\":" + pawnConfigJson + "}";
            new Thread(() =>
            {
                if (SupabaseClient.UpsertBatch("world_pawns", "twitch_id", new List<string> { row }) == 0)
                    Log.Warning("[WorldOfRim] WorldPawnPool: upsert of " + twitchId + " failed: " + (SupabaseClient.LastError ?? "unknown"));
            }) { IsBackground = true }.Start();
        }

        /// <summary>Appends a viewer pawn waiting to be deployed; safe from any thread.</summary>
        public static void EnqueueDeploy(string requestId, string twitchId, string name, string pawnConfigJson)
        {
            lock (deployQueue)
                deployQueue.Add(new DeployEntry { requestId = requestId, twitchId = twitchId, name = name, pawnConfigJson = pawnConfigJson });
        }

        /// <summary>The queued viewers' names in queue order.</summary>
        public static List<string> GetDeployQueueNames()
        {
            lock (deployQueue) return deployQueue.ConvertAll(e => e.name);
        }

        private static List<WorldPawnEntry> ParsePawns(string json)
        {
            var list = new List<WorldPawnEntry>();
            // Rows without a twitch_id or a pawn_config object are skipped.
            foreach (var obj in JsonParser.SplitObjects(json))
            {
                var e = new WorldPawnEntry
                {
                    twitchId = JsonParser.ExtractString(obj, "twitch_id"),
                    twitchName = JsonParser.ExtractString(obj, "twitch_name"),
                    pawnConfigJson = JsonParser.ExtractObject(obj, "pawn_config"),
                    isCelebrity = JsonParser.ExtractString(obj, "is_celebrity") == "true",
                };
                if (e.twitchId == null || e.pawnConfigJson == null) continue;
                list.Add(e);
            }
            return list;
        }
    }
}
