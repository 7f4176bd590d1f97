/*
 * Gathers the game's loaded definitions into JSON rows grouped by table name and upserts them to
 * Supabase in chunks on background threads. The static constructor calls RunIfReady at startup.
 * Once sign-in and a token are present, RunIfReady starts a collection thread. That thread waits
 * for the def database, runs each Collect method in turn, and hands the finished table-to-rows map
 * to a second thread for upload. Most Collect methods share a per-run cache of mod ids and skip
 * any def whose mod id is negative. Every row is built by string formatting through Esc, NullOrStr
 * and F.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using RimWorld;
using Verse;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.Extraction
{
    // Extraction des defs RimWorld → Supabase.
    [StaticConstructorOnStartup]
    public static partial class DefExtractor
    {
        /// <summary>
        /// Maximum rows per upsert request. UploadDefs also multiplies by it when it computes
        /// progress, so with the value 100 that figure reads as a percentage.
        /// </summary>
        private const int BatchSize = 100;

        /// <summary>
        /// Set just before the collection thread starts. Any call to RunIfReady made after it is
        /// set returns at once without starting another thread.
        /// </summary>
        private static bool _hasRun = false;

        // Categories considered inventory items
        private static readonly HashSet<string> INVENTORY_CATEGORIES = new HashSet<string>
        {
            "FoodMeals", "FoodRaw", "Foods", "Medicine", "Drugs", "MortarShells"
        };

        /// <summary>
        /// Runs once the game initialises the class at startup, because of the
        /// StaticConstructorOnStartup attribute. If sign-in or the token is not ready yet, nothing
        /// is set here, so a later RunIfReady call can still start the work.
        /// </summary>
        static DefExtractor()
        {
            RunIfReady();
        }

        /// <summary>
        /// Starts extraction only when three things hold: it has not been started before,
        /// TwitchAuth reports the player as signed in, and SupabaseClient holds a non-empty token.
        /// The work runs on a background thread, so the game's main thread does not wait on it and
        /// the thread does not keep the process alive on exit.
        /// </summary>
        public static void RunIfReady()
        {
            if (_hasRun) return;
            if (!TwitchAuth.IsAuthenticated) return;
            if (string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) return;

            // The flag is set before the thread runs, so a collection or upload that fails is not
            // retried by later calls.
            _hasRun = true;
            new Thread(CollectAndUpload) { IsBackground = true, Name = "WorldOfRim_DefExtraction" }.Start();
        }

        /// <summary>
        /// Runs on the collection thread. It waits for definitions, builds every table's rows into
        /// one map, counts them, then starts a separate upload thread and returns.
        /// </summary>
        private static void CollectAndUpload()
        {
            // Polls once per second, for up to 60 tries, until at least one HairDef is loaded, and
            // takes that as the sign the def database is filled. After 60 tries it goes on anyway.
            for (int i = 0; i < 60; i++)
            {
                if (DefDatabase<HairDef>.DefCount > 0) break;
                Thread.Sleep(1000);
            }

            Log.Message("[WorldOfRim] Extraction des defs en cours...");

            // The cache lets each mod name be looked up or created remotely once per run. batches
            // maps a table name to the JSON row strings collected for it.
            var modIdCache = new Dictionary<string, long>();
            var batches = new Dictionary<string, List<string>>();

            // The Collect calls run one after another on this thread and each appends under its
            // own table key. A method that finds nothing to add creates no key, so that table is
            // simply absent from the upload.
            CollectHairStyles(modIdCache, batches);
            CollectBeards(modIdCache, batches);
            CollectHeadTypes(modIdCache, batches);
            CollectBodyTypes(modIdCache, batches);
            CollectBackstories(modIdCache, batches);
            CollectTraits(modIdCache, batches);
            CollectSkills(modIdCache, batches);
            // Work types take no cache because their rows carry no mod_id.
            CollectWorkTypes(batches);
            CollectApparel(modIdCache, batches);
            CollectWeapons(modIdCache, batches);
            CollectGenes(modIdCache, batches);
            CollectXenotypes(modIdCache, batches);
            CollectTattoos(modIdCache, batches);
            CollectItems(modIdCache, batches);
            CollectStuffs(modIdCache, batches);

            // Sum of rows over all tables. UploadDefs uses it as the denominator of its progress
            // percentage.
            int totalDefs = 0;
            foreach (var batch in batches) totalDefs += batch.Value.Count;

            Log.Message(string.Format("[WorldOfRim] {0} defs collectées. Upload en arrière-plan...", totalDefs));

            // This thread ends right after starting the upload and does not touch batches again.
            new Thread(() => UploadDefs(batches, totalDefs))
            {
                IsBackground = true,
                Name = "WorldOfRim_DefUpload"
            }.Start();
        }

        /// <summary>
        /// Walks each table and sends its rows in slices of at most BatchSize through
        /// SupabaseClient.UpsertBatch, counting both the rows the client reports as written and the
        /// rows sent. Log calls are queued with LongEventHandler.ExecuteWhenFinished rather than
        /// made directly from this thread. An exception anywhere ends the whole upload and is
        /// reported once as an error, so rows after the failing chunk are not sent.
        /// </summary>
        private static void UploadDefs(Dictionary<string, List<string>> batches, int total)
        {
            try
            {
                int uploaded = 0;
                int processed = 0;
                // Last percentage reported. Starting at -1 gives -1 / 5 = 0 in integer division,
                // so the first progress message appears once the percentage reaches 5.
                int lastReported = -1;

                foreach (var batch in batches)
                {
                    // Checked before each table and again before each chunk, so a cleared token
                    // stops the upload at the next chunk boundary. The summary message is still
                    // queued afterwards with whatever count was reached.
                    if (string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) break;

                    string table = batch.Key;
                    var items = batch.Value;
                    // The conflict columns for the upsert depend only on the table name.
                    string onConflict = GetOnConflict(table);
                    // Reset per table, so a table whose chunks keep returning 0 logs one warning,
                    // not one per chunk.
                    bool errWarned = false;

                    for (int i = 0; i < items.Count; i += BatchSize)
                    {
                        if (string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) break;

                        // The last slice may be short: 250 rows give chunks of 100, 100 and 50 at
                        // i = 0, 100 and 200.
                        int currentBatchSize = Math.Min(BatchSize, items.Count - i);
                        var chunk = items.GetRange(i, currentBatchSize);
                        int result = SupabaseClient.UpsertBatch(table, onConflict, chunk);
                        // uploaded counts rows the client reports as upserted, while processed
                        // counts rows sent, so the two differ when a chunk returns less than its
                        // size.
                        uploaded += result;
                        processed += currentBatchSize;

                        // A result of 0 is treated as a failed chunk. The text comes from
                        // SupabaseClient.LastError, or "unknown" when that is null.
                        if (result == 0 && !errWarned)
                        {
                            // Read now, so the queued lambda logs the error of this moment, even
                            // though it runs later.
                            string err = SupabaseClient.LastError ?? "unknown";
                            LongEventHandler.ExecuteWhenFinished(() =>
                            {
                                Log.Warning("[WorldOfRim] Erreur upsert " + table + ": " + err);
                            });
                            errWarned = true;
                        }

                        // Progress is measured over all tables, not per table. With total 1000 and
                        // 250 rows processed, 250 * 100 / 1000 = 25. When total is 0 the value is
                        // fixed at BatchSize.
                        int percent = total > 0 ? (processed * BatchSize) / total : BatchSize;
                        // Reports only when the percentage enters a new 5-point band. After 7 is
                        // reported, 9 is still in band 1 and is skipped, while 10 moves to band 2
                        // and is logged.
                        if (percent / 5 > lastReported / 5)
                        {
                            lastReported = percent;
                            // Snapshot of the running count, since uploaded changes again before
                            // the queued message runs.
                            int uploadedSoFar = uploaded;
                            LongEventHandler.ExecuteWhenFinished(() =>
                                Log.Message(string.Format("[WorldOfRim] Defs : {0}% ({1}/{2}) — {3}", percent, uploadedSoFar, total, table)));
                        }
                    }
                }

                // This summary is queued whether the loops ran to the end or stopped on a missing
                // token; the ratio uploaded/total shows how many rows were accepted.
                LongEventHandler.ExecuteWhenFinished(() =>
                {
                    Log.Message(string.Format("[WorldOfRim] Defs : 100% terminé — {0}/{1} envoyées à Supabase.", uploaded, total));
                });
            }
            catch (Exception e)
            {
                // Only the message text is captured for the main-thread log. Remaining chunks and
                // tables are not attempted.
                string msg = e.Message;
                LongEventHandler.ExecuteWhenFinished(() =>
                {
                    Log.Error("[WorldOfRim] Erreur upload defs : " + msg);
                });
            }
        }

        /// <summary>
        /// Columns that identify an existing row in each table's upsert. Traits add degree because
        /// CollectTraits writes one row per degree of the same def. work_types, items and stuffs
        /// conflict on def_name alone, and every other table uses mod_id plus def_name.
        /// </summary>
        private static string GetOnConflict(string table)
        {
            if (table == "traits") return "mod_id,def_name,degree";
            if (table == "work_types") return "def_name";
            if (table == "items") return "def_name";
            if (table == "stuffs") return "def_name";
            return "mod_id,def_name";
        }

        /// <summary>
        /// Returns the database id for a mod name, calling SupabaseClient.GetOrCreateMod only on a
        /// cache miss. Whatever comes back is cached, including a negative id, which callers treat
        /// as a reason to skip the def. A mod whose lookup returns negative is therefore skipped
        /// for every def in the run without being asked again.
        /// </summary>
        private static long GetModId(string modName, Dictionary<string, long> cache)
        {
            long id;
            if (cache.TryGetValue(modName, out id)) return id;
            id = SupabaseClient.GetOrCreateMod(modName);
            cache[modName] = id;
            return id;
        }

        /// <summary>
        /// Escapes text for use inside a JSON string literal, which callers wrap in quotes
        /// themselves. A null value is turned into empty text here before it reaches the client.
        /// </summary>
        private static string Esc(string value)
        {
            if (value == null) return "";
            return SupabaseClient.EscapeJsonPublic(value);
        }

        /// <summary>
        /// Produces a complete JSON value: the bare literal null for a null input, otherwise the
        /// escaped text wrapped in double quotes, so abc becomes "abc".
        /// </summary>
        private static string NullOrStr(string value)
        {
            if (value == null) return "null";
            return "\"" + Esc(value) + "\"";
        }

        /// <summary>
        /// Formats with the invariant culture so the decimal separator is always a dot. For
        /// example, 0.5 stays 0.5 instead of 0,5 under a French locale, which keeps the number
        /// valid in the JSON row.
        /// </summary>
        private static string F(float value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Appends one row under a table name, creating that table's list the first time it is
        /// seen.
        /// </summary>
        private static void AddTo(Dictionary<string, List<string>> batches, string table, string json)
        {
            if (!batches.ContainsKey(table)) batches[table] = new List<string>();
            batches[table].Add(json);
        }

        // --- hair styles ---

        private static void CollectHairStyles(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // One row per hair def, holding its mod id, its name and its style tags, as for beards.
            foreach (HairDef d in DefDatabase<HairDef>.AllDefsListForReading)
            {
                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                string tags = d.styleTags != null ? string.Join(",", d.styleTags) : "";
                AddTo(batches, "hair_styles", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"style_tags\":\"{Esc(tags)}\"}}");
            }
        }

        // --- beards ---

        private static void CollectBeards(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // One row per beard def, holding its mod id, its name and its style tags joined by
            // commas.
            foreach (BeardDef d in DefDatabase<BeardDef>.AllDefsListForReading)
            {
                // Defs without a content pack are credited to Core. The same fallback and
                // negative-id skip are repeated in every mod-aware Collect method below.
                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                string tags = "";
                // An error while reading the tags leaves them empty rather than dropping the
                // beard.
                try
                {
                    if (d.styleTags != null && d.styleTags.Count > 0)
                        tags = string.Join(",", d.styleTags);
                }
                catch {}

                AddTo(batches, "beards", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"style_tags\":\"{Esc(tags)}\"}}");
            }
        }

        // --- head_types ---

        private static void CollectHeadTypes(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // Records gender, the narrow flag, the X size of the hair and beard meshes, the
            // beard's Z offset, and the names of any required genes.
            foreach (HeadTypeDef d in DefDatabase<HeadTypeDef>.AllDefsListForReading)
            {
                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                string gender = d.gender.ToString();
                bool narrow = d.narrow;

                float hairMeshSizeX = d.hairMeshSize.x;
                float beardMeshSizeX = d.beardMeshSize.x;
                float beardOffsetZ = d.beardOffset.z;

                // The required genes become a comma list of def names, or empty text when there
                // are none.
                string genesStr = d.requiredGenes != null && d.requiredGenes.Count > 0
                    ? string.Join(",", d.requiredGenes.Select(g => g.defName))
                    : "";

                AddTo(batches, "head_types", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"gender\":\"{Esc(gender)}\",\"narrow\":{(narrow ? "true" : "false")},\"hair_mesh_size_x\":{F(hairMeshSizeX)},\"beard_mesh_size_x\":{F(beardMeshSizeX)},\"beard_offset_z\":{F(beardOffsetZ)},\"required_genes\":\"{Esc(genesStr)}\"}}");
            }
        }

        // --- body_types ---

        private static void CollectBodyTypes(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // One row per body type with its head offset and body graphic scale.
            foreach (BodyTypeDef d in DefDatabase<BodyTypeDef>.AllDefsListForReading)
            {
                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                // The offset's y component is what goes into the head_offset_z column. The scale
                // keeps x and y.
                float headOffsetX = d.headOffset.x;
                float headOffsetZ = d.headOffset.y;
                float bodyScaleX = d.bodyGraphicScale.x;
                float bodyScaleY = d.bodyGraphicScale.y;

                AddTo(batches, "body_types", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"head_offset_x\":{F(headOffsetX)},\"head_offset_z\":{F(headOffsetZ)},\"body_scale_x\":{F(bodyScaleX)},\"body_scale_y\":{F(bodyScaleY)}}}");
            }
        }

        // --- backstories ---

        private static void CollectBackstories(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // Flattens each backstory into text columns: slot, skill gains, disabled work types,
            // disabled work tags, forced traits and matching meditation focuses.
            foreach (BackstoryDef d in DefDatabase<BackstoryDef>.AllDefsListForReading)
            {
                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                string slot = d.slot.ToString();

                // Skill gains are written as skill:amount pairs joined by commas; two gains of 3
                // and 2 produce two such pairs separated by a comma.
                string skillGains = "";
                if (d.skillGains != null && d.skillGains.Count > 0)
                {
                    var parts = new List<string>();
                    foreach (SkillGain sg in d.skillGains)
                    {
                        parts.Add($"{sg.skill.defName}:{sg.amount}");
                    }
                    skillGains = string.Join(",", parts);
                }

                // A WorkTypeDef is listed when any of its work tags overlaps the backstory's
                // disabled tags, so one disabled tag can list several work types.
                string workDisables = "";
                if (d.workDisables != 0)
                {
                    var parts = new List<string>();
                    var allWorkTypes = DefDatabase<WorkTypeDef>.AllDefsListForReading;
                    foreach (WorkTypeDef wt in allWorkTypes)
                    {
                        if ((d.workDisables & wt.workTags) != WorkTags.None)
                        {
                            parts.Add(wt.defName);
                        }
                    }
                    workDisables = string.Join(",", parts);
                }

                // The same disabled flags, listed by tag name. Each non-None WorkTags value whose
                // bits are all contained in workDisables is named, in the order Enum.GetValues
                // returns them.
                string workTags = "";
                if (d.workDisables != 0)
                {
                    var parts = new List<string>();
                    var allTags = Enum.GetValues(typeof(WorkTags));
                    foreach (WorkTags tag in allTags)
                    {
                        if (tag == WorkTags.None) continue;
                        if ((d.workDisables & tag) == tag)
                            parts.Add(tag.ToString());
                    }
                    workTags = string.Join(",", parts);
                }

                // Forced traits are written as traitDef:degree pairs joined by commas.
                string forcedTraits = "";
                if (d.forcedTraits != null && d.forcedTraits.Count > 0)
                {
                    var parts = new List<string>();
                    foreach (BackstoryTrait bt in d.forcedTraits)
                    {
                        parts.Add($"{bt.def.defName}:{bt.degree}");
                    }
                    forcedTraits = string.Join(",", parts);
                }

                // Finds meditation focus defs tied to this backstory by reflecting over
                // MeditationFocusDef's requiredBackstoriesAny field. A focus matches when one of
                // its entries names a category this backstory spawns in. If the entry exposes a
                // slot, that slot must also be null or equal the backstory's slot. Any reflection
                // error leaves the column empty.
                string meditationFocus = "";
                try
                {
                    if (d.spawnCategories != null && d.spawnCategories.Count > 0)
                    {
                        var mfField = typeof(MeditationFocusDef).GetField(
                            "requiredBackstoriesAny",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (mfField != null)
                        {
                            var backstoryCats = new HashSet<string>(d.spawnCategories);
                            string slotStr = d.slot.ToString();
                            var resultList = new List<string>();
                            // Resolved from the first non-empty entry list and reused for every
                            // later focus def, so all entries are read through that one element
                            // type.
                            FieldInfo catNameField = null;
                            FieldInfo slotField = null;

                            foreach (MeditationFocusDef mf in DefDatabase<MeditationFocusDef>.AllDefsListForReading)
                            {
                                var entries = mfField.GetValue(mf) as System.Collections.IList;
                                if (entries == null || entries.Count == 0) continue;

                                if (catNameField == null)
                                {
                                    Type entType = entries[0].GetType();
                                    catNameField = entType.GetField("categoryName",
                                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                    slotField = entType.GetField("slot",
                                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                    // Without a categoryName field no entry can match, so the scan
                                    // over focus defs stops here.
                                    if (catNameField == null) break;
                                }

                                bool matched = false;
                                foreach (object entry in entries)
                                {
                                    string catName = catNameField.GetValue(entry) as string;
                                    if (catName != null && backstoryCats.Contains(catName))
                                    {
                                        if (slotField != null)
                                        {
                                            string eSlot = slotField.GetValue(entry)?.ToString();
                                            // An entry for the other slot does not count. The scan
                                            // moves on to the next entry of the same focus.
                                            if (eSlot != null && eSlot != slotStr)
                                                continue;
                                        }
                                        matched = true;
                                        break;
                                    }
                                }
                                if (matched) resultList.Add(mf.defName);
                            }
                            if (resultList.Count > 0)
                                meditationFocus = string.Join(",", resultList);
                        }
                    }
                }
                catch (Exception) {}

                // String columns pass through NullOrStr, so each one is written as a quoted string
                // or as the JSON literal null.
                AddTo(batches, "backstories", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"slot\":\"{Esc(slot)}\",\"skill_gains\":{NullOrStr(skillGains)},\"work_disables\":{NullOrStr(workDisables)},\"work_tags\":{NullOrStr(workTags)},\"forced_traits\":{NullOrStr(forcedTraits)},\"meditation_focus\":{NullOrStr(meditationFocus)}}}");
            }
        }

        // --- traits ---

        private static void CollectTraits(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // Writes one row per degree of each trait, with its stat offsets, stat factors and
            // skill gains.
            foreach (TraitDef d in DefDatabase<TraitDef>.AllDefsListForReading)
            {
                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                // Traits without degree data produce no rows.
                if (d.degreeDatas == null) continue;

                foreach (TraitDegreeData tdd in d.degreeDatas)
                {
                    // Each of these three columns starts as the JSON literal null. It becomes a
                    // quoted comma list of stat:value pairs only when the list has entries; a
                    // single offset of 0.2 on stat X gives "X:0.2".
                    string statOffsets = "null";
                    if (tdd.statOffsets != null && tdd.statOffsets.Count > 0)
                    {
                        var parts = new List<string>();
                        foreach (StatModifier sm in tdd.statOffsets)
                            parts.Add(sm.stat.defName + ":" + F(sm.value));
                        statOffsets = "\"" + string.Join(",", parts) + "\"";
                    }

                    string statFactors = "null";
                    if (tdd.statFactors != null && tdd.statFactors.Count > 0)
                    {
                        var parts = new List<string>();
                        foreach (StatModifier sm in tdd.statFactors)
                            parts.Add(sm.stat.defName + ":" + F(sm.value));
                        statFactors = "\"" + string.Join(",", parts) + "\"";
                    }

                    string skillGains = "null";
                    if (tdd.skillGains != null && tdd.skillGains.Count > 0)
                    {
                        var parts = new List<string>();
                        foreach (SkillGain sg in tdd.skillGains)
                            parts.Add(string.Format("{0}:{1}", sg.skill.defName, sg.amount));
                        skillGains = "\"" + string.Join(",", parts) + "\"";
                    }

                    AddTo(batches, "traits", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"degree\":{tdd.degree},\"stat_offsets\":{statOffsets},\"stat_factors\":{statFactors},\"skill_gains\":{skillGains}}}");
                }
            }
        }

        // --- skills ---

        private static void CollectSkills(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // Skills carry only their mod id and def name.
            foreach (SkillDef d in DefDatabase<SkillDef>.AllDefsListForReading)
            {
                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                AddTo(batches, "skills", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\"}}");
            }
        }

        // --- work_types ---

        private static void CollectWorkTypes(Dictionary<string, List<string>> batches)
        {
            // Rows hold the def name and a comma list of relevant skill names, with no mod id,
            // which matches the def_name-only conflict key.
            foreach (WorkTypeDef d in DefDatabase<WorkTypeDef>.AllDefsListForReading)
            {
                string skills = "";
                if (d.relevantSkills != null && d.relevantSkills.Count > 0)
                {
                    var parts = new List<string>();
                    foreach (SkillDef sd in d.relevantSkills)
                        parts.Add(sd.defName);
                    skills = string.Join(",", parts);
                }

                AddTo(batches, "work_types", $"{{\"def_name\":\"{Esc(d.defName)}\",\"relevant_skills\":{NullOrStr(skills)}}}");
            }
        }

        // --- apparel ---

        private static void CollectApparel(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // Scans every ThingDef and keeps only apparel. For each one it reads base stats,
            // equipped offsets and apparel properties into one row.
            foreach (ThingDef d in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (!d.IsApparel) continue;

                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                // Stats that are not present stay 0. If a stat appears twice, the later value
                // wins.
                float armorSharp = 0f, armorBlunt = 0f, armorHeat = 0f;
                float insulCold = 0f, insulHeat = 0f;

                if (d.statBases != null)
                {
                    foreach (StatModifier sm in d.statBases)
                    {
                        if (sm.stat == StatDefOf.ArmorRating_Sharp) armorSharp = sm.value;
                        else if (sm.stat == StatDefOf.ArmorRating_Blunt) armorBlunt = sm.value;
                        else if (sm.stat == StatDefOf.ArmorRating_Heat) armorHeat = sm.value;
                        else if (sm.stat == StatDefOf.Insulation_Cold) insulCold = sm.value;
                        else if (sm.stat == StatDefOf.Insulation_Heat) insulHeat = sm.value;
                    }
                }

                // A second pass over the same statBases list, this time for the three stuff effect
                // multiplier stats.
                float stuffMultArmor = 0f, stuffMultInsulCold = 0f, stuffMultInsulHeat = 0f;
                if (d.statBases != null)
                {
                    foreach (StatModifier sm in d.statBases)
                    {
                        if (sm.stat == StatDefOf.StuffEffectMultiplierArmor) stuffMultArmor = sm.value;
                        else if (sm.stat == StatDefOf.StuffEffectMultiplierInsulation_Cold) stuffMultInsulCold = sm.value;
                        else if (sm.stat == StatDefOf.StuffEffectMultiplierInsulation_Heat) stuffMultInsulHeat = sm.value;
                    }
                }

                // Only the MoveSpeed entry of the equipped offsets is kept, and it is 0 when
                // absent.
                float moveSpeed = 0f;
                if (d.equippedStatOffsets != null)
                {
                    foreach (StatModifier sm in d.equippedStatOffsets)
                    {
                        if (sm.stat == StatDefOf.MoveSpeed) moveSpeed = sm.value;
                    }
                }

                string layers = "";
                if (d.apparel?.layers != null && d.apparel.layers.Count > 0)
                {
                    layers = string.Join(",", d.apparel.layers.Select(l => l.defName));
                }

                // Highest drawOrder among the layers. Because it starts at 0, a garment whose
                // layers all have negative draw orders reports 0.
                int drawOrder = 0;
                if (d.apparel?.layers != null)
                {
                    foreach (var layer in d.apparel.layers)
                    {
                        if (layer.drawOrder > drawOrder) drawOrder = layer.drawOrder;
                    }
                }

                // True when any body part group is named UpperHead or FullHead.
                bool coversHead = false;
                if (d.apparel?.bodyPartGroups != null)
                {
                    foreach (var bpg in d.apparel.bodyPartGroups)
                    {
                        if (bpg.defName == "UpperHead" || bpg.defName == "FullHead")
                        {
                            coversHead = true;
                            break;
                        }
                    }
                }

                bool hasOverhead = false;
                if (d.apparel?.layers != null)
                {
                    foreach (var layer in d.apparel.layers)
                    {
                        if (layer.defName == "Overhead") { hasOverhead = true; break; }
                    }
                }

                // Hair counts as hidden when the garment has an Overhead layer, unless its render
                // skip flags include one named None. Without an Overhead layer it is false
                // whatever the flags are.
                bool hidesHair = hasOverhead;
                if (hasOverhead && d.apparel?.renderSkipFlags != null)
                {
                    foreach (var rsf in d.apparel.renderSkipFlags)
                    {
                        if (rsf?.defName == "None") { hidesHair = false; break; }
                    }
                }

                string techLevel = d.techLevel.ToString();

                float marketValue = d.BaseMarketValue;

                // Stuff categories are listed only for defs made from stuff; otherwise the column
                // is empty.
                bool madeFromStuff = d.MadeFromStuff;
                string stuffCategories = "";
                if (madeFromStuff && d.stuffCategories != null && d.stuffCategories.Count > 0)
                {
                    stuffCategories = string.Join(",", d.stuffCategories.Select(sc => sc.defName));
                }

                AddTo(batches, "apparel", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"armor_sharp\":{F(armorSharp)},\"armor_blunt\":{F(armorBlunt)},\"armor_heat\":{F(armorHeat)},\"insulation_cold\":{F(insulCold)},\"insulation_heat\":{F(insulHeat)},\"move_speed_offset\":{F(moveSpeed)},\"stuff_mult_armor\":{F(stuffMultArmor)},\"stuff_mult_insul_cold\":{F(stuffMultInsulCold)},\"stuff_mult_insul_heat\":{F(stuffMultInsulHeat)},\"layers\":\"{Esc(layers)}\",\"draw_order\":{drawOrder},\"covers_head\":{(coversHead ? "true" : "false")},\"hides_hair\":{(hidesHair ? "true" : "false")},\"tech_level\":\"{Esc(techLevel)}\",\"market_value\":{F(marketValue)},\"made_from_stuff\":{(madeFromStuff ? "true" : "false")},\"stuff_categories\":\"{Esc(stuffCategories)}\"}}");
            }
        }

        // --- weapons ---

        private static void CollectWeapons(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // One row per weapon ThingDef with damage, range, cycle time, dps, accuracy, tech
            // level, value and stuff data.
            foreach (ThingDef d in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (!d.IsWeapon) continue;

                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                bool isMelee = d.IsMeleeWeapon;

                float damage = 0f, range = 0f, cooldown = 0f;
                float dps = 0f;
                float accuracyShort = 0f, accuracyMedium = 0f, accuracyLong = 0f;

                // Base figures come from the first verb only: projectile damage computed with no
                // weapon passed, the verb's range, and warmup plus cooldown as one cycle time.
                if (d.Verbs != null && d.Verbs.Count > 0)
                {
                    VerbProperties vp = d.Verbs[0];
                    damage = vp.defaultProjectile?.projectile?.GetDamageAmount(null) ?? 0f;
                    range = vp.range;
                    cooldown = vp.warmupTime + vp.defaultCooldownTime;
                }

                // Melee weapons instead take the tool with the highest power per second of
                // cooldown, along with its power and cooldown. Tools of 9 over 2s (4.5) and 12
                // over 3s (4.0) give damage 9, cooldown 2 and dps 4.5. Tools with cooldown 0 score
                // 0, so if every tool does, dps is 0 and damage and cooldown keep the verb values.
                if (isMelee && d.tools != null && d.tools.Count > 0)
                {
                    float bestDps = 0f;
                    foreach (Tool t in d.tools)
                    {
                        float td = t.cooldownTime > 0 ? t.power / t.cooldownTime : 0f;
                        if (td > bestDps)
                        {
                            bestDps = td;
                            damage = t.power;
                            cooldown = t.cooldownTime;
                        }
                    }
                    dps = bestDps;
                }
                else if (cooldown > 0)
                {
                    // Ranged dps is one projectile's damage per cycle: damage 10 with warmup 1.5
                    // and cooldown 1 gives 10 / 2.5 = 4. A zero cycle time leaves dps at 0.
                    dps = damage / cooldown;
                }

                // Accuracy stats are read for ranged weapons only; melee rows keep 0.
                if (!isMelee && d.statBases != null)
                {
                    foreach (StatModifier sm in d.statBases)
                    {
                        if (sm.stat == StatDefOf.AccuracyShort) accuracyShort = sm.value;
                        else if (sm.stat == StatDefOf.AccuracyMedium) accuracyMedium = sm.value;
                        else if (sm.stat == StatDefOf.AccuracyLong) accuracyLong = sm.value;
                    }
                }

                string meleeStr = isMelee ? "true" : "false";
                string techLevel = d.techLevel.ToString();

                float marketValue = d.BaseMarketValue;

                bool madeFromStuff = d.MadeFromStuff;
                string stuffCategories = "";
                if (madeFromStuff && d.stuffCategories != null && d.stuffCategories.Count > 0)
                {
                    stuffCategories = string.Join(",", d.stuffCategories.Select(sc => sc.defName));
                }

                AddTo(batches, "weapons", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"damage\":{F(damage)},\"range\":{F(range)},\"is_melee\":{meleeStr},\"cooldown\":{F(cooldown)},\"dps\":{F(dps)},\"accuracy_short\":{F(accuracyShort)},\"accuracy_medium\":{F(accuracyMedium)},\"accuracy_long\":{F(accuracyLong)},\"tech_level\":\"{Esc(techLevel)}\",\"market_value\":{F(marketValue)},\"made_from_stuff\":{(madeFromStuff ? "true" : "false")},\"stuff_categories\":\"{Esc(stuffCategories)}\"}}");
            }
        }

        // --- genes ---

        private static void CollectGenes(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            // The outer try covers the whole loop. An exception outside the inner guards stops
            // gene collection and keeps only the rows already added. Each optional field has its
            // own try, so a failing property leaves just that column empty.
            try
            {
                foreach (GeneDef gene in DefDatabase<GeneDef>.AllDefsListForReading)
                {
                    string modName = gene.modContentPack?.Name ?? "Core";
                    long modId = GetModId(modName, modIdCache);
                    if (modId < 0) continue;

                    int metabolism = gene.biostatMet;

                    // A tag filter becomes + when whitelist is true or - otherwise, followed by
                    // the tags joined by commas.
                    string hairTagFilter = "";
                    try
                    {
                        if (gene.hairTagFilter?.tags != null && gene.hairTagFilter.tags.Count > 0)
                            hairTagFilter = (gene.hairTagFilter.whitelist ? "+" : "-") + string.Join(",", gene.hairTagFilter.tags);
                    }
                    catch {}

                    string beardTagFilter = "";
                    try
                    {
                        if (gene.beardTagFilter?.tags != null && gene.beardTagFilter.tags.Count > 0)
                            beardTagFilter = (gene.beardTagFilter.whitelist ? "+" : "-") + string.Join(",", gene.beardTagFilter.tags);
                    }
                    catch {}

                    string bodyType = "";
                    // bodyType is nullable, so the column stays empty when the gene sets none.
                    try { if (gene.bodyType.HasValue) bodyType = gene.bodyType.Value.ToString(); } catch {}

                    string forcedHair = "";
                    try { if (gene.forcedHair != null) forcedHair = gene.forcedHair.defName; } catch {}

                    // Colors become #RRGGBB by scaling each channel by 255 and truncating. A red
                    // channel of 0.5 gives 127.5, which is cast to 127 and written as 7F. The two
                    // blocks below use the same conversion.
                    string hairColorOverride = "";
                    try
                    {
                        if (gene.hairColorOverride.HasValue)
                        {
                            UnityEngine.Color c = gene.hairColorOverride.Value;
                            hairColorOverride = $"#{(int)(c.r * 255f):X2}{(int)(c.g * 255f):X2}{(int)(c.b * 255f):X2}";
                        }
                    }
                    catch {}

                    string skinColorOverride = "";
                    try
                    {
                        if (gene.skinColorOverride.HasValue)
                        {
                            UnityEngine.Color c = gene.skinColorOverride.Value;
                            skinColorOverride = $"#{(int)(c.r * 255f):X2}{(int)(c.g * 255f):X2}{(int)(c.b * 255f):X2}";
                        }
                    }
                    catch {}

                    string skinColorBase = "";
                    try
                    {
                        if (gene.skinColorBase.HasValue)
                        {
                            UnityEngine.Color c = gene.skinColorBase.Value;
                            skinColorBase = $"#{(int)(c.r * 255f):X2}{(int)(c.g * 255f):X2}{(int)(c.b * 255f):X2}";
                        }
                    }
                    catch {}

                    // Forced head types are written as a comma list of def names.
                    string forcedHeadTypes = "";
                    try
                    {
                        if (gene.forcedHeadTypes != null && gene.forcedHeadTypes.Count > 0)
                            forcedHeadTypes = string.Join(",", gene.forcedHeadTypes.Select(h => h.defName));
                    }
                    catch {}

                    // --- Graphic & positioning from renderNodeProperties ---
                    string graphicPath = "";
                    // These defaults are what gets written when a gene has no render node with a
                    // texture path, or when a node's value cannot be read.
                    string graphicDrawLoc = "";
                    string graphicColorType = "";
                    int graphicDrawOrderOffset = 0;
                    bool graphicVisibleNorth = true;
                    string graphicSide = "";

                    float graphicDrawSizeX = 0f, graphicDrawSizeY = 0f;
                    float graphicNarrowCrownOffset = 0f;
                    float offsetSouthX = 0f, offsetSouthZ = 0f;
                    float offsetNorthX = 0f, offsetNorthZ = 0f;
                    float offsetEastX = 0f, offsetEastZ = 0f;
                    float offsetWestX = 0f, offsetWestZ = 0f;
                    int defaultLayer = 0;
                    int layerNorth = 0;

                    try
                    {
                        if (gene.renderNodeProperties != null && gene.renderNodeProperties.Count > 0)
                        {
                            // Use first node with texPath
                            foreach (PawnRenderNodeProperties node in gene.renderNodeProperties)
                            {
                                if (string.IsNullOrEmpty(node.texPath)) continue;

                                graphicPath = node.texPath;
                                graphicColorType = node.colorType.ToString();
                                // The parent tag's def name serves as the draw location; it stays
                                // empty when the node has no parent tag.
                                if (node.parentTagDef != null)
                                    graphicDrawLoc = node.parentTagDef.defName;

                                try
                                {
                                    // side is read as a public field by reflection and stored by
                                    // its ToString. If the field is missing or null, the side
                                    // stays empty.
                                    FieldInfo sideField = node.GetType().GetField("side");
                                    if (sideField != null)
                                    {
                                        object val = sideField.GetValue(node);
                                        if (val != null)
                                            graphicSide = val.ToString();
                                    }
                                }
                                catch {}

                                try
                                {
                                    graphicDrawSizeX = node.drawSize.x;
                                    graphicDrawSizeY = node.drawSize.y;
                                }
                                catch {}

                                try
                                {
                                    graphicNarrowCrownOffset = node.narrowCrownHorizontalOffset;
                                }
                                catch {}

                                try
                                {
                                    // drawData is read by reflection, field by field, so a missing
                                    // field only leaves its columns at their defaults.
                                    if (node.drawData != null)
                                    {
                                        Type ddType = node.drawData.GetType();
                                        BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

                                        // Reads one named field of drawData, then that object's
                                        // offset and layer. The offset is used only when it is a
                                        // Vector3, taking x and z; the layer is used as an int, or
                                        // truncated from a float. The values are then passed to
                                        // the setter. If the named field is missing or null, the
                                        // setter is never called and earlier values stay.
                                        Action<string, Action<float, float, int>> extract = (fieldName, setter) =>
                                        {
                                            FieldInfo fi = ddType.GetField(fieldName, flags);
                                            if (fi == null) return;
                                            object obj = fi.GetValue(node.drawData);
                                            if (obj == null) return;
                                            Type objType = obj.GetType();

                                            float ox = 0, oz = 0;
                                            int lr = 0;

                                            FieldInfo offsetField = objType.GetField("offset", flags);
                                            if (offsetField != null)
                                            {
                                                object val = offsetField.GetValue(obj);
                                                if (val is UnityEngine.Vector3 v3) { ox = v3.x; oz = v3.z; }
                                            }

                                            FieldInfo layerField = objType.GetField("layer", flags);
                                            if (layerField != null)
                                            {
                                                object val = layerField.GetValue(obj);
                                                if (val is int n) lr = n;
                                                else if (val is float f) lr = (int)f;
                                            }

                                            setter(ox, oz, lr);
                                        };

                                        // Order matters here. defaultData sets defaultLayer first,
                                        // and dataSouth then replaces it only with a non-zero
                                        // layer. For example, a default layer of 2 with a south
                                        // layer of 0 leaves 2, while a south layer of 5 gives 5.
                                        // dataNorth keeps its own layer in layerNorth, and east
                                        // and west keep only offsets.
                                        extract("defaultData", (x, z, l) => { defaultLayer = l; });
                                        extract("dataSouth", (x, z, l) =>
                                        {
                                            offsetSouthX = x; offsetSouthZ = z;
                                            if (l != 0) defaultLayer = l;
                                        });
                                        extract("dataNorth", (x, z, l) =>
                                        {
                                            offsetNorthX = x; offsetNorthZ = z;
                                            layerNorth = l;
                                        });
                                        extract("dataEast", (x, z, l) => { offsetEastX = x; offsetEastZ = z; });
                                        extract("dataWest", (x, z, l) => { offsetWestX = x; offsetWestZ = z; });
                                    }
                                }
                                catch {}

                                // Stops after the first node with a texture path, whether or not
                                // its optional fields could be read.
                                break;
                            }
                        }
                    }
                    catch {}

                    // Fix "None" graphicSide → empty
                    string cleanSide = string.IsNullOrEmpty(graphicSide) || graphicSide == "None" ? "" : graphicSide;

                    AddTo(batches, "genes", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(gene.defName)}\",\"metabolism\":{metabolism},\"hair_tag_filter\":\"{Esc(hairTagFilter)}\",\"beard_tag_filter\":\"{Esc(beardTagFilter)}\",\"body_type\":\"{Esc(bodyType)}\",\"forced_hair\":\"{Esc(forcedHair)}\",\"hair_color_override\":\"{Esc(hairColorOverride)}\",\"skin_color_override\":\"{Esc(skinColorOverride)}\",\"skin_color_base\":\"{Esc(skinColorBase)}\",\"forced_head_types\":\"{Esc(forcedHeadTypes)}\",\"graphic_path\":\"{Esc(graphicPath)}\",\"graphic_draw_loc\":\"{Esc(graphicDrawLoc)}\",\"graphic_color_type\":\"{Esc(graphicColorType)}\",\"graphic_draw_order_offset\":{graphicDrawOrderOffset},\"graphic_visible_north\":{(graphicVisibleNorth ? "true" : "false")},\"graphic_side\":\"{Esc(cleanSide)}\",\"graphic_draw_size_x\":{F(graphicDrawSizeX)},\"graphic_draw_size_y\":{F(graphicDrawSizeY)},\"graphic_narrow_crown_offset\":{F(graphicNarrowCrownOffset)},\"offset_south_x\":{F(offsetSouthX)},\"offset_south_z\":{F(offsetSouthZ)},\"offset_north_x\":{F(offsetNorthX)},\"offset_north_z\":{F(offsetNorthZ)},\"offset_east_x\":{F(offsetEastX)},\"offset_east_z\":{F(offsetEastZ)},\"offset_west_x\":{F(offsetWestX)},\"offset_west_z\":{F(offsetWestZ)},\"default_layer\":{defaultLayer},\"layer_north\":{layerNorth}}}");
                }
            }
            catch (Exception) {}
        }

        // --- xenotypes ---

        private static void CollectXenotypes(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            try
            {
                // Each xenotype stores its gene def names joined by commas. An exception stops
                // xenotype collection and keeps the rows already added.
                foreach (XenotypeDef xeno in DefDatabase<XenotypeDef>.AllDefsListForReading)
                {
                    string modName = xeno.modContentPack?.Name ?? "Core";
                    long modId = GetModId(modName, modIdCache);
                    if (modId < 0) continue;

                    string genesList = "";
                    if (xeno.genes != null && xeno.genes.Count > 0)
                    {
                        var parts = new List<string>();
                        foreach (GeneDef g in xeno.genes)
                        {
                            parts.Add(g.defName);
                        }
                        genesList = string.Join(",", parts);
                    }

                    AddTo(batches, "xenotypes", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(xeno.defName)}\",\"genes_list\":{NullOrStr(genesList)}}}");
                }
            }
            catch (Exception) {}
        }

        // --- tattoos ---

        private static void CollectTattoos(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            try
            {
                // Each tattoo stores its tattoo type by enum name. An exception stops tattoo
                // collection and keeps the rows already added.
                foreach (TattooDef tat in DefDatabase<TattooDef>.AllDefsListForReading)
                {
                    string modName = tat.modContentPack?.Name ?? "Core";
                    long modId = GetModId(modName, modIdCache);
                    if (modId < 0) continue;

                    string tattooType = tat.tattooType.ToString();
                    AddTo(batches, "tattoos", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(tat.defName)}\",\"tattoo_type\":\"{Esc(tattooType)}\"}}");
                }
            }
            catch (Exception) {}
        }

        // --- items ---

        private static void CollectItems(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            foreach (ThingDef d in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                // Apparel and weapons have their own tables. Only things in the Item category
                // pass, and corpses, chunk defs and any defName starting with Unfinished are left
                // out.
                if (d.IsApparel || d.IsWeapon) continue;
                if (d.category != ThingCategory.Item) continue;
                if (d.IsCorpse || d.IsWithinCategory(ThingCategoryDefOf.Chunks)) continue;

                string defName = d.defName;
                if (defName.StartsWith("Unfinished")) continue;

                // The category is chosen in order: ingestible first (drug, then meal when the food
                // type has the Meal flag, else food), then medicine, then the first thing category
                // naming mortar shells, grenades or one of the body part groups. A non-ingestible,
                // non-medicine def in Grenades becomes ammo. Anything still "other" is dropped.
                string category = "other";
                if (d.IsIngestible)
                {
                    if (d.IsDrug) category = "drug";
                    else if (d.ingestible?.foodType != null && (d.ingestible.foodType & FoodTypeFlags.Meal) != 0)
                        category = "meal";
                    else category = "food";
                }
                else if (d.IsMedicine)
                {
                    category = "medicine";
                }
                else if (d.thingCategories != null)
                {
                    foreach (ThingCategoryDef tc in d.thingCategories)
                    {
                        if (tc.defName == "MortarShells" || tc.defName == "Grenades") { category = "ammo"; break; }

                        if (tc.defName == "BodyParts" || tc.defName == "BodyPartsNatural" ||
                            tc.defName == "BodyPartsProsthetic" || tc.defName == "BodyPartsBionic" ||
                            tc.defName == "BodyPartsArchotech" || tc.defName == "BodyPartsUltra")
                        { category = "implant"; break; }
                    }
                }

                if (category == "other") continue;

                // Mass is taken from the first Mass entry in statBases, and is 0 when there is
                // none.
                float mass = 0f;
                if (d.statBases != null)
                {
                    foreach (StatModifier sm in d.statBases)
                        if (sm.stat == StatDefOf.Mass) { mass = sm.value; break; }
                }

                int stackLimit = d.stackLimit;
                string techLevel = d.techLevel.ToString();
                float marketValue = d.BaseMarketValue;

                // Item rows carry no mod id, matching the def_name conflict key, so no mod lookup
                // is made for them.
                AddTo(batches, "items", $"{{\"def_name\":\"{Esc(defName)}\",\"category\":\"{Esc(category)}\",\"mass\":{F(mass)},\"stack_limit\":{stackLimit},\"tech_level\":\"{Esc(techLevel)}\",\"market_value\":{F(marketValue)}}}");
            }
        }

        // --- stuffs ---

        private static void CollectStuffs(
            Dictionary<string, long> modIdCache,
            Dictionary<string, List<string>> batches)
        {
            foreach (ThingDef d in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                // Keeps only defs that can be used as stuff.
                if (!d.IsStuff) continue;

                string modName = d.modContentPack?.Name ?? "Core";
                long modId = GetModId(modName, modIdCache);
                if (modId < 0) continue;

                string categories = "";
                if (d.stuffProps?.categories != null && d.stuffProps.categories.Count > 0)
                {
                    categories = string.Join(",", d.stuffProps.categories.Select(sc => sc.defName));
                }
                // A stuff def with no categories produces no row.
                if (string.IsNullOrEmpty(categories)) continue;

                // Beauty and insulation come from the stuff's stat offsets; absent stats stay 0.
                float beautyOffset = 0f, insulCold = 0f, insulHeat = 0f;
                if (d.stuffProps?.statOffsets != null)
                {
                    foreach (StatModifier sm in d.stuffProps.statOffsets)
                    {
                        if (sm.stat == StatDefOf.Beauty) beautyOffset = sm.value;
                        else if (sm.stat == StatDefOf.Insulation_Cold) insulCold = sm.value;
                        else if (sm.stat == StatDefOf.Insulation_Heat) insulHeat = sm.value;
                    }
                }

                float sharpFactor = 0f, bluntFactor = 0f, heatFactor = 0f;
                if (d.stuffProps?.statFactors != null)
                {
                    foreach (StatModifier sm in d.stuffProps.statFactors)
                    {
                        if (sm.stat == StatDefOf.ArmorRating_Sharp) sharpFactor = sm.value;
                        else if (sm.stat == StatDefOf.ArmorRating_Blunt) bluntFactor = sm.value;
                        else if (sm.stat == StatDefOf.ArmorRating_Heat) heatFactor = sm.value;
                    }
                }

                // The armor columns of the row are filled from the StuffPower armor stats in
                // statBases, with the last matching entry winning.
                float spArmorSharp = 0f, spArmorBlunt = 0f, spArmorHeat = 0f;
                if (d.statBases != null)
                {
                    foreach (StatModifier sm in d.statBases)
                    {
                        if (sm.stat == StatDefOf.StuffPower_Armor_Sharp) spArmorSharp = sm.value;
                        else if (sm.stat == StatDefOf.StuffPower_Armor_Blunt) spArmorBlunt = sm.value;
                        else if (sm.stat == StatDefOf.StuffPower_Armor_Heat) spArmorHeat = sm.value;
                    }
                }

                float marketValue = d.BaseMarketValue;

                AddTo(batches, "stuffs", $"{{\"mod_id\":{modId},\"def_name\":\"{Esc(d.defName)}\",\"categories\":\"{Esc(categories)}\",\"beauty_offset\":{F(beautyOffset)},\"market_value\":{F(marketValue)},\"armor_sharp\":{F(spArmorSharp)},\"armor_blunt\":{F(spArmorBlunt)},\"armor_heat\":{F(spArmorHeat)},\"insulation_cold\":{F(insulCold)},\"insulation_heat\":{F(insulHeat)}}}");
            }
        }
    }
}
