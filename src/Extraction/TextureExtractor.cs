/*
 * Finds running mods whose local version is newer than the one in the Supabase mods table, or that
 * have no stored version at all, then renders their textures to 256x256 PNGs and uploads the ones
 * not already in storage. RunIfReady gates a single run on authentication and a token, then queues
 * ExtractAndUpload as a long event, where all Unity texture work happens. CollectTextures and
 * CollectSingleTexture resolve a mod id through GetModId and load textures with ContentFinder.
 * They convert them through TextureToPng and MakeReadable and append TextureData records, guarded
 * by one shared seen-key set. The finished list and the new versions go to UploadInBackground on a
 * separate thread, which handles only bytes and strings: it drops paths already stored, uploads
 * the rest with parallel workers, inserts metadata in batches and finally patches each mod's
 * version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RimWorld;
using Verse;
using UnityEngine;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.Extraction
{
    /// <summary>
    /// Marked so the game runs the static constructor during startup, which makes one attempt to
    /// start the run through RunIfReady.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class TextureExtractor
    {
        /// <summary>
        /// Suffixes tried after the base texture path; the text after the underscore becomes the
        /// Direction field and the last part of the storage file name, so "_east" gives "east".
        /// </summary>
        private static readonly string[] DirectionalSuffixes = { "_south", "_east", "_north", "_west" };
        /// <summary>
        /// Number of metadata rows sent per InsertTextureBatch call in step 4 of
        /// UploadInBackground.
        /// </summary>
        private const int BatchSize = 100;
        /// <summary>
        /// Set once the run has been queued, after which RunIfReady does nothing; nothing in this
        /// class resets it.
        /// </summary>
        private static bool _hasRun;
        /// <summary>
        /// Upper bound on storage upload worker threads; fewer are started when there are fewer new
        /// textures than this.
        /// </summary>
        private const int ParallelUploads = 16;

        // Stack count textures: _a, _b, _c for stackable items
        private static readonly string[] StackCountSuffixes = { "_a", "_b", "_c" };

        // Fixed texture size for all uploaded textures (256x256)
        private const int NormalizedSize = 256;
        /// <summary>
        /// If authentication or the token is not ready when this runs, nothing is queued and
        /// _hasRun stays false.
        /// </summary>
        static TextureExtractor()
        {
            RunIfReady();
        }

        /// <summary>
        /// Runs once: waits for both Twitch auth and a Supabase token, then extracts + uploads.
        /// </summary>
        public static void RunIfReady()
        {
            // Prevents the extraction from being queued a second time.
            if (_hasRun)
            {
                return;
            }

            // Need auth complete and a Supabase token
            if (!TwitchAuth.IsAuthenticated || string.IsNullOrEmpty(SupabaseClient.SupabaseToken))
            {
                // Returns without setting _hasRun, so a later call can still start the run once
                // both conditions hold.
                return; // Not ready yet
            }

            // Marked before queuing, so a call arriving while the long event is still pending does
            // not queue a second one.
            _hasRun = true;

            // Queue as a long event on the game's main thread (Unity texture access)
            LongEventHandler.QueueLongEvent(
                delegate { ExtractAndUpload(); },
                "WorldOfRim_ExtractingTextures",
                false,
                null
            );
        }

        /// <summary>
        /// Runs on the main thread inside the long event. Every collector below appends to the same
        /// textures list and seenTextures set, and all GetModId calls share modIdCache, so each mod
        /// name is resolved at most once per run. The finished list is handed to a background
        /// thread at the end.
        /// </summary>
        private static void ExtractAndUpload()
        {
            // ── Phase 1: Fast version check + collect textures for outdated mods only ──
            Log.Message("[WorldOfRim] Phase 1 : vérification des versions de mods...");

            // Step A: Fetch versions from Supabase (1 HTTP GET)
            Dictionary<string, string> dbVersions = FetchModVersionsFromDb();

            // Step B: Compare with local mod versions to find outdated mods
            HashSet<string> modsToUpdate = new HashSet<string>();
            // Records the version of every running mod, up to date or not; only names in
            // modsToUpdate are later copied into versionsToUpdate.
            Dictionary<string, string> modVersions = new Dictionary<string, string>();
            string rimVersion = VersionControl.CurrentVersionString;

            foreach (ModContentPack mod in LoadedModManager.RunningModsListForReading)
            {
                // Mods are keyed by display name, the same key used in dbVersions and in the row
                // filter when patching; two running mods with one name share a single entry.
                string modName = mod.Name ?? "Unknown";
                string localVersion = mod.ModMetaData?.ModVersion;
                // A mod without its own version is compared using the game's version string, e.g.
                // "1.5.4104 rev435", which ParseVersion reads as 1.5.4104.
                if (string.IsNullOrEmpty(localVersion)) localVersion = rimVersion;
                modVersions[modName] = localVersion;

                string dbVersion;
                // A mod missing from the server table counts as outdated; a listed one counts only
                // if its local version compares strictly higher, so equal versions are skipped.
                if (!dbVersions.TryGetValue(modName, out dbVersion))
                {
                    modsToUpdate.Add(modName);
                }
                else if (IsVersionHigher(localVersion, dbVersion))
                {
                    modsToUpdate.Add(modName);
                }
            }

            // Nothing is collected or uploaded when every mod matches its stored version.
            if (modsToUpdate.Count == 0)
            {
                Log.Message("[WorldOfRim] Toutes les textures sont à jour, aucun upload nécessaire.");
                return;
            }

            Log.Message("[WorldOfRim] " + modsToUpdate.Count + " mod(s) à uploader : " + string.Join(", ", modsToUpdate));

            // Step C: Collect textures ONLY for mods that need updating
            Dictionary<string, long> modIdCache = new Dictionary<string, long>();
            // Shared de-duplication keys of the form "modId|category|defName|direction", with
            // "none" for undirected textures; a key is added only after its PNG was produced.
            HashSet<string> seenTextures = new HashSet<string>();
            List<TextureData> textures = new List<TextureData>();

            // ThingDef textures (weapons, apparel, buildings, items, food, plants, pawns)
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                // Defs without a content pack are attributed to "Core"; only defs belonging to
                // outdated mods are processed.
                string defModName = def.modContentPack?.Name ?? "Core";
                if (!modsToUpdate.Contains(defModName)) continue;

                // The category is fixed here, so the graphic path and the uiIcon fallback file the
                // def under the same category folder.
                string category = ClassifyThingDef(def);
                string texPath = def.graphicData?.texPath;
                // The graphicData path is preferred; the built graphic's path is used only when
                // graphicData gives none.
                if (string.IsNullOrEmpty(texPath)) texPath = def.graphic?.path;

                // Always try to collect via graphic path first
                bool collected = false;
                if (!string.IsNullOrEmpty(texPath))
                {
                    // Success is detected by growth of the shared list, so a def whose textures
                    // were all already seen also counts as not collected and falls through to the
                    // icon.
                    int before = textures.Count;
                    CollectTextures(texPath, def.defName, defModName, category, modIdCache, seenTextures, textures);
                    collected = textures.Count > before;
                }

                // Only fallback to uiIcon if graphic collection yielded nothing
                if (!collected)
                {
                    try
                    {
                        // Reading uiIcon sits inside the try; any exception for this def is
                        // swallowed and the def contributes nothing.
                        Texture2D icon = def.uiIcon;
                        // BadTex is the game's placeholder for a missing texture, so it is not
                        // stored as if it were the def's icon.
                        if (icon != null && icon != BaseContent.BadTex)
                        {
                            long iconModId = GetModId(defModName, modIdCache);
                            if (iconModId >= 0) // negative = skip
                            {
                                // Same key format as the undirected key in CollectTextures, so an
                                // icon and a graphic-path default for the same def are never both
                                // stored.
                                string iconKey = iconModId + "|" + category + "|" + def.defName + "|none";
                                if (!seenTextures.Contains(iconKey))
                                {
                                    int ow, oh;
                                    byte[] png = TextureToPng(icon, out ow, out oh);
                                    if (png != null)
                                    {
                                        // The key is claimed only after a successful conversion.
                                        seenTextures.Add(iconKey);
                                        textures.Add(new TextureData
                                        {
                                            ModId = iconModId, ModName = defModName, DefName = def.defName,
                                            Category = category, Direction = null, PngBytes = png,
                                            OriginalWidth = ow, OriginalHeight = oh
                                        });
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Apparel worn graphics — use apparel.wornGraphicPaths (real path)
            // Helmets/hats (Overhead/EyeCover layers) are collected without body type variants
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                // This second pass over ThingDefs handles worn graphics; they are filed under
                // WornHead or WornBody, so their keys never clash with the "Apparel" entries from
                // the first pass.
                if (!def.IsApparel) continue;
                string wornModName = def.modContentPack?.Name ?? "Core";
                if (!modsToUpdate.Contains(wornModName)) continue;

                // Check if this is a head-only item (Overhead or EyeCover layer)
                bool isHeadOnly = def.apparel.layers != null &&
                    def.apparel.layers.Any(l => l.defName == "Overhead" || l.defName == "EyeCover");

                // Get all worn paths from wornGraphicPaths (real path in XML)
                List<string> wornPaths = new List<string>();
                // A list of worn paths takes precedence over the single wornGraphicPath; a def
                // with neither is skipped.
                if (def.apparel?.wornGraphicPaths != null && def.apparel.wornGraphicPaths.Count > 0)
                {
                    wornPaths.AddRange(def.apparel.wornGraphicPaths);
                }
                else if (!string.IsNullOrEmpty(def.apparel?.wornGraphicPath))
                {
                    wornPaths.Add(def.apparel.wornGraphicPath);
                }

                if (wornPaths.Count == 0) continue;
                for (int p = 0; p < wornPaths.Count; p++)
                {
                    string path = wornPaths[p];
                    // With several worn paths each gets an index suffix so their defNames differ;
                    // the second of two paths for "Parka" becomes "Parka_v1". A single path adds
                    // nothing.
                    string pathSuffix = wornPaths.Count > 1 ? "_v" + p : "";

                    if (isHeadOnly)
                    {
                        // Head/eye covering: direct path, no body type variants
                        CollectTextures(path, def.defName + pathSuffix, wornModName, "WornHead", modIdCache, seenTextures, textures);
                    }
                    else
                    {
                        // Body worn item: path_bodyType
                        foreach (BodyTypeDef body in DefDatabase<BodyTypeDef>.AllDefsListForReading)
                        {
                            // For path "Things/Apparel/Parka" and body type "Thin" this looks up
                            // "Things/Apparel/Parka_Thin" and files it as "Parka_Thin";
                            // CollectTextures then also tries "Things/Apparel/Parka_Thin_south"
                            // and the other directions.
                            string bodyWornPath = path + "_" + body.defName;
                            string bodyDefName = def.defName + pathSuffix + "_" + body.defName;
                            CollectTextures(bodyWornPath, bodyDefName, wornModName, "WornBody", modIdCache, seenTextures, textures);
                        }
                        // Also try direct path (some mods store without bodytype suffix)
                        CollectTextures(path, def.defName + pathSuffix, wornModName, "WornBody", modIdCache, seenTextures, textures);
                    }
                }
            }

            // Hair
            foreach (HairDef hair in DefDatabase<HairDef>.AllDefsListForReading)
            {
                // Hair, beards, faces and bodies follow one pattern: skip defs without a path,
                // then collect only for outdated mods.
                if (string.IsNullOrEmpty(hair.texPath)) continue;
                string hairModName = hair.modContentPack?.Name ?? "Core";
                if (!modsToUpdate.Contains(hairModName)) continue;
                CollectTextures(hair.texPath, hair.defName, hairModName, "Hair", modIdCache, seenTextures, textures);
            }

            // Tattoos
            try
            {
                // Any exception while enumerating tattoos silently ends the whole tattoo loop;
                // collection continues with genes.
                foreach (TattooDef tattoo in DefDatabase<TattooDef>.AllDefsListForReading)
                {
                    if (string.IsNullOrEmpty(tattoo.texPath)) continue;
                    string tattooModName = tattoo.modContentPack?.Name ?? "Core";
                    if (!modsToUpdate.Contains(tattooModName)) continue;
                    // Body tattoos and face tattoos go to separate category folders.
                    string tattooCategory = tattoo.tattooType == TattooType.Body ? "TattooBody" : "TattooFace";
                    CollectTextures(tattoo.texPath, tattoo.defName, tattooModName, tattooCategory, modIdCache, seenTextures, textures);
                }
            }
            catch { }

            // Genes — each gene has iconPath + gene visual overlays
            try
            {
                // The outer try drops the remaining genes on an exception; the inner try only
                // drops the current gene's overlays.
                foreach (GeneDef gene in DefDatabase<GeneDef>.AllDefsListForReading)
                {
                    string geneModName = gene.modContentPack?.Name ?? "Core";
                    if (!modsToUpdate.Contains(geneModName)) continue;

                    // Gene icon in the gene menu
                    if (!string.IsNullOrEmpty(gene.iconPath))
                        CollectSingleTexture(gene.iconPath, gene.defName, geneModName, "Genes", modIdCache, seenTextures, textures);

                    // Gene icons are taken from their exact path only, with no stack or direction
                    // lookups, while overlays below get the full directional search.
                    try
                    {
                        // Gene visual overlays are in renderNodeProperties
                        if (gene.renderNodeProperties != null)
                        {
                            // All overlay nodes of one gene share its defName and category, so for
                            // each direction only the first node that yields a texture is kept;
                            // later nodes find the key already seen.
                            foreach (PawnRenderNodeProperties node in gene.renderNodeProperties)
                            {
                                if (!string.IsNullOrEmpty(node.texPath))
                                    CollectTextures(node.texPath, gene.defName, geneModName, "GeneOverlays", modIdCache, seenTextures, textures);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Beards — StyleItemDef with texPath (same as hair)
            foreach (BeardDef beard in DefDatabase<BeardDef>.AllDefsListForReading)
            {
                if (string.IsNullOrEmpty(beard.texPath)) continue;
                string beardModName = beard.modContentPack?.Name ?? "Core";
                if (!modsToUpdate.Contains(beardModName)) continue;
                CollectTextures(beard.texPath, beard.defName, beardModName, "Beards", modIdCache, seenTextures, textures);
            }

            // Faces — HeadTypeDef with graphicPath
            foreach (HeadTypeDef head in DefDatabase<HeadTypeDef>.AllDefsListForReading)
            {
                if (string.IsNullOrEmpty(head.graphicPath)) continue;
                string faceModName = head.modContentPack?.Name ?? "Core";
                if (!modsToUpdate.Contains(faceModName)) continue;
                CollectTextures(head.graphicPath, head.defName, faceModName, "Faces", modIdCache, seenTextures, textures);
            }

            // Bodies — BodyTypeDef with naked graphic
            foreach (BodyTypeDef body in DefDatabase<BodyTypeDef>.AllDefsListForReading)
            {
                // The naked body path gets the same stack and directional lookups as any other
                // path.
                if (string.IsNullOrEmpty(body.bodyNakedGraphicPath)) continue;
                string bodyModName = body.modContentPack?.Name ?? "Core";
                if (!modsToUpdate.Contains(bodyModName)) continue;
                CollectTextures(body.bodyNakedGraphicPath, body.defName, bodyModName, "Bodies", modIdCache, seenTextures, textures);
            }

            // ── Faction icons (deduplicated by path) ──
            HashSet<string> seenFactionPaths = new HashSet<string>();
            foreach (FactionDef faction in DefDatabase<FactionDef>.AllDefsListForReading)
            {
                if (string.IsNullOrEmpty(faction.factionIconPath)) continue;
                // The icon path is marked seen before the mod check, so only the first faction
                // using a given path is considered at all, whichever mod that faction belongs to.
                if (seenFactionPaths.Contains(faction.factionIconPath)) continue;
                seenFactionPaths.Add(faction.factionIconPath);

                string factionModName = faction.modContentPack?.Name ?? "Core";
                if (!modsToUpdate.Contains(factionModName)) continue;
                CollectSingleTexture(faction.factionIconPath, faction.defName, factionModName, "FactionIcon", modIdCache, seenTextures, textures);
            }

            // ── Mod preview images + icons (only for outdated mods) ──
            foreach (ModContentPack mod in LoadedModManager.RunningModsListForReading)
            {
                string modName = mod.Name ?? "Unknown";
                if (!modsToUpdate.Contains(modName)) continue;

                // Pack images are filed under the player-facing package id, falling back to the
                // mod name.
                string packageId = mod.PackageIdPlayerFacing ?? modName;
                long modId = GetModId(modName, modIdCache);
                // A negative id from GetModId is treated as skip, so this mod's images are not
                // collected.
                if (modId < 0) continue;

                try
                {
                    // Mod preview image
                    ModMetaData meta = mod.ModMetaData;
                    if (meta != null)
                    {
                        Texture2D preview = meta.PreviewImage;
                        if (preview != null)
                        {
                            int ow, oh;
                            byte[] png = TextureToPng(preview, out ow, out oh);
                            // Preview and icon entries bypass seenTextures; they share the same
                            // DefName and differ only by category.
                            if (png != null)
                                textures.Add(new TextureData
                                {
                                    ModId = modId, ModName = modName, DefName = packageId,
                                    Category = "ModPreview", Direction = null, PngBytes = png,
                                    OriginalWidth = ow, OriginalHeight = oh
                                });
                        }

                        // Mod icon
                        Texture2D icon = meta.Icon;
                        if (icon != null)
                        {
                            int ow, oh;
                            byte[] png = TextureToPng(icon, out ow, out oh);
                            if (png != null)
                                textures.Add(new TextureData
                                {
                                    ModId = modId, ModName = modName, DefName = packageId,
                                    Category = "ModIcon", Direction = null, PngBytes = png,
                                    OriginalWidth = ow, OriginalHeight = oh
                                });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one mod's images is logged and the loop moves on to the next
                    // mod.
                    Log.Warning("[WorldOfRim] Erreur extraction icône mod '" + modName + "': " + ex.Message);
                }
            }

            // Collection ends here; what is passed on holds only ids, strings and PNG bytes, no
            // Unity objects.
            Log.Message("[WorldOfRim] Phase 1 terminée : " + textures.Count + " textures collectées. Upload en arrière-plan...");

            // ── Phase 2: Upload to Supabase in background thread ──
            // Only outdated mods whose version was recorded above are passed on; these local
            // versions are what the server rows get patched to.
            Dictionary<string, string> versionsToUpdate = new Dictionary<string, string>();
            foreach (string modName in modsToUpdate)
            {
                string ver;
                if (modVersions.TryGetValue(modName, out ver)) versionsToUpdate[modName] = ver;
            }

            // ExtractAndUpload returns without waiting, so the long event finishes while uploads
            // continue; the thread is the only user of textures and versionsToUpdate from here on.
            Thread uploadThread = new Thread(delegate()
            {
                UploadInBackground(textures, versionsToUpdate);
            });
            // A background thread does not keep the process alive when the game exits.
            uploadThread.IsBackground = true;
            uploadThread.Name = "WorldOfRim_SupabaseUpload";
            uploadThread.Start();
        }

        // ── Version comparison ──

        private static bool IsVersionHigher(string current, string existing)
        {
            // Compares numerically part by part, treating missing parts as 0: "1.2.1" vs "1.2" is
            // higher, "1.2" vs "1.10" is not (2 < 10), and "1.0" vs "1" are equal, so not higher.
            int[] cp = ParseVersion(current);
            int[] ep = ParseVersion(existing);
            // If either side is not purely dotted integers, such as "v2", any textual difference
            // counts as newer, including a lower version.
            if (cp == null || ep == null) return current != existing; // fallback: different = newer

            for (int i = 0; i < Math.Max(cp.Length, ep.Length); i++)
            {
                int c = i < cp.Length ? cp[i] : 0;
                int e = i < ep.Length ? ep[i] : 0;
                if (c > e) return true;
                if (c < e) return false;
            }
            // All parts equal means not higher.
            return false;
        }

        /// <summary>
        /// Returns null for empty input or when any dot-separated part is not an integer.
        /// </summary>
        private static int[] ParseVersion(string version)
        {
            if (string.IsNullOrEmpty(version)) return null;
            int space = version.IndexOf(' ');
            // Text from the first space on is dropped, so "1.5.4104 rev435" parses as [1, 5,
            // 4104].
            if (space > 0) version = version.Substring(0, space);
            string[] parts = version.Split('.');
            List<int> nums = new List<int>();
            foreach (string p in parts)
            {
                int n;
                if (int.TryParse(p, out n)) nums.Add(n);
                else return null;
            }
            return nums.Count > 0 ? nums.ToArray() : null;
        }

        private static Dictionary<string, string> FetchModVersionsFromDb()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Only rows with a non-null version are requested, so a mod whose row has no version
            // is absent from the result and counts as outdated.
            string url = SupabaseClient.SupabaseUrl + "/rest/v1/mods?select=name,version&version=not.is.null";
            string response = SupabaseClient.Get(url, false);
            // A null response or an empty array gives an empty map, which makes every running mod
            // outdated.
            if (response == null || response == "[]") return result;

            // Walks the body object by object, taking each span from an opening brace to the next
            // closing brace and reading name and version from it; this depends on the rows being
            // flat objects.
            int pos = 0;
            while (pos < response.Length)
            {
                int objStart = response.IndexOf('{', pos);
                if (objStart < 0) break;
                int objEnd = response.IndexOf('}', objStart);
                if (objEnd < 0) break;
                string obj = response.Substring(objStart, objEnd - objStart + 1);
                string name = JsonParser.ExtractString(obj, "name");
                string ver = JsonParser.ExtractString(obj, "version");
                // Rows missing either field are skipped; a repeated name keeps the last value
                // seen.
                if (name != null && ver != null) result[name] = ver;
                pos = objEnd + 1;
            }
            return result;
        }

        // ── Build storage path: ModName/Category/DefName_Direction.png ──

        private static string SanitizeForPath(string name)
        {
            // Each of these characters becomes an underscore, e.g. "Vanilla Expanded: Core"
            // becomes "Vanilla_Expanded__Core"; dots are replaced too, so the ".png" extension
            // holds the only dot in the file name.
            return name.Replace(" ", "_").Replace("/", "_").Replace("\\", "_")
                       .Replace(":", "_").Replace("?", "_").Replace("#", "_").Replace(".", "_");
        }

        /// <summary>
        /// Mod "My Mod", category "Weapons", def "Gun_Rifle" and direction "south" give
        /// "My_Mod/Weapons/Gun_Rifle_south.png"; an undirected texture ends in "_none.png".
        /// </summary>
        private static string BuildStoragePath(TextureData t)
        {
            string dir = t.Direction ?? "none";
            string modFolder = SanitizeForPath(t.ModName ?? "Unknown");
            string defFolder = SanitizeForPath(t.DefName ?? "Unknown");
            return modFolder + "/" + t.Category + "/" + defFolder + "_" + dir + ".png";
        }

        /// <summary>
        /// Runs on the upload thread and writes its progress through ExecuteWhenFinished. The steps
        /// run in a fixed order: read existing paths, filter, upload files, insert metadata, and
        /// patch versions last.
        /// </summary>
        private static void UploadInBackground(List<TextureData> textures, Dictionary<string, string> versionsToUpdate)
        {
            try
            {
                int totalCollected = textures.Count;

                // ── Step 1: Fetch existing storage paths for the mods we're updating ──
                HashSet<long> updatingModIds = new HashSet<long>();
                // Only mods that actually contributed a texture are queried for existing paths.
                foreach (TextureData t in textures)
                    updatingModIds.Add(t.ModId);

                LongEventHandler.ExecuteWhenFinished(delegate
                {
                    Log.Message("[WorldOfRim] Textures : vérification des " + totalCollected + " textures existantes...");
                });

                HashSet<string> existingPaths = SupabaseClient.FetchExistingTexturePaths(updatingModIds);

                // ── Step 2: Filter — only upload textures whose storage path doesn't exist yet ──
                List<int> newIndices = new List<int>(); // indices in textures[] to upload
                // Paths are built once for every texture and reused by both the upload and the
                // metadata steps through the same index.
                string[] allPaths = new string[totalCollected];
                for (int i = 0; i < totalCollected; i++)
                {
                    // A texture is new when its exact path is absent from existingPaths;
                    // newIndices keeps the collection order.
                    allPaths[i] = BuildStoragePath(textures[i]);
                    if (!existingPaths.Contains(allPaths[i]))
                        newIndices.Add(i);
                }

                int skipped = totalCollected - newIndices.Count;
                int toUpload = newIndices.Count;

                LongEventHandler.ExecuteWhenFinished(delegate
                {
                    Log.Message("[WorldOfRim] Textures : " + skipped + " déjà en base, " + toUpload + " nouvelles à uploader.");
                });

                // With nothing new, only versions are patched, e.g. for a mod whose version rose
                // but whose textures were all stored on an earlier run.
                if (toUpload == 0)
                {
                    // All storage up to date — just update versions
                    foreach (KeyValuePair<string, string> kvp in versionsToUpdate)
                    {
                        // The row is matched by exact name; the name is URL-escaped so spaces and
                        // symbols survive the query string.
                        string modUrl = SupabaseClient.SupabaseUrl + "/rest/v1/mods?name=eq." + Uri.EscapeDataString(kvp.Key);
                        SupabaseClient.Patch(modUrl, "{\"version\":\"" + SupabaseClient.EscapeJsonPublic(kvp.Value) + "\"}", false);
                    }
                    LongEventHandler.ExecuteWhenFinished(delegate
                    {
                        Log.Message("[WorldOfRim] Textures : 100% terminé — rien à uploader. " + versionsToUpdate.Count + " versions mises à jour.");
                    });
                    return;
                }

                // ── Step 3: Upload storage files in parallel ──
                int storageUploaded = 0;
                int storageProcessed = 0;
                int lastPct = -1;
                object storageLock = new object();
                int storageNextIdx = 0;
                // Marks, by index in textures[], each file that reached storage; only those get
                // metadata rows in step 4.
                bool[] stored = new bool[totalCollected];
                // Five new textures start five workers; four hundred start sixteen.
                Thread[] uploadThreads = new Thread[Math.Min(ParallelUploads, toUpload)];
                for (int t = 0; t < uploadThreads.Length; t++)
                {
                    uploadThreads[t] = new Thread(delegate()
                    {
                        while (true)
                        {
                            int i;
                            // Each worker claims the next position in newIndices under the lock,
                            // so every position goes to exactly one worker; a worker stops once
                            // positions run out or the token has been cleared.
                            lock (storageLock) i = storageNextIdx++;
                            if (i >= toUpload) break;
                            if (string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) break;
                            int idx = newIndices[i];
                            // The upload runs outside the lock so workers proceed concurrently;
                            // only counters and logging are done under it.
                            bool ok = SupabaseClient.UploadToStorage(allPaths[idx], textures[idx].PngBytes);
                            lock (storageLock)
                            {
                                storageProcessed++;
                                if (ok) { storageUploaded++; stored[idx] = true; }
                                int pct = storageProcessed * 100 / toUpload;
                                // Logs once per new tens step. With toUpload 37, the first
                                // completion gives pct 2 and 2/10 is not above -1/10 (which is 0,
                                // as integer division truncates toward zero); the fourth gives pct
                                // 10, and 1 > 0 logs.
                                if (pct / 10 > lastPct / 10)
                                {
                                    lastPct = pct;
                                    Log.Message("[WorldOfRim] Textures storage : " + pct + "% (" + storageProcessed + "/" + toUpload + " traitées, " + storageUploaded + " OK)");
                                }
                            }
                        }
                    });
                    uploadThreads[t].IsBackground = true;
                    uploadThreads[t].Name = "WorldOfRim_TexUpload_" + t;
                    uploadThreads[t].Start();
                }
                // Metadata insertion waits until every worker has finished.
                foreach (Thread ut in uploadThreads) ut.Join();

                // ── Step 4: Insert metadata into DB for the textures that were stored ──
                int dbInserted = 0;
                List<int> storedIndices = newIndices.FindAll(idx => stored[idx]);
                // For 250 stored textures this sends batches of 100, 100 and 50, each taking
                // textures and paths in newIndices order; a cleared token stops the remaining
                // batches.
                for (int i = 0; i < storedIndices.Count; i += BatchSize)
                {
                    if (string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) break;
                    int batchSize = Math.Min(BatchSize, storedIndices.Count - i);
                    List<TextureData> batch = new List<TextureData>(batchSize);
                    List<string> batchPaths = new List<string>(batchSize);
                    for (int j = 0; j < batchSize; j++)
                    {
                        int idx = storedIndices[i + j];
                        batch.Add(textures[idx]);
                        batchPaths.Add(allPaths[idx]);
                    }

                    int inserted = SupabaseClient.InsertTextureBatch(batch, batchPaths);
                    // A result of 0 for a non-empty batch is treated as a failed insert and logged
                    // with LastError; the total gains nothing for that batch.
                    if (inserted == 0 && batch.Count > 0)
                    {
                        // LastError is read now, on this thread, and only the string is carried
                        // into the deferred message.
                        string err = SupabaseClient.LastError ?? "unknown";
                        LongEventHandler.ExecuteWhenFinished(delegate
                        {
                            Log.Warning("[WorldOfRim] Batch metadata insert failed (" + batch.Count + " items): " + err);
                        });
                    }
                    dbInserted += inserted;
                }

                // ── Step 5: Update mod versions ──
                // Versions are patched only when every new texture was stored and has its row, so
                // a failed upload or insert, a stop on a cleared token or an exception earlier in
                // this method leaves the old version stored and the mod outdated on the next run,
                // which then uploads what is still missing.
                bool complete = storageUploaded == toUpload && dbInserted == toUpload;
                if (complete)
                {
                    foreach (KeyValuePair<string, string> kvp in versionsToUpdate)
                    {
                        string modUrl = SupabaseClient.SupabaseUrl + "/rest/v1/mods?name=eq." + Uri.EscapeDataString(kvp.Key);
                        SupabaseClient.Patch(modUrl, "{\"version\":\"" + SupabaseClient.EscapeJsonPublic(kvp.Value) + "\"}", false);
                    }
                }

                LongEventHandler.ExecuteWhenFinished(delegate
                {
                    Log.Message("[WorldOfRim] Textures : 100% terminé — " + storageUploaded + " storage, " + dbInserted + " DB, " + skipped + " skippées. " + (complete ? versionsToUpdate.Count : 0) + " versions mises à jour.");
                });
            }
            catch (Exception ex)
            {
                // Only the message text is carried to the main-thread log.
                string msg = ex.Message;
                LongEventHandler.ExecuteWhenFinished(delegate
                {
                    Log.Error("[WorldOfRim] Erreur upload background : " + msg);
                });
            }
        }

        // ── Collect textures with direction extraction ──

        private static void CollectTextures(
            string texPath,
            string defName,
            string modName,
            string category,
            Dictionary<string, long> modIdCache,
            HashSet<string> seenKeys,
            List<TextureData> output)
        {
            // A negative mod id skips this path entirely.
            long modId = GetModId(modName, modIdCache);
            if (modId < 0) return;

            // Default texture, falling back to stack count textures (_a, _b, _c)
            string defaultKey = modId + "|" + category + "|" + defName + "|none";
            // If the undirected key is already taken, the base and stack lookups are skipped, but
            // directions are still tried.
            if (!seenKeys.Contains(defaultKey))
            {
                // Passing false suppresses the missing-texture error; a null result just means no
                // file exists at that path.
                Texture2D defaultTex = ContentFinder<Texture2D>.Get(texPath, false);
                
                if (defaultTex == null)
                {
                    // Try stack count suffixes only
                    string filename = texPath.Substring(texPath.LastIndexOf('/') + 1);
                    // For "Things/Item/Silver" this tries "Things/Item/Silver_a", then
                    // "Things/Item/Silver/Silver_a", then the same two forms for _b and _c; the
                    // first hit becomes the undirected texture.
                    foreach (string suffix in StackCountSuffixes)
                    {
                        defaultTex = ContentFinder<Texture2D>.Get(texPath + suffix, false)
                                  ?? ContentFinder<Texture2D>.Get(texPath + "/" + filename + suffix, false);
                        if (defaultTex != null) break;
                    }
                }
                if (defaultTex != null)
                {
                    int dw, dh;
                    byte[] png = TextureToPng(defaultTex, out dw, out dh);
                    if (png != null)
                    {
                        // The key is claimed only after conversion succeeds, so a failed
                        // conversion leaves it free for a later call with the same key.
                        seenKeys.Add(defaultKey);
                        output.Add(new TextureData
                        {
                            ModId = modId, ModName = modName, DefName = defName,
                            Category = category, Direction = null, PngBytes = png,
                            OriginalWidth = dw, OriginalHeight = dh
                        });
                    }
                }
            }

            // Try each directional variant
            foreach (string suffix in DirectionalSuffixes)
            {
                string directionStr = suffix.TrimStart('_');
                string key = modId + "|" + category + "|" + defName + "|" + directionStr;
                if (seenKeys.Contains(key)) continue;

                // Directional variants are only looked up as the path plus suffix, never inside a
                // subfolder.
                Texture2D tex = ContentFinder<Texture2D>.Get(texPath + suffix, false);
                if (tex != null)
                {
                    int dw, dh;
                    byte[] png = TextureToPng(tex, out dw, out dh);
                    if (png != null)
                    {
                        // As with the undirected entry, the key is claimed only when a PNG was
                        // produced.
                        seenKeys.Add(key);
                        output.Add(new TextureData
                        {
                            ModId = modId, ModName = modName, DefName = defName,
                            Category = category, Direction = directionStr, PngBytes = png,
                            OriginalWidth = dw, OriginalHeight = dh
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Collect a single texture at an exact path (no directional suffix detection).
        /// Used for gene icons and faction icons.
        /// </summary>
        private static void CollectSingleTexture(
            string texPath,
            string defName,
            string modName,
            string category,
            Dictionary<string, long> modIdCache,
            HashSet<string> seenKeys,
            List<TextureData> output)
        {
            // A negative mod id skips the texture; unlike CollectTextures, a missing file at the
            // exact path yields nothing, with no stack or direction fallback.
            long modId = GetModId(modName, modIdCache);
            if (modId < 0) return;

            // Same undirected key format as CollectTextures; a gene's icon under "Genes" cannot
            // collide with its overlays under "GeneOverlays" because the category differs.
            string key = modId + "|" + category + "|" + defName + "|none";
            if (seenKeys.Contains(key)) return;

            Texture2D tex = ContentFinder<Texture2D>.Get(texPath, false);
            if (tex != null)
            {
                int dw, dh;
                byte[] png = TextureToPng(tex, out dw, out dh);
                if (png != null)
                {
                    seenKeys.Add(key);
                    output.Add(new TextureData
                    {
                        ModId = modId, ModName = modName, DefName = defName,
                        Category = category, Direction = null, PngBytes = png,
                        OriginalWidth = dw, OriginalHeight = dh
                    });
                }
            }
        }

        private static long GetModId(string modName, Dictionary<string, long> cache)
        {
            long id;
            // Every result is cached, negative ones included, so GetOrCreateMod is called at most
            // once per name during a run.
            if (cache.TryGetValue(modName, out id)) return id;

            id = SupabaseClient.GetOrCreateMod(modName);
            cache[modName] = id;
            return id;
        }

        private static byte[] TextureToPng(Texture2D texture, out int originalWidth, out int originalHeight)
        {
            // The out values are zeroed first so they are defined when conversion throws; callers
            // check only the null return.
            originalWidth = 0;
            originalHeight = 0;
            try
            {
                // Preserve original dimensions
                originalWidth = texture.width;
                originalHeight = texture.height;

                // Create a RenderTexture, blit the source onto it, then read back
                // This bypasses the readable/GPU-only restriction since RenderTexture
                // content is always readable via ReadPixels
                Texture2D readable = MakeReadable(texture);
                byte[] png = readable.EncodeToPNG();
                // MakeReadable returns a new texture, which is destroyed once encoded; the check
                // keeps the caller's source texture from being destroyed.
                if (readable != texture)
                {
                    UnityEngine.Object.Destroy(readable);
                }
                return png;
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Erreur conversion PNG: " + ex.Message);
                // Returns null on failure; callers then add no entry and leave the key unclaimed.
                return null;
            }
        }

        // ── ThingDef → texture category ──

        private static string ClassifyThingDef(ThingDef def)
        {
            // Checks run in order and the first match wins: a weapon that is also an item becomes
            // "Weapons", and drugs are filed as "Food".
            if (def.IsWeapon || def.IsRangedWeapon || def.IsMeleeWeapon) return "Weapons";
            if (def.IsApparel) return "Apparel";
            if (def.IsNutritionGivingIngestible || def.IsDrug) return "Food";
            if (def.category == ThingCategory.Building) return "Buildings";
            if (def.category == ThingCategory.Plant) return "Plants";
            if (def.category == ThingCategory.Pawn) return "Pawns";
            if (def.category == ThingCategory.Item) return "Items";
            return "Other";
        }

        private static Texture2D MakeReadable(Texture2D source)
        {
            // Normalize to 256x256 for consistent display across all clients
            // The whole source is stretched to 256x256 whatever its aspect, so a 128x64 texture
            // fills the square, scaled twice as much vertically as horizontally.
            RenderTexture rt = RenderTexture.GetTemporary(
                NormalizedSize,
                NormalizedSize,
                0,
                RenderTextureFormat.Default,
                RenderTextureReadWrite.Linear
            );
            // Point filtering picks the nearest texel, so scaling does not blur pixel art.
            rt.filterMode = FilterMode.Point;
            Graphics.Blit(source, rt);

            // ReadPixels reads from the active render texture, so rt is made active here and the
            // previous one is restored afterwards.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;

            Texture2D readable = new Texture2D(NormalizedSize, NormalizedSize);
            // Copies the full 256x256 area into the new texture, and Apply commits the pixels that
            // were read.
            readable.ReadPixels(new Rect(0, 0, NormalizedSize, NormalizedSize), 0, 0);
            readable.Apply();

            RenderTexture.active = prev;
            // The temporary render texture goes back to Unity's pool; only the Texture2D is
            // returned, and TextureToPng destroys it after encoding.
            RenderTexture.ReleaseTemporary(rt);

            return readable;
        }
    }
}
