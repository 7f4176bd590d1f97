/*
 * Two Harmony postfixes feed faction data from WorldFactionPool into world generation.
 * ConfigurableFactionsPatch adds clones built from pool entries to the configurable faction list.
 * It also records each cloned entry in FactionScreenPatch.CloneToEntry, keyed by name.
 * After generation, FactionGeneratorPatch looks up each generated non-player faction in that map
 * by its Name, sets its colour and builds its leader from the matching WorldPawnPool entry. It
 * then writes pool relations onto both directions of each faction pair. The second patch does
 * nothing unless the first has already filled CloneToEntry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Factions;
using WorldOfRim.Infrastructure;
using WorldOfRim.Pawns;

namespace WorldOfRim.Patches
{
    /// <summary>
    /// Intercepts FactionGenerator.ConfigurableFactions to add DB factions.
    /// Only applies those whose name is not already in vanilla factions.
    /// </summary>
    [HarmonyPatch(typeof(FactionGenerator), "get_ConfigurableFactions")]
    public static class ConfigurableFactionsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref IEnumerable<FactionDef> __result)
        {
            // Leaves __result untouched when the pool has not loaded or holds no factions.
            if (!WorldFactionPool.Loaded || WorldFactionPool.AllFactions.Count == 0) return;
            try
            {
                // Gather names of vanilla factions already in each page list
                HashSet<string> vanillaNames = new HashSet<string>();
                // When CurrentPage is null no names are gathered, so every entry with a resolvable
                // base def gets cloned.
                if (FactionScreenPatch.CurrentPage != null)
                {
                    // Traverse reads the page's "factions" field by reflection; only defs with a
                    // fixedName add a name to the skip set.
                    List<FactionDef> existingList = Traverse.Create(FactionScreenPatch.CurrentPage)
                        .Field("factions").GetValue<List<FactionDef>>();
                    if (existingList != null)
                        foreach (FactionDef fd in existingList)
                            if (fd.fixedName != null) vanillaNames.Add(fd.fixedName);
                }

                List<FactionDef> injected = new List<FactionDef>();
                foreach (FactionEntry entry in WorldFactionPool.AllFactions)
                {
                    // Skip if already present as a vanilla faction (by name)
                    if (vanillaNames.Contains(entry.name)) continue;

                    // entry.factionDef names the def to clone; entries whose def name is not in
                    // DefDatabase are skipped without a log line.
                    FactionDef baseDef = DefDatabase<FactionDef>.GetNamedSilentFail(entry.factionDef);
                    if (baseDef == null) continue;

                    FactionDef cloned = FactionScreenPatch.CloneFactionDefPublic(baseDef, entry.name, entry.description, entry.iconPath, entry.color);
                    if (cloned != null)
                    {
                        // The first entry with a given name stays mapped; a later entry with the
                        // same name is still cloned and added, but maps back to the earlier entry.
                        if (!FactionScreenPatch.CloneToEntry.ContainsKey(entry.name))
                            FactionScreenPatch.CloneToEntry[entry.name] = entry;
                        injected.Add(cloned);
                    }
                }
                // The clones follow the original factions, which stay in the result.
                List<FactionDef> combined = new List<FactionDef>(__result);
                combined.AddRange(injected);
                __result = combined;
            }
            catch (Exception e)
            {
                // An exception thrown before the assignment leaves the original result in place,
                // and only the message is logged.
                Log.Warning("[WorldOfRim] ConfigurableFactionsPatch error: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Patches FactionGenerator.GenerateFactionsIntoWorldLayer to:
    /// 1. Apply DB faction properties (color) to generated factions
    /// 2. Create faction leaders from DB
    /// 3. Apply faction relations from DB
    /// </summary>
    [HarmonyPatch(typeof(FactionGenerator), "GenerateFactionsIntoWorldLayer")]
    public static class FactionGeneratorPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // An empty map means the earlier patch injected nothing, so there is nothing to match
            // against.
            if (FactionScreenPatch.CloneToEntry.Count == 0) return;
            try
            {
                List<Faction> allFactions = Find.FactionManager.AllFactionsListForReading;
                int customized = 0;

                foreach (Faction faction in allFactions)
                {
                    // The player faction and factions without a def are never customized.
                    if (faction.IsPlayer || faction.def == null) continue;

                    // We identify them by their Name which matches the DB entry name
                    FactionEntry entry;
                    // Factions whose Name equals no entry name are skipped, since Name is the only
                    // link back to the pool entry.
                    if (!FactionScreenPatch.CloneToEntry.TryGetValue(faction.Name, out entry))
                        continue;

                    ApplyDbFaction(faction, entry);
                    customized++;
                }

                // The count is of matched factions, whether or not a colour or leader was actually
                // applied.
                Log.Message($"[WorldOfRim] Customized {customized} factions from DB after generation.");

                // Apply faction goodwills from DB
                ApplyDbRelations(allFactions);
            }
            catch (Exception e)
            {
                Log.Error("[WorldOfRim] FactionGenerator patch error: " + e.Message);
            }
        }

        /// <summary>
        /// The colour changes only when entry.color parses as hex, otherwise the generated colour
        /// stays. A leader is built only if a pool pawn has the leader's twitch id, and a failed
        /// build is logged while the existing leader is kept.
        /// </summary>
        private static void ApplyDbFaction(Faction faction, FactionEntry entry)
        {
            // Apply color
            if (!string.IsNullOrEmpty(entry.color))
            {
                Color parsedColor;
                if (JsonParser.TryParseHexColor(entry.color, out parsedColor))
                    faction.color = parsedColor;
            }

            // Create leader from twitch pawn
            if (!string.IsNullOrEmpty(entry.leaderTwitchId))
            {
                WorldPawnEntry pawnEntry = FindPawnByTwitchId(entry.leaderTwitchId);
                if (pawnEntry != null)
                {
                    try
                    {
                        // A non-null result replaces whatever faction.leader held before.
                        Pawn leader = PawnBuilder.Build(
                            pawnEntry.pawnConfigJson,
                            pawnEntry.twitchName,
                            pawnEntry.twitchId,
                            faction,
                            PawnBuildContext.PreGame
                        );
                        if (leader != null)
                        {
                            faction.leader = leader;
                            // Add leader to world if not already there
                            if (!Find.WorldPawns.Contains(leader))
                                Find.WorldPawns.PassToWorld(leader, RimWorld.Planet.PawnDiscardDecideMode.Decide);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning("[WorldOfRim] Failed to create leader for '" + entry.name + "': " + e.Message);
                    }
                }
            }

            // This line is logged even when neither the colour nor the leader was applied.
            Log.Message("[WorldOfRim] Faction '" + faction.Name + "' customized (color, leader) from DB.");
        }
        /// <summary>
        /// Maps pool faction ids to in-game factions by name, then copies each relation's goodwill
        /// and kind onto both directions of the pair.
        /// </summary>
        private static void ApplyDbRelations(List<Faction> allFactions)
        {
            if (WorldFactionPool.AllRelations.Count == 0) return;

            // Build a lookup: DB faction id -> WorldFaction in game
            // We match by faction.Name against the DB entry name
            Dictionary<string, Faction> nameToFaction = new Dictionary<string, Faction>();
            foreach (FactionEntry dbFaction in WorldFactionPool.AllFactions)
            {
                foreach (Faction worldFaction in allFactions)
                {
                    // The first world faction with a matching name wins, and the break stops the
                    // search there.
                    if (worldFaction.Name == dbFaction.name)
                    {
                        nameToFaction[dbFaction.id] = worldFaction;
                        break;
                    }
                }
            }

            foreach (FactionRelationEntry rel in WorldFactionPool.AllRelations)
            {
                Faction fA, fB;
                // Relations that reference an id with no matching in-game faction are skipped.
                if (!nameToFaction.TryGetValue(rel.factionAId, out fA)) continue;
                if (!nameToFaction.TryGetValue(rel.factionBId, out fB)) continue;

                // Any relationKind other than "ally" or "hostile", including null, becomes
                // Neutral; for example "enemy" gives Neutral.
                FactionRelationKind kind = FactionRelationKind.Neutral;
                if (rel.relationKind == "ally")   kind = FactionRelationKind.Ally;
                else if (rel.relationKind == "hostile") kind = FactionRelationKind.Hostile;

                // Apply A -> B
                FactionRelation relAB = fA.RelationWith(fB, true);
                // The true argument lets RelationWith return null instead of failing when no
                // relation exists, and such directions are left unset.
                if (relAB != null)
                {
                    // Goodwill and kind are written independently, so kind is taken from the entry
                    // and not derived from the goodwill value.
                    relAB.baseGoodwill = rel.goodwill;
                    relAB.kind = kind;
                }

                // Apply B -> A (symmetric)
                FactionRelation relBA = fB.RelationWith(fA, true);
                if (relBA != null)
                {
                    relBA.baseGoodwill = rel.goodwill;
                    relBA.kind = kind;
                }
            }

            // The count reported covers every pool relation, including the ones skipped above.
            Log.Message($"[WorldOfRim] Applied {WorldFactionPool.AllRelations.Count} faction relations from DB.");
        }

        /// <summary>
        /// Performs a linear scan that returns the first pawn with an equal id, or null if there is
        /// none.
        /// </summary>
        private static WorldPawnEntry FindPawnByTwitchId(string twitchId)
        {
            foreach (WorldPawnEntry e in WorldPawnPool.AllPawns)
                if (e.twitchId == twitchId) return e;
            return null;
        }
    }
}
