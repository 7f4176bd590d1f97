// Stand-in for the game (host program): only the Verse types and members that the mod calls,
// with plain behaviour that lets the mod's code run. Not the game. Methods that a Harmony patch
// in src/ targets are marked NoInlining so that the patch takes hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    /// <summary>
    /// Imitates the game's Verse types with simplified bodies. Settings and saves go to XML files
    /// through Scribe, and queued long events run only when Pump is called. Maps are flat lists of
    /// things. Widgets print lines to the console and take their clicks, checkbox toggles and typed
    /// text from HostInput instead of drawing.
    /// </summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();
        private static readonly HashSet<int> onceKeys = new HashSet<int>();
        private static void Write(string level, string text)
        {
            lock (Lines) { Lines.Add(level + text); }
            Console.WriteLine("[log] " + level + text);
        }
        public static void Message(string text) => Write("", text);
        public static void Warning(string text) => Write("warning: ", text);
        public static void Error(string text) => Write("error: ", text);
        public static void ErrorOnce(string text, int key) { lock (onceKeys) { if (!onceKeys.Add(key)) return; } Error(text); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public interface IExposable { void ExposeData(); }

    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public ModContentPack modContentPack;
        public string LabelCap => label == null ? defName : char.ToUpperInvariant(label[0]) + label.Substring(1);
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static void Add(T def) { defs.RemoveAll(d => d.defName == def.defName); defs.Add(def); }
        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;
        public static int DefCount => defs.Count;
        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);
        /// <summary>
        /// errorOnFail is ignored, so a missing def gives null without logging, while the game's
        /// GetNamed logs an error when errorOnFail is true.
        /// </summary>
        public static T GetNamed(string defName, bool errorOnFail = true) => GetNamedSilentFail(defName);
    }

    public class ModMetaData
    {
        public string ModVersion = "";
        public Texture2D PreviewImage;
        public Texture2D Icon;
    }

    public class ModContentPack
    {
        public string Name;
        public string RootDir;
        public string PackageIdPlayerFacing;
        public ModMetaData ModMetaData = new ModMetaData();
        public ModContentPack(string name, string rootDir, string packageId) { Name = name; RootDir = rootDir; PackageIdPlayerFacing = packageId; }
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningModsListForReading = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();
    }

    public static class ModsConfig
    {
        /// <summary>
        /// Every expansion flag is fixed to false in this stub; in the game each reflects whether
        /// that expansion is active.
        /// </summary>
        public static bool RoyaltyActive => false;
        public static bool IdeologyActive => false;
        public static bool BiotechActive => false;
        public static bool AnomalyActive => false;
    }

    public static class VersionControl
    {
        /// <summary>
        /// A fixed string in this stub; the game reports the running build's version.
        /// </summary>
        public static string CurrentVersionString => "1.5.0";
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => Scribe.SaveSettings(this, Mod);
    }

    public abstract class Mod
    {
        private ModSettings settings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (settings == null)
            {
                settings = new T { Mod = this };
                Scribe.LoadSettings(settings, this);
            }
            return (T)settings;
        }
        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
        public virtual void WriteSettings() => settings?.Write();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference }

    /// <summary>Writes and reads IExposable objects as XML, one pass per LoadSaveMode.</summary>
    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement node;
        /// <summary>Folder for settings and saves; the start or a test may point it elsewhere.</summary>
        public static string DataDir = Environment.GetEnvironmentVariable("WORLDOFRIM_HOST_DATA")
            ?? Path.Combine(Path.GetTempPath(), "worldofrim-host");

        private static string SettingsPath(ModSettings s, Mod mod) =>
            Path.Combine(DataDir, "Mod_" + (mod?.Content?.PackageIdPlayerFacing ?? "mod") + "_" + s.GetType().Name + ".xml");

        public static void SaveSettings(ModSettings s, Mod mod)
        {
            Directory.CreateDirectory(DataDir);
            SaveTo(SettingsPath(s, mod), "SettingsBlock", s.ExposeData);
        }

        public static void LoadSettings(ModSettings s, Mod mod)
        {
            string path = SettingsPath(s, mod);
            if (File.Exists(path)) LoadFrom(path, s.ExposeData);
        }

        public static void SaveTo(string path, string rootName, Action expose)
        {
            var root = new XElement(rootName);
            Run(LoadSaveMode.Saving, root, expose);
            root.Save(path);
        }

        /// <summary>Runs every loading pass over the file, as the game does.</summary>
        public static void LoadFrom(string path, Action expose)
        {
            var root = XElement.Load(path);
            foreach (var m in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                Run(m, root, expose);
        }

        internal static void Run(LoadSaveMode m, XElement at, Action expose)
        {
            var (oldMode, oldNode) = (mode, node);
            mode = m; node = at;
            try { expose(); } finally { mode = oldMode; node = oldNode; }
        }

        internal static object Convert(string text, Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text);
            return System.Convert.ChangeType(text, t, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string ToText(object value) =>
            System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // Every non-null value is written, and defaultValue and forceSave play no part
                // here. The game leaves out a value equal to its default unless forceSave is set.
                if (value != null) Scribe.node.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var el = Scribe.node.Element(label);
                value = el == null ? defaultValue : (T)Scribe.Convert(el.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                var el = new XElement(label);
                foreach (T item in list)
                {
                    var li = new XElement("li");
                    if (lookMode == LookMode.Deep) Scribe.Run(LoadSaveMode.Saving, li, ((IExposable)item).ExposeData);
                    else li.Value = Scribe.ToText(item);
                    el.Add(li);
                }
                Scribe.node.Add(el);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var el = Scribe.node.Element(label);
                if (el == null) { list = null; return; }
                list = new List<T>();
                foreach (var li in el.Elements("li"))
                {
                    if (lookMode == LookMode.Deep)
                    {
                        T item = (T)Activator.CreateInstance(typeof(T), true);
                        Scribe.Run(LoadSaveMode.LoadingVars, li, ((IExposable)item).ExposeData);
                        list.Add(item);
                    }
                    else list.Add((T)Scribe.Convert(li.Value, typeof(T)));
                }
            }
        }
    }

    public static class Translator
    {
        public static string Translate(this string key)
        {
            var lang = LanguageDatabase.activeLanguage;
            if (key != null && lang != null && lang.keyedReplacements.TryGetValue(key, out var r)) return r.value;
            return key;
        }
    }

    public class LoadedLanguage
    {
        public class KeyedReplacement { public string key; public string value; }
        public string folderName;
        public string FriendlyNameEnglish => folderName;
        public Dictionary<string, KeyedReplacement> keyedReplacements = new Dictionary<string, KeyedReplacement>();

        /// <summary>Reads every running mod's Languages/&lt;folder&gt;/Keyed/*.xml.</summary>
        public LoadedLanguage(string folderName)
        {
            this.folderName = folderName;
            foreach (var mod in LoadedModManager.RunningModsListForReading)
            {
                string dir = Path.Combine(mod.RootDir ?? "", "Languages", folderName, "Keyed");
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.xml"))
                    foreach (var el in XElement.Load(file).Elements())
                        keyedReplacements[el.Name.LocalName] = new KeyedReplacement { key = el.Name.LocalName, value = el.Value };
            }
        }
    }

    public static class LanguageDatabase
    {
        public static LoadedLanguage activeLanguage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SelectLanguage(LoadedLanguage lang)
        {
            activeLanguage = lang;
            Log.Message("Language selected: " + lang.FriendlyNameEnglish);
        }
    }

    /// <summary>Queued actions run when the host pumps them, as the game does between frames.</summary>
    public static class LongEventHandler
    {
        private static readonly Queue<Action> queue = new Queue<Action>();
        private static int longEvents; // queued or running

        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler,
            bool showExtraUIInfo = true, bool forceHideUI = false, Action callback = null)
        {
            Interlocked.Increment(ref longEvents);
            Enqueue(() =>
            {
                Log.Message("Long event: " + textKey.Translate());
                try { action(); callback?.Invoke(); }
                catch (Exception e) { if (exceptionHandler != null) exceptionHandler(e); else Log.Error(e.ToString()); }
                finally { Interlocked.Decrement(ref longEvents); }
            });
        }

        /// <summary>Runs the action at once, on the calling thread, when no long event is queued or running; else after them.</summary>
        public static void ExecuteWhenFinished(Action action)
        {
            if (Volatile.Read(ref longEvents) == 0) action();
            else Enqueue(action);
        }

        private static void Enqueue(Action a) { lock (queue) queue.Enqueue(a); }

        /// <summary>Runs what is queued now, and what those actions queue in turn.</summary>
        public static int Pump()
        {
            int ran = 0;
            while (true)
            {
                Action a;
                lock (queue) { if (queue.Count == 0) return ran; a = queue.Dequeue(); }
                a(); ran++;
            }
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        /// <summary>
        /// Roofed and Fogged are always false in this stub; the game looks them up in the map's
        /// roof and fog grids.
        /// </summary>
        public bool Roofed(Map map) => false;
        public bool Fogged(Map map) => false;
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public enum WipeMode { Vanish, FullRefund, VanishOrMoveAside }
    public enum DestroyMode { Vanish, KillFinalize, Deconstruct }
    public enum ThingRequestGroup { Undefined, Everything, Pawn, Corpse }

    public struct TargetInfo
    {
        public IntVec3 Cell; public Map Map;
        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { Cell = cell; Map = map; }
    }

    public class Thing : IExposable
    {
        private static int nextId = 1;
        public ThingDef def;
        public int thingIDNumber = nextId++;
        public ThingDef Stuff;
        public Color DrawColor = Color.white;
        public IntVec3 Position = IntVec3.Invalid;
        public Map Map;
        public int HitPoints = 100;
        private Faction faction;
        public bool Destroyed { get; private set; }
        public bool Spawned => Map != null && !Destroyed;
        public Faction Faction => faction;
        public Vector3 DrawPos => Position.ToVector3Shifted();
        public virtual string LabelShort => def?.label ?? GetType().Name;
        public virtual string Label => LabelShort;
        public string LabelCap => Label;
        public void SetStuffDirect(ThingDef stuff) => Stuff = stuff;
        public virtual void SetFaction(Faction f, Pawn recruiter = null) => faction = f;
        public void SetFactionDirect(Faction f) => faction = f;
        /// <summary>
        /// The mode argument is ignored: destroying only despawns the thing and sets Destroyed,
        /// with none of the game's per-mode handling such as leavings.
        /// </summary>
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish) { DeSpawn(); Destroyed = true; }
        public virtual void DeSpawn() { Map?.Remove(this); Map = null; }
        public T TryGetComp<T>() where T : ThingComp => (this as ThingWithComps)?.comps.OfType<T>().FirstOrDefault();
        public static void ReseedIds(int next) { if (next > nextId) nextId = next; }
        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id");
            string defName = def?.defName;
            Scribe_Values.Look(ref defName, "def");
            if (Scribe.mode == LoadSaveMode.LoadingVars) { def = DefDatabase<ThingDef>.GetNamedSilentFail(defName ?? ""); ReseedIds(thingIDNumber + 1); }
            Scribe_Values.Look(ref Position.x, "x"); Scribe_Values.Look(ref Position.z, "z");
            bool player = faction != null && faction.IsPlayer;
            Scribe_Values.Look(ref player, "player");
            if (Scribe.mode == LoadSaveMode.LoadingVars && player) faction = Find.FactionManager?.AllFactionsListForReading.FirstOrDefault(f => f.IsPlayer);
        }
        public override string ToString() => LabelShort + thingIDNumber;
    }

    public class ThingComp { public ThingWithComps parent; public CompProperties props; }
    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
        public CompProperties() { }
        public CompProperties(Type compClass) { this.compClass = compClass; }
    }
    public class CompColorable : ThingComp { public Color Color; public bool Active; }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();
        public void InitializeComps()
        {
            foreach (var p in def?.comps ?? new List<CompProperties>())
            {
                var c = (ThingComp)Activator.CreateInstance(p.compClass);
                c.parent = this; c.props = p; comps.Add(c);
            }
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var t = (Thing)Activator.CreateInstance(def.thingClass ?? typeof(ThingWithComps));
            t.def = def; t.Stuff = stuff;
            (t as ThingWithComps)?.InitializeComps();
            return t;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// wipeMode is ignored and nothing already on the cell is touched. The game wipes or moves
        /// aside what is there according to WipeMode and runs the thing's spawn setup.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            thing.Position = loc;
            map.Add(thing);
            return thing;
        }
    }

    public static class GenGrid
    {
        /// <summary>
        /// Only bounds are checked; the game also requires the cell to be walkable.
        /// </summary>
        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map);
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
    }

    public class Map
    {
        public IntVec3 Size = new IntVec3(100, 1, 100);
        public readonly List<Thing> things = new List<Thing>();
        public MapPawns mapPawns;
        public ListerThings listerThings;
        public ThingGrid thingGrid;
        public Reachability reachability = new Reachability();
        public MapParent Parent = new MapParent();
        public int uniqueID;
        public Map() { mapPawns = new MapPawns(this); listerThings = new ListerThings(this); thingGrid = new ThingGrid(this); }
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public void Add(Thing t) { if (!things.Contains(t)) things.Add(t); t.Map = this; }
        public void Remove(Thing t) => things.Remove(t);
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawns => map.things.OfType<Pawn>().ToList();
        public List<Pawn> AllPawnsSpawned => AllPawns;
        public List<Pawn> FreeColonistsSpawned => AllPawns.Where(p => p.IsColonist && !p.Dead).ToList();
        public List<Pawn> FreeColonists => FreeColonistsSpawned;
    }

    public class ListerThings
    {
        private readonly Map map;
        public ListerThings(Map map) { this.map = map; }
        public List<Thing> ThingsInGroup(ThingRequestGroup group) =>
            map.things.Where(t => group == ThingRequestGroup.Everything || (group == ThingRequestGroup.Corpse && t is Corpse) || (group == ThingRequestGroup.Pawn && t is Pawn)).ToList();
    }

    public class ThingGrid
    {
        private readonly Map map;
        public ThingGrid(Map map) { this.map = map; }
        public List<Thing> ThingsListAtFast(IntVec3 c) => map.things.Where(t => t.Position == c).ToList();
        public List<Thing> ThingsListAt(IntVec3 c) => ThingsListAtFast(c);
    }

    /// <summary>
    /// Always true in this stub; the game checks whether a path leads from the cell to the colony.
    /// </summary>
    public class Reachability { public bool CanReachColony(IntVec3 c) => true; }

    public enum Gender { None, Male, Female }

    public abstract class Name
    {
        public abstract string ToStringShort { get; }
        public abstract string ToStringFull { get; }
        public override string ToString() => ToStringFull;
    }

    public class NameSingle : Name
    {
        public string Name;
        public NameSingle(string name) { Name = name; }
        public override string ToStringShort => Name;
        public override string ToStringFull => Name;
    }

    public class NameTriple : Name
    {
        public string First, Nick, Last;
        public NameTriple(string first, string nick, string last) { First = first; Nick = nick; Last = last; }
        public override string ToStringShort => Nick ?? First;
        public override string ToStringFull => First + " '" + Nick + "' " + Last;
    }

    public class BodyPartRecord { public BodyPartDef def; }
    public class BodyDef { public List<BodyPartRecord> AllParts = new List<BodyPartRecord>(); }
    public class RaceProperties { public BodyDef body = new BodyDef(); public bool Humanlike = true; }

    public class PawnRenderer { public int dirtyCount; public void SetAllGraphicsDirty() => dirtyCount++; }
    public class Pawn_DrawTracker { public PawnRenderer renderer = new PawnRenderer(); }

    public class Pawn : ThingWithComps
    {
        public Name Name;
        public Gender gender;
        public PawnKindDef kindDef;
        public Pawn_StoryTracker story;
        public Pawn_SkillTracker skills;
        public Pawn_ApparelTracker apparel;
        public Pawn_EquipmentTracker equipment;
        public Pawn_InventoryTracker inventory;
        public Pawn_HealthTracker health;
        public Pawn_RelationsTracker relations = new Pawn_RelationsTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_StyleTracker style = new Pawn_StyleTracker();
        public Pawn_GeneTracker genes = new Pawn_GeneTracker();
        public Pawn_IdeoTracker ideo;
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_DrawTracker Drawer = new Pawn_DrawTracker();
        public RaceProperties RaceProps = new RaceProperties();
        public bool Dead;
        public Pawn()
        {
            story = new Pawn_StoryTracker(); skills = new Pawn_SkillTracker();
            apparel = new Pawn_ApparelTracker(this); equipment = new Pawn_EquipmentTracker(this);
            inventory = new Pawn_InventoryTracker(); health = new Pawn_HealthTracker(this);
        }
        public bool IsColonist => Faction != null && Faction.IsPlayer;
        public bool Downed => health.downed;
        public override string LabelShort => Name?.ToStringShort ?? kindDef?.label ?? "pawn";
        public void Notify_DisabledWorkTypesChanged() { }

        /// <summary>Dies: leaves a corpse where it stood and passes to the world, as the game does.</summary>
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead) return;
            Dead = true;
            Map map = Map; IntVec3 at = Position;
            if (map != null)
            {
                DeSpawn();
                var corpse = new Corpse { def = new ThingDef { defName = "Corpse_Human", label = "corpse" }, InnerPawn = this };
                GenSpawn.Spawn(corpse, at, map);
            }
            if (Current.Game != null && !Find.WorldPawns.Contains(this)) Find.WorldPawns.PassToWorld(this);
            Log.Message(LabelShort + " died" + (exactCulprit == null ? "." : " of " + exactCulprit.def.label + "."));
        }

        public override void ExposeData()
        {
            base.ExposeData();
            string first = (Name as NameTriple)?.First, nick = (Name as NameTriple)?.Nick ?? Name?.ToStringShort, last = (Name as NameTriple)?.Last;
            Scribe_Values.Look(ref first, "first"); Scribe_Values.Look(ref nick, "nick"); Scribe_Values.Look(ref last, "last");
            Scribe_Values.Look(ref gender, "gender");
            Scribe_Values.Look(ref Dead, "dead");
            if (Scribe.mode == LoadSaveMode.LoadingVars) Name = new NameTriple(first, nick, last);
        }
    }

    /// <summary>
    /// Carries no data in this stub, unlike the game's, which holds the damage type, amount and
    /// source.
    /// </summary>
    public struct DamageInfo { }

    public class Game
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> Maps = new List<Map>();
        public World World = new World();
        public TickManager tickManager = new TickManager();
        public LetterStack letterStack = new LetterStack();
        public Selector selector = new Selector();

        /// <summary>Creates every GameComponent subclass of the loaded assemblies, as the game does.</summary>
        public Game()
        {
            Current.Game = this;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    if (t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract && t.GetConstructor(new[] { typeof(Game) }) != null)
                        components.Add((GameComponent)Activator.CreateInstance(t, this));
            }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();
        public void FinalizeInit() { foreach (var c in components) c.FinalizeInit(); }

        public void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                tickManager.TicksGame++;
                foreach (var c in components) c.GameComponentTick();
            }
        }

        public void Save(string path) => Scribe.SaveTo(path, "savegame", ExposeData);

        /// <summary>Reads a save written by Save into a new game, then finalizes it.</summary>
        public static Game Load(string path)
        {
            // The stand-in does not save the world's factions: the running game's are kept.
            var factions = Current.Game?.World.factionManager;
            var game = new Game();
            if (factions != null) game.World.factionManager = factions;
            Scribe.LoadFrom(path, game.ExposeData);
            game.FinalizeInit();
            return game;
        }

        private void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.TicksGame, "ticks");
            var pawns = Maps.Count > 0 ? Maps[0].mapPawns.AllPawns : new List<Pawn>();
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            var worldPawns = World.worldPawns.AllPawnsAliveOrDead.ToList();
            Scribe_Collections.Look(ref worldPawns, "worldPawns", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var map = new Map();
                Maps.Add(map);
                foreach (var p in pawns ?? new List<Pawn>()) map.Add(p);
                foreach (var p in worldPawns ?? new List<Pawn>()) World.worldPawns.PassToWorld(p);
            }
            foreach (var c in components)
            {
                XElement el = Scribe.node.Element(c.GetType().Name);
                if (Scribe.mode == LoadSaveMode.Saving) Scribe.node.Add(el = new XElement(c.GetType().Name));
                if (el != null) Scribe.Run(Scribe.mode, el, c.ExposeData);
            }
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState => Game == null ? ProgramState.Entry : ProgramState.Playing;
    }

    public enum ProgramState { Entry, MapInitializing, Playing }

    public class TickManager { public int TicksGame; }

    public class Selector
    {
        public readonly List<object> selected = new List<object>();
        public object SingleSelectedThing => selected.Count == 1 ? selected[0] : null;
        public void Select(object o) { selected.Clear(); selected.Add(o); }
    }

    public class Letter { public string label, text; public LetterDef def; public TargetInfo target; }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();
        public void ReceiveLetter(string label, string text, LetterDef def, TargetInfo target = default, Faction relatedFaction = null, Quest quest = null)
        {
            letters.Add(new Letter { label = label, text = text, def = def, target = target });
            Log.Message("Letter (" + def?.defName + "): " + label + " - " + text);
        }
    }

    public class Quest { }

    public static class Find
    {
        public static Game Game => Current.Game;
        public static List<Map> Maps => Current.Game?.Maps;
        public static Map CurrentMap => Maps != null && Maps.Count > 0 ? Maps[0] : null;
        public static World World => Current.Game?.World;
        public static WorldPawns WorldPawns => World?.worldPawns;
        public static FactionManager FactionManager => World?.factionManager;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static Selector Selector => Current.Game?.selector;
        public static readonly WindowStack WindowStack = new WindowStack();
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        /// <summary>A fixed character width and line height per font.</summary>
        public static Vector2 CalcSize(string text) => Font == GameFont.Tiny ? new Vector2(text.Length * 6f, 16f)
            : Font == GameFont.Small ? new Vector2(text.Length * 7f, 22f) : new Vector2(text.Length * 10f, 30f);
    }

    /// <summary>What the host's user does to the drawn UI: buttons clicked by label, checkboxes by
    /// their order in a frame, text typed into fields by their order in a frame.</summary>
    public static class HostInput
    {
        public static readonly List<string> Clicks = new List<string>();
        public static readonly HashSet<int> CheckboxClicks = new HashSet<int>();
        public static readonly Dictionary<int, string> TypedText = new Dictionary<int, string>();
        public static bool Quiet;
        internal static int checkboxIndex, fieldIndex;
        public static void BeginFrame() { checkboxIndex = 0; fieldIndex = 0; }
        public static void EndFrame() { CheckboxClicks.Clear(); TypedText.Clear(); }
        internal static void Print(string line) { if (!Quiet) Console.WriteLine("  | " + line); }
        internal static bool Clicked(string label)
        {
            int i = Clicks.IndexOf(label);
            if (i < 0) return false;
            Clicks.RemoveAt(i);
            return true;
        }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect r, float margin) =>
            new Rect(r.x + margin, r.y + margin, r.width - 2 * margin, r.height - 2 * margin);
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => HostInput.Print(label);
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            HostInput.Print("[" + label + "]");
            return HostInput.Clicked(label);
        }
        public static void Checkbox(Vector2 topLeft, ref bool checkOn, float size = 24f, bool disabled = false)
        {
            int i = HostInput.checkboxIndex++;
            if (HostInput.CheckboxClicks.Contains(i)) checkOn = !checkOn;
            HostInput.Print("checkbox #" + i + (checkOn ? " [x]" : " [ ]"));
        }
        public static string TextField(Rect rect, string text) => Field(text);
        public static string TextArea(Rect rect, string text, bool readOnly = false) => Field(text);
        private static string Field(string text)
        {
            int i = HostInput.fieldIndex++;
            if (HostInput.TypedText.TryGetValue(i, out var typed)) text = typed;
            HostInput.Print("field #" + i + ": " + text);
            return text;
        }
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }
        public static void DrawLineHorizontal(float x, float y, float length) => HostInput.Print("----");
    }

    public class Listing_Standard
    {
        private Rect rect; private float curY;
        public void Begin(Rect rect) { this.rect = rect; curY = 0; }
        public void End() { }
        public void Label(string label) { HostInput.Print(label); curY += 24f; }
        public bool ButtonText(string label) { curY += 30f; return Widgets.ButtonText(default, label); }
        public void GapLine(float gapHeight = 12f) { HostInput.Print("----"); curY += gapHeight; }
        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        /// <summary>
        /// Returns val unchanged, so no dragging is simulated and the value can never change
        /// through this slider, unlike the game's.
        /// </summary>
        public float Slider(float val, float min, float max) { HostInput.Print($"slider {val} ({min}..{max})"); curY += 22f; return val; }
        public Rect GetRect(float height) { var r = new Rect(rect.x, curY, rect.width, height); curY += height; return r; }
    }

    public abstract class Window
    {
        public bool doCloseButton = true, absorbInputAroundWindow, closeOnClickedOutside, forcePause;
        public bool IsOpen => Find.WindowStack.Windows.Contains(this);
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { }
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.Windows.Remove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) { window.PreOpen(); Windows.Add(window); }
        public bool TryRemove(Type t) => Windows.RemoveAll(w => t.IsInstanceOfType(w)) > 0;
        public bool IsOpen(Type t) => Windows.Any(t.IsInstanceOfType);

        /// <summary>Draws every open window once, as a frame of the game does.</summary>
        public void DrawAll()
        {
            foreach (var w in Windows.ToList())
            {
                HostInput.BeginFrame();
                HostInput.Print("== " + w.GetType().Name + " ==");
                w.DoWindowContents(new Rect(0f, 0f, w.InitialSize.x, w.InitialSize.y));
            }
            HostInput.EndFrame();
        }
    }

    public class FloatMenuOption
    {
        public string Label; public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override void DoWindowContents(Rect inRect)
        {
            foreach (var o in options)
                if (Widgets.ButtonText(default, o.Label)) { o.action?.Invoke(); Close(); return; }
        }
    }

    public abstract class InspectTabBase
    {
        public Vector2 size;
        public string labelKey;
        public virtual bool IsVisible => true;
        protected abstract void FillTab();
        public void DoTabGUI()
        {
            HostInput.BeginFrame();
            HostInput.Print("== " + labelKey.Translate() + " ==");
            FillTab();
            HostInput.EndFrame();
        }
    }

    public abstract class ITab : InspectTabBase
    {
        protected object SelObject => Find.Selector?.SingleSelectedThing;
        protected Thing SelThing => SelObject as Thing;
        protected Pawn SelPawn => SelThing as Pawn ?? (SelThing as Corpse)?.InnerPawn;
    }

    public static class InspectTabManager
    {
        private static readonly Dictionary<Type, InspectTabBase> shared = new Dictionary<Type, InspectTabBase>();
        public static InspectTabBase GetSharedInstance(Type t)
        {
            if (!shared.TryGetValue(t, out var tab)) shared[t] = tab = (InspectTabBase)Activator.CreateInstance(t);
            return tab;
        }
    }

    public static class GenMapUI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawPawnLabel(Pawn pawn, Vector2 pos, float alpha = 1f, float truncateToWidth = 9999f,
            Dictionary<string, string> truncatedLabelsCache = null, GameFont font = GameFont.Tiny, bool alwaysDrawBg = true, bool alignCenter = true)
        {
            HostInput.Print("label: " + pawn.LabelShort);
        }
    }

    [StaticConstructorOnStartup]
    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D(1, 1);
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>Textures the host has loaded, by path; the start fills it.</summary>
        public static readonly Dictionary<string, T> Loaded = new Dictionary<string, T>();
        public static T Get(string itemPath, bool reportFailure = true)
        {
            lock (Loaded) { if (Loaded.TryGetValue(itemPath, out var t)) return t; }
            if (reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }

    public static class CellFinder
    {
        public const float EdgeRoadChance_Friendly = 0.75f;
        internal static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// roadChance is ignored: every edge cell that passes validator is equally likely to be
        /// picked.
        /// </summary>
        public static bool TryFindRandomEdgeCellWith(Predicate<IntVec3> validator, Map map, float roadChance, out IntVec3 result)
        {
            var edge = new List<IntVec3>();
            for (int i = 0; i < map.Size.x; i++) { edge.Add(new IntVec3(i, 0, 0)); edge.Add(new IntVec3(i, 0, map.Size.z - 1)); }
            for (int i = 1; i < map.Size.z - 1; i++) { edge.Add(new IntVec3(0, 0, i)); edge.Add(new IntVec3(map.Size.x - 1, 0, i)); }
            return TryPick(edge.Where(c => validator(c)).ToList(), out result);
        }

        /// <summary>
        /// maxTries is ignored. Every in-bounds cell of the square is tested against validator, and
        /// one of those that pass is picked at random.
        /// </summary>
        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result, int maxTries = -1)
        {
            var cells = new List<IntVec3>();
            for (int dx = -squareRadius; dx <= squareRadius; dx++)
                for (int dz = -squareRadius; dz <= squareRadius; dz++)
                {
                    var c = new IntVec3(root.x + dx, 0, root.z + dz);
                    if (c.InBounds(map) && (validator == null || validator(c))) cells.Add(c);
                }
            return TryPick(cells, out result);
        }

        internal static bool TryPick(List<IntVec3> cells, out IntVec3 result)
        {
            result = IntVec3.Invalid;
            if (cells.Count == 0) return false;
            lock (Rng) result = cells[Rng.Next(cells.Count)];
            return true;
        }
    }

    public static class CellFinderLoose
    {
        public static IntVec3 RandomCellWith(Predicate<IntVec3> validator, Map map, int maxTries = 1000)
        {
            for (int i = 0; i < maxTries; i++)
            {
                IntVec3 c;
                lock (CellFinder.Rng) c = new IntVec3(CellFinder.Rng.Next(map.Size.x), 0, CellFinder.Rng.Next(map.Size.z));
                if (validator(c)) return c;
            }
            return IntVec3.Invalid;
        }
    }

    public class MentalStateDef : Def { }

    public static class GenCollection
    {
        static readonly System.Random random = new System.Random();
        public static T RandomElement<T>(this IList<T> list) => list.Count == 0 ? default : list[random.Next(list.Count)];
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>
        /// Both methods log the def name instead of playing a sound.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) => Log.Message("Sound: " + soundDef?.defName);
        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info) => Log.Message("Sound: " + soundDef?.defName + " at " + info.Cell);
    }
}

namespace Verse.AI
{

    public class MentalStateHandler
    {
        public MentalStateDef CurStateDef;
        /// <summary>
        /// Always succeeds and only sets CurStateDef. The game can refuse, for example for a dead
        /// pawn, and starts the state's behaviour.
        /// </summary>
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false, bool forceWake = false)
        {
            CurStateDef = stateDef;
            return true;
        }
    }
}

namespace Verse.AI.Group
{
    public abstract class LordJob { }

    public class Lord
    {
        public Faction faction; public LordJob LordJob; public Map Map;
        public readonly List<Pawn> ownedPawns = new List<Pawn>();
    }

    public static class LordMaker
    {
        /// <summary>
        /// The lord is not added to the map here, unlike the game, which registers it with the
        /// map's lord manager. The starting pawns are only copied into ownedPawns.
        /// </summary>
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord { faction = faction, LordJob = lordJob, Map = map };
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            Log.Message("Lord " + lordJob.GetType().Name + " made for " + lord.ownedPawns.Count + " pawn(s)");
            return lord;
        }
    }
}
