/*
 * At startup, ITab_Pawn_Twitch is added to every humanlike race ThingDef, both as a tab type and
 * as the resolved shared instance, creating either list first if it is null.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;
using WorldOfRim.Pawns;

namespace WorldOfRim.UI
{
    [StaticConstructorOnStartup]
    public static class TwitchTabInjector
    {
        static TwitchTabInjector()
        {
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs)
            {
                if (def.race == null || !def.race.Humanlike) continue;
                if (def.inspectorTabs == null) def.inspectorTabs = new List<Type>();
                if (def.inspectorTabsResolved == null) def.inspectorTabsResolved = new List<InspectTabBase>();
                def.inspectorTabs.Add(typeof(ITab_Pawn_Twitch));
                // GetSharedInstance returns one tab object that every humanlike def shares.
                def.inspectorTabsResolved.Add(InspectTabManager.GetSharedInstance(typeof(ITab_Pawn_Twitch)));
            }
            Log.Message("[WorldOfRim] Twitch tab injected.");
        }
    }
}
