// Stand-in for the game (host program): only the RimWorld types and members that the mod calls,
// with plain behaviour that lets the mod's code run. Not the game. Methods that a Harmony patch
// in src/ targets are marked NoInlining so that the patch takes hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace RimWorld
{
    // ── Defs ──────────────────────────────────────────────────────────────────
    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }
    public enum Passion { None, Minor, Major }
    public enum BackstorySlot { Childhood, Adulthood }
    public enum TattooType { Face, Body }
    public enum DevelopmentalStage { None = 0, Newborn = 1, Baby = 2, Child = 4, Adult = 8 }
    public enum PawnGenerationContext { All, PlayerStarter, NonPlayer }
    public enum FactionRelationKind { Hostile, Neutral, Ally }
    [Flags] public enum WorkTags { None = 0, ManualDumb = 1, ManualSkilled = 2, Violent = 4, Caring = 8, Social = 16, Intellectual = 32, Animals = 64, Artistic = 128, Crafting = 256, Cooking = 512, Firefighting = 1024, Cleaning = 2048, Hauling = 4096, PlantWork = 8192, Mining = 16384 }
    [Flags] public enum FoodTypeFlags { None = 0, VegetableOrFruit = 1, Meat = 2, Fluid = 4, Corpse = 8, Seed = 16, AnimalProduct = 32, Plant = 64, Tree = 128, Meal = 256, Processed = 512, Liquor = 1024, Kibble = 2048 }

    public class StatDef : Def { }
    public class StatModifier { public StatDef stat; public float value; }
    public class SkillDef : Def { public string skillLabel; }
    public class WorkTypeDef : Def { public WorkTags workTags; public List<SkillDef> relevantSkills = new List<SkillDef>(); public string pawnLabel, labelShort, gerundLabel; }
    public class TraitDegreeData
    {
        public string label, labelMale, labelFemale, description; public int degree;
        public List<StatModifier> statOffsets, statFactors; public List<SkillGain> skillGains;
    }
    public class TraitDef : Def { public List<TraitDegreeData> degreeDatas = new List<TraitDegreeData>(); }
    public class BackstoryTrait { public TraitDef def; public int degree; }
    public class SkillGain { public SkillDef skill; public int amount; }
    public class BackstoryDef : Def
    {
        public BackstorySlot slot;
        public string title, titleShort;
        public WorkTags workDisables;
        public List<SkillGain> skillGains = new List<SkillGain>();
        public List<BackstoryTrait> forcedTraits = new List<BackstoryTrait>();
        public List<string> spawnCategories = new List<string>();
    }
    public class StyleItemDef : Def { public List<string> styleTags = new List<string>(); public string texPath; }
    public class HairDef : StyleItemDef { }
    public class BeardDef : StyleItemDef { }
    public class TattooDef : StyleItemDef { public TattooType tattooType; }
    public class HeadTypeDef : Def { public Gender gender; public bool narrow; public Vector2 hairMeshSize; public Vector2 beardMeshSize; public Vector3 beardOffset; public string graphicPath; public List<GeneDef> requiredGenes; }
    public class BodyTypeDef : Def { public Vector2 headOffset; public Vector2 bodyGraphicScale; public string bodyNakedGraphicPath; }
    public class ColorDef : Def { public Color color; }
    public class BodyPartDef : Def { }
    public class BodyPartGroupDef : Def { }
    public class HediffDef : Def { public float lethalSeverity = -1f; public Type hediffClass = typeof(Hediff); }
    public class MeditationFocusDef : Def { }
    public class ThoughtDef : Def { }
    public class LetterDef : Def { }
    public class SoundDef : Def { }
    public class FleckDef : Def { }
    public class ShipJobDef : Def { }
    public class TransportShipDef : Def { public ThingDef shipThing; }
    public class ThingCategoryDef : Def { }
    public class StuffCategoryDef : Def { }
    public class ApparelLayerDef : Def { public int drawOrder; }
    public class RenderSkipFlagDef : Def { }
    public class PawnRenderNodeTagDef : Def { }
    public enum PawnRenderNodeColorType { None, Skin, Hair, Custom, Primary }
    public class DrawData { }
    public class PawnRenderNodeProperties
    {
        public string texPath; public string debugLabel; public PawnRenderNodeColorType colorType; public PawnRenderNodeTagDef parentTagDef;
        public Vector2 drawSize = new Vector2(1f, 1f); public float narrowCrownHorizontalOffset; public DrawData drawData;
    }
    public class XenotypeDef : Def { public List<GeneDef> genes = new List<GeneDef>(); public string iconPath; }
    public class CustomXenotype { public string name; }
    public class BodyPartGroupList : List<BodyPartGroupDef> { }
    public class StyleTagFilter { public List<string> tags = new List<string>(); public bool whitelist = true; }
    public class GeneDef : Def
    {
        public int biostatMet, biostatCpx, biostatArc;
        public Color? skinColorBase, skinColorOverride, hairColorOverride;
        public GeneticBodyType? bodyType;
        public List<HeadTypeDef> forcedHeadTypes = new List<HeadTypeDef>();
        public HairDef forcedHair;
        public StyleTagFilter hairTagFilter, beardTagFilter;
        public List<PawnRenderNodeProperties> renderNodeProperties = new List<PawnRenderNodeProperties>();
        public string iconPath;
    }
    public enum GeneticBodyType { Standard, Fat, Hulk, Thin }

    public class FactionDef : Def
    {
        public string fixedName;
        public List<Color> colorSpectrum;
        public string factionIconPath;
        public bool hidden;
        public bool humanlikeFaction = true;
        public bool isPlayer;
        public bool permanentEnemy;
    }

    public class PawnKindDef : Def { public ThingDef race; }

    public enum ThingCategory { None, Pawn, Item, Building, Plant, Projectile, Filth, Gas, Attachment, Mote, Ethereal }
    public class Tool { public string label; public float power; public float cooldownTime; }
    public class VerbProperties { public float range; public int burstShotCount = 1; public float warmupTime; public ThingDef defaultProjectile; public float defaultCooldownTime; }
    public class ProjectileProperties { public int damageAmountBase; public int GetDamageAmount(Thing weapon) => damageAmountBase; }
    public class IngestibleProperties { public FoodTypeFlags foodType; public float nourishment; public bool isDrug; }
    public class StuffProperties
    {
        public List<StuffCategoryDef> categories = new List<StuffCategoryDef>();
        public List<StatModifier> statFactors = new List<StatModifier>();
        public List<StatModifier> statOffsets = new List<StatModifier>();
        public Color color = Color.white;
    }
    public class ApparelProperties
    {
        public List<ApparelLayerDef> layers = new List<ApparelLayerDef>();
        public List<BodyPartGroupDef> bodyPartGroups = new List<BodyPartGroupDef>();
        public List<RenderSkipFlagDef> renderSkipFlags;
        public string wornGraphicPath;
        public List<string> wornGraphicPaths = new List<string>();
    }
    public class GraphicData { public string texPath; public Type graphicClass; public Vector2 drawSize = new Vector2(1f, 1f); public Color color = Color.white; }
    public class Graphic { public string path; }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category = ThingCategory.Item;
        public TechLevel techLevel;
        public List<StatModifier> statBases = new List<StatModifier>();
        public List<StatModifier> equippedStatOffsets = new List<StatModifier>();
        public List<ThingCategoryDef> thingCategories = new List<ThingCategoryDef>();
        public List<StuffCategoryDef> stuffCategories = new List<StuffCategoryDef>();
        public List<SkillDef> relevantSkills = new List<SkillDef>();
        public List<GeneDef> requiredGenes = new List<GeneDef>();
        public List<Tool> tools = new List<Tool>();
        public List<VerbProperties> verbs = new List<VerbProperties>();
        public ProjectileProperties projectile;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<Type> inspectorTabs;
        public List<InspectTabBase> inspectorTabsResolved;
        public ApparelProperties apparel;
        public StuffProperties stuffProps;
        public IngestibleProperties ingestible;
        public RaceProperties race;
        public GraphicData graphicData;
        public Graphic graphic;
        public Texture2D uiIcon;
        public int stackLimit = 1;
        public float marketValue;
        public bool isWeapon, isMedicine;
        public List<VerbProperties> Verbs => verbs;
        /// <summary>
        /// This is read straight from a plain field. The game derives it from the def's market
        /// value stat or its cost.
        /// </summary>
        public float BaseMarketValue => marketValue;
        public bool IsApparel => apparel != null;
        public bool IsStuff => stuffProps != null;
        public bool MadeFromStuff => stuffCategories.Count > 0;
        public bool IsWeapon => isWeapon;
        public bool IsRangedWeapon => isWeapon && verbs.Count > 0;
        public bool IsMeleeWeapon => isWeapon && verbs.Count == 0;
        public bool IsIngestible => ingestible != null;
        public bool IsNutritionGivingIngestible => ingestible != null && ingestible.nourishment > 0f;
        public bool IsDrug => ingestible != null && ingestible.isDrug;
        public bool IsMedicine => isMedicine;
        public bool IsCorpse => thingClass == typeof(Corpse);
        public bool IsWithinCategory(ThingCategoryDef c) => thingCategories.Contains(c);
    }

    public static class GenStuff
    {
        /// <summary>
        /// This takes the first stuff def, in database order, that shares a category with the def.
        /// The game picks a preferred default stuff.
        /// </summary>
        public static ThingDef DefaultStuffFor(ThingDef def) =>
            def.MadeFromStuff ? DefDatabase<ThingDef>.AllDefs.FirstOrDefault(t => t.IsStuff && t.stuffProps.categories.Intersect(def.stuffCategories).Any()) : null;
    }

    public static class WorkTypeDefsUtility
    {
        /// <summary>
        /// This gives the enum's own name, such as "Violent" or "ManualDumb, Violent", not the
        /// translated label the game shows.
        /// </summary>
        public static string LabelTranslated(WorkTags tags) => tags.ToString();
    }

    public class Apparel : ThingWithComps
    {
        public Pawn Wearer;
        public string WornGraphicPath => def?.apparel?.wornGraphicPath;
    }

    public class TunnelHiveSpawner : ThingWithComps
    {
        public float insectsPoints;
        public bool spawnHive = true;
    }
}

namespace RimWorld
{
    // ── Factions ──────────────────────────────────────────────────────────────
    public class FactionRelation { public Faction other; public int baseGoodwill; public FactionRelationKind kind = FactionRelationKind.Neutral; }

    public class Faction
    {
        public FactionDef def;
        public string name;
        public Color color = Color.white;
        public Pawn leader;
        public int loadID;
        public readonly List<FactionRelation> relations = new List<FactionRelation>();
        public string Name => name;
        public bool IsPlayer => def != null && def.isPlayer;
        public static Faction OfPlayer => Find.FactionManager?.AllFactionsListForReading.FirstOrDefault(f => f.IsPlayer)
            ?? throw new InvalidOperationException("No player faction: no game is running.");
        public FactionRelation RelationWith(Faction other, bool allowNull = false)
        {
            var r = relations.FirstOrDefault(x => x.other == other);
            if (r == null && !allowNull) throw new InvalidOperationException("No relation with " + other?.Name);
            return r;
        }
        public bool HostileTo(Faction other) => other != null && other != this && RelationWith(other, true)?.kind == FactionRelationKind.Hostile;
        public override string ToString() => Name;
    }

    public class FactionManager
    {
        public readonly List<Faction> AllFactionsListForReading = new List<Faction>();
        public IEnumerable<Faction> AllFactionsVisible => AllFactionsListForReading.Where(f => !f.def.hidden);
        public Faction FirstFactionOfDef(FactionDef def) => AllFactionsListForReading.FirstOrDefault(f => f.def == def);
        public void Add(Faction f)
        {
            foreach (var o in AllFactionsListForReading)
            {
                // A permanent enemy starts hostile to every other faction; the rest start neutral.
                bool enemy = f.def.permanentEnemy || o.def.permanentEnemy;
                var kind = enemy ? FactionRelationKind.Hostile : FactionRelationKind.Neutral;
                int goodwill = enemy ? -100 : 0;
                f.relations.Add(new FactionRelation { other = o, kind = kind, baseGoodwill = goodwill });
                o.relations.Add(new FactionRelation { other = f, kind = kind, baseGoodwill = goodwill });
            }
            f.loadID = AllFactionsListForReading.Count;
            AllFactionsListForReading.Add(f);
        }
    }

    public static class FactionGenerator
    {
        /// <summary>The factions that world creation offers: every visible, non-player faction def.</summary>
        public static IEnumerable<FactionDef> ConfigurableFactions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => DefDatabase<FactionDef>.AllDefs.Where(d => !d.isPlayer && !d.hidden).ToList();
        }

        /// <summary>Makes the player faction and one faction per chosen def, named by its fixedName.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GenerateFactionsIntoWorldLayer(RimWorld.Planet.PlanetLayer layer, List<FactionDef> factions = null)
        {
            var manager = Find.FactionManager;
            var player = DefDatabase<FactionDef>.AllDefs.FirstOrDefault(d => d.isPlayer);
            if (player != null) manager.Add(new Faction { def = player, name = player.label ?? "Colony" });
            int n = 0;
            foreach (var def in factions ?? ConfigurableFactions.ToList())
                manager.Add(new Faction { def = def, name = def.fixedName ?? def.label + " " + (++n), color = def.colorSpectrum?.FirstOrDefault() ?? Color.white });
        }
    }

    /// <summary>The world creation page: its factions list is filled on opening.</summary>
    public class Page_CreateWorldParams : Window
    {
        private List<FactionDef> factions;
        public List<FactionDef> Factions => factions;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PreOpen()
        {
            base.PreOpen();
            factions = FactionGenerator.ConfigurableFactions.ToList();
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, "Factions:");
            foreach (var f in factions) Widgets.Label(inRect, "  " + (f.fixedName ?? f.label ?? f.defName));
        }
    }

    // ── Pawn trackers ─────────────────────────────────────────────────────────
    public class Trait
    {
        public TraitDef def; public int degree; public bool forced;
        public int Degree => degree;
        public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; this.degree = degree; this.forced = forced; }
    }
    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        /// <summary>
        /// The trait is appended without any checks, so duplicates and conflicting traits can pile
        /// up, and suppressConflicts is ignored.
        /// </summary>
        public void GainTrait(Trait trait, bool suppressConflicts = false) => allTraits.Add(trait);
        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
    }

    public class Pawn_StoryTracker
    {
        public BackstoryDef Childhood, Adulthood;
        public TraitSet traits = new TraitSet();
        public HairDef hairDef;
        public HeadTypeDef headType;
        public BodyTypeDef bodyType;
        public ColorDef favoriteColor;
        public Color HairColor = Color.white;
        public Color SkinColorBase = Color.white;
        public string title;
    }

    public class SkillRecord
    {
        public SkillDef def; public int Level; public Passion passion;
        public float xpSinceLastLevel, xpSinceMidnight;
        public bool TotallyDisabled;
    }
    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { def = d }).ToList();
        public SkillRecord GetSkill(SkillDef def)
        {
            var r = skills.FirstOrDefault(s => s.def == def);
            if (r == null) skills.Add(r = new SkillRecord { def = def });
            return r;
        }
    }

    public class Pawn_ApparelTracker
    {
        private readonly Pawn pawn;
        public readonly List<Apparel> WornApparel = new List<Apparel>();
        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// Nothing already worn is removed, and dropReplacedApparel and locked are ignored. The
        /// game takes off or drops apparel that conflicts with the new piece's layers and body
        /// parts.
        /// </summary>
        public void Wear(Apparel ap, bool dropReplacedApparel = true, bool locked = false) { ap.Wearer = pawn; WornApparel.Add(ap); }
        public void DestroyAll(DestroyMode mode = DestroyMode.Vanish) { foreach (var a in WornApparel) a.Destroy(mode); WornApparel.Clear(); }
    }

    public class Pawn_EquipmentTracker
    {
        private readonly Pawn pawn;
        public readonly List<ThingWithComps> AllEquipmentListForReading = new List<ThingWithComps>();
        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }
        public ThingWithComps Primary => AllEquipmentListForReading.FirstOrDefault();
        public void AddEquipment(ThingWithComps eq) => AllEquipmentListForReading.Add(eq);
        public void DestroyAllEquipment(DestroyMode mode = DestroyMode.Vanish) { foreach (var e in AllEquipmentListForReading) e.Destroy(mode); AllEquipmentListForReading.Clear(); }
    }

    public class Pawn_InventoryTracker
    {
        public readonly List<Thing> innerContainer = new List<Thing>();
        public void DestroyAll(DestroyMode mode = DestroyMode.Vanish) { foreach (var t in innerContainer) t.Destroy(mode); innerContainer.Clear(); }
    }

    public class Hediff
    {
        public HediffDef def; public Pawn pawn; public BodyPartRecord Part; public float Severity = 0.5f;
    }
    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var h = (Hediff)Activator.CreateInstance(def.hediffClass ?? typeof(Hediff));
            h.def = def; h.pawn = pawn; h.Part = partRecord;
            return h;
        }
    }
    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        /// <summary>
        /// This does nothing here. The game rebuilds its cached health values.
        /// </summary>
        public void DirtyCache() { }
        public bool PartIsMissing(BodyPartRecord part) => hediffs.Any(h => h.Part == part && h.def.defName == "MissingBodyPart");
    }
    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public bool downed;
        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }
        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null) { var h = HediffMaker.MakeHediff(def, pawn, part); AddHediff(h); return h; }
        /// <summary>A hediff at or past its lethal severity kills the pawn, as in the game.</summary>
        public void AddHediff(Hediff h, BodyPartRecord part = null)
        {
            if (part != null) h.Part = part;
            hediffSet.hediffs.Add(h);
            if (h.def.lethalSeverity > 0f && h.Severity >= h.def.lethalSeverity) pawn.Kill(null, h);
        }
        public void RemoveHediff(Hediff h) => hediffSet.hediffs.Remove(h);
    }

    public class Pawn_RelationsTracker
    {
        public readonly List<Pawn> relatedPawns = new List<Pawn>();
        public void ClearAllRelations() => relatedPawns.Clear();
    }

    public class Thought_Memory { public ThoughtDef def; public Pawn otherPawn; public int age; }
    public class MemoryThoughtHandler
    {
        public List<Thought_Memory> Memories = new List<Thought_Memory>();
        public void RemoveMemory(Thought_Memory th) => Memories.Remove(th);
    }
    public class ThoughtHandler { public MemoryThoughtHandler memories = new MemoryThoughtHandler(); }
    public class Need_Mood { public ThoughtHandler thoughts = new ThoughtHandler(); }
    public class Pawn_NeedsTracker { public Need_Mood mood = new Need_Mood(); }

    public class Pawn_AgeTracker
    {
        public long AgeBiologicalTicks = 25 * 3600000L;
        public long AgeChronologicalTicks = 25 * 3600000L;
        public int BirthDayOfYear;
        public int AgeBiologicalYears => (int)(AgeBiologicalTicks / 3600000L);
        public int AgeChronologicalYears => (int)(AgeChronologicalTicks / 3600000L);
        /// <summary>
        /// The year is counted back from a fixed 5500, not from the current game date.
        /// </summary>
        public int BirthYear => 5500 - AgeChronologicalYears;
    }

    public class Pawn_StyleTracker { public BeardDef beardDef; public TattooDef FaceTattoo, BodyTattoo; }

    public class Gene { public GeneDef def; public bool Active = true; }
    public class Pawn_GeneTracker
    {
        public XenotypeDef Xenotype;
        public CustomXenotype CustomXenotype;
        public List<Gene> GenesListForReading = new List<Gene>();
        public void SetXenotype(XenotypeDef x)
        {
            Xenotype = x;
            // This replaces the whole gene list with fresh active genes of the xenotype. The game
            // keeps endogenes and xenogenes apart.
            GenesListForReading = x.genes.Select(g => new Gene { def = g }).ToList();
        }
    }

    public class Ideo { public string name; }
    public class Pawn_IdeoTracker { public Ideo Ideo; }

    public class Pawn_MindState
    {
        public bool WillJoinColonyIfRescued;
        public MentalStateHandler mentalStateHandler = new MentalStateHandler();
    }
}

namespace RimWorld
{
    // ── Generation, arrivals and effects ──────────────────────────────────────
    public struct FloatRange { public float min, max; }

    public class PawnGenerationRequest
    {
        public PawnKindDef KindDef; public Faction Faction; public PawnGenerationContext Context;
        public Gender? FixedGender; public XenotypeDef ForcedXenotype; public DevelopmentalStage Stage;

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer,
            int? tile = null, bool forceGenerateNewPawn = false, bool allowDead = false, bool allowDowned = false,
            bool canGeneratePawnRelations = true, bool mustBeCapableOfViolence = false, float colonistRelationChanceFactor = 1f,
            bool forceAddFreeWarmLayerIfNeeded = false, bool allowGay = true, bool allowPregnant = false, bool allowFood = true,
            bool allowAddictions = true, bool inhabitant = false, bool certainlyBeenInCryptosleep = false,
            bool forceRedressWorldPawnIfFormerColonist = false, bool worldPawnFactionDoesntMatter = false,
            float biocodeWeaponChance = 0f, float biocodeApparelChance = 0f, Pawn extraPawnForExtraRelationChance = null,
            float relationWithExtraPawnChanceFactor = 1f, Predicate<Pawn> validatorPreGear = null, Predicate<Pawn> validatorPostGear = null,
            IEnumerable<TraitDef> forcedTraits = null, IEnumerable<TraitDef> prohibitedTraits = null, float? minChanceToRedressWorldPawn = null,
            float? fixedBiologicalAge = null, float? fixedChronologicalAge = null, Gender? fixedGender = null, string fixedLastName = null,
            string fixedBirthName = null, object fixedTitle = null, Ideo fixedIdeo = null, bool forceNoIdeo = false,
            bool forceNoBackstory = false, bool forbidAnyTitle = false, bool forceDead = false, List<GeneDef> forcedXenogenes = null,
            List<GeneDef> forcedEndogenes = null, XenotypeDef forcedXenotype = null, CustomXenotype forcedCustomXenotype = null,
            List<XenotypeDef> allowedXenotypes = null, float forceBaselinerChance = 0f, DevelopmentalStage developmentalStages = DevelopmentalStage.Adult,
            Func<XenotypeDef, PawnKindDef> pawnKindDefGetter = null, FloatRange? excludeBiologicalAgeRange = null,
            FloatRange? biologicalAgeRange = null, bool forceRecruitable = false, bool dontGiveWeapon = false,
            bool onlyUseForcedBackstories = false, int maximumAgeTraits = -1, int minimumAgeTraits = 0, bool forceNoGear = false)
        {
            // Only the kind, faction, context, fixed gender, forced xenotype and stages are kept.
            // Every other argument has no effect on generation.
            KindDef = kind; Faction = faction; Context = context; FixedGender = fixedGender;
            ForcedXenotype = forcedXenotype; Stage = developmentalStages;
        }
    }

    /// <summary>Makes a plain pawn of the kind: random gender, name and look from the defs the host holds.</summary>
    public static class PawnGenerator
    {
        private static readonly System.Random rng = new System.Random();
        private static readonly string[] names = { "Ada", "Bo", "Cyd", "Dee", "Eli", "Fay", "Gus", "Hal", "Ivy", "Jo" };
        private static T Pick<T>(List<T> list) where T : class { lock (rng) return list.Count == 0 ? null : list[rng.Next(list.Count)]; }

        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            var pawn = new Pawn { kindDef = request.KindDef, def = request.KindDef?.race ?? DefDatabase<ThingDef>.GetNamedSilentFail("Human") };
            lock (rng) pawn.gender = request.FixedGender ?? (rng.Next(2) == 0 ? Gender.Male : Gender.Female);
            string first; lock (rng) first = names[rng.Next(names.Length)];
            pawn.Name = new NameTriple(first, first, "Generated");
            if (request.Faction != null) pawn.SetFaction(request.Faction);
            pawn.story.Childhood = Pick(DefDatabase<BackstoryDef>.AllDefsListForReading.Where(b => b.slot == BackstorySlot.Childhood).ToList());
            pawn.story.Adulthood = Pick(DefDatabase<BackstoryDef>.AllDefsListForReading.Where(b => b.slot == BackstorySlot.Adulthood).ToList());
            pawn.story.hairDef = Pick(DefDatabase<HairDef>.AllDefsListForReading);
            pawn.story.bodyType = Pick(DefDatabase<BodyTypeDef>.AllDefsListForReading);
            pawn.story.headType = Pick(DefDatabase<HeadTypeDef>.AllDefsListForReading);
            var xeno = request.ForcedXenotype ?? DefDatabase<XenotypeDef>.GetNamedSilentFail("Baseliner");
            if (xeno != null) pawn.genes.SetXenotype(xeno);
            return pawn;
        }
    }

    /// <summary>The colonists offered at the start of a new colony.</summary>
    public static class StartingPawnUtility
    {
        public static readonly List<Pawn> StartingAndOptionalPawns = new List<Pawn>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pawn NewGeneratedStartingPawn(int index = -1)
        {
            var request = new PawnGenerationRequest(PawnKindDefOf.Colonist, Faction.OfPlayer, PawnGenerationContext.PlayerStarter);
            return PawnGenerator.GeneratePawn(request);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pawn RandomizeInPlace(Pawn p)
        {
            int i = StartingAndOptionalPawns.IndexOf(p);
            Pawn fresh = NewGeneratedStartingPawn(i);
            if (i >= 0) StartingAndOptionalPawns[i] = fresh;
            return fresh;
        }
    }

    public class ActiveTransporterInfo
    {
        public Thing SingleContainedThing;
        public int openDelay = 110;
        public bool leaveSlag;
    }

    /// <summary>Pods land at once: their contents are spawned at the spot.</summary>
    public static class DropPodUtility
    {
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110,
            bool canInstaDropDuringInit = false, bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true)
        {
            // Each thing spawns on the center cell itself, with no pod or delay. openDelay,
            // leaveSlag, forbid and the other flags are ignored, unlike the game, which scatters
            // pods over nearby cells.
            foreach (var t in things) { GenSpawn.Spawn(t, dropCenter, map); Log.Message("Drop pod: " + t.LabelShort + " at " + dropCenter); }
        }

        public static void MakeDropPodAt(IntVec3 c, Map map, ActiveTransporterInfo info) =>
            DropThingsNear(c, map, new[] { info.SingleContainedThing }, info.openDelay, false, info.leaveSlag);
    }

    public static class HealthUtility
    {
        /// <summary>
        /// Only the downed flag is set. No injuries are added, unlike the game, which deals damage
        /// until the pawn goes down.
        /// </summary>
        public static void DamageUntilDowned(Pawn p, bool allowBleedingWounds = true) => p.health.downed = true;
        public static void DamageLegsUntilIncapableOfMoving(Pawn p, bool allowBleedingWounds = true) => p.health.downed = true;
    }

    public static class ResurrectionUtility
    {
        /// <summary>Brings the pawn back where its corpse lies.</summary>
        public static bool TryResurrect(Pawn pawn, object parms = null)
        {
            if (!pawn.Dead) return false;
            pawn.Dead = false;
            foreach (var map in Find.Maps)
            {
                var corpse = map.things.OfType<Corpse>().FirstOrDefault(c => c.InnerPawn == pawn);
                if (corpse == null) continue;
                corpse.Destroy();
                GenSpawn.Spawn(pawn, corpse.Position, map);
            }
            Find.WorldPawns.Remove(pawn);
            Log.Message(pawn.LabelShort + " resurrected.");
            return true;
        }
    }

    public static class RCellFinder
    {
        public static bool TryFindRandomPawnEntryCell(out IntVec3 result, Map map, float roadChance, bool allowFogged = false, Predicate<IntVec3> extraValidator = null) =>
            CellFinder.TryFindRandomEdgeCellWith(c => extraValidator == null || extraValidator(c), map, roadChance, out result);
        public static IntVec3 FindSiegePositionFrom(IntVec3 entrySpot, Map map, bool allowRoofed = false, bool errorOnFail = true) =>
            CellFinder.TryFindRandomCellNear(entrySpot, map, 20, null, out var c) ? c : entrySpot;
    }

    public static class InfestationCellFinder
    {
        public static bool TryFindCell(out IntVec3 cell, Map map) => CellFinder.TryFindRandomCellNear(map.Center, map, 15, null, out cell);
    }

    public static class DropCellFinder
    {
        public static IntVec3 FindRaidDropCenterDistant(Map map, bool allowRoofed = false) =>
            CellFinder.TryFindRandomCellNear(map.Center, map, 30, null, out var c) ? c : map.Center;
    }

    public class ShipJob { public ShipJobDef def; }
    public class TransportShip
    {
        public TransportShipDef def; public List<Thing> things; public List<ShipJobDef> jobs = new List<ShipJobDef>();
        /// <summary>Lands at once and unloads its things at the spot.</summary>
        public void ArriveAt(IntVec3 cell, RimWorld.Planet.MapParent mapParent)
        {
            Map map = Find.Maps.FirstOrDefault(m => m.Parent == mapParent);
            foreach (var t in things) GenSpawn.Spawn(t, cell, map);
            Log.Message("Shuttle arrived at " + cell);
        }
        /// <summary>
        /// Jobs are only recorded and never carried out. In the game, queued jobs such as unload or
        /// fly away make the shuttle act.
        /// </summary>
        public void AddJob(ShipJobDef job) => jobs.Add(job);
    }
    public static class TransportShipMaker
    {
        public static TransportShip MakeTransportShip(TransportShipDef def, IEnumerable<Thing> contents, Thing shipThing = null) =>
            new TransportShip { def = def, things = contents.ToList() };
    }

    public class LordJob_AssaultColony : LordJob
    {
        public Faction faction;
        /// <summary>
        /// Only the faction is kept; every flag is ignored.
        /// </summary>
        public LordJob_AssaultColony(Faction assaulterFaction, bool canKidnap = true, bool canTimeoutOrFlee = true, bool sappers = false,
            bool useAvoidGridSmart = false, bool canSteal = true, bool breachers = false, bool canPickUpOpportunisticWeapons = false)
        { faction = assaulterFaction; }
    }

    public class LordJob_Siege : LordJob
    {
        public Faction faction; public IntVec3 siegeSpot; public float blueprintPoints;
        public LordJob_Siege(Faction faction, IntVec3 siegeSpot, float blueprintPoints) { this.faction = faction; this.siegeSpot = siegeSpot; this.blueprintPoints = blueprintPoints; }
    }

    public static class CameraJumper
    {
        public static void TryJump(RimWorld.Planet.GlobalTargetInfo target) => Log.Message("Camera jumps to " + target.Cell);
    }

    public static class FilthMaker
    {
        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, int count = 1)
        {
            if (filthDef == null) return false;
            // One filth thing is spawned whatever count is, and nothing is merged with filth
            // already on the cell.
            GenSpawn.Spawn(ThingMaker.MakeThing(filthDef), c, map);
            return true;
        }
    }

    /// <summary>Visual effects are not drawn; each is logged.</summary>
    public static class FleckMaker
    {
        public static void Static(IntVec3 cell, Map map, FleckDef def, float scale = 1f) => Log.Message("Fleck " + def?.defName + " at " + cell);
        public static void ThrowSmoke(Vector3 loc, Map map, float size) { }
        public static void ThrowMicroSparks(Vector3 loc, Map map) { }
        public static void ThrowDustPuffThick(Vector3 loc, Map map, float scale, Color color) { }
    }

    public static class CompColorableUtility
    {
        public static void SetColor(this Thing t, Color color, bool reportFailure = true)
        {
            var comp = t.TryGetComp<CompColorable>();
            if (comp != null) { comp.Color = color; comp.Active = true; }
            t.DrawColor = color;
        }
    }
}

namespace RimWorld
{
    public static class StatDefOf
    {
        /// <summary>
        /// The property name becomes the defName through CallerMemberName, so the lookup runs on
        /// each read and gives null when no such def is loaded. The game fills DefOf fields once at
        /// startup.
        /// </summary>
        private static StatDef S([CallerMemberName] string name = null) => DefDatabase<StatDef>.GetNamedSilentFail(name);
        public static StatDef AccuracyLong => S(); public static StatDef AccuracyMedium => S(); public static StatDef AccuracyShort => S();
        public static StatDef ArmorRating_Blunt => S(); public static StatDef ArmorRating_Heat => S(); public static StatDef ArmorRating_Sharp => S();
        public static StatDef Beauty => S(); public static StatDef Insulation_Cold => S(); public static StatDef Insulation_Heat => S();
        public static StatDef Mass => S(); public static StatDef MoveSpeed => S(); public static StatDef MarketValue => S();
        public static StatDef StuffEffectMultiplierArmor => S(); public static StatDef StuffEffectMultiplierInsulation_Cold => S();
        public static StatDef StuffEffectMultiplierInsulation_Heat => S(); public static StatDef StuffPower_Armor_Blunt => S();
        public static StatDef StuffPower_Armor_Heat => S(); public static StatDef StuffPower_Armor_Sharp => S();
    }

    /// <summary>Each DefOf looks its defs up by name in the database, so the start decides which exist.</summary>
    public static class ThingDefOf
    {
        public static ThingDef Filth_Ash => DefDatabase<ThingDef>.GetNamedSilentFail("Filth_Ash");
        public static ThingDef TunnelHiveSpawner => DefDatabase<ThingDef>.GetNamedSilentFail("TunnelHiveSpawner");
    }
    public static class PawnKindDefOf
    {
        public static PawnKindDef Colonist => DefDatabase<PawnKindDef>.GetNamedSilentFail("Colonist");
        public static PawnKindDef Villager => DefDatabase<PawnKindDef>.GetNamedSilentFail("Villager");
        public static PawnKindDef WildMan => DefDatabase<PawnKindDef>.GetNamedSilentFail("WildMan");
    }
    public static class FactionDefOf { public static FactionDef Pirate => DefDatabase<FactionDef>.GetNamedSilentFail("Pirate"); }
    public static class LetterDefOf
    {
        public static LetterDef Death => DefDatabase<LetterDef>.GetNamedSilentFail("Death");
        public static LetterDef NeutralEvent => DefDatabase<LetterDef>.GetNamedSilentFail("NeutralEvent");
        public static LetterDef PositiveEvent => DefDatabase<LetterDef>.GetNamedSilentFail("PositiveEvent");
        public static LetterDef ThreatBig => DefDatabase<LetterDef>.GetNamedSilentFail("ThreatBig");
    }
    public static class ThoughtDefOf
    {
        public static ThoughtDef WitnessedDeathAlly => DefDatabase<ThoughtDef>.GetNamedSilentFail("WitnessedDeathAlly");
        public static ThoughtDef WitnessedDeathFamily => DefDatabase<ThoughtDef>.GetNamedSilentFail("WitnessedDeathFamily");
        public static ThoughtDef WitnessedDeathNonAlly => DefDatabase<ThoughtDef>.GetNamedSilentFail("WitnessedDeathNonAlly");
    }
    public static class SoundDefOf
    {
        public static SoundDef Roof_Collapse => DefDatabase<SoundDef>.GetNamedSilentFail("Roof_Collapse");
        public static SoundDef Thunder_OffMap => DefDatabase<SoundDef>.GetNamedSilentFail("Thunder_OffMap");
    }
    public static class FleckDefOf
    {
        public static FleckDef LightningGlow => DefDatabase<FleckDef>.GetNamedSilentFail("LightningGlow");
        public static FleckDef PsycastAreaEffect => DefDatabase<FleckDef>.GetNamedSilentFail("PsycastAreaEffect");
    }
    public static class TattooDefOf
    {
        public static TattooDef NoTattoo_Body => DefDatabase<TattooDef>.GetNamedSilentFail("NoTattoo_Body");
        public static TattooDef NoTattoo_Face => DefDatabase<TattooDef>.GetNamedSilentFail("NoTattoo_Face");
    }
    public static class ShipJobDefOf
    {
        public static ShipJobDef Unload => DefDatabase<ShipJobDef>.GetNamedSilentFail("Unload");
        public static ShipJobDef FlyAway => DefDatabase<ShipJobDef>.GetNamedSilentFail("FlyAway");
    }
    public static class TransportShipDefOf { public static TransportShipDef Ship_Shuttle => DefDatabase<TransportShipDef>.GetNamedSilentFail("Ship_Shuttle"); }
    public static class ThingCategoryDefOf { public static ThingCategoryDef Chunks => DefDatabase<ThingCategoryDef>.GetNamedSilentFail("Chunks"); }
}


namespace RimWorld.Planet
{
    public enum PawnDiscardDecideMode { Decide, KeepForever, Discard }
    public class PlanetLayer { }
    public class MapParent { }

    public struct GlobalTargetInfo
    {
        public IntVec3 Cell; public Map Map;
        public GlobalTargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { Cell = cell; Map = map; }
    }

    public class WorldInfo { public string seedString = "seed"; public int persistentRandomValue = 12345; public string name = "World"; }

    public class WorldPawns
    {
        private readonly List<Pawn> pawns = new List<Pawn>();
        public IEnumerable<Pawn> AllPawnsAliveOrDead => pawns;
        public bool Contains(Pawn p) => pawns.Contains(p);
        public void PassToWorld(Pawn pawn, PawnDiscardDecideMode discardMode = PawnDiscardDecideMode.Decide) { if (!pawns.Contains(pawn)) pawns.Add(pawn); }
        public void Remove(Pawn p) => pawns.Remove(p);
    }

    public class World
    {
        public WorldInfo info = new WorldInfo();
        public WorldPawns worldPawns = new WorldPawns();
        public FactionManager factionManager = new FactionManager();
    }
}

