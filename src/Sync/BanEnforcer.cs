/*
 * Kills a banned viewer's colonist on the given map and passes its gear on to a newcomer. Enforce
 * first records the def, stuff and color of each worn apparel and equipment item. It then counts
 * three witnessed-death thoughts for every free spawned colonist and strips the pawn. Next it
 * plays effects and applies a named hediff at lethal severity, falling back to Kill, and replaces
 * the corpse with ash. After that it removes death thoughts above the recorded counts, asks
 * PawnReplacer for a replacement in the recorded gear, and sends a letter. Unregistering runs
 * after the try/catch, so it happens whether the main steps succeed or throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace WorldOfRim.Sync
{
    public static class BanEnforcer
    {
        /// <summary>
        /// A recipe for an item rather than the item itself: PawnReplacer builds fresh things from
        /// these fields, because the originals are destroyed with Vanish before the kill.
        /// </summary>
        public struct SavedGear
        {
            public ThingDef def;
            public ThingDef stuff;
            public Color color;
        }

        /// <summary>
        /// Returns without doing anything, not even unregistering, when the pawn is null or already
        /// dead or the map is null; StatusSyncer.ApplySyncResult passes the pawn's own Map.
        /// </summary>
        public static void Enforce(Pawn pawn, Map map)
        {
            if (pawn == null || pawn.Dead) return;
            if (map == null) return;

            // Captured before the kill and corpse removal, so the effects, ash, drop pod and
            // letter all use the cell where the pawn stood and the name it had.
            string pawnName = pawn.LabelShort;
            IntVec3 position = pawn.Position;

            try
            {
                // Save gear
                List<SavedGear> savedApparel = new List<SavedGear>();
                // Both lists must be filled before the DestroyAll calls below, which vanish the
                // originals; after that these lists are the only record of the gear.
                List<SavedGear> savedEquipment = new List<SavedGear>();

                if (pawn.apparel != null)
                {
                    foreach (Apparel ap in pawn.apparel.WornApparel)
                    {
                        savedApparel.Add(new SavedGear
                        {
                            def = ap.def,
                            stuff = ap.Stuff,
                            color = ap.DrawColor
                        });
                    }
                }

                if (pawn.equipment != null)
                {
                    foreach (ThingWithComps eq in pawn.equipment.AllEquipmentListForReading)
                    {
                        savedEquipment.Add(new SavedGear
                        {
                            def = eq.def,
                            stuff = eq.Stuff,
                            color = eq.DrawColor
                        });
                    }
                }

                // Snapshot death-witness thoughts BEFORE killing.
                // Pawns who already witnessed deaths have these thoughts from colony history;
                // we must not wipe them — only remove thoughts this kill would add.
                ThoughtDef[] deathThoughts = new[]
                {
                    ThoughtDefOf.WitnessedDeathNonAlly,
                    ThoughtDefOf.WitnessedDeathAlly,
                    ThoughtDefOf.WitnessedDeathFamily
                };
                // Example: a colonist holding two WitnessedDeathAlly memories is recorded as 2; if
                // the kill leaves three, cleanup removes exactly one.
                var thoughtsBefore = SnapshotThoughts(map, deathThoughts);

                // Non-lethal cleanup before death — these don't generate thoughts
                pawn.relations.ClearAllRelations();
                pawn.SetFaction(null);
                // Vanish removes equipment, apparel and inventory outright instead of dropping
                // them, so nothing from the banned pawn is left on the ground for the colony.
                pawn.equipment?.DestroyAllEquipment(DestroyMode.Vanish);
                pawn.apparel?.DestroyAll(DestroyMode.Vanish);
                pawn.inventory?.DestroyAll(DestroyMode.Vanish);

                // Fiery destruction VFX (non-fatal)
                try
                {
                    // Effects are placed on the saved cell and the current draw position; any
                    // exception here is only logged as a warning so the kill still goes ahead.
                    FleckMaker.Static(position, map, FleckDefOf.LightningGlow, 5.0f);
                    FleckMaker.ThrowSmoke(pawn.DrawPos, map, 3.0f);
                    FleckMaker.ThrowMicroSparks(pawn.DrawPos, map);
                    // Three extra smoke puffs, each offset by a random amount of up to half a cell
                    // on x and z around the pawn.
                    for (int i = 0; i < 3; i++)
                        FleckMaker.ThrowSmoke(pawn.DrawPos + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0, UnityEngine.Random.Range(-0.5f, 0.5f)), map, 1.5f);
                }
                catch (Exception vfxEx)
                {
                    Log.Warning("[WorldOfRim] Disintegration VFX error (non-fatal): " + vfxEx.Message);
                }

                // Thunder sound
                try
                {
                    // A failure to play the sound is swallowed without logging.
                    SoundDefOf.Thunder_OffMap.PlayOneShotOnCamera(map);
                }
                catch { }

                // Apply BannedFromTwitch hediff at lethal severity
                var bannedHediff = DefDatabase<HediffDef>.GetNamedSilentFail("WoR_BannedFromTwitch");
                // GetNamedSilentFail yields null when the def isn't loaded; the hediff step is
                // then skipped and Kill below does the work.
                if (bannedHediff != null)
                {
                    Hediff ban = HediffMaker.MakeHediff(bannedHediff, pawn);
                    // Severity is set to the def's own lethal value so adding the hediff is meant
                    // to kill; the Dead check after this covers the case where it doesn't.
                    ban.Severity = bannedHediff.lethalSeverity;
                    pawn.health.AddHediff(ban);
                }

                // Kill if hediff didn't trigger death
                if (!pawn.Dead)
                    pawn.Kill(null);

                // Destroy remaining corpse and leave ashes
                if (pawn.Dead)
                {
                    // When no corpse is found, neither ash nor destruction happens and the method
                    // simply continues.
                    var corpse = FindCorpse(pawn, map, position);
                    if (corpse != null)
                    {
                        FilthMaker.TryMakeFilth(position, map, ThingDefOf.Filth_Ash, 3);
                        corpse.Destroy(DestroyMode.Vanish);
                    }
                }

                // Cleanup spurious death thoughts from non-lethal lifecycle operations.
                // Only remove thoughts ABOVE the pre-kill count — preserving thoughts from
                // witnessed colony deaths that are genuinely part of the pawn's history.
                CleanupDeathThoughts(map, deathThoughts, thoughtsBefore);

                // Spawn replacement
                string replacementName = PawnReplacer.SpawnReplacement(position, map, savedApparel, savedEquipment);

                // Notification letter
                string message = pawnName + " has been banned from Twitch and struck down by divine judgment!";
                // replacementName is null when the pool isn't ready or empty, no entry was drawn,
                // or building or spawning the pawn failed.
                if (replacementName != null)
                    message += " " + replacementName + " has arrived to take their place.";
                else
                    message += " Nothing remains but ashes.";

                Find.LetterStack.ReceiveLetter(
                    "Twitch Ban",
                    message,
                    LetterDefOf.Death,
                    new TargetInfo(position, map, false),
                    null);
            }
            catch (Exception ex)
            {
                // Any failure in the sequence ends up here: the pawn is still killed as a
                // fallback, but thought cleanup, the replacement and the letter are skipped for
                // that failure.
                Log.Error("[WorldOfRim] BanEnforcer error: " + ex.Message + "\n" + ex.StackTrace);
                if (!pawn.Dead)
                {
                    try
                    {
                        pawn.Kill(null);
                    }
                    catch { }
                }
            }

            // Unregister from TwitchPawnData + PawnBuilder (must happen for all paths — including caught exceptions)
            try
            {
                // Runs on every path that got past the guard clauses; a missing registry instance
                // is tolerated and any error is swallowed.
                WorldOfRim.Pawns.TwitchPawnData.Instance?.UnregisterPawn(pawn);
                WorldOfRim.Pawns.PawnBuilder.RemoveTwitchPawnId(pawn.thingIDNumber);
            }
            catch { }
        }

        /// <summary>
        /// Builds thingIDNumber → (thought def → count) for free colonists spawned on this map,
        /// storing zero counts too; pawns without a memory handler are left out.
        /// </summary>
        private static Dictionary<int, Dictionary<ThoughtDef, int>> SnapshotThoughts(Map map, ThoughtDef[] deathThoughts)
        {
            var result = new Dictionary<int, Dictionary<ThoughtDef, int>>();
            foreach (Pawn pawn in map.mapPawns.FreeColonistsSpawned)
            {
                if (pawn.needs?.mood?.thoughts?.memories == null) continue;
                var pawnThoughts = new Dictionary<ThoughtDef, int>();
                foreach (var dt in deathThoughts)
                {
                    int count = 0;
                    foreach (Thought_Memory mem in pawn.needs.mood.thoughts.memories.Memories)
                        if (mem.def == dt) count++;
                    pawnThoughts[dt] = count;
                }
                result[pawn.thingIDNumber] = pawnThoughts;
            }
            return result;
        }

        /// <summary>
        /// The saved cell is checked first as a fast path; if the corpse isn't there, every corpse
        /// on the map is scanned. Returns null if none holds this pawn.
        /// </summary>
        private static Corpse FindCorpse(Pawn pawn, Map map, IntVec3 position)
        {
            // First: check tile directly
            foreach (Thing t in map.thingGrid.ThingsListAtFast(position))
                if (t is Corpse c && c.InnerPawn == pawn) return c;

            // Second: scan all corpses at the map
            foreach (Thing t in map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse))
                if (t is Corpse c2 && c2.InnerPawn == pawn) return c2;

            return null;
        }

        /// <summary>
        /// For each colonist and thought def, removes current minus recorded memories. A colonist
        /// missing from the snapshot counts as zero, so all of its memories of these defs are
        /// removed; e.g. recorded 1, now 3 → two removals.
        /// </summary>
        private static void CleanupDeathThoughts(Map map, ThoughtDef[] deathThoughts,
            Dictionary<int, Dictionary<ThoughtDef, int>> thoughtsBefore)
        {
            // Remove any NEW death-witness thoughts added during the operation for pawns
            // whose pre-kill thought counts we know. Keeps pre-existing thoughts intact.
            try
            {
                foreach (Pawn pawn in map.mapPawns.FreeColonistsSpawned)
                {
                    if (pawn.needs?.mood?.thoughts?.memories == null) continue;

                    if (!thoughtsBefore.TryGetValue(pawn.thingIDNumber, out var before))
                        before = new Dictionary<ThoughtDef, int>(); // pawn wasn't snapshotted — treat as 0

                    foreach (ThoughtDef dt in deathThoughts)
                    {
                        int recorded = 0;
                        before.TryGetValue(dt, out recorded);

                        int current = 0;
                        foreach (Thought_Memory mem in pawn.needs.mood.thoughts.memories.Memories)
                            if (mem.def == dt) current++;

                        // Zero or negative means no new memories of this def, so nothing is
                        // removed.
                        int toRemove = current - recorded;
                        while (toRemove > 0)
                        {
                            Thought_Memory newest = null;
                            foreach (Thought_Memory mem in pawn.needs.mood.thoughts.memories.Memories)
                            {
                                if (mem.def == dt)
                                {
                                    // Picks the memory with the smallest age, the most recently
                                    // formed one, as the one added by this kill.
                                    if (newest == null || mem.age < newest.age)
                                        newest = mem;
                                }
                            }
                            // Stops if no matching memory is left, so the loop can't spin when the
                            // counts disagree.
                            if (newest == null) break;
                            pawn.needs.mood.thoughts.memories.RemoveMemory(newest);
                            toRemove--;
                        }
                    }
                }
            }
            catch { }
        }
    }
}
