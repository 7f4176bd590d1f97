/*
 * Turns Twitch role lists into per-viewer statuses. FetchAllUserIds runs on the background thread,
 * paging through a Helix endpoint and collecting user_id values into a set. ApplySyncResult runs
 * on the game thread and checks each registered viewer against the five sets. It rewrites the
 * pawn's first name when the status changes and counts bans, then passes living banned pawns to
 * BanEnforcer after the loop. ReconstructMissingTwitchIds fills blank ids by matching pawn last
 * names to pool twitch names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using WorldOfRim.Infrastructure;
using WorldOfRim.Pawns;

namespace WorldOfRim.Sync
{
    /// <summary>Result of a background Twitch data fetch — passed back to game thread via queue.</summary>
    public class SyncResult
    {
        /// <summary>
        /// One set of Twitch user ids per role, filled by FetchAllUserIds on the worker thread and
        /// read once by ApplySyncResult.
        /// </summary>
        public HashSet<string> moderatorIds = new HashSet<string>();
        public HashSet<string> vipIds = new HashSet<string>();
        public HashSet<string> bannedIds = new HashSet<string>();
        public HashSet<string> subscriberIds = new HashSet<string>();
        public HashSet<string> followerIds = new HashSet<string>();
    }

    public static class StatusSyncer
    {
        /// <summary>
        /// Fetches at most 50 pages; with the first=100 the URLs carry, that caps each list at 5000
        /// ids. A null response, empty data, or a missing pagination cursor stops the loop and
        /// returns whatever was gathered, so a failed request gives a partial or empty set.
        /// </summary>
        public static HashSet<string> FetchAllUserIds(string baseUrl)
        {
            var ids = new HashSet<string>();
            string cursor = null;

            for (int page = 0; page < 50; page++)
            {
                string url = baseUrl;
                if (cursor != null)
                    url += "&after=" + Uri.EscapeDataString(cursor);

                string response = TwitchAuth.TwitchGet(url);
                if (response == null) break;

                string dataJson = JsonParser.ExtractArrayContent(response, "data");
                if (dataJson == null || dataJson.Trim().Length == 0) break;

                var items = JsonParser.SplitObjects(dataJson);
                foreach (var item in items)
                {
                    string userId = JsonParser.ExtractString(item, "user_id");
                    if (userId != null)
                        ids.Add(userId);
                }

                var paginationObj = JsonParser.ExtractObject(response, "pagination");
                if (paginationObj == null) break;
                cursor = JsonParser.ExtractString(paginationObj, "cursor");
                if (string.IsNullOrEmpty(cursor)) break;
            }

            return ids;
        }

        public static void ApplySyncResult(SyncResult result)
        {
            if (TwitchPawnData.Instance == null) return;

            var allRegistered = TwitchPawnData.Instance.GetAllRegistered();
            var pawnsToEnforce = new List<Pawn>();

            foreach (var kvp in new List<KeyValuePair<int, TwitchInfo>>(allRegistered))
            {
                var info = kvp.Value;
                if (string.IsNullOrEmpty(info.twitchId)) continue;

                try
                {
                    var twitchStatus = TwitchStatusHelper.FromSets(
                        info.twitchId,
                        result.moderatorIds, result.vipIds, result.subscriberIds,
                        result.followerIds, result.bannedIds);

                    // A banned viewer's status and name are left untouched; bans rises on every
                    // pass while the viewer is still registered, and only a living pawn is queued.
                    if (twitchStatus == TwitchStatus.Banned)
                    {
                        info.bans++;
                        var pawn = TwitchPawnData.Instance.FindPawnByTwitchId(info.twitchId);
                        if (pawn != null && !pawn.Dead)
                            pawnsToEnforce.Add(pawn);
                        continue;
                    }

                    // The enum name is lowercased for comparison with the stored status, so the
                    // pawn is renamed only when this string differs from the last one stored.
                    string newStatus = twitchStatus.ToString().ToLower();
                    if (newStatus != info.status)
                    {
                        info.status = newStatus;
                        var pawn = TwitchPawnData.Instance.FindPawnByTwitchId(info.twitchId);
                        // Only NameTriple names are rewritten: the first slot becomes the status
                        // label, while nick and last name (matched against twitch names during
                        // reconstruction) are kept.
                        if (pawn != null && pawn.Name is NameTriple oldName)
                        {
                            string twitchLabel = TwitchStatusHelper.ToLabel(twitchStatus);
                            pawn.Name = new NameTriple(twitchLabel, oldName.Nick, oldName.Last);
                        }
                        Log.Message("[WorldOfRim] Twitch status updated for " + info.twitchId + ": " + newStatus);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[WorldOfRim] Sync error for " + info.twitchId + ": " + ex.Message);
                }
            }

            // Enforce bans — deferred to game thread so Map objects are valid
            foreach (var pawn in pawnsToEnforce)
            {
                try
                {
                    // The map is read when enforcement runs; a pawn not on any map is skipped, so
                    // only its bans counter changed this pass.
                    Map map = pawn.Map;
                    if (map != null)
                        BanEnforcer.Enforce(pawn, map);
                }
                catch (Exception ex)
                {
                    Log.Error("[WorldOfRim] BanEnforcer.Enforce failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fills in blank twitch ids on registry entries. For each one, it finds the pawn by thing
        /// id and takes the first pool entry whose twitchName equals the pawn's last name, ignoring
        /// case. The pawn is then re-registered with the updated info. Pawns that aren't found or
        /// have no NameTriple last name stay blank. Counts are logged at the end.
        /// </summary>
        public static void ReconstructMissingTwitchIds()
        {
            if (TwitchPawnData.Instance == null) return;

            var allRegistered = TwitchPawnData.Instance.GetAllRegistered();
            int total = allRegistered.Count;
            int missingBefore = 0;
            int reconstructed = 0;

            foreach (var kvp in new List<KeyValuePair<int, TwitchInfo>>(allRegistered))
            {
                if (!string.IsNullOrEmpty(kvp.Value.twitchId)) continue;
                missingBefore++;

                Pawn pawn = FindPawnByThingId(kvp.Key);
                if (pawn == null) continue;

                string pawnLastName = (pawn.Name as NameTriple)?.Last;
                if (string.IsNullOrEmpty(pawnLastName)) continue;

                // Match against stored Twitch pawn names
                lock (WorldPawnPool.poolLock)
                {
                    foreach (var entry in WorldPawnPool.AllPawns)
                    {
                        if (string.Equals(entry.twitchName, pawnLastName, StringComparison.OrdinalIgnoreCase))
                        {
                            kvp.Value.twitchId = entry.twitchId;
                            TwitchPawnData.Instance.RegisterPawn(pawn, kvp.Value);
                            reconstructed++;
                            Log.Message("[WorldOfRim] Reconstructed twitchId for " + pawnLastName + ": " + entry.twitchId);
                            break;
                        }
                    }
                }
            }

            Log.Message($"[WorldOfRim] TwitchId reconstruction: {total} registered, {missingBefore} missing, {reconstructed} reconstructed.");
        }

        /// <summary>
        /// Linear search of every map's pawns first, then all world pawns alive or dead; returns
        /// null if no thing id matches.
        /// </summary>
        private static Pawn FindPawnByThingId(int thingId)
        {
            if (Find.Maps != null)
            {
                foreach (Map map in Find.Maps)
                    foreach (Pawn p in map.mapPawns.AllPawns)
                        if (p.thingIDNumber == thingId) return p;
            }
            foreach (Pawn p in Find.WorldPawns.AllPawnsAliveOrDead)
                if (p.thingIDNumber == thingId) return p;
            return null;
        }
    }
}
