/*
 * Finds the streamer's Twitch followers and subscribers who have no stored character yet,
 * generates a random RimWorld pawn for each, serializes it to JSON and upserts the rows in batches
 * of 50 into the world_pawns table. A separate path tops up the pawn_pool table with unnamed
 * pawns. FetchAndGeneratePawns does its network reads on a background thread, then queues pawn
 * creation as a long event. The volatile _generating and _fillingPool flags stop a second run of
 * each path from starting while one is active, and GeneratedCount and TotalViewers expose
 * progress. JSON is read by string search and written by concatenation, with string values escaped
 * through SupabaseClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.Pawns
{
    public static class TwitchPawnGenerator
    {
        /// <summary>
        /// Set on the caller's thread before the worker starts. It is cleared when there are no new
        /// viewers, when the background fetch throws, or after the queued generation finishes. It
        /// is volatile so other threads see the latest value.
        /// </summary>
        private static volatile bool _generating;
        /// <summary>
        /// RefillPoolIfNeeded generates enough pawns to bring the counted pool up to this size.
        /// </summary>
        private const int PoolTargetSize = 1000;
        /// <summary>
        /// A refill starts only when fewer pool rows than this are counted. The same value also
        /// caps the Twitch paging loops at 100 pages and sets the GetPoolCount query limit.
        /// </summary>
        private const int PoolRefillThreshold = 100;
        /// <summary>
        /// Rows sent per upsert request, for both world_pawns and pawn_pool.
        /// </summary>
        private const int PoolBatchSize = 50;
        /// <summary>
        /// Stops RefillPoolIfNeeded from starting again while a refill is running.
        /// </summary>
        private static volatile bool _fillingPool;

        public static bool Generating => _generating;
        /// <summary>
        /// Reset to 0 at the start of each run. It counts rows queued for upload, not uploads
        /// confirmed by the server.
        /// </summary>
        public static int GeneratedCount { get; private set; }
        /// <summary>
        /// Number of distinct viewers without a stored row, set once fetching is done. Compare it
        /// with GeneratedCount to show progress.
        /// </summary>
        public static int TotalViewers { get; private set; }

        /// <summary>
        /// One Twitch user taken from the follower or subscriber list. The status field is
        /// "follower" or "subscriber", depending on which endpoint returned the user.
        /// </summary>
        private class TwitchViewer
        {
            public string twitchId;
            public string displayName;
            public string status;
        }

        public static void FetchAndGeneratePawns()
        {
            if (_generating)
            {
                Log.Warning("[WorldOfRim] Pawn generation already in progress.");
                return;
            }
            if (!TwitchAuth.IsAuthenticated)
            {
                Log.Warning("[WorldOfRim] Not authenticated with Twitch.");
                return;
            }
            if (Verse.Current.Game == null || Find.CurrentMap == null)
            {
                Log.Warning("[WorldOfRim] A game must be loaded to generate pawns.");
                return;
            }

            // The flag is raised here, before the thread exists, so a second call made right away
            // is rejected by the check above.
            _generating = true;
            GeneratedCount = 0;

            new Thread(() =>
            {
                try
                {
                    // Stored ids are read first so that viewers already in world_pawns are skipped
                    // below.
                    HashSet<string> existingIds = FetchExistingTwitchIds();
                    if (existingIds == null)
                    {
                        // Without the stored ids every viewer would count as new and overwrite
                        // their stored pawn, so nothing is generated this time.
                        Log.Warning("[WorldOfRim] Could not read world_pawns: " + SupabaseClient.LastError);
                        _generating = false;
                        return;
                    }
                    Log.Message($"[WorldOfRim] {existingIds.Count} pawns already in world_pawns.");

                    List<TwitchViewer> viewers = new List<TwitchViewer>();
                    FetchFollowers(viewers);
                    Log.Message($"[WorldOfRim] {viewers.Count} followers fetched.");
                    // Subscribers are appended after followers, so a viewer who is both appears
                    // twice in the list. The dedupe below keeps the earlier follower entry.
                    FetchSubscribers(viewers);
                    Log.Message($"[WorldOfRim] {viewers.Count} total viewers after subs.");

                    List<TwitchViewer> newViewers = new List<TwitchViewer>();
                    HashSet<string> seen = new HashSet<string>();
                    foreach (TwitchViewer v in viewers)
                    {
                        // The existing-id check runs first, and seen.Add returns false for a
                        // repeat, so each new id passes once. For example, ids [a, b, a] with
                        // existing {b} yield [a].
                        if (!existingIds.Contains(v.twitchId) && seen.Add(v.twitchId))
                            newViewers.Add(v);
                    }

                    TotalViewers = newViewers.Count;
                    Log.Message($"[WorldOfRim] {newViewers.Count} new viewers need pawns.");

                    if (newViewers.Count == 0)
                    {
                        // No long event is queued on this path, so the flag must be cleared here.
                        _generating = false;
                        return;
                    }

                    // Generation is queued as a long event with doAsynchronously set to false, so
                    // pawn creation and destruction run on the game's main thread rather than this
                    // worker. The flag drops only after the whole batch is done.
                    LongEventHandler.QueueLongEvent(() =>
                    {
                        GeneratePawnsForViewers(newViewers);
                        _generating = false;
                    }, "WorldOfRim_GeneratingPawns", false, null, true, false, null);
                }
                catch (Exception ex)
                {
                    // Only the message is logged. Clearing the flag lets a later call try again.
                    Log.Error("[WorldOfRim] FetchAndGeneratePawns error: " + ex.Message);
                    _generating = false;
                }
            }).Start();
        }

        /// <summary>
        /// Collects every twitch_id in world_pawns by searching the raw response text for the key
        /// pattern rather than parsing it. A "[]" response gives an empty set, so every fetched
        /// viewer counts as new; a failed request gives null.
        /// </summary>
        private static HashSet<string> FetchExistingTwitchIds()
        {
            HashSet<string> ids = new HashSet<string>();
            string json = SupabaseClient.Get(
                "https://pawn-db.example/rest/v1/world_pawns?select=twitch_id", false);
            if (json == null) return null;
            if (json == "[]")
                return ids;

            int pos = 0;
            while (pos < json.Length)
            {
                int idx = json.IndexOf("\"twitch_id\":\"", pos);
                if (idx < 0) break;
                // 13 is the length of the searched text "\"twitch_id\":\"", so start lands on the
                // value's first character. For example, in {"twitch_id":"123"} start points at
                // '1', end at the following quote, and "123" is added.
                int start = idx + 13;
                int end = json.IndexOf('"', start);
                if (end < 0) break;
                ids.Add(json.Substring(start, end - start));
                // Searching resumes past the closing quote so the same match is not found again.
                pos = end + 1;
            }
            return ids;
        }

        /// <summary>
        /// Pages through the Helix followers endpoint 100 entries at a time, passing each returned
        /// cursor as "after". It stops when no cursor comes back or after 100 pages, which is at
        /// most 10,000 followers. A null response ends the loop but keeps the entries added by
        /// earlier pages.
        /// </summary>
        private static void FetchFollowers(List<TwitchViewer> viewers)
        {
            string cursor = "";
            int maxPages = PoolRefillThreshold;
            for (int page = 0; page < maxPages; page++)
            {
                string url = "https://api.twitch.tv/helix/channels/followers?broadcaster_id="
                    + TwitchAuth.StreamerId + "&first=100";
                if (!string.IsNullOrEmpty(cursor)) url += "&after=" + cursor;

                string json = TwitchAuth.TwitchGet(url);
                if (json == null) return;

                ParseViewersFromData(json, viewers, "follower");
                cursor = ExtractPagination(json);
                // A missing or empty cursor marks the last page.
                if (string.IsNullOrEmpty(cursor)) break;
            }
        }

        /// <summary>
        /// Same paging scheme as FetchFollowers, with the same 100-page cap, against the
        /// subscriptions endpoint. Entries are tagged "subscriber".
        /// </summary>
        private static void FetchSubscribers(List<TwitchViewer> viewers)
        {
            string cursor = "";
            int maxPages = PoolRefillThreshold;
            for (int page = 0; page < maxPages; page++)
            {
                string url = "https://api.twitch.tv/helix/subscriptions?broadcaster_id="
                    + TwitchAuth.StreamerId + "&first=100";
                if (!string.IsNullOrEmpty(cursor)) url += "&after=" + cursor;

                string json = TwitchAuth.TwitchGet(url);
                if (json == null) return;

                ParseViewersFromData(json, viewers, "subscriber");
                cursor = ExtractPagination(json);
                if (string.IsNullOrEmpty(cursor)) break;
            }
        }

        /// <summary>
        /// Takes the "data" array, splits it into objects and appends one viewer per object that
        /// has both user_id and user_name. Objects missing either field are skipped. Nothing is
        /// deduplicated here.
        /// </summary>
        private static void ParseViewersFromData(string json, List<TwitchViewer> viewers,
            string defaultStatus)
        {
            string data = JsonParser.ExtractArrayContent(json, "data");
            if (data == null || data.Trim().Length == 0) return;

            string[] objects = JsonParser.SplitObjects(data);
            for (int i = 0; i < objects.Length; i++)
            {
                string obj = objects[i];
                string userId = JsonParser.ExtractString(obj, "user_id");
                string userName = JsonParser.ExtractString(obj, "user_name");
                if (userId != null && userName != null)
                {
                    viewers.Add(new TwitchViewer
                    {
                        twitchId = userId,
                        displayName = userName,
                        status = defaultStatus
                    });
                }
            }
        }

        /// <summary>
        /// Returns pagination.cursor. It returns null when there is no pagination object or no
        /// cursor, and that null ends the paging loops.
        /// </summary>
        private static string ExtractPagination(string json)
        {
            string pag = JsonParser.ExtractObject(json, "pagination");
            if (pag == null) return null;
            return JsonParser.ExtractString(pag, "cursor");
        }

        /// <summary>
        /// Runs inside the long event. Each viewer gets a named pawn config, wrapped with twitch_id
        /// and twitch_name into one row. Rows are upserted on twitch_id whenever 50 collect, and
        /// the rest go after the loop, so 120 viewers give uploads of 50, 50 and 20. A viewer whose
        /// config is null or whose step throws is skipped and the loop goes on.
        /// </summary>
        private static void GeneratePawnsForViewers(List<TwitchViewer> viewers)
        {
            List<string> batchJsons = new List<string>();

            for (int i = 0; i < viewers.Count; i++)
            {
                TwitchViewer v = viewers[i];
                try
                {
                    string pawnJson = GenerateRandomPawnConfig(v.displayName);
                    if (pawnJson == null)
                    {
                        continue;
                    }

                    // twitch_id and twitch_name are escaped as JSON strings, while pawn_config is
                    // inserted raw as a nested object.
                    string json = "{\"twitch_id\":\"" +
                        SupabaseClient.EscapeJsonPublic(v.twitchId) + "\"" +
                        ",\"twitch_name\":\"" + SupabaseClient.EscapeJsonPublic(v.displayName) + "\"" +
                        ",\"pawn_config\":" + pawnJson + "}";
                    batchJsons.Add(json);
                    GeneratedCount++;

                    // Sending and clearing at 50 keeps each request bounded.
                    if (batchJsons.Count >= PoolBatchSize)
                    {
                        SupabaseClient.UpsertBatch("world_pawns", "twitch_id", batchJsons);
                        batchJsons.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[WorldOfRim] Failed to generate pawn for " + v.displayName
                        + ": " + ex.Message);
                }
            }

            // Sends the leftover rows, fewer than 50, that no full batch picked up.
            if (batchJsons.Count > 0)
                SupabaseClient.UpsertBatch("world_pawns", "twitch_id", batchJsons);

            Log.Message("[WorldOfRim] Generated " + GeneratedCount + " pawns for Twitch viewers.");
        }

        /// <summary>
        /// Runs on the calling thread, doing both pawn generation and uploads. When fewer than 100
        /// pool rows are counted, it generates enough unnamed pawns to reach 1000 and upserts them
        /// on the id column 50 at a time. For example, a count of 37 gives 963 pawns: 19 full
        /// batches and one of 13.
        /// </summary>
        public static void RefillPoolIfNeeded()
        {
            if (_fillingPool) return;
            int currentCount = GetPoolCount();
            // At or above the threshold nothing is generated, even when below target. GetPoolCount
            // asks for at most 101 rows, so the logged count here is normally 100 or 101.
            if (currentCount >= PoolRefillThreshold)
            {
                if (currentCount < PoolTargetSize)
                    Log.Message($"[WorldOfRim] Pawn pool: {currentCount}/{PoolTargetSize} (above threshold).");
                return;
            }

            Log.Message($"[WorldOfRim] Pawn pool low ({currentCount}/{PoolTargetSize}), refilling...");
            _fillingPool = true;

            // currentCount is below 100 here, so needed falls between 901 and 1000.
            int needed = PoolTargetSize - currentCount;
            int generated = 0;
            List<string> batch = new List<string>();

            for (int i = 0; i < needed; i++)
            {
                try
                {
                    string pawnJson = GenerateRandomPawnConfig();
                    if (pawnJson == null) continue;
                    // Pool rows carry only pawn_config, with no viewer fields.
                    batch.Add("{\"pawn_config\":" + pawnJson + "}");
                    generated++;

                    if (batch.Count >= PoolBatchSize)
                    {
                        SupabaseClient.UpsertBatch("pawn_pool", "id", batch);
                        batch.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[WorldOfRim] Pool pawn generation failed: " + ex.Message);
                }
            }

            if (batch.Count > 0)
                SupabaseClient.UpsertBatch("pawn_pool", "id", batch);

            // Cleared only after the final upload, so a refill in progress blocks new ones until
            // it ends. The logged total is an estimate: the starting count plus pawns generated.
            _fillingPool = false;
            Log.Message($"[WorldOfRim] Pawn pool refilled: +{generated} pawns (total ~{currentCount + generated}).");
        }

        /// <summary>
        /// Requests at most 101 ids, which is enough to tell whether the pool reaches the 100
        /// threshold, and counts occurrences of the "id" key text. It returns 0 on null, on "[]" or
        /// on any exception, and the caller then treats the pool as low and refills.
        /// </summary>
        private static int GetPoolCount()
        {
            try
            {
                string resp = SupabaseClient.Get(
                    $"https://pawn-db.example/rest/v1/pawn_pool?select=id&limit={PoolRefillThreshold + 1}",
                    false);
                if (resp == null || resp == "[]") return 0;
                int count = 0; int pos = 0;
                // Moving 4 characters skips past the matched "id" text, quotes included, so each
                // key is counted once.
                while ((pos = resp.IndexOf("\"id\"", pos)) >= 0) { count++; pos += 4; }
                return count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Picks a random xenotype from all defs. The xenotype is left null if there are none or
        /// the lookup throws. The method then builds an adult Villager request, generates the pawn,
        /// serializes it under viewerName and destroys it. It returns null when generation yields
        /// nothing or anything throws.
        /// </summary>
        private static string GenerateRandomPawnConfig(string viewerName = null)
        {
            try
            {
                XenotypeDef xenotype = null;
                try
                {
                    List<XenotypeDef> xenotypes = DefDatabase<XenotypeDef>.AllDefsListForReading;
                    if (xenotypes != null && xenotypes.Count > 0)
                        xenotype = xenotypes.RandomElement();
                }
                catch { }

                // The arguments are positional and must follow the PawnGenerationRequest
                // constructor order. The values set here are the Villager kind, the NonPlayer
                // context, the chosen xenotype and the Adult developmental stage.
                PawnGenerationRequest request = new PawnGenerationRequest(
                    PawnKindDefOf.Villager,
                    null,
                    PawnGenerationContext.NonPlayer,
                    null,
                    true, false, false, false, false,
                    1f,
                    false, true, false, false, false, false, false, false, true,
                    0f, 0f,
                    null,
                    1f,
                    null, null, null, null,
                    null, null, null, null,
                    null, null, null, null,
                    false, false, false, false,
                    null, null,
                    xenotype,
                    null, null,
                    0f,
                    DevelopmentalStage.Adult,
                    null, null, null,
                    false, false, false,
                    -1, 0,
                    false);

                Pawn pawn = PawnGenerator.GeneratePawn(request);
                if (pawn == null) return null;

                string json = SerializePawnToJson(pawn, viewerName);
                // Serializing happens before Destroy because it reads the live pawn. Vanish
                // removes the temporary pawn without leaving anything behind.
                if (!pawn.Destroyed) pawn.Destroy(DestroyMode.Vanish);
                return json;
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] GenerateRandomPawnConfig failed for " + viewerName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds one JSON object by hand. The keys name, gender, ages, birth day and year, and the
        /// traits, skills, hediffs and apparel arrays are always written. The other keys appear
        /// only when their source is non-null. The tattoo, ideology and gene sections are each
        /// wrapped in try/catch, so a throw there drops only that section. Every later append
        /// starts with a comma, which works because "name" is always written first. "race" closes
        /// the object.
        /// </summary>
        public static string SerializePawnToJson(Pawn pawn, string nameOverride = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");

            // nameOverride wins. Otherwise the pawn's short label is used, and "Unknown" only when
            // both are null.
            string name = nameOverride ?? pawn.LabelShort ?? "Unknown";
            sb.Append("\"name\":\"" + SupabaseClient.EscapeJsonPublic(name) + "\"");
            // The enum is written through its ToString, for example "Female".
            sb.Append($",\"gender\":\"{pawn.gender}\"");
            sb.Append($",\"age_biological\":{pawn.ageTracker.AgeBiologicalYears}");
            sb.Append($",\"age_chronological\":{pawn.ageTracker.AgeChronologicalYears}");
            sb.Append($",\"birth_day\":{pawn.ageTracker.BirthDayOfYear}");
            sb.Append($",\"birth_year\":{pawn.ageTracker.BirthYear}");

            if (pawn.story?.Childhood != null)
                sb.Append(",\"backstory_childhood\":\"" + SupabaseClient.EscapeJsonPublic(pawn.story.Childhood.defName) + "\"");
            if (pawn.story?.Adulthood != null)
                sb.Append(",\"backstory_adulthood\":\"" + SupabaseClient.EscapeJsonPublic(pawn.story.Adulthood.defName) + "\"");

            if (pawn.story?.hairDef != null)
                sb.Append(",\"hair\":\"" + SupabaseClient.EscapeJsonPublic(pawn.story.hairDef.defName) + "\"");
            if (pawn.style?.beardDef != null)
                sb.Append(",\"beard\":\"" + SupabaseClient.EscapeJsonPublic(pawn.style.beardDef.defName) + "\"");

            if (pawn.story != null)
            {
                sb.Append(",\"hair_color\":\"" + ColorToHex(pawn.story.HairColor)
                    + "\"");
                sb.Append(",\"skin_color\":\"" + ColorToHex(pawn.story.SkinColorBase)
                    + "\"");
            }

            if (pawn.story?.bodyType != null)
                sb.Append(",\"body_type\":\"" + SupabaseClient.EscapeJsonPublic(pawn.story.bodyType.defName) + "\"");

            if (pawn.story?.headType != null)
                sb.Append(",\"head_type\":\"" + SupabaseClient.EscapeJsonPublic(pawn.story.headType.defName) + "\"");

            if (pawn.story?.favoriteColor != null)
                sb.Append(",\"favorite_color\":\"" + ColorToHex(pawn.story.favoriteColor.color) + "\"");

            sb.Append(",\"traits\":[");
            if (pawn.story?.traits != null)
            {
                bool first = true;
                foreach (Trait trait in pawn.story.traits.allTraits)
                {
                    // The first flag puts a comma before every element except the first, giving
                    // [{…},{…}] with no trailing comma. The same pattern is used in the arrays
                    // below.
                    if (!first) sb.Append(",");
                    sb.Append($"{{\"def\":\"{SupabaseClient.EscapeJsonPublic(trait.def.defName)}\",\"degree\":{trait.Degree}}}");
                    first = false;
                }
            }
            sb.Append("]");

            sb.Append(",\"skills\":[");
            if (pawn.skills != null)
            {
                bool first = true;
                foreach (SkillRecord skill in pawn.skills.skills)
                {
                    if (!first) sb.Append(",");
                    // Major and Minor keep their names, and every other passion value is written
                    // as "None".
                    string passion = skill.passion == Passion.Major ? "Major"
                        : skill.passion == Passion.Minor ? "Minor" : "None";
                    bool disabled = skill.TotallyDisabled;
                    sb.Append($"{{\"def\":\"{SupabaseClient.EscapeJsonPublic(skill.def.defName)}\",\"level\":{skill.Level},\"passion\":\"{passion}\"");
                    // The disabled key is added only for totally disabled skills and is omitted
                    // otherwise.
                    if (disabled) sb.Append(",\"disabled\":true");
                    sb.Append("}");
                    first = false;
                }
            }
            sb.Append("]");

            sb.Append(",\"hediffs\":[");
            if (pawn.health?.hediffSet != null)
            {
                bool first = true;
                foreach (var hediff in pawn.health.hediffSet.hediffs)
                {
                    if (!first) sb.Append(",");
                    sb.Append("{\"def\":\"" + SupabaseClient.EscapeJsonPublic(hediff.def.defName) + "\"");
                    if (hediff.Part != null)
                        sb.Append(",\"body_part\":\"" + SupabaseClient.EscapeJsonPublic(hediff.Part.def.defName) + "\"");
                    // F3 with the invariant culture always gives a dot as the decimal separator,
                    // for example severity 0.5 becomes 0.500 whatever the system locale.
                    sb.Append(",\"severity\":" + hediff.Severity.ToString("F3",
                        CultureInfo.InvariantCulture));
                    sb.Append("}");
                    first = false;
                }
            }
            sb.Append("]");

            sb.Append(",\"apparel\":[");
            if (pawn.apparel != null)
            {
                bool first = true;
                foreach (Apparel apparel in pawn.apparel.WornApparel)
                {
                    if (!first) sb.Append(",");
                    sb.Append("{\"def\":\"" + SupabaseClient.EscapeJsonPublic(apparel.def.defName) + "\"");
                    if (apparel.Stuff != null)
                        sb.Append(",\"stuff\":\"" + SupabaseClient.EscapeJsonPublic(apparel.Stuff.defName) + "\"");
                    // A color is written only when DrawColor differs from default(Color).
                    if (apparel.DrawColor != default(Color))
                        sb.Append(",\"color\":\"" + ColorToHex(apparel.DrawColor) + "\"");
                    // Only defs with more than one worn graphic path get a variant. It is the
                    // position of the current path in that list, and it is omitted when the path
                    // is not found there.
                    if (apparel.def.apparel?.wornGraphicPaths != null && apparel.def.apparel.wornGraphicPaths.Count > 1)
                    {
                        string currentPath = apparel.WornGraphicPath;
                        int variantIndex = apparel.def.apparel.wornGraphicPaths.IndexOf(currentPath);
                        if (variantIndex >= 0)
                            sb.Append($",\"variant\":{variantIndex}");
                    }
                    sb.Append("}");
                    first = false;
                }
            }
            sb.Append("]");

            // Tattoos
            try
            {
                if (pawn.style != null)
                {
                    // The NoTattoo defs count as having no tattoo, so no key is written for them.
                    if (pawn.style.BodyTattoo != null && pawn.style.BodyTattoo != TattooDefOf.NoTattoo_Body)
                        sb.Append(",\"tattoo_body\":\"" + SupabaseClient.EscapeJsonPublic(pawn.style.BodyTattoo.defName) + "\"");
                    if (pawn.style.FaceTattoo != null && pawn.style.FaceTattoo != TattooDefOf.NoTattoo_Face)
                        sb.Append(",\"tattoo_face\":\"" + SupabaseClient.EscapeJsonPublic(pawn.style.FaceTattoo.defName) + "\"");
                }
            }
            catch { }

            // Ideology
            try
            {
                if (pawn.ideo?.Ideo != null)
                    sb.Append(",\"ideo_name\":\"" + SupabaseClient.EscapeJsonPublic(pawn.ideo.Ideo.name) + "\"");
            }
            catch { }

            // Genes + Xenotype
            try
            {
                if (pawn.genes != null)
                {
                    var genesList = pawn.genes.GenesListForReading;
                    if (genesList != null && genesList.Count > 0)
                    {
                        sb.Append(",\"genes\":[");
                        bool first = true;
                        foreach (var gene in genesList)
                        {
                            // Inactive genes are skipped. If every gene is inactive the array is
                            // written empty.
                            if (!gene.Active) continue;
                            if (!first) sb.Append(",");
                            sb.Append("\"" + SupabaseClient.EscapeJsonPublic(gene.def.defName) + "\"");
                            first = false;
                        }
                        sb.Append("]");
                    }
                    if (pawn.genes.Xenotype != null)
                        sb.Append(",\"xenotype\":\"" + SupabaseClient.EscapeJsonPublic(pawn.genes.Xenotype.defName) + "\"");
                    // Only a flag is stored for a custom xenotype, not its contents.
                    if (pawn.genes.CustomXenotype != null)
                        sb.Append(",\"xenotype_custom\":true");
                }
            }
            catch { }

            // Equipment
            if (pawn.equipment?.Primary != null)
            {
                ThingWithComps weapon = pawn.equipment.Primary;
                sb.Append(",\"weapon\":{\"def\":\"" + SupabaseClient.EscapeJsonPublic(weapon.def.defName) + "\"");
                if (weapon.Stuff != null)
                    sb.Append(",\"stuff\":\"" + SupabaseClient.EscapeJsonPublic(weapon.Stuff.defName) + "\"");
                if (weapon.DrawColor != default(Color))
                    sb.Append(",\"color\":\"" + ColorToHex(weapon.DrawColor) + "\"");
                sb.Append("}");
            }

            // race is written last and carries the pawn's ThingDef name.
            sb.Append(",\"race\":\"" + SupabaseClient.EscapeJsonPublic(pawn.def.defName) + "\"");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Converts a Unity color's RGB components (0 to 1) to #RRGGBB, rounding each to 0–255 and
        /// dropping alpha. For example, (1, 0.25, 0) gives 255, 64, 0 and then "#FF4000". The clamp
        /// keeps out-of-range floats within two hex digits.
        /// </summary>
        private static string ColorToHex(Color c)
        {
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            return $"#{r:X2}{g:X2}{b:X2}";
        }
    }
}
