// The start's game part: loads the mod over the host stand-in (stubs/Host) as the game does, with
// the few defs that src/ looks up by name, and points the mod's outside hosts at the backend
// stand-in (stubs/Backend). Used by Program.cs and by the tests.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Stubs.Backend;

namespace WorldOfRim.Example;

public static class HostStart
{
    public static Mod Mod { get; private set; }
    public static ModContentPack Content { get; private set; }
    public static BackendServer Server { get; private set; }

    /// <summary>The folder that holds About/About.xml, found upwards from the running program.</summary>
    public static string ModRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
        throw new DirectoryNotFoundException("About/About.xml not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Uses the backend at WORLDOFRIM_BACKEND_URL, or starts the stand-in in this process (port
    /// WORLDOFRIM_BACKEND_PORT, or a free one) and sets that variable for the browser stand-in.
    /// </summary>
    public static void StartBackend()
    {
        if (Environment.GetEnvironmentVariable(BackendRedirect.EnvVar) is not { Length: > 0 })
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("WORLDOFRIM_BACKEND_PORT"), out var p) ? p : BackendServer.FreePort();
            Server = new BackendServer(port);
            Server.Start();
            Environment.SetEnvironmentVariable(BackendRedirect.EnvVar, Server.BaseUrl);
        }
        BackendRedirect.Install();
        // The browser stand-in (stubs/browser/xdg-open) comes first on PATH.
        string browser = Path.Combine(ModRoot(), "stubs", "browser");
        Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Loads the mod as the game does: content, language, defs, Mod, static constructors.</summary>
    public static void LoadMod()
    {
        string root = ModRoot();
        var about = XElement.Load(Path.Combine(root, "About", "About.xml"));
        Content = new ModContentPack((string)about.Element("name"), root, (string)about.Element("packageId"));
        Content.ModMetaData.ModVersion = (string)about.Element("modVersion") ?? "";
        Content.ModMetaData.Icon = new Texture2D(64, 64); // blank placeholder: the mod ships no icon
        // The game's own content comes first; the defs that the start adds are its defs. It has no folder here.
        LoadedModManager.RunningModsListForReading.Add(new ModContentPack("Core", Path.Combine(root, "Core"), "core"));
        LoadedModManager.RunningModsListForReading.Add(Content);
        LanguageDatabase.activeLanguage = new LoadedLanguage("English");
        AddDefs();
        // The mod's own defs, as the game reads them from its Defs folder (the mod ships HediffDefs).
        foreach (string file in Directory.GetFiles(Path.Combine(root, "Defs"), "*.xml", SearchOption.AllDirectories))
            foreach (var el in XElement.Load(file).Elements("HediffDef"))
                Def<HediffDef>((string)el.Element("defName"), d => { d.label = (string)el.Element("label"); d.lethalSeverity = (float?)el.Element("lethalSeverity") ?? -1f; d.modContentPack = Content; });

        var modAssembly = typeof(WorldOfRim.Main).Assembly;
        var modType = modAssembly.GetTypes().First(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract);
        Mod = (Mod)Activator.CreateInstance(modType, Content);
        LoadedModManager.ModHandles.Add(Mod);
        foreach (var t in modAssembly.GetTypes().Where(t => t.GetCustomAttribute<StaticConstructorOnStartupAttribute>() != null))
            RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        LongEventHandler.Pump();
    }

    static T Def<T>(string name, Action<T> set = null) where T : Def, new()
    {
        var d = new T { defName = name, label = name.ToLowerInvariant().Replace('_', ' ') };
        set?.Invoke(d);
        DefDatabase<T>.Add(d);
        return d;
    }

    /// <summary>Blank placeholder textures at path + each suffix, as the game loads the defs' textures at start; gives path.</summary>
    static string Placeholders(string path, params string[] suffixes)
    {
        foreach (var s in suffixes) ContentFinder<Texture2D>.Loaded[path + s] = new Texture2D(64, 64);
        return path;
    }

    /// <summary>The defs src/ looks up by name or through DefOf, and those the seeded pawn configs name.</summary>
    static void AddDefs()
    {
        foreach (var n in new[] { "Death", "NeutralEvent", "PositiveEvent", "ThreatBig" }) Def<LetterDef>(n);
        var human = Def<ThingDef>("Human", d => { d.thingClass = typeof(Pawn); d.category = ThingCategory.Pawn; d.race = new RaceProperties(); });
        foreach (var n in new[] { "Colonist", "Villager", "WildMan" }) Def<PawnKindDef>(n, d => d.race = human);
        Def<ThingDef>("Filth_Ash", d => d.category = ThingCategory.Filth);
        Def<ThingDef>("TunnelHiveSpawner", d => d.thingClass = typeof(TunnelHiveSpawner));
        var fabric = Def<StuffCategoryDef>("Fabric");
        Def<ThingDef>("Cloth", d => { d.stuffProps = new StuffProperties(); d.stuffProps.categories.Add(fabric); });
        foreach (var n in new[] { "Apparel_Pants", "Apparel_Duster", "Apparel_CowboyHat" })
            Def<ThingDef>(n, d => { d.thingClass = typeof(Apparel); d.apparel = new ApparelProperties(); d.stuffCategories.Add(fabric); });
        DefDatabase<ThingDef>.GetNamed("Apparel_Pants").apparel.wornGraphicPath = Placeholders("Things/Apparel/Pants", "_Male_north", "_Male_south", "_Male_east");
        Def<ThingDef>("Gun_Autopistol", d => { d.isWeapon = true; d.verbs.Add(new VerbProperties { range = 25f }); d.graphicData = new GraphicData { texPath = Placeholders("Things/Weapons/Autopistol", "") }; });
        Def<ThingDef>("Ship_Shuttle");
        Def<TransportShipDef>("Ship_Shuttle", d => d.shipThing = DefDatabase<ThingDef>.GetNamed("Ship_Shuttle"));
        Def<FactionDef>("PlayerColony", d => { d.isPlayer = true; d.label = "New Arrivals"; });
        Def<FactionDef>("OutlanderCivil", d => { d.label = "civil outlander union"; d.colorSpectrum = new List<Color> { new Color(0.3f, 0.6f, 0.3f) }; });
        Def<FactionDef>("TribeCivil", d => { d.label = "gentle tribe"; d.colorSpectrum = new List<Color> { new Color(0.6f, 0.5f, 0.3f) }; });
        Def<FactionDef>("Pirate", d => { d.label = "pirate gang"; d.permanentEnemy = true; d.colorSpectrum = new List<Color> { new Color(0.6f, 0.2f, 0.2f) }; });
        Def<BackstoryDef>("Colonist_Childhood", d => { d.slot = BackstorySlot.Childhood; d.title = "colony child"; });
        Def<BackstoryDef>("Colonist_Adulthood", d => { d.slot = BackstorySlot.Adulthood; d.title = "colonist"; });
        foreach (var n in new[] { "Bob", "Shaved", "Long", "Mop", "Pigtails", "Fancybun", "Curly" }) Def<HairDef>(n);
        DefDatabase<HairDef>.GetNamed("Bob").texPath = Placeholders("Things/Hair/Bob", "");
        Def<BeardDef>("BeardFull"); Def<BeardDef>("NoBeard");
        foreach (var n in new[] { "Male", "Female", "Hulk", "Thin", "Fat" }) Def<BodyTypeDef>(n);
        Def<HeadTypeDef>("Male_AverageNormal", d => d.gender = Gender.Male);
        Def<HeadTypeDef>("Female_AverageNormal", d => d.gender = Gender.Female);
        foreach (var n in new[] { "Kind", "Tough", "GreenThumb", "FastLearner", "Nimble", "Ascetic" })
            Def<TraitDef>(n, d => d.degreeDatas.Add(new TraitDegreeData { label = n.ToLowerInvariant() }));
        foreach (var n in new[] { "Industriousness", "Beauty" })
            Def<TraitDef>(n, d => { for (int g = -2; g <= 2; g++) if (g != 0) d.degreeDatas.Add(new TraitDegreeData { label = n.ToLowerInvariant() + " " + g, degree = g }); });
        foreach (var n in new[] { "Shooting", "Melee", "Construction", "Mining", "Cooking", "Plants", "Animals", "Crafting", "Artistic", "Medicine", "Social", "Intellectual" })
            Def<SkillDef>(n, d => d.skillLabel = n.ToLowerInvariant());
        Def<XenotypeDef>("Baseliner");
        Def<TattooDef>("NoTattoo_Face", d => d.tattooType = TattooType.Face);
        Def<TattooDef>("NoTattoo_Body", d => d.tattooType = TattooType.Body);
        foreach (var n in new[] { "WitnessedDeathNonAlly", "WitnessedDeathFamily", "WitnessedDeathAlly" }) Def<ThoughtDef>(n);
        foreach (var n in new[] { "Thunder_OffMap", "Roof_Collapse" }) Def<SoundDef>(n);
        foreach (var n in new[] { "PsycastAreaEffect", "LightningGlow" }) Def<FleckDef>(n);
        foreach (var n in new[] { "Unload", "FlyAway" }) Def<ShipJobDef>(n);
        Def<ThingCategoryDef>("Chunks");
        Def<MentalStateDef>("Wander_Psychotic");
    }
}
