// The start: does the game's part on the stand-in host. It loads the mod folder (the repo root),
// creates a game and a map with a colonist holding the Murasama and two hostile pawns, and reads
// commands one a line. Type "help" for the list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RimWorld;
using UnityEngine;
using Verse;

namespace Example
{
    public class Session
    {
        /// <summary>
        /// Static, so the play data loads only once per process; every later Session reuses the
        /// defs already in the DefDatabase and only builds a new game and map.
        /// </summary>
        public static bool Loaded;
        public Map map;
        public Pawn colonist;
        public List<Pawn> hostiles = new List<Pawn>();
        public ThingWithComps weapon;
        /// <summary>
        /// Cleared at the start of each Run, so each call returns only the text produced by that
        /// one command plus the report that follows it.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();

        public static string ModFolder()
        {
            // Walks up from the executable's folder until it finds a folder holding
            // About/About.xml. If it reaches the root of the drive without finding one, dir
            // becomes null and the next line throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("mod folder with About/About.xml");
        }

        /// <summary>Loads the mod once per process, as the game does at startup, then starts a new game.</summary>
        public Session()
        {
            if (!Loaded)
            {
                string root = ModFolder();
                // The stubs/Core folder is loaded first and the mod root second. This must run
                // before the DefDatabase lookups below, which name the Colonist, Pirate, Murasama
                // and Wall defs.
                PlayDataLoader.LoadAllPlayData(Path.Combine(root, "stubs", "Core"), root);
                Loaded = true;
            }
            new Game();
            map = MapGenerator.GenerateMap(new IntVec3(40, 1, 40));
            var player = Find.FactionManager.OfPlayer;
            var pirates = Find.FactionManager.Named("Pirates");
            colonist = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Colonist"), player, "Kiri");
            // The colonist stands at (10, 10). Hostile 0 is placed one cell east at (11, 10), so
            // it is adjacent at once, while hostile 1 at (12, 12) is two cells away on both axes.
            GenSpawn.Spawn(colonist, new IntVec3(10, 0, 10), map);
            // The weapon is spawned on the colonist's own cell before it is added as equipment.
            weapon = (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Murasama"));
            GenSpawn.Spawn(weapon, colonist.Position, map);
            colonist.equipment.AddEquipment(weapon);
            hostiles.Add(PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Pirate"), pirates, "Raider"));
            GenSpawn.Spawn(hostiles[0], new IntVec3(11, 0, 10), map);
            hostiles.Add(PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Pirate"), pirates, "Brute"));
            GenSpawn.Spawn(hostiles[1], new IntVec3(12, 0, 12), map);
            // The wall at (20, 10) is on the colonist's row, ten cells east.
            GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), new IntVec3(20, 0, 10), map);
            // Runs after every spawn, so all the things above exist before the map is finalized.
            MapGenerator.FinalizeInit(map);
            // Selecting the colonist makes "gizmos" and "click" act on the colonist until another
            // "select" is given.
            Find.Selector.Select(colonist);
        }

        /// <summary>
        /// Prints the status once, then handles one command per input line until "quit" or the end
        /// of input. Blank lines are skipped, and each command is echoed with "&gt; " before its
        /// output.
        /// </summary>
        public static void Main()
        {
            var session = new Session();
            Console.WriteLine(session.Run("status"));
            Console.WriteLine("Type \"help\" for the commands.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line);
                Console.WriteLine(session.Run(line));
            }
        }

        const string Help = @"select colonist|hostile N|weapon   choose what the gizmos belong to
gizmos                 list the selected thing's gizmos with labels and disabled reasons
click N [x z]          click gizmo N; with a cell, also pick that target if it starts targeting
hover N                keep the mouse over gizmo N in the next frames
target x z | cancel    pick or cancel the current target
cast                   click the slash-mode ability
attack N               the colonist melee-attacks hostile N
hit N                  hostile N melee-attacks the colonist
move x z               the selected pawn walks to a cell
draft | undraft        draft or undraft the colonist
drop | equip           the colonist drops the Murasama, or picks it up again
god on|off             god mode
speed paused|normal|fast
tick N                 advance N game ticks
frame [seconds] [N]    render N frames of that many real seconds (default one 1/60 s frame)
press LABEL | toggle LABEL | slide LABEL=VALUE   input for the next frame's GUI
drag X Y DX DY         drag the mouse on screen at X,Y by DX,DY during one GUI pass
mouse x z              put the mouse over a map position
save [file] | load [file]
status                 charge, hediffs, positions, hit points, stats and the last frame's draws
quit";

        /// <summary>
        /// Gives an empty list when no single thing is selected. The list is rebuilt on each call,
        /// so an index N from "gizmos" still points at the same gizmo in "click N" only while the
        /// selection and its state stay the same.
        /// </summary>
        List<Gizmo> Gizmos() => (Find.Selector.SingleSelectedThing?.GetGizmos() ?? Enumerable.Empty<Gizmo>()).ToList();

        /// <summary>
        /// Reads x from a[i] and z from a[i + 1], with y always 0. A missing or non-numeric word
        /// throws, and Run reports that as an error.
        /// </summary>
        static IntVec3 Cell(string[] a, int i) => new IntVec3(int.Parse(a[i]), 0, int.Parse(a[i + 1]));

        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same whatever the system locale
        /// is.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public string Run(string line)
        {
            output.Clear();
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Holds everything after the first word with its inner spaces kept, so multi-word
            // labels survive. For example, "press Dash range" gives the rest "Dash range".
            string rest = line.Trim().Length > a[0].Length ? line.Trim().Substring(a[0].Length).Trim() : "";
            try
            {
                // Any exception from a command becomes a single "error:" line and the session goes
                // on. Changes the command made before it threw are not undone.
                Command(a, rest);
            }
            catch (Exception e)
            {
                Out("error: " + e.Message);
            }
            // Runs even after an error, so the sounds, messages and effects recorded so far are
            // still printed and cleared.
            Report();
            // TrimEnd drops the newline that the last AppendLine left.
            return output.ToString().TrimEnd();
        }

        void Out(string s) => output.AppendLine(s);

        void Command(string[] a, string rest)
        {
            switch (a[0])
            {
                case "help": Out(Help); break;
                case "select":
                    // "weapon" and "hostile N" select those things, and any other word selects the
                    // colonist. A hostile index out of range throws.
                    Find.Selector.Select(a[1] == "weapon" ? weapon : a[1] == "hostile" ? hostiles[int.Parse(a[2])] : (Thing)colonist);
                    Out("selected " + Find.Selector.SingleSelectedThing);
                    break;
                case "gizmos":
                    var gizmos = Gizmos();
                    // The index counts every gizmo, including those that are not a Command and are
                    // not printed, so the numbers shown may skip but they match the index that
                    // "click" uses.
                    for (int i = 0; i < gizmos.Count; i++)
                        if (gizmos[i] is Command c)
                            Out($"{i}: {c.Label}" + (c.disabled ? $" (disabled: {c.disabledReason})" : "") + $" - {c.Desc}");
                    break;
                case "click":
                {
                    // Throws if gizmo N is not a Command.
                    var g = (Command)Gizmos()[int.Parse(a[1])];
                    // A disabled gizmo posts its reason as a reject message instead of running.
                    if (g.disabled) Messages.Message(g.disabledReason, MessageTypeDefOf.RejectInput, false);
                    else g.ProcessInput(Event.current);
                    // The cell is picked only when four or more words were given and the click
                    // left a targeting request open. The x and z come from a[2] and a[3].
                    if (a.Length >= 4 && Find.Targeter.IsTargeting) Find.Targeter.ClickTarget(Cell(a, 2));
                    break;
                }
                case "hover": Root.HoveredGizmo = (Command)Gizmos()[int.Parse(a[1])]; break;
                case "target": Out("target taken: " + Find.Targeter.ClickTarget(Cell(a, 1))); break;
                case "cancel": Find.Targeter.StopTargeting(); break;
                case "cast":
                {
                    // Looks in the colonist's gizmos whatever is selected, and takes the first
                    // ability command found.
                    var g = colonist.GetGizmos().OfType<Command_Ability>().FirstOrDefault();
                    if (g == null) Out("the colonist has no ability");
                    else if (g.disabled) Messages.Message(g.disabledReason, MessageTypeDefOf.RejectInput, false);
                    else g.ProcessInput(Event.current);
                    break;
                }
                case "attack": Out("attack made: " + colonist.meleeVerbs.TryMeleeAttack(hostiles[int.Parse(a[1])])); break;
                case "hit": Out("attack made: " + hostiles[int.Parse(a[1])].meleeVerbs.TryMeleeAttack(colonist)); break;
                // The cast throws when the selection is not a pawn, for example after "select
                // weapon".
                case "move": ((Pawn)Find.Selector.SingleSelectedThing).pather.StartPath(Cell(a, 1)); break;
                case "draft": colonist.drafter.Drafted = true; break;
                case "undraft": colonist.drafter.Drafted = false; break;
                // The out value is discarded, and the weapon field keeps pointing at the same
                // object, which is why "equip" can hand it back.
                case "drop": Out("dropped: " + colonist.equipment.TryDropEquipment(weapon, out _, colonist.Position)); break;
                case "equip": colonist.equipment.AddEquipment(weapon); break;
                // Only the exact word "on" turns god mode on; any other word turns it off.
                case "god": DebugSettings.godMode = a[1] == "on"; break;
                case "speed":
                    // Any word other than "paused" or "fast" sets Normal.
                    Find.TickManager.CurTimeSpeed = a[1] == "paused" ? TimeSpeed.Paused : a[1] == "fast" ? TimeSpeed.Fast : TimeSpeed.Normal;
                    break;
                // Runs DoSingleTick N times in a row. With N of zero or less, nothing happens.
                case "tick": for (int i = int.Parse(a[1]); i > 0; i--) Find.TickManager.DoSingleTick(); break;
                case "frame":
                {
                    // With no arguments this is one frame of 1/60 s. For example, "frame 0.5 4"
                    // renders four frames of half a second each, so two seconds pass in total. The
                    // draws and GUI calls are listed only once, after the loop.
                    float seconds = a.Length > 1 ? F(a[1]) : 1f / 60f;
                    int n = a.Length > 2 ? int.Parse(a[2]) : 1;
                    for (int i = 0; i < n; i++) Root.Frame(seconds);
                    foreach (var d in StandIn.Draws) Out("draw: " + d);
                    foreach (var g in StandIn.Gui) Out("gui: " + g);
                    break;
                }
                case "press": StandIn.PressButtons.Add(rest); break;
                case "toggle": StandIn.ToggleCheckboxes.Add(rest); break;
                case "slide":
                {
                    // Splits at the last '=', so the label may itself contain '='. For example,
                    // "slide Dash range=12.5" sets "Dash range" to 12.5. Without an '=', eq is -1
                    // and Substring throws.
                    int eq = rest.LastIndexOf('=');
                    StandIn.SetSliders[rest.Substring(0, eq)] = F(rest.Substring(eq + 1));
                    break;
                }
                case "drag":
                    // Replaces Event.current and then runs one GUI pass. The drag event is not
                    // restored afterwards, so later "click" and "cast" commands pass this event to
                    // ProcessInput.
                    Event.current = new Event { type = EventType.MouseDrag, button = 0, mousePosition = new Vector2(F(a[1]), F(a[2])), delta = new Vector2(F(a[3]), F(a[4])) };
                    Root.OnGUI();
                    break;
                // The mouse is placed at height 0, and x and z are taken as map coordinates.
                case "mouse": StandIn.MouseMapPosition = new Vector3(F(a[1]), 0f, F(a[2])); break;
                case "save": GameDataSaveLoader.SaveGame(a.Length > 1 ? a[1] : "murasama.sav"); Out("saved"); break;
                case "load":
                    GameDataSaveLoader.LoadGame(a.Length > 1 ? a[1] : "murasama.sav");
                    // Must run after every load, because map, colonist, hostiles and weapon still
                    // point at the objects from before the load.
                    Relink();
                    Out("loaded");
                    break;
                case "status": Status(); break;
                default: Out("unknown command; type help"); break;
            }
        }

        /// <summary>After a load the game holds new objects; find them again by their place in the world.</summary>
        void Relink()
        {
            map = Find.CurrentMap;
            var pawns = map.mapPawns.AllPawnsSpawned.ToList();
            // Throws if no spawned pawn is a colonist.
            colonist = pawns.First(p => p.IsColonist);
            // Every spawned non-colonist counts as a hostile, ordered by thing ID number. A
            // hostile that is no longer spawned drops out, and the indices after it shift down.
            hostiles = pawns.Where(p => !p.IsColonist).OrderBy(p => p.thingIDNumber).ToList();
            // Takes the colonist's primary equipment first, or otherwise the first Murasama lying
            // on the map. If neither exists, weapon is null.
            weapon = colonist.equipment.Primary ?? map.listerThings.AllThings.OfType<ThingWithComps>().FirstOrDefault(t => t.def.defName == "Murasama");
            Find.Selector.Select(colonist);
        }

        void Status()
        {
            var comp = weapon.GetComp<Murasama.CompMurasamaAnimator>();
            Out($"tick {Find.TickManager.TicksGame}, speed {Find.TickManager.CurTimeSpeed}, real time {Time.realtimeSinceStartup:0.00}s, god mode {DebugSettings.godMode}");
            Out($"charge {Murasama.GameComponent_MurasamaHUD.charge:0.000}, max-charge timer {Murasama.GameComponent_MurasamaHUD.maxChargeTimer:0.00}s");
            // The colonist is listed first, then the hostiles in index order.
            foreach (var p in new[] { colonist }.Concat(hostiles))
                Out($"{p.LabelShort}: {(p.Dead ? "dead" : $"hp {p.HitPoints} at {p.Position}")}, drafted {p.Drafted}, hediffs [{string.Join(", ", p.health.hediffSet.hediffs.Select(h => h.def.defName))}]");
            Out($"colonist move speed {colonist.GetStatValue(StatDefOf.MoveSpeed):0.00}, weapon cooldown multiplier {weapon.GetStatValue(StatDefOf.MeleeWeapon_CooldownMultiplier):0.00}");
            Out($"weapon: {(colonist.equipment.Primary == weapon ? "held" : "on the ground at " + weapon.Position)}, slashing {comp.IsSlashing} (frame {comp.SlashFrame}), countering {comp.IsCountering}, dash range {comp.customDashRange}");
            Out($"windows: [{string.Join(", ", Find.WindowStack.Windows.Select(w => w.GetType().Name))}], targeting {Find.Targeter.IsTargeting}, dimension slash running {Murasama.MurasamaDimensionSlashUtility.IsSequenceActive}");
            Out($"last frame: {StandIn.Draws.Count} draw calls, {StandIn.Gui.Count} GUI calls");
        }

        void Report()
        {
            foreach (var s in StandIn.Sounds) Out("sound: " + s);
            foreach (var s in StandIn.Messages) Out("message: " + s);
            foreach (var s in StandIn.LogLines) Out("log: " + s);
            foreach (var s in StandIn.Effects.Distinct()) Out("effect: " + s);
            if (StandIn.Flecks.Count > 0) Out($"flecks: {StandIn.Flecks.Count} ({string.Join(", ", StandIn.Flecks.Select(f => f.Split(' ')[0]).Distinct())})");
            StandIn.Sounds.Clear(); StandIn.Messages.Clear(); StandIn.LogLines.Clear(); StandIn.Effects.Clear(); StandIn.Flecks.Clear();
        }
    }
}
