/*
 * Creates a player-faction colonist from a random world pool entry, dresses it in fresh copies of
 * the gear recorded by BanEnforcer, and drops it by pod near the given cell. The viewer's name is
 * returned for the letter; any failure is logged and yields null instead of throwing.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Pawns;

namespace WorldOfRim.Sync
{
    public static class PawnReplacer
    {
        public static string SpawnReplacement(IntVec3 position, Map map,
            List<BanEnforcer.SavedGear> savedApparel, List<BanEnforcer.SavedGear> savedEquipment)
        {
            try
            {
                // Returns null when the pool isn't loaded or has no entries; GetRandomPawn can
                // also return null.
                if (!WorldPawnPool.Loaded || WorldPawnPool.AllPawns.Count == 0) return null;

                WorldPawnEntry entry = WorldPawnPool.GetRandomPawn("faction");
                if (entry == null) return null;

                Pawn pawn = PawnBuilder.Build(
                    entry.pawnConfigJson,
                    entry.twitchName,
                    entry.twitchId,
                    Faction.OfPlayer,
                    PawnBuildContext.InGame);

                if (pawn == null) return null;

                EquipGear(pawn, savedApparel, savedEquipment);

                // Marked dirty after the gear change so the pawn is drawn with its new apparel.
                pawn.Drawer.renderer.SetAllGraphicsDirty();

                // The pod carries only the new pawn and lands near the cell where the banned pawn
                // stood.
                DropPodUtility.DropThingsNear(
                    position,
                    map,
                    new List<Thing> { pawn },
                    110,
                    false, false, true, true, true);

                Log.Message("[WorldOfRim] Replacement pawn " + entry.twitchName + " spawned");
                return entry.twitchName;
            }
            catch (Exception ex)
            {
                Log.Warning("[WorldOfRim] Replacement pawn spawn failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Destroys any apparel the builder gave the pawn, but leaves its equipment alone. Each
        /// recorded item is rebuilt from its def with the recorded stuff, or the def's default
        /// stuff. Every item has its own try, so one failing item doesn't stop the others.
        /// </summary>
        private static void EquipGear(Pawn pawn,
            List<BanEnforcer.SavedGear> savedApparel, List<BanEnforcer.SavedGear> savedEquipment)
        {
            // Clear any auto-equipped gear first
            pawn.apparel?.DestroyAll(DestroyMode.Vanish);

            foreach (var gear in savedApparel)
            {
                try
                {
                    ThingDef stuff = gear.stuff ?? GenStuff.DefaultStuffFor(gear.def);
                    Apparel apparel = (Apparel)ThingMaker.MakeThing(gear.def, stuff);
                    // A default Color is not applied, so the item keeps the color it was made
                    // with.
                    if (gear.color != default(Color))
                        apparel.SetColor(gear.color);
                    pawn.apparel.Wear(apparel, dropReplacedApparel: false, locked: false);
                }
                catch { }
            }

            foreach (var gear in savedEquipment)
            {
                try
                {
                    ThingDef stuff = gear.stuff ?? GenStuff.DefaultStuffFor(gear.def);
                    ThingWithComps weapon = (ThingWithComps)ThingMaker.MakeThing(gear.def, stuff);
                    pawn.equipment.AddEquipment(weapon);
                }
                catch { }
            }
        }
    }
}
