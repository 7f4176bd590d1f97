// The start: loads the mod over the host stand-in and takes typed commands, one a line, doing the
// game's part (windows, world creation, colony, ticks, tabs, language, save and load). See README.
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Example;

// The backend variable and the redirect are set up before LoadMod runs the mod's static
// constructors, so the mod's code starts with them already in place.
HostStart.StartBackend();
HostStart.LoadMod();
Console.WriteLine("World of Rim loaded; backend stand-in at " + Environment.GetEnvironmentVariable(WorldOfRim.Stubs.Backend.BackendRedirect.EnvVar) + ". Type 'help' for commands.");

string line;
// ReadLine gives null at the end of input, so a piped command file ends the session just as "quit"
// does.
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    // Blank lines and lines starting with '#' are skipped without being echoed, so command scripts
    // can carry comments.
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    if (line == "quit") break;
    // A failing command only prints its message, and the loop goes on to the next line.
    try { Commands.Run(line); }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
}
// Server stays null when WORLDOFRIM_BACKEND_URL was already given, so nothing is disposed then.
HostStart.Server?.Dispose();

/// <summary>The mod settings window, as the game's options screen opens it.</summary>
class Dialog_ModSettings : Window
{
    /// <summary>
    /// Settings are drawn through the loaded mod instance that HostStart.LoadMod created, so this
    /// window needs LoadMod to have run first.
    /// </summary>
    public override void DoWindowContents(Rect inRect) => HostStart.Mod.DoSettingsWindowContents(inRect);
    /// <summary>
    /// Settings are written before the base close, so closing this window with the "close" command
    /// also stores what was changed in it.
    /// </summary>
    public override void Close(bool doCloseSound = true) { HostStart.Mod.WriteSettings(); base.Close(doCloseSound); }
}

public static class Commands
{
    const string Help = @"settings                 open the mod settings window and draw it
draw [n]                 draw the open windows n times (pumping queued events first)
click <label>            click a button by its label, then draw
option <label>           pick an option of the open float menu, then draw
check <n>                toggle the n-th checkbox of the top window, then draw
type <n> <text>          type text into the n-th text field, then draw
close                    close the top window
wait <ms>                let background work run for ms milliseconds, pumping queued events
world                    open world creation (the faction page)
generate                 generate the world's factions and list them
pawns [n]                generate n starting pawns (default 3)
randomize <i>            randomize starting pawn i
start                    start the colony on a small map with the starting pawns
tick <n>                 run n game ticks
select <name>            select a pawn by name and draw its inspector tabs
kill <name>              a pawn dies (as it may in the game)
tabs                     draw the selected pawn's inspector tabs again
labels                   draw the map's pawn labels
language <folder>        change the language (a Languages/<folder>)
save <file> / load <file>  save the game, load it back
quit";

    public static void Run(string line)
    {
        string cmd = line.Split(' ')[0];
        // arg is everything after the first space, trimmed, or "" when there is none; for "type 2
        // hello", cmd is "type" and arg is "2 hello".
        string arg = line.Length > cmd.Length ? line[(cmd.Length + 1)..].Trim() : "";
        // n falls back to 1 whenever arg is not a whole number, so "draw" draws once, "tick" runs
        // one tick and "type 2 hello" leaves n at 1.
        int n = int.TryParse(arg, out var v) ? v : 1;
        switch (cmd)
        {
            case "help": Console.WriteLine(Help); break;
            case "settings": Find.WindowStack.Add(new Dialog_ModSettings()); Draw(1); break;
            case "draw": Draw(n); break;
            case "click": HostInput.Clicks.Add(arg); Draw(1); break;
            case "option":
                // The last float menu in the stack is the topmost one, and it is the one picked.
                var menu = Find.WindowStack.Windows.OfType<FloatMenu>().LastOrDefault() ?? throw new InvalidOperationException("no float menu open");
                HostInput.Clicks.Add(arg);
                HostInput.BeginFrame();
                // Only the menu's contents are drawn inside one input frame, so the queued label
                // is matched against its options.
                menu.DoWindowContents(default);
                HostInput.EndFrame();
                // The label is taken back out so the following Draw does not click it again in
                // another window.
                HostInput.Clicks.Remove(arg);
                Draw(1);
                break;
            // Without a number, the first checkbox is toggled, since n defaults to 1.
            case "check": HostInput.CheckboxClicks.Add(n); Draw(1); break;
            case "type":
                // The split happens only at the first space, so "type 3 a b" puts "a b" into field
                // 3, and "type 3" puts "". A non-numeric field number throws, and the main loop
                // reports it.
                var parts = arg.Split(' ', 2);
                HostInput.TypedText[int.Parse(parts[0])] = parts.Length > 1 ? parts[1] : "";
                Draw(1);
                break;
            case "close": Find.WindowStack.Windows.LastOrDefault()?.Close(); break;
            case "wait": Wait(n); break;
            case "world":
                new Game();
                Find.WindowStack.Add(new Page_CreateWorldParams());
                Draw(1);
                break;
            case "generate":
                var page = Find.WindowStack.Windows.OfType<Page_CreateWorldParams>().FirstOrDefault();
                // With no world page open, page is null and null factions are passed on.
                FactionGenerator.GenerateFactionsIntoWorldLayer(null, page?.Factions);
                page?.Close();
                LongEventHandler.Pump();
                foreach (var f in Find.FactionManager.AllFactionsListForReading)
                    Console.WriteLine($"  faction {f.Name} ({f.def.defName}) color {f.color} leader {f.leader?.LabelShort ?? "-"} "
                        + string.Join(", ", f.relations.Select(r => r.other.Name + ": " + r.kind + " " + r.baseGoodwill)));
                break;
            case "pawns":
                StartingPawnUtility.StartingAndOptionalPawns.Clear();
                // The list is cleared first, so each "pawns" replaces the earlier ones. The count
                // is 3 without an argument, and otherwise n, which is 1 for a non-numeric
                // argument.
                for (int i = 0; i < (arg == "" ? 3 : n); i++)
                    StartingPawnUtility.StartingAndOptionalPawns.Add(StartingPawnUtility.NewGeneratedStartingPawn(i));
                ListPawns(StartingPawnUtility.StartingAndOptionalPawns);
                break;
            case "randomize":
                // n indexes the list from 0, and a bare "randomize" picks index 1, the second
                // pawn.
                StartingPawnUtility.RandomizeInPlace(StartingPawnUtility.StartingAndOptionalPawns[n]);
                ListPawns(StartingPawnUtility.StartingAndOptionalPawns);
                break;
            case "start":
                var map = new Map();
                Find.Game.Maps.Add(map);
                // Every starting pawn is spawned at the map's centre before FinalizeInit.
                foreach (var p in StartingPawnUtility.StartingAndOptionalPawns) GenSpawn.Spawn(p, map.Center, map);
                Find.Game.FinalizeInit();
                LongEventHandler.Pump();
                ListPawns(map.mapPawns.AllPawns);
                break;
            case "tick":
                Find.Game.Tick(n);
                LongEventHandler.Pump();
                ListPawns(Find.CurrentMap.mapPawns.AllPawns);
                break;
            case "select":
                Find.Selector.Select(Named(arg));
                Tabs();
                break;
            case "kill": Named(arg).Kill(null); break;
            case "tabs": Tabs(); break;
            case "labels":
                foreach (var p in Find.CurrentMap.mapPawns.AllPawns) GenMapUI.DrawPawnLabel(p, default);
                break;
            case "language":
                LanguageDatabase.SelectLanguage(new LoadedLanguage(arg));
                LongEventHandler.Pump();
                break;
            case "save": Find.Game.Save(arg); Console.WriteLine("  saved " + arg); break;
            case "load":
                Game.Load(arg);
                LongEventHandler.Pump();
                ListPawns(Find.CurrentMap.mapPawns.AllPawns);
                break;
            default: Console.WriteLine("unknown command; type 'help'"); break;
        }
    }

    static Pawn Named(string name) =>
        Find.CurrentMap.mapPawns.AllPawns.FirstOrDefault(x => x.Name?.ToStringFull.Contains(name, StringComparison.OrdinalIgnoreCase) == true)
        ?? throw new ArgumentException("no pawn named " + name);

    static void Draw(int times)
    {
        for (int i = 0; i < times; i++)
        {
            // Pumping before each DrawAll lets the events queued by the previous draw run before
            // the next one.
            LongEventHandler.Pump();
            Find.WindowStack.DrawAll();
        }
    }

    static void Wait(int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        // The loop body runs at least once, even for 0 ms, and pumps about every 20 ms. For
        // example, "wait 100" gives roughly five pumps, plus the final one after the deadline.
        do { LongEventHandler.Pump(); Thread.Sleep(20); } while (DateTime.UtcNow < until);
        LongEventHandler.Pump();
    }

    static void Tabs()
    {
        var pawn = Find.Selector.SingleSelectedThing as Pawn ?? throw new InvalidOperationException("no pawn selected");
        // A def without resolved tabs draws nothing, and tabs whose IsVisible is false are
        // skipped.
        foreach (var tab in pawn.def.inspectorTabsResolved ?? new List<InspectTabBase>())
            if (tab.IsVisible) tab.DoTabGUI();
    }

    static void ListPawns(IEnumerable<Pawn> pawns)
    {
        foreach (var p in pawns)
            Console.WriteLine($"  pawn {p.Name?.ToStringFull} ({p.Faction?.Name ?? "no faction"}){(p.Dead ? " dead" : "")}");
    }
}
