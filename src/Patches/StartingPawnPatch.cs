/*
 * Harmony patches that feed world creation from online pools. New and randomized starting pawns
 * are built from random non-celebrity viewer entries, and new pawns skip viewers already handed
 * out. When the pool is not loaded or is empty, has no candidate, or the build fails or throws,
 * the game's own generation runs instead. The faction list on the world-creation page is rebuilt
 * from the factions not in the faction pool, plus Empire, Mechanoid and Insect where they exist,
 * topped up toward ten with renamed clones of pool factions. The page, the map from clone names to
 * entries and the selected names are kept in static fields for other code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Pawns;

namespace WorldOfRim.Patches
{
    // Prefix: replaces random starting pawns with Twitch viewers from the pool
    [HarmonyPatch(typeof(StartingPawnUtility), "NewGeneratedStartingPawn")]
    public static class StartingPawnFromPoolPatch
    {
        /// <summary>
        /// Twitch ids handed out by Prefix; only ResetUsed clears this set, so ids stay used across
        /// repeated generations until it is called.
        /// </summary>
        private static readonly HashSet<string> usedTwitchIds = new HashSet<string>();

        /// <summary>
        /// Returning false skips the game's generator and uses __result; returning true lets it
        /// run. The id is marked used only after a pawn was built, so a failed build does not
        /// consume that viewer.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(int index, ref Pawn __result)
        {
            try
            {
                if (!WorldPawnPool.Loaded || WorldPawnPool.AllPawns.Count == 0) return true;

                WorldPawnEntry entry = GetUnusedEntry();
                if (entry == null) return true; // Pool exhausted, fallback to vanilla

                Pawn pawn = SpawnPawnFromEntry(entry);
                if (pawn == null) return true;

                usedTwitchIds.Add(entry.twitchId);
                __result = pawn;
                Log.Message($"[WorldOfRim] Starting pawn {index}: {entry.twitchName} from pool");
                return false;
            }
            catch (Exception e)
            {
                Log.Warning($"[WorldOfRim] StartingPawnFromPool error: {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Collects candidates under the pool lock and picks one at random after releasing it;
        /// returns null when every non-celebrity entry is used.
        /// </summary>
        private static WorldPawnEntry GetUnusedEntry()
        {
            var rng = new System.Random();
            var available = new List<WorldPawnEntry>();
            lock (WorldPawnPool.poolLock)
            {
                foreach (var e in WorldPawnPool.AllPawns)
                {
                    if (!usedTwitchIds.Contains(e.twitchId) && !e.isCelebrity)
                        available.Add(e);
                }
            }
            if (available.Count == 0) return null;
            return available[rng.Next(available.Count)];
        }

        public static void ResetUsed()
        {
            usedTwitchIds.Clear();
        }

        public static HashSet<string> GetUsedTwitchIds()
        {
            // Returns a copy, so callers cannot change the set.
            return new HashSet<string>(usedTwitchIds);
        }

        private static Pawn SpawnPawnFromEntry(WorldPawnEntry entry)
        {
            return PawnBuilder.Build(entry.pawnConfigJson, entry.twitchName, entry.twitchId, null, PawnBuildContext.PreGame);
        }
    }

    // Patch for "Randomize characters" button
    [HarmonyPatch(typeof(StartingPawnUtility), "RandomizeInPlace")]
    public static class RandomizeFromPoolPatch
    {
        /// <summary>
        /// The result is a new pawn built from a random non-celebrity entry, which takes p's place
        /// in the starting pawn list; usedTwitchIds is neither read nor updated here.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Pawn p, ref Pawn __result)
        {
            try
            {
                if (!WorldPawnPool.Loaded || WorldPawnPool.AllPawns.Count == 0) return true;

                // Pick a random pawn from pool (can repeat for randomize)
                var rng = new System.Random();
                var available = new List<WorldPawnEntry>();
                lock (WorldPawnPool.poolLock)
                {
                    foreach (var e in WorldPawnPool.AllPawns)
                    {
                        if (!e.isCelebrity) available.Add(e);
                    }
                }
                if (available.Count == 0) return true;

                WorldPawnEntry entry = available[rng.Next(available.Count)];
                Pawn spawned = PawnBuilder.Build(entry.pawnConfigJson, entry.twitchName, entry.twitchId, null, PawnBuildContext.PreGame);
                if (spawned == null) return true;

                int index = StartingPawnUtility.StartingAndOptionalPawns.IndexOf(p);
                if (index >= 0) StartingPawnUtility.StartingAndOptionalPawns[index] = spawned;
                __result = spawned;
                Log.Message($"[WorldOfRim] Randomized to: {entry.twitchName}");
                return false;
            }
            catch (Exception e)
            {
                Log.Warning($"[WorldOfRim] RandomizeFromPool error: {e.Message}");
                return true;
            }
        }
    }

    // Faction Screen Patch: Replaces factions in the screen with our curated list
    [HarmonyPatch(typeof(Page_CreateWorldParams), "PreOpen")]
    public static class FactionScreenPatch
    {
        /// <summary>
        /// Set only after this postfix has replaced a page's faction list.
        /// </summary>
        public static Page_CreateWorldParams CurrentPage;

        /// <summary>
        /// Runs after the page's own PreOpen has filled its private factions list, and swaps that
        /// list through reflection; any exception is logged as an error.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Page_CreateWorldParams __instance)
        {
            if (!Factions.WorldFactionPool.Loaded || Factions.WorldFactionPool.AllFactions.Count == 0) return;

            try
            {
                var factionsField = Traverse.Create(__instance).Field("factions");
                var originalFactions = factionsField.GetValue<List<FactionDef>>();
                if (originalFactions == null) return;

                // Cleared on each page open and then refilled below with every pool entry,
                // including entries that end up not injected.
                CloneToEntry.Clear();

                var poolDefNames = new HashSet<string>();
                foreach (var entry in Factions.WorldFactionPool.AllFactions)
                    poolDefNames.Add(entry.factionDef);

                // Keeps the page's factions whose defName no pool entry uses, so base defs that
                // the pool reskins appear only as clones.
                var neutralFactions = new List<FactionDef>();
                foreach (var f in originalFactions)
                {
                    if (!poolDefNames.Contains(f.defName))
                        neutralFactions.Add(f);
                }

                // Added only when they exist and are not already present; they count toward the
                // ten-faction total.
                string[] vanillaEssential = { "Empire", "Mechanoid", "Insect" };
                foreach (var vName in vanillaEssential)
                {
                    var def = DefDatabase<FactionDef>.GetNamedSilentFail(vName);
                    if (def != null && !neutralFactions.Contains(def))
                        neutralFactions.Add(def);
                }

                var shuffledPool = new List<Factions.FactionEntry>(Factions.WorldFactionPool.AllFactions);
                // Keyed by the pool name, which also becomes the clone's label and fixedName; a
                // later entry with the same name replaces an earlier one.
                foreach (var entry in shuffledPool)
                    CloneToEntry[entry.name] = entry;

                var rng = new System.Random();
                // Fisher–Yates shuffle, so a pool larger than the free slots yields a different
                // random subset on each open.
                for (int i = shuffledPool.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    var tmp = shuffledPool[i];
                    shuffledPool[i] = shuffledPool[j];
                    shuffledPool[j] = tmp;
                }

                int neutralCount = neutralFactions.Count;
                // For example, 7 kept factions leave 3 slots, while 12 kept factions leave 0 and
                // no pool faction is added.
                int poolSlotsToFill = Math.Max(0, 10 - neutralCount);
                int poolInjected = 0;

                foreach (var pooled in shuffledPool)
                {
                    var origDef = DefDatabase<FactionDef>.GetNamedSilentFail(pooled.factionDef);
                    // Entries whose base def is not loaded are skipped without using a slot.
                    if (origDef == null) continue;

                    if (poolInjected < poolSlotsToFill)
                    {
                        var cloned = CloneFactionDef(origDef, pooled.name, pooled.description, pooled.iconPath, pooled.color);
                        if (cloned != null)
                        {
                            neutralFactions.Add(cloned);
                            poolInjected++;
                        }
                    }
                }

                factionsField.SetValue(neutralFactions);
                CurrentPage = __instance;
                // Records the fixedName of each faction in the final list; clones always have one,
                // while kept factions have one only if their def sets it.
                SelectedFactionNames.Clear();
                foreach (var fd in neutralFactions)
                {
                    if (fd.fixedName != null) SelectedFactionNames.Add(fd.fixedName);
                }

                Log.Message($"[WorldOfRim] Injected {poolInjected} pre-selected DB factions into world creation screen.");
            }
            catch (Exception e)
            {
                Log.Error($"[WorldOfRim] FactionScreenPatch error: {e.Message}");
            }
        }

        public static Dictionary<string, Factions.FactionEntry> CloneToEntry =
            new Dictionary<string, Factions.FactionEntry>();

        public static HashSet<string> SelectedFactionNames = new HashSet<string>();

        /// <summary>
        /// Public entry point to the same cloning routine.
        /// </summary>
        public static FactionDef CloneFactionDefPublic(FactionDef original, string customName, string customDescription = null, string customIconPath = null, string customColor = null)
        {
            return CloneFactionDef(original, customName, customDescription, customIconPath, customColor);
        }

        /// <summary>
        /// Makes a shallow copy with object.MemberwiseClone, so reference fields other than those
        /// reassigned here are shared with the original def. Overrides label and fixedName, and
        /// also description, icon and color when they are given. Returns null if anything throws.
        /// </summary>
        private static FactionDef CloneFactionDef(FactionDef original, string customName, string customDescription = null, string customIconPath = null, string customColor = null)
        {
            try
            {
                var memberwiseClone = typeof(object).GetMethod("MemberwiseClone", 
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var clone = (FactionDef)memberwiseClone.Invoke(original, null);

                clone.label = customName;
                clone.fixedName = customName;

                if (!string.IsNullOrEmpty(customDescription))
                    clone.description = customDescription;

                if (!string.IsNullOrEmpty(customIconPath))
                {
                    clone.factionIconPath = customIconPath;
                    var iconField = typeof(FactionDef).GetField("factionIcon", 
                        BindingFlags.Instance | BindingFlags.Public);
                    // Clears a public factionIcon field on the copy, if one exists, so the copy
                    // does not keep the original's value.
                    if (iconField != null) iconField.SetValue(clone, null);
                }

                if (!string.IsNullOrEmpty(customColor))
                {
                    // A color that does not parse as hex leaves the original colorSpectrum in
                    // place.
                    if (Infrastructure.JsonParser.TryParseHexColor(customColor, out Color col))
                        clone.colorSpectrum = new List<Color> { col };
                }

                return clone;
            }
            catch (Exception e)
            {
                Log.Warning($"[WorldOfRim] Failed to clone FactionDef: {e.Message}");
                return null;
            }
        }
    }
}
