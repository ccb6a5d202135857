// Stand-in for the game (Verse, RimWorld.Planet, Verse.Sound): the game and its maps with their
// components, ticks, frames, selection, gizmos, windows and widgets, messages, flecks, sounds,
// helpers, and saving to and loading from an XML file. What cannot be shown is recorded in StandIn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace RimWorld.Planet
{
    public enum WorldRenderMode { None, Planet }
    public class WorldRenderer { public WorldRenderMode wantedMode = WorldRenderMode.None; }
    public class World { public WorldRenderer renderer = new WorldRenderer(); }
}

namespace Verse.Sound
{
    public enum MaintenanceType { None, PerTick, PerFrame }

    public struct SoundInfo
    {
        public TargetInfo Maker;
        /// <summary>
        /// The maintenance type is ignored in this stub, so the info holds only its maker, while
        /// the game keeps it to decide how a sustained sound stays alive.
        /// </summary>
        public static SoundInfo InMap(TargetInfo maker, MaintenanceType maint = MaintenanceType.None) => new SoundInfo { Maker = maker };
        public static implicit operator SoundInfo(TargetInfo source) => InMap(source);
    }

    public static class SoundStarter
    {
        /// <summary>
        /// No sound is played: the def name and maker cell are appended to StandIn.Sounds, where
        /// the game would start a one-shot sound at that target.
        /// </summary>
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) => StandIn.Sounds.Add($"{soundDef.defName} at {info.Maker.Cell}");
    }
}

namespace Verse
{
    public enum ProgramState { Entry, MapInitializing, Playing }
    public enum TimeSpeed { Paused, Normal, Fast, Superfast, Ultrafast }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public static class DebugSettings
    {
        public static bool godMode;
    }

    public class GameComponent
    {
        public virtual void GameComponentTick() { }
        public virtual void GameComponentUpdate() { }
        public virtual void GameComponentOnGUI() { }
    }

    public class MapComponent
    {
        public Map map;
        public MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
        public virtual void MapComponentUpdate() { }
    }

    /// <summary>A new game: every GameComponent subclass is created by reflection, as the game does.</summary>
    public class Game
    {
        public TickManager tickManager = new TickManager();
        public List<Map> Maps = new List<Map>();
        public Map CurrentMap;
        public List<GameComponent> components;
        public FactionManager factionManager = new FactionManager();
        public Selector selector = new Selector();
        public Targeter targeter = new Targeter();
        public WindowStack windowStack = new WindowStack();
        public CameraDriver cameraDriver = new CameraDriver();
        public World world = new World();

        public Game()
        {
            Current.Game = this;
            components = PlayDataLoader.AllTypes()
                .Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(new[] { typeof(Game) }) != null)
                .Select(t => (GameComponent)Activator.CreateInstance(t, this)).ToList();
            Current.ProgramState = ProgramState.Playing;
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static List<Map> Maps => Current.Game.Maps;
        public static CameraDriver CameraDriver => Current.Game?.cameraDriver;
        public static Selector Selector => Current.Game?.selector;
        public static Targeter Targeter => Current.Game?.targeter;
        public static WindowStack WindowStack => Current.Game?.windowStack;
        public static World World => Current.Game?.world;
        public static FactionManager FactionManager => Current.Game?.factionManager;
    }

    public class TickManager
    {
        int ticksGameInt;
        float realTimeToTick;
        public TimeSpeed CurTimeSpeed = TimeSpeed.Normal;
        public int TicksGame => ticksGameInt;
        public bool Paused => CurTimeSpeed == TimeSpeed.Paused;
        public float TickRateMultiplier => CurTimeSpeed switch
        {
            TimeSpeed.Paused => 0f,
            TimeSpeed.Normal => 1f,
            TimeSpeed.Fast => 3f,
            TimeSpeed.Superfast => 6f,
            _ => 15f
        };

        public void DoSingleTick()
        {
            ticksGameInt++;
            foreach (var map in Current.Game.Maps)
            {
                foreach (var c in map.components) c.MapComponentTick();
                // Every spawned thing gets Tick on every tick, whatever its ticker type, while the
                // game ticks only normal-ticker things each tick and rare or long ones at longer
                // intervals.
                foreach (var t in map.listerThings.AllThings.ToList()) if (t.Spawned) t.Tick();
            }
            foreach (var c in Current.Game.components) c.GameComponentTick();
        }

        /// <summary>Runs the ticks that the elapsed real time is worth at the current speed.</summary>
        public void TickManagerUpdate(float realSeconds)
        {
            if (Paused) { realTimeToTick = 0f; return; }
            realTimeToTick += realSeconds * 60f * TickRateMultiplier;
            while (realTimeToTick >= 1f)
            {
                realTimeToTick -= 1f;
                DoSingleTick();
                if (Paused) break;
            }
        }

        internal void SetTicks(int ticks) => ticksGameInt = ticks;
    }

    public class ThingGrid
    {
        readonly Dictionary<IntVec3, List<Thing>> cells = new Dictionary<IntVec3, List<Thing>>();
        public List<Thing> ThingsListAt(IntVec3 c) => cells.TryGetValue(c, out var l) ? l : (cells[c] = new List<Thing>());
        internal void Register(Thing t) => ThingsListAt(t.Position).Add(t);
        internal void Deregister(Thing t) => ThingsListAt(t.Position).Remove(t);
        internal void Move(Thing t, IntVec3 from, IntVec3 to) { ThingsListAt(from).Remove(t); ThingsListAt(to).Add(t); }
        public IEnumerable<Thing> AllThings => cells.Values.SelectMany(l => l);
    }

    public class ListerThings
    {
        readonly Map map;
        public ListerThings(Map map) { this.map = map; }
        public IEnumerable<Thing> AllThings => map.thingGrid.AllThings;
    }

    public class MapPawns
    {
        readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public IEnumerable<Pawn> AllPawnsSpawned => map.thingGrid.AllThings.OfType<Pawn>();
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.IsColonist && !p.Dead).ToList();
    }

    public struct FleckCreationData
    {
        public FleckDef def;
        public Vector3 spawnPosition;
        public float scale;
        public Color? instanceColor;
        public float velocitySpeed;
        public Vector3? velocity;
        public float? airTimeLeft;
    }

    public class FleckManager
    {
        public void CreateFleck(FleckCreationData d) =>
            StandIn.Flecks.Add($"{d.def?.defName} at {d.spawnPosition} scale {d.scale:0.00}" + (d.instanceColor is Color c ? $" color {c}" : "") + (d.velocity is Vector3 v ? $" velocity {v}" : ""));
    }

    public class MoteCounter
    {
        /// <summary>
        /// Saturation here counts the flecks recorded in StandIn, not live motes, so it grows with
        /// every fleck and Frame never clears it, whereas the game's counter drops again as motes
        /// despawn.
        /// </summary>
        public bool Saturated => StandIn.Flecks.Count >= 500;
    }

    public class Map : IThingHolder
    {
        public IntVec3 Size;
        public ThingGrid thingGrid = new ThingGrid();
        public ListerThings listerThings;
        public MapPawns mapPawns;
        public List<MapComponent> components = new List<MapComponent>();
        public FleckManager flecks = new FleckManager();
        public MoteCounter moteCounter = new MoteCounter();

        public Map()
        {
            listerThings = new ListerThings(this);
            mapPawns = new MapPawns(this);
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Per frame: the map components update, then the spawned things are drawn.</summary>
        public void MapUpdate()
        {
            foreach (var c in components) c.MapComponentUpdate();
            if (this != Find.CurrentMap) return;
            foreach (var t in listerThings.AllThings.ToList()) t.DrawAt(t.DrawPos);
        }
    }

    public static class MapGenerator
    {
        /// <summary>An empty map; every MapComponent subclass is created by reflection, as the game does.</summary>
        public static Map GenerateMap(IntVec3 size)
        {
            var map = new Map { Size = size };
            map.components = PlayDataLoader.AllTypes()
                .Where(t => typeof(MapComponent).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(new[] { typeof(Map) }) != null)
                .Select(t => (MapComponent)Activator.CreateInstance(t, map)).ToList();
            Current.Game.Maps.Add(map);
            Current.Game.CurrentMap ??= map;
            return map;
        }

        /// <summary>The game calls each spawned thing's comps once the map is ready.</summary>
        public static void FinalizeInit(Map map)
        {
            foreach (var t in map.listerThings.AllThings.OfType<ThingWithComps>().ToList())
                foreach (var c in t.comps) c.PostMapInit();
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnKindDef kind, Faction faction, string name)
        {
            // Only kind, name and faction are set on the made thing, while the game's pawn
            // generator also gives the pawn its story, skills, apparel and other parts.
            var pawn = (Pawn)ThingMaker.MakeThing(kind.race);
            pawn.kindDef = kind;
            pawn.name = name;
            pawn.SetFactionDirect(faction);
            return pawn;
        }
    }

    public class Selector
    {
        public readonly List<object> selected = new List<object>();
        public void ClearSelection() => selected.Clear();
        public void Select(object obj) { ClearSelection(); selected.Add(obj); }
        public Thing SingleSelectedThing => selected.Count == 1 ? selected[0] as Thing : null;
    }

    public class CameraShaker
    {
        /// <summary>
        /// The shake is only recorded, and the camera does not move as it would in the game.
        /// </summary>
        public void DoShake(float mag) => StandIn.Effects.Add($"shake {mag:0.00}");
    }

    public class CameraDriver
    {
        public CameraShaker shaker = new CameraShaker();
    }

    public struct TargetInfo
    {
        Thing thingInt;
        IntVec3 cellInt;
        Map mapInt;
        public TargetInfo(Thing thing) { thingInt = thing; cellInt = thing.Position; mapInt = thing.Map; }
        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { thingInt = null; cellInt = cell; mapInt = map; }
        public Thing Thing => thingInt;
        public IntVec3 Cell => thingInt?.Position ?? cellInt;
        public Map Map => thingInt?.Map ?? mapInt;
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
    }

    public struct LocalTargetInfo
    {
        Thing thingInt;
        IntVec3 cellInt;
        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thingInt = null; cellInt = cell; }
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public bool HasThing => thingInt != null;
        public Thing Thing => thingInt;
        public IntVec3 Cell => thingInt?.Position ?? cellInt;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
    }

    public class LookTargets
    {
        public Thing thing;
        public static implicit operator LookTargets(Thing t) => new LookTargets { thing = t };
    }

    public static class Messages
    {
        /// <summary>
        /// Look targets and the historical flag are ignored: the text is only recorded with its
        /// type's def name, where the game would show it on screen.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) =>
            StandIn.Messages.Add($"[{def?.defName}] {text}");

        public static void Message(string text, MessageTypeDef def, bool historical = true) =>
            StandIn.Messages.Add($"[{def?.defName}] {text}");
    }

    public static class FleckMaker
    {
        public static FleckCreationData GetDataStatic(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f) =>
            new FleckCreationData { def = fleckDef, spawnPosition = loc, scale = scale };

        public static void Static(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f) => map.flecks.CreateFleck(GetDataStatic(loc, map, fleckDef, scale));
        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f) => Static(cell.ToVector3Shifted(), map, fleckDef, scale);
        /// <summary>
        /// These throw helpers only make a static fleck at the given spot and scale, without the
        /// velocity or rotation that the game's versions add.
        /// </summary>
        public static void ThrowMicroSparks(Vector3 loc, Map map) => Static(loc, map, FleckDefOf.MicroSparks, Rand.Range(0.8f, 1.2f));
        public static void ThrowSmoke(Vector3 loc, Map map, float size) => Static(loc, map, FleckDefOf.Smoke, size);
        public static void ThrowFireGlow(Vector3 loc, Map map, float size) => Static(loc, map, FleckDefOf.FireGlow, size);
        public static void ThrowDustPuff(Vector3 loc, Map map, float scale) => Static(loc, map, FleckDefOf.DustPuff, scale);
    }

    /// <summary>Seedable random numbers; Range(int, int) excludes the maximum, as in the game.</summary>
    public static class Rand
    {
        static System.Random random = new System.Random(42);
        public static int Seed { set => random = new System.Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Bool => Value < 0.5f;
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static Vector3 UnitVector3 => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;
        public static Vector3 InsideUnitCircleVec3
        {
            get
            {
                float a = Range(0f, 2f * (float)Math.PI), r = (float)Math.Sqrt(Value);
                return new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            }
        }
    }

    public static class GenCollection
    {
        public static IEnumerable<T> InRandomOrder<T>(this IEnumerable<T> source) => source.OrderBy(_ => Rand.Value).ToList();
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] AdjacentCells =
        {
            new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1),
            new IntVec3(1, 0, 1), new IntVec3(1, 0, -1), new IntVec3(-1, 0, 1), new IntVec3(-1, 0, -1)
        };
    }

    public static class GenRadial
    {
        /// <summary>Each spawned thing whose cell lies within the radius, nearest first, once.</summary>
        public static IEnumerable<Thing> RadialDistinctThingsAround(IntVec3 center, Map map, float radius, bool useCenter) =>
            map.listerThings.AllThings.Where(t => t.Position.DistanceTo(center) <= radius && (useCenter || t.Position != center))
                .OrderBy(t => t.Position.DistanceTo(center)).Distinct().ToList();
    }

    public static class GenSight
    {
        /// <summary>The cells on the straight line after the start, up to and including the end.</summary>
        public static IEnumerable<IntVec3> PointsOnLineOfSight(IntVec3 start, IntVec3 end)
        {
            int dx = Math.Abs(end.x - start.x), dz = Math.Abs(end.z - start.z);
            int sx = Math.Sign(end.x - start.x), sz = Math.Sign(end.z - start.z);
            int err = dx - dz, x = start.x, z = start.z;
            while (x != end.x || z != end.z)
            {
                int e2 = 2 * err;
                if (e2 > -dz) { err -= dz; x += sx; }
                if (e2 < dx) { err += dx; z += sz; }
                yield return new IntVec3(x, 0, z);
            }
        }
    }

    public enum SimpleColor { White, Red, Green, Blue, Yellow }

    public static class GenDraw
    {
        public static void DrawLineBetween(Vector3 a, Vector3 b, SimpleColor color) => StandIn.Effects.Add($"line {a} -> {b} {color}");
        public static void DrawRadiusRing(IntVec3 center, float radius) => StandIn.Effects.Add($"radius ring at {center} r {radius:0.0}");
    }

    public class Gizmo
    {
        public bool disabled;
        public string disabledReason;
        public void Disable(string reason = null) { disabled = true; disabledReason = reason; }
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public virtual string Label => defaultLabel;
        public virtual string Desc => defaultDesc;
        public virtual void ProcessInput(Event ev) { }
        public virtual void GizmoUpdateOnMouseover() { }
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput(Event ev) => action();
    }

    public abstract class Window
    {
        public bool preventCameraMotion = true;
        public bool absorbInputAroundWindow;
        public bool draggable;
        public bool closeOnClickedOutside;
        public Rect windowRect;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        /// <summary>
        /// The close-sound flag is ignored, and the window is only taken off the stack, while the
        /// game can also play a sound on closing.
        /// </summary>
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window w)
        {
            w.windowRect = new Rect((Screen.width - w.InitialSize.x) / 2f, (Screen.height - w.InitialSize.y) / 2f, w.InitialSize.x, w.InitialSize.y);
            Windows.Add(w);
        }
        public bool TryRemove(Window w) => Windows.Remove(w);
        public bool IsOpen<T>() => Windows.OfType<T>().Any();

        public void WindowStackOnGUI()
        {
            foreach (var w in Windows.ToList())
                w.DoWindowContents(new Rect(0f, 0f, w.windowRect.width - 36f, w.windowRect.height - 36f));
        }
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
    }

    public static class UI
    {
        public static Vector3 MouseMapPosition() => StandIn.MouseMapPosition;
    }

    /// <summary>Buttons, checkboxes and sliders answer the input queued in StandIn and record what they drew.</summary>
    public static class Widgets
    {
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true)
        {
            StandIn.Gui.Add($"Button {label}" + (drawBackground ? " [selected]" : ""));
            return StandIn.PressButtons.Remove(label);
        }
    }

    public class Listing_Standard
    {
        Rect rect;
        float curY;
        string lastLabel = "";

        public void Begin(Rect r) { rect = r; curY = 0f; }
        public void End() { }

        public Rect GetRect(float height)
        {
            var r = new Rect(rect.x, rect.y + curY, rect.width, height);
            curY += height;
            return r;
        }

        public void Gap(float gap = 12f) => curY += gap;
        /// <summary>
        /// In this stub only the gap is added, while the game also draws a separator line.
        /// </summary>
        public void GapLine(float gap = 12f) => curY += gap;

        public Rect Label(string label)
        {
            lastLabel = label;
            StandIn.Gui.Add("Label " + label);
            return GetRect(24f);
        }

        /// <summary>A slider is found by the label drawn just above it (its start is enough).</summary>
        public float Slider(float val, float min, float max)
        {
            GetRect(22f);
            string key = StandIn.SetSliders.Keys.FirstOrDefault(k => lastLabel.StartsWith(k));
            if (key != null)
            {
                val = StandIn.SetSliders[key];
                StandIn.SetSliders.Remove(key);
            }
            val = Mathf.Clamp(val, min, max);
            StandIn.Gui.Add($"Slider {lastLabel} = {val.ToString(CultureInfo.InvariantCulture)}");
            return val;
        }

        public void CheckboxLabeled(string label, ref bool checkOn)
        {
            GetRect(24f);
            if (StandIn.ToggleCheckboxes.Remove(label)) checkOn = !checkOn;
            StandIn.Gui.Add($"Checkbox {label} = {checkOn}");
        }

        public bool ButtonText(string label)
        {
            GetRect(30f);
            StandIn.Gui.Add("Button " + label);
            return StandIn.PressButtons.Remove(label);
        }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, PostLoadInit }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlElement curParent;
    }

    public static class Scribe_Values
    {
        /// <summary>Writes the value as a child element unless it equals the default; reads it back or the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (Equals(value, defaultValue)) return;
                var e = Scribe.curParent.OwnerDocument.CreateElement(label);
                e.InnerText = value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                    : value is Vector2 v ? v.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
                Scribe.curParent.AppendChild(e);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var e = Scribe.curParent[label];
                value = e == null ? defaultValue : (T)PlayDataLoader.ParseValue(typeof(T), e.InnerText);
            }
        }
    }

    /// <summary>Saves the maps' things (pawns with their equipment) to XML and loads them into a new game.</summary>
    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("savegame");
            doc.AppendChild(root);
            root.SetAttribute("ticks", Find.TickManager.TicksGame.ToString());
            Scribe.mode = LoadSaveMode.Saving;
            try
            {
                foreach (var map in Find.Maps)
                {
                    var me = doc.CreateElement("map");
                    me.SetAttribute("size", map.Size.ToString());
                    root.AppendChild(me);
                    foreach (var t in map.listerThings.AllThings.ToList())
                    {
                        var te = SaveThing(me, "thing", t);
                        if (t is Pawn p && p.equipment.Primary != null) SaveThing(te, "equipment", p.equipment.Primary);
                    }
                }
            }
            finally { Scribe.mode = LoadSaveMode.Inactive; }
            doc.Save(path);
        }

        static XmlElement SaveThing(XmlElement parent, string name, Thing t)
        {
            var e = parent.OwnerDocument.CreateElement(name);
            e.SetAttribute("def", t.def.defName);
            parent.AppendChild(e);
            Scribe.curParent = e;
            t.ExposeData();
            return e;
        }

        public static void LoadGame(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            var game = new Game();
            game.tickManager.SetTicks(int.Parse(doc.DocumentElement.GetAttribute("ticks")));
            Current.ProgramState = ProgramState.MapInitializing;
            var loaded = new List<(Thing thing, XmlElement node, Map map, ThingWithComps equipment)>();
            try
            {
                Scribe.mode = LoadSaveMode.LoadingVars;
                foreach (XmlElement me in doc.DocumentElement.GetElementsByTagName("map"))
                {
                    var map = MapGenerator.GenerateMap((IntVec3)PlayDataLoader.ParseValue(typeof(IntVec3), me.GetAttribute("size")));
                    foreach (XmlElement te in me.ChildNodes.OfType<XmlElement>())
                    {
                        Thing t = LoadThing(te);
                        var ee = te["equipment"];
                        loaded.Add((t, te, map, ee == null ? null : (ThingWithComps)LoadThing(ee)));
                    }
                }
                Scribe.mode = LoadSaveMode.PostLoadInit;
                foreach (var l in loaded)
                {
                    Scribe.curParent = l.node;
                    l.thing.ExposeData();
                    if (l.equipment == null) continue;
                    Scribe.curParent = l.node["equipment"];
                    l.equipment.ExposeData();
                }
            }
            finally { Scribe.mode = LoadSaveMode.Inactive; }
            foreach (var l in loaded)
            {
                GenSpawn.Spawn(l.thing, l.thing.Position, l.map, respawningAfterLoad: true);
                if (l.equipment != null)
                {
                    ((Pawn)l.thing).equipment.AddEquipment(l.equipment);
                    foreach (var c in l.equipment.comps) c.PostSpawnSetup(true);
                }
            }
            foreach (var map in game.Maps) MapGenerator.FinalizeInit(map);
            Current.ProgramState = ProgramState.Playing;
        }

        static Thing LoadThing(XmlElement e)
        {
            var t = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(e.GetAttribute("def")));
            Scribe.curParent = e;
            t.ExposeData();
            return t;
        }
    }

    /// <summary>The game's frame: real time passes, ticks run, maps update and draw, then the GUI pass.</summary>
    public static class Root
    {
        public static Command HoveredGizmo;

        public static void Frame(float realSeconds)
        {
            StandIn.Draws.Clear();
            StandIn.Gui.Clear();
            Time.deltaTime = realSeconds;
            Time.realtimeSinceStartup += realSeconds;
            Find.TickManager.TickManagerUpdate(realSeconds);
            foreach (var c in Current.Game.components) c.GameComponentUpdate();
            foreach (var map in Find.Maps) map.MapUpdate();
            Find.Targeter.TargeterUpdate();
            HoveredGizmo?.GizmoUpdateOnMouseover();
            OnGUI();
        }

        public static void OnGUI()
        {
            foreach (var c in Current.Game.components) c.GameComponentOnGUI();
            Find.WindowStack.WindowStackOnGUI();
            Event.current = new Event { type = EventType.Repaint };
        }
    }
}
