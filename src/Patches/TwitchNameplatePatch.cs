/*
 * A Harmony prefix on the eight-parameter GenMapUI.DrawPawnLabel overload passes each pawn label
 * to TwitchNameplateRenderer. The game's own label drawing is skipped only when the renderer
 * reports that it drew a nameplate.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using WorldOfRim.Pawns;
using Verse;
using WorldOfRim.UI;

namespace WorldOfRim.Patches
{
    /// <summary>
    /// The second attribute selects this overload by its exact parameter types.
    /// </summary>
    [HarmonyPatch(typeof(GenMapUI), "DrawPawnLabel")]
    [HarmonyPatch(new Type[] {
        typeof(Pawn), typeof(Vector2), typeof(float), typeof(float),
        typeof(Dictionary<string, string>), typeof(GameFont), typeof(bool), typeof(bool)
    })]
    public static class TwitchNameplatePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn pawn, Vector2 pos, float alpha,
            float truncateToWidth, Dictionary<string, string> truncatedLabelsCache,
            GameFont font, bool alwaysDrawBg, bool alignCenter)
        {
            try
            {
                // Return false to skip original if we drew our own nameplate
                return !TwitchNameplateRenderer.TryDrawNameplate(pawn, pos, alpha);
            }
            catch (Exception e)
            {
                // Errors log once under this key and return true, so a throwing renderer never
                // hides the vanilla label.
                Log.ErrorOnce("[WorldOfRim] TwitchNameplatePatch error: " + e.Message, 947525);
                return true;
            }
        }
    }
}
