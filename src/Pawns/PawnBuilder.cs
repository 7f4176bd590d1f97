/*
 * Builds a RimWorld pawn from a JSON string and keeps a lock-guarded set of thing IDs for pawns
 * built for viewers. Build reads the string field by field through JsonParser and asks
 * PawnGenerator for a base colonist. It then overwrites, in order, the name, backstories, traits,
 * skills, ages, favourite colour, looks, xenotype, hediffs, apparel and weapon. A missing or
 * unknown field keeps the generated value, except that the name is always replaced and traits,
 * skills and hediffs are always wiped first. When a viewer ID is given, the pawn's thing ID goes
 * into TwitchPawnIds, which IsTwitchPawn reads, and a TwitchInfo is handed to TwitchPawnData; any
 * exception inside the build is logged and yields null.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.Pawns
{
    /// <summary>
    /// Static holder for the viewer pawn registry and the builder; all registry state lives in
    /// static fields, so it is shared by every caller for the life of the process.
    /// </summary>
    public static class PawnBuilder
    {
        // ── Twitch pawn registry ──────────────────────────────────────────────────
        // Tracks Twitch-spawned pawn IDs so the job hook can find them.
        // Allocation-free on the read path — just a HashSet<int> probe per job.
        private static readonly object _pawnIdsLock = new object();
        /// <summary>
        /// Holds thingIDNumber values, not Pawn references. Adds, removes and reads in this class
        /// all take _pawnIdsLock first so calls from different threads don't interleave.
        /// </summary>
        public  static readonly HashSet<int> TwitchPawnIds = new HashSet<int>();

        /// <summary>
        /// Returns false for a null pawn without taking the lock; otherwise it is a single set
        /// lookup on the pawn's thing ID.
        /// </summary>
        public static bool IsTwitchPawn(Pawn pawn)
        {
            if (pawn == null) return false;
            lock (_pawnIdsLock) { return TwitchPawnIds.Contains(pawn.thingIDNumber); }
        }

        /// <summary>
        /// Adding an ID that is already present leaves the set unchanged, since HashSet ignores
        /// duplicates.
        /// </summary>
        public static void AddTwitchPawnId(int thingIDNumber)
        {
            lock (_pawnIdsLock) { TwitchPawnIds.Add(thingIDNumber); }
        }

        /// <summary>
        /// Removing an ID that is not in the set is a no-op, so callers need not check first.
        /// </summary>
        public static void RemoveTwitchPawnId(int thingIDNumber)
        {
            lock (_pawnIdsLock) { TwitchPawnIds.Remove(thingIDNumber); }
        }

        /// <summary>
        /// Builds a fully styled RimWorld pawn from a JSON config blob emitted by the backend AI.
        ///
        /// Expected JSON schema (all fields are optional):
        /// {
        ///   "gender": "Male" | "Female",
        ///   "nickname": "Name",
        ///   "backstory_childhood": "DefName",
        ///   "backstory_adulthood": "DefName",
        ///   "traits":  [{ "def": "TraitDefName", "degree": 0 }],
        ///   "skills":  [{ "def": "SkillDefName", "level": 8, "passion": "Minor"|"Major" }],
        ///   "favorite_color": "#RRGGBB",
        ///   "hair": "DefName", "beard": "DefName", "tattoo_body": "DefName", "tattoo_face": "DefName",
        ///   "hair_color": "#RRGGBB", "skin_color": "#RRGGBB",
        ///   "body_type": "Male" | "Female" | "Thin" | "Fat" | "Hulk",
        ///   "head_type": "DefName",
        ///   "xenotype": "DefName",
        ///   "age_biological":   20,
        ///   "age_chronological": 20,
        ///   "hediffs": [{ "def": "HediffDefName", "body_part": "BodyPartDefName"? }],
        ///   "apparel":  [{ "def": "ApparelDefName", "stuff": "StuffDefName", "color": "#RRGGBB" }],
        ///   "weapon":   { "def": "WeaponDefName", "stuff": "StuffDefName", "color": "#RRGGBB" }
        /// }
        /// </summary>
        /// <param name="pawnConfigJson">The full pawn JSON blob from the backend.</param>
        /// <param name="viewerName">Twitch display name — used as fallback when no nickname.</param>
        /// <param name="twitchId">Twitch viewer ID — required for Twitch shop features.</param>
        /// <param name="assignFaction">Faction to assign the pawn to. Pass null to use the
        /// player's faction.</param>
        public static Pawn Build(string pawnConfigJson, string viewerName, string twitchId = null,
                                 Faction assignFaction = null, PawnBuildContext context = PawnBuildContext.PreGame)
        {
            // Only null is rejected here. An empty string goes on, every extraction finds nothing,
            // and the result is a generated colonist with traits, skills and hediffs wiped.
            if (pawnConfigJson == null) return null;

            // Covers the whole build so a failure at any step gives a logged null rather than a
            // half-built pawn escaping to the caller.
            try
            {
                // ── Gender ───────────────────────────────────────────────────────
                string genderStr = JsonParser.ExtractString(pawnConfigJson, "gender");
                // Stays None for a missing value or any text other than Male/Female
                // (case-insensitive, so "female" works). None later becomes a null fixedGender,
                // which lets the generator pick.
                Gender gender = Gender.None;
                if (genderStr != null)
                {
                    if (genderStr.Equals("Male", StringComparison.OrdinalIgnoreCase))
                        gender = Gender.Male;
                    else if (genderStr.Equals("Female", StringComparison.OrdinalIgnoreCase))
                        gender = Gender.Female;
                }

                Faction faction = assignFaction;
                // An exception while reading the player faction is swallowed and leaves faction
                // null, which is then passed to the generation request as is.
                if (faction == null) { try { faction = Faction.OfPlayer; } catch { } }

                // ── Generate base pawn ───────────────────────────────────────────
                // No Colonist extraStartingSkill bonuses — character build supplies all attributes.
                // Relation generation is switched off here, and the ClearAllRelations call below
                // removes any relations that still appear. Pregnancy is disallowed, and
                // fixedGender is only pinned when the config named a gender.
                var request = new PawnGenerationRequest(
                    kind:              PawnKindDefOf.Colonist,
                    faction:           faction,
                    context:           PawnGenerationContext.NonPlayer,
                    tile:              null,
                    forceGenerateNewPawn: false,
                    allowDead:         false,
                    allowDowned:       false,
                    canGeneratePawnRelations: false,
                    mustBeCapableOfViolence: false,
                    colonistRelationChanceFactor: 1f,
                    forceAddFreeWarmLayerIfNeeded: false,
                    allowGay:          true,
                    allowPregnant:     false,
                    allowFood:         true,
                    allowAddictions:   true,
                    worldPawnFactionDoesntMatter: true,
                    fixedGender:       gender == Gender.None ? (Gender?)null : gender
                );

                // Everything after this edits the generated pawn in place, so each later step only
                // overrides what the config supplies.
                Pawn pawn = PawnGenerator.GeneratePawn(request);
                // A null from the generator ends the build early; nothing has been added to the
                // registry yet at this point.
                if (pawn == null) return null;

                // ── Name ─────────────────────────────────────────────────────────
                // Clear generated relations (siblings, lovers, spouses) so the RimWorld
                // relations panel only shows real in-game contacts.
                pawn.relations.ClearAllRelations();

                // First = "Viewer", Nick = nickname or display name, Last = display name
                string first = "";
                // "Viewer" is used as the first name only for viewer-linked pawns; other pawns
                // keep an empty first name.
                if (twitchId != null)
                {
                    first = "Viewer";
                }
                // Example: nickname absent, viewerName "Ann", twitchId given gives
                // NameTriple("Viewer", "Ann", "Ann"). With nickname "Sparky" the middle part
                // becomes "Sparky".
                string nick  = JsonParser.ExtractString(pawnConfigJson, "nickname") ?? viewerName;
                pawn.Name = new NameTriple(first, nick, viewerName);

                // ── Backstories ──────────────────────────────────────────────────
                string childhoodDef = JsonParser.ExtractString(pawnConfigJson, "backstory_childhood");
                // Unknown backstory def names are looked up silently and ignored, so the generated
                // childhood stays.
                if (childhoodDef != null)
                {
                    var bs = DefDatabase<BackstoryDef>.GetNamedSilentFail(childhoodDef);
                    if (bs != null) pawn.story.Childhood = bs;
                }
                string adulthoodDef = JsonParser.ExtractString(pawnConfigJson, "backstory_adulthood");
                // Same rule as childhood: a missing or unknown def keeps the generated adulthood.
                if (adulthoodDef != null)
                {
                    var bs = DefDatabase<BackstoryDef>.GetNamedSilentFail(adulthoodDef);
                    if (bs != null) pawn.story.Adulthood = bs;
                }

                // ── Traits ───────────────────────────────────────────────────────
                pawn.story.traits.allTraits.Clear();
                // The trait list was cleared unconditionally just above, so a config without
                // "traits" produces a pawn with no traits at all.
                string traitsArray = JsonParser.ExtractArrayContent(pawnConfigJson, "traits");
                if (traitsArray != null)
                {
                    foreach (string traitJson in JsonParser.SplitObjects(traitsArray))
                    {
                        string traitDefName = JsonParser.ExtractString(traitJson, "def");
                        string degreeStr    = JsonParser.ExtractNumber(traitJson, "degree");
                        int degree = 0;
                        // A failed parse still leaves degree at 0, because TryParse writes 0 to
                        // its out value on failure; a missing degree also means 0.
                        if (degreeStr != null) int.TryParse(degreeStr, out degree);

                        // Entries without a def, or naming an unknown TraitDef, are skipped
                        // without affecting the other entries.
                        if (traitDefName != null)
                        {
                            var traitDef = DefDatabase<TraitDef>.GetNamedSilentFail(traitDefName);
                            if (traitDef != null)
                            {
                                var trait = new Trait(traitDef, degree, forced: false);
                                pawn.story.traits.GainTrait(trait);
                            }
                        }
                    }
                }

                // ── Recalculate disabled work types after trait changes ──────────
                pawn.Notify_DisabledWorkTypesChanged();

                // ── Reset skills so generated noise doesn't bleed into the AI config ─
                foreach (var skillRecord in pawn.skills.skills)
                {
                    // Every skill is zeroed, even when the config has no "skills" array, so
                    // unlisted skills end at level 0 with no passion.
                    skillRecord.Level              = 0;
                    skillRecord.passion            = Passion.None;
                    skillRecord.xpSinceLastLevel   = 0f;
                    skillRecord.xpSinceMidnight    = 0f;
                }

                // ── Skills ───────────────────────────────────────────────────────
                string skillsArray = JsonParser.ExtractArrayContent(pawnConfigJson, "skills");
                if (skillsArray != null)
                {
                    foreach (string skillJson in JsonParser.SplitObjects(skillsArray))
                    {
                        string skillDefName  = JsonParser.ExtractString(skillJson, "def");
                        string levelStr      = JsonParser.ExtractNumber(skillJson, "level");
                        string passionStr    = JsonParser.ExtractString(skillJson, "passion");

                        // A missing or unparsable level gives 0, matching the reset above.
                        int level = 0;
                        if (levelStr != null) int.TryParse(levelStr, out level);

                        if (skillDefName != null)
                        {
                            var skillDef = DefDatabase<SkillDef>.GetNamedSilentFail(skillDefName);
                            // Unknown skill defs are skipped with continue, leaving that skill at
                            // its reset values.
                            if (skillDef == null) continue;

                            var skillRecord = pawn.skills.GetSkill(skillDef);
                            if (skillRecord == null) continue;

                            skillRecord.Level = level;
                            // The comparison is exact and case-sensitive: "minor" or any other
                            // text leaves passion at None.
                            if (passionStr == "Minor") skillRecord.passion = Passion.Minor;
                            else if (passionStr == "Major") skillRecord.passion = Passion.Major;
                        }
                    }
                }

                // ── Biological age ───────────────────────────────────────────────
                string ageBioStr = JsonParser.ExtractNumber(pawnConfigJson, "age_biological");
                if (ageBioStr != null)
                {
                    // Accepted range is 1 to 5000. Example: 20 gives 20 × 3600000 = 72,000,000
                    // ticks; 0, negatives, values above 5000 or non-integers leave the generated
                    // age.
                    if (int.TryParse(ageBioStr, out int ageBio) && ageBio > 0 && ageBio <= 5000)
                        pawn.ageTracker.AgeBiologicalTicks = ageBio * 3600000L;  // years → ticks
                }

                // ── Chronological age ────────────────────────────────────────────
                string ageChrStr = JsonParser.ExtractNumber(pawnConfigJson, "age_chronological");
                if (ageChrStr != null)
                {
                    // Accepted range is 1 to 50000, using the same multiplier as biological age.
                    // The two ages are validated and applied independently of each other.
                    if (int.TryParse(ageChrStr, out int ageChr) && ageChr > 0 && ageChr <= 50000)
                        pawn.ageTracker.AgeChronologicalTicks = ageChr * 3600000L;
                }

                // ── Favourite colour ─────────────────────────────────────────────
                string colorHex = JsonParser.ExtractString(pawnConfigJson, "favorite_color");
                if (colorHex != null)
                {
                    Color parsed;
                    // An unparsable hex string leaves the generated favourite colour untouched.
                    if (JsonParser.TryParseHexColor(colorHex, out parsed))
                    {
                        // Match to nearest ColorDef
                        ColorDef bestMatch = null;
                        // Starts at float.MaxValue so the first ColorDef always becomes the
                        // initial best match.
                        float bestDist = float.MaxValue;
                        foreach (ColorDef cd in DefDatabase<ColorDef>.AllDefsListForReading)
                        {
                            // Squared RGB distance; alpha is ignored. Example: parsed (1, 0, 0)
                            // against a def of (0.9, 0.1, 0) gives 0.01 + 0.01 + 0 = 0.02.
                            float dist = (cd.color.r - parsed.r) * (cd.color.r - parsed.r)
                                       + (cd.color.g - parsed.g) * (cd.color.g - parsed.g)
                                       + (cd.color.b - parsed.b) * (cd.color.b - parsed.b);
                            // Strict less-than means that on a tie the earlier def in the database
                            // list wins.
                            if (dist < bestDist) { bestDist = dist; bestMatch = cd; }
                        }
                        // Null only when no ColorDefs exist, in which case the generated favourite
                        // colour stays.
                        if (bestMatch != null) pawn.story.favoriteColor = bestMatch;
                    }
                }

                // ── Appearance ───────────────────────────────────────────────────
                string hairDef = JsonParser.ExtractString(pawnConfigJson, "hair");
                if (hairDef != null)
                {
                    var hDef = DefDatabase<HairDef>.GetNamedSilentFail(hairDef);
                    if (hDef != null) pawn.story.hairDef = hDef;
                }

                string beardDef = JsonParser.ExtractString(pawnConfigJson, "beard");
                // Beards are only applied when the pawn has a style tracker; otherwise the field
                // is ignored.
                if (beardDef != null && pawn.style != null)
                {
                    var bDef = DefDatabase<BeardDef>.GetNamedSilentFail(beardDef);
                    if (bDef != null) pawn.style.beardDef = bDef;
                }

                // The local catch keeps a tattoo failure from reaching the outer catch, which
                // would discard the whole pawn.
                try
                {
                    string tattooBody = JsonParser.ExtractString(pawnConfigJson, "tattoo_body");
                    if (tattooBody != null && pawn.style != null)
                    {
                        TattooDef td = DefDatabase<TattooDef>.GetNamedSilentFail(tattooBody);
                        if (td != null) pawn.style.BodyTattoo = td;
                    }
                    string tattooFace = JsonParser.ExtractString(pawnConfigJson, "tattoo_face");
                    if (tattooFace != null && pawn.style != null)
                    {
                        TattooDef td = DefDatabase<TattooDef>.GetNamedSilentFail(tattooFace);
                        if (td != null) pawn.style.FaceTattoo = td;
                    }
                }
                catch (Exception) { }

                string hairColor = JsonParser.ExtractString(pawnConfigJson, "hair_color");
                if (hairColor != null)
                {
                    Color parsed;
                    // On a parse failure the generated hair colour stays.
                    if (JsonParser.TryParseHexColor(hairColor, out parsed))
                        pawn.story.HairColor = parsed;
                }

                string skinColor = JsonParser.ExtractString(pawnConfigJson, "skin_color");
                if (skinColor != null)
                {
                    Color parsed;
                    // Sets the base skin colour only when the hex string parses.
                    if (JsonParser.TryParseHexColor(skinColor, out parsed))
                        pawn.story.SkinColorBase = parsed;
                }

                string bodyType = JsonParser.ExtractString(pawnConfigJson, "body_type");
                if (bodyType != null)
                {
                    // Looked up by def name, so values like "Thin" or "Hulk" must match a
                    // BodyTypeDef name exactly.
                    var bt = DefDatabase<BodyTypeDef>.GetNamedSilentFail(bodyType);
                    if (bt != null) pawn.story.bodyType = bt;
                }

                string headType = JsonParser.ExtractString(pawnConfigJson, "head_type");
                if (headType != null)
                {
                    // Unknown head type names leave the generated head.
                    var ht = DefDatabase<HeadTypeDef>.GetNamedSilentFail(headType);
                    if (ht != null) pawn.story.headType = ht;
                }

                // ── Xenotype ─────────────────────────────────────────────────────
                try
                {
                    string xenoDef = JsonParser.ExtractString(pawnConfigJson, "xenotype");
                    // Empty names and "Baseliner" are skipped, as are pawns without a gene
                    // tracker, so the generated xenotype stays in those cases.
                    if (!string.IsNullOrEmpty(xenoDef) && xenoDef != "Baseliner" && pawn.genes != null)
                    {
                        var xeno = DefDatabase<XenotypeDef>.GetNamedSilentFail(xenoDef);
                        if (xeno != null) pawn.genes.SetXenotype(xeno);
                    }
                }
                catch (Exception) { }  // Genes pack may not be installed — silent fail

                // ── Hediffs (body-part / visual implants) ────────────────────────
                // Clear any auto-generated hediffs first so royal/biotech implants
                // from the generation context override don't bleed through.
                var existingHediffs = new List<Hediff>(pawn.health.hediffSet.hediffs);
                // The list is copied first because RemoveHediff takes entries out of
                // hediffSet.hediffs, and enumerating that list while removing would invalidate the
                // enumerator. This runs even when the config lists no hediffs.
                foreach (var h in existingHediffs) pawn.health.RemoveHediff(h);
                // Marks the hediff set's cached data stale after the removals, before
                // PartIsMissing and AddHediff read it.
                pawn.health.hediffSet.DirtyCache();

                // With no body_part given, part stays null and AddHediff receives a null part.
                string hediffsArray = JsonParser.ExtractArrayContent(pawnConfigJson, "hediffs");
                if (hediffsArray != null)
                {
                    foreach (string hediffJson in JsonParser.SplitObjects(hediffsArray))
                    {
                        string hediffDef = JsonParser.ExtractString(hediffJson, "def");
                        string bodyPart  = JsonParser.ExtractString(hediffJson, "body_part");
                        if (hediffDef == null) continue;
                        var hDef = DefDatabase<HediffDef>.GetNamedSilentFail(hediffDef);
                        if (hDef == null) continue;

                        BodyPartRecord part = null;
                        if (bodyPart != null)
                        {
                            // Matches on def name and takes the first record in AllParts order, so
                            // when several records share a def name only the first is used.
                            foreach (var rec in pawn.RaceProps.body.AllParts)
                            {
                                if (rec.def.defName == bodyPart) { part = rec; break; }
                            }
                            // Part not found or already missing (royal implant stacking) — skip
                            if (part == null || pawn.health.hediffSet.PartIsMissing(part)) continue;
                        }
                        // A per-entry catch, so one rejected hediff doesn't stop the rest or fail
                        // the build.
                        try { pawn.health.AddHediff(hDef, part); }
                        catch (Exception) { }  // Body-part mismatch or already installed — skip
                    }
                }

                // ── Apparel ──────────────────────────────────────────────────────
                string apparelArray = JsonParser.ExtractArrayContent(pawnConfigJson, "apparel");
                if (apparelArray != null)
                {
                    var apparelItems = JsonParser.SplitObjects(apparelArray);
                    // Generated clothing is removed only when at least one apparel object is
                    // present; "apparel": [] keeps it.
                    if (apparelItems.Length > 0)
                    {
                        // Strip all generated default clothing so style overrides work reliably
                        pawn.apparel.DestroyAll(DestroyMode.Vanish);

                        foreach (string apparelJson in apparelItems)
                        {
                            string defStr   = JsonParser.ExtractString(apparelJson, "def");
                            string stuffStr = JsonParser.ExtractString(apparelJson, "stuff");
                            string colorStr = JsonParser.ExtractString(apparelJson, "color");

                            if (defStr == null) continue;
                            var apDef = DefDatabase<ThingDef>.GetNamedSilentFail(defStr);
                            if (apDef == null || !apDef.IsApparel) continue;

                            ThingDef stuffDef = null;
                            // An unknown stuff name falls through to DefaultStuffFor, as does a
                            // missing one.
                            if (stuffStr != null) stuffDef = DefDatabase<ThingDef>.GetNamedSilentFail(stuffStr);
                            if (stuffDef == null) stuffDef = GenStuff.DefaultStuffFor(apDef);

                            Thing thing = ThingMaker.MakeThing(apDef, stuffDef);

                            // Colour is applied only when the item has CompColorable and the hex
                            // parses; otherwise the item keeps its default colour.
                            if (colorStr != null && thing.TryGetComp<CompColorable>() != null)
                            {
                                Color parsed;
                                if (JsonParser.TryParseHexColor(colorStr, out parsed))
                                    thing.SetColor(parsed);
                            }

                            // Items are worn in array order.
                            pawn.apparel.Wear((Apparel)thing, dropReplacedApparel: false, locked: false);
                        }
                    }
                }

                // ── Weapon ──────────────────────────────────────────────────────
                string weaponObj = JsonParser.ExtractObject(pawnConfigJson, "weapon");
                // Logs the raw weapon object, or "null" when absent, on every build.
                Log.Message($"[WorldOfRim] PawnBuilder weapon JSON: {weaponObj ?? "null"}");
                if (weaponObj != null)
                {
                    string weaponDefName = JsonParser.ExtractString(weaponObj, "def");
                    Log.Message($"[WorldOfRim] PawnBuilder weapon def: {weaponDefName ?? "null"}");
                    if (weaponDefName != null)
                    {
                        var weaponDef = DefDatabase<ThingDef>.GetNamedSilentFail(weaponDefName);
                        if (weaponDef != null)
                        {
                            string stuffStr = JsonParser.ExtractString(weaponObj, "stuff");
                            ThingDef weaponStuff = null;
                            if (stuffStr != null)
                                weaponStuff = DefDatabase<ThingDef>.GetNamedSilentFail(stuffStr);
                            // Unlike apparel, a default stuff is only chosen when the weapon def
                            // is made from stuff; otherwise weaponStuff stays null.
                            if (weaponStuff == null && weaponDef.MadeFromStuff)
                                weaponStuff = GenStuff.DefaultStuffFor(weaponDef);

                            Thing weaponThing = ThingMaker.MakeThing(weaponDef, weaponStuff);

                            string wColorHex = JsonParser.ExtractString(weaponObj, "color");
                            // Same colour rule as apparel: it needs CompColorable and a parsable
                            // hex.
                            if (wColorHex != null && weaponThing.TryGetComp<CompColorable>() != null)
                            {
                                Color wCol;
                                if (JsonParser.TryParseHexColor(wColorHex, out wCol))
                                    weaponThing.SetColor(wCol);
                            }

                            // Existing equipment is destroyed only once the new weapon is made. An
                            // unknown weapon def never reaches here, so the generated equipment
                            // stays and a warning is logged.
                            pawn.equipment.DestroyAllEquipment(DestroyMode.Vanish);
                            pawn.equipment.AddEquipment((ThingWithComps)weaponThing);
                            Log.Message($"[WorldOfRim] Weapon equipped: {weaponDef.defName}");
                        }
                        else Log.Warning($"[WorldOfRim] Weapon def not found: {weaponDefName}");
                    }
                }

                // ── Finalise appearance ──────────────────────────────────────────
                pawn.Drawer.renderer.SetAllGraphicsDirty();

                // ── Twitch tagging ───────────────────────────────────────────────
                if (twitchId != null)
                {
                    // The ID is registered before the TwitchInfo hand-off, so IsTwitchPawn is true
                    // even in contexts where no TwitchPawnData instance exists.
                    AddTwitchPawnId(pawn.thingIDNumber);
                    var info = new TwitchInfo
                    {
                        status = "viewer",
                        twitchId = twitchId
                    };
                    // For any other context, registration happens only if TwitchPawnData.Instance
                    // already exists; otherwise only the ID set records the pawn.
                    if (context == PawnBuildContext.PreGame)
                    {
                        // Fresh new-game creation. TwitchPawnData.Instance may not exist
                        // yet, so the pair is queued until it becomes available.
                        TwitchPawnData.RegisterOrQueue(pawn, info);
                    }
                    else if (TwitchPawnData.Instance != null)
                    {
                        TwitchPawnData.Instance.RegisterPawn(pawn, info);
                    }
                }

                // Reached only after every step has run, including Twitch tagging when an ID was
                // supplied.
                return pawn;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace; the caller sees null.
                Log.Error($"[WorldOfRim] PawnBuilder.Build failed: {ex.Message}");
                return null;
            }
        }
    }
}
