// Stand-in for the game (Verse, RimWorld, Verse.AI): things and pawns on a map, equipment, hediffs,
// damage and hit points, melee verbs, stats and abilities, with the patch targets the mod names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public float AngleFlat => new Vector3(x, 0f, z).AngleFlat();
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public float DistanceTo(IntVec3 o) => (float)Math.Sqrt((x - o.x) * (x - o.x) + (z - o.z) * (z - o.z));
        public bool InBounds(Map map) => map != null && x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object o) => o is IntVec3 v && v == this;
        public override int GetHashCode() => x * 7919 + z;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class GridsUtility
    {
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c);
        public static bool Impassable(this IntVec3 c, Map map) => !c.InBounds(map) || c.GetThingList(map).Any(t => t.def.passability == Traversability.Impassable);
        public static bool Walkable(this IntVec3 c, Map map) => c.InBounds(map) && !c.Impassable(map);
    }

    public static class Vector3Utility
    {
        /// <summary>Compass angle on the map: 0 points to +z (north), 90 to +x (east).</summary>
        public static float AngleFlat(this Vector3 v)
        {
            if (v.x == 0f && v.z == 0f) return 0f;
            float a = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
            return a < 0f ? a + 360f : a;
        }
        public static float MagnitudeHorizontal(this Vector3 v) => (float)Math.Sqrt(v.x * v.x + v.z * v.z);
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)Math.Floor(v.x), 0, (int)Math.Floor(v.z));
        public static bool ShouldSpawnMotesAt(this Vector3 v, Map map) => v.ToIntVec3().InBounds(map);
    }

    public struct Rot4
    {
        byte rotInt;
        public Rot4(int rot) { rotInt = (byte)(((rot % 4) + 4) % 4); }
        public int AsInt => rotInt;
        public float AsAngle => rotInt * 90f;
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public static Rot4 FromAngleFlat(float angle) => new Rot4((int)Math.Round(Mathf.Repeat(angle, 360f) / 90f) % 4);
        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public override bool Equals(object o) => o is Rot4 r && r == this;
        public override int GetHashCode() => rotInt;
        public override string ToString() => new[] { "North", "East", "South", "West" }[rotInt];
    }

    public enum Traversability { Standable, PassThroughOnly, Impassable }

    public class GraphicData
    {
        public string texPath;
        public Vector2 drawSize = new Vector2(1f, 1f);
    }

    public class Graphic
    {
        public Vector2 drawSize;
    }

    public class RaceProperties
    {
        public bool isMechanoid;
        public bool IsMechanoid => isMechanoid;
        public bool IsFlesh => !isMechanoid;
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class ToolCapacityDef : Def { }

    public class Tool
    {
        public string label;
        public List<ToolCapacityDef> capacities = new List<ToolCapacityDef>();
        public float power;
        public float cooldownTime;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public bool useHitPoints = true;
        public float equippedAngleOffset;
        public Traversability passability;
        public GraphicData graphicData;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<Tool> tools;
        public List<StatModifier> statBases = new List<StatModifier>();
        public RaceProperties race;
        public int MaxHitPoints => (int)(statBases.FirstOrDefault(s => s.stat?.defName == "MaxHitPoints")?.value ?? 100f);
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class DamageDef : Def { }

    public class FleckDef : Def { }

    public class SoundDef : Def
    {
        public static SoundDef Named(string defName) => DefDatabase<SoundDef>.GetNamed(defName);
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public static HediffDef Named(string defName) => DefDatabase<HediffDef>.GetNamed(defName);
    }

    public class MessageTypeDef : Def { }

    public interface IThingHolder { }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            thing.Position = loc;
            thing.SpawnSetup(map, respawningAfterLoad);
            return thing;
        }
    }

    public class Thing
    {
        static int nextId;
        public ThingDef def;
        public int thingIDNumber = nextId++;
        public int HitPoints;
        public Faction factionInt;
        IntVec3 positionInt;
        Map mapInt;
        internal IThingHolder holdingOwner;
        public bool Destroyed { get; private set; }
        public Rot4 Rotation = Rot4.South;

        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public Faction Faction => factionInt;
        public virtual string LabelShort => def.label ?? def.defName;
        public Graphic Graphic => new Graphic { drawSize = def.graphicData?.drawSize ?? new Vector2(1f, 1f) };
        public IThingHolder ParentHolder => Spawned ? mapInt : holdingOwner;
        public virtual Vector3 DrawPos => positionInt.ToVector3Shifted();

        public IntVec3 Position
        {
            get => positionInt;
            set
            {
                if (Spawned) mapInt.thingGrid.Move(this, positionInt, value);
                positionInt = value;
            }
        }

        public virtual void PostMake() => HitPoints = def.MaxHitPoints;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.thingGrid.Register(this);
        }

        public virtual void DeSpawn()
        {
            mapInt.thingGrid.Deregister(this);
            mapInt = null;
        }

        public virtual void Destroy()
        {
            if (Destroyed) return;
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        public virtual void SetFactionDirect(Faction f) => factionInt = f;

        /// <summary>The game's damage path: PreApplyDamage may absorb the hit, then hit points drop.</summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            if (Destroyed) return;
            PreApplyDamage(ref dinfo, out bool absorbed);
            if (absorbed) return;
            ApplyDamage(dinfo);
        }

        public virtual void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed) => absorbed = false;

        protected virtual void ApplyDamage(DamageInfo dinfo)
        {
            if (!def.useHitPoints) return;
            // No armor, DamageWorker or damage-def logic applies here. Hit points drop by the
            // amount rounded half up, so 7.5 takes 8. The game routes damage through the damage
            // def's worker instead.
            HitPoints -= Mathf.FloorToInt(dinfo.Amount + 0.5f);
            if (HitPoints <= 0) Destroy();
        }

        public virtual void Tick() { }
        public virtual void DrawAt(Vector3 drawLoc) { }
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id", 0);
            Scribe_Values.Look(ref HitPoints, "health", 0);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            string faction = factionInt?.name;
            Scribe_Values.Look(ref faction, "faction", null);
            if (Scribe.mode == LoadSaveMode.LoadingVars) factionInt = Find.FactionManager.Named(faction);
        }

        public override string ToString() => $"{LabelShort}#{thingIDNumber}";
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public override void PostMake()
        {
            base.PostMake();
            foreach (var props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (var c in comps) c.PostSpawnSetup(respawningAfterLoad);
        }

        public override void DrawAt(Vector3 drawLoc)
        {
            // Only the comps draw here. The thing's own graphic is never drawn, unlike in the
            // game.
            foreach (var c in comps) c.PostDraw();
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var c in comps)
                foreach (var g in c.CompGetGizmosExtra()) yield return g;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (var c in comps) c.PostExposeData();
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public IThingHolder ParentHolder => parent.ParentHolder;
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void PostExposeData() { }
        public virtual void PostDraw() { }
        public virtual void PostMapInit() { }
        public virtual void Notify_Equipped(Pawn pawn) { }
        public virtual void Notify_Unequipped(Pawn pawn) { }
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
    }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown }
        DamageDef defInt;
        float amountInt;
        public float armorPenetration;
        public float angle;
        Thing instigatorInt;
        public ThingDef weapon;

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null,
            BodyPartRecord hitPart = null, ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown)
        {
            defInt = def; amountInt = amount; this.armorPenetration = armorPenetration; this.angle = angle;
            instigatorInt = instigator; this.weapon = weapon;
        }

        public DamageDef Def => defInt;
        public float Amount => amountInt;
        public Thing Instigator => instigatorInt;
        public void SetAmount(float amount) => amountInt = amount;
    }

    public class BodyPartRecord { }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public float Severity;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            var h = (Hediff)Activator.CreateInstance(def.hediffClass);
            h.def = def;
            h.pawn = pawn;
            return h;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        private Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public bool Dead;
        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// The hediff is only appended to the list. Nothing is run on it after adding, unlike the
        /// game's tracker, which calls PostAdd.
        /// </summary>
        public void AddHediff(Hediff h) => hediffSet.hediffs.Add(h);
        public void RemoveHediff(Hediff h) => hediffSet.hediffs.Remove(h);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed) => absorbed = false;
    }

    public class Pawn_EquipmentTracker : IThingHolder
    {
        public Pawn pawn;
        ThingWithComps primaryInt;
        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }
        public ThingWithComps Primary => primaryInt;

        public void AddEquipment(ThingWithComps eq)
        {
            if (eq.Spawned) eq.DeSpawn();
            // An existing primary is replaced silently, without an error or a drop. The game logs
            // an error when a primary is already held.
            primaryInt = eq;
            eq.holdingOwner = this;
            foreach (var c in eq.comps) c.Notify_Equipped(pawn);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDropEquipment(ThingWithComps eq, out ThingWithComps resultingEq, IntVec3 pos, bool forbid = true)
        {
            resultingEq = null;
            if (eq == null || eq != primaryInt) return false;
            primaryInt = null;
            eq.holdingOwner = null;
            foreach (var c in eq.comps) c.Notify_Unequipped(pawn);
            // The forbid argument is ignored, and the weapon spawns exactly at pos. The game drops
            // it near pos and can mark it forbidden.
            if (pawn.Spawned) GenSpawn.Spawn(eq, pos, pawn.Map);
            resultingEq = eq;
            return true;
        }
    }

    public class Pawn_DraftController
    {
        public bool Drafted;
    }

    public class PawnTweener
    {
        public int resets;
        public void ResetTweenedPosToRoot() => resets++;
    }

    public class Pawn_DrawTracker
    {
        public PawnTweener tweener = new PawnTweener();
    }

    public class Verb
    {
        public Thing caster;
        public Tool tool;
        public ThingWithComps equipmentSource;
        protected LocalTargetInfo currentTarget;
        public Thing EquipmentSource => equipmentSource;
        public Pawn CasterPawn => caster as Pawn;
        public LocalTargetInfo CurrentTarget => currentTarget;

        internal bool TryStartCastOn(LocalTargetInfo target)
        {
            currentTarget = target;
            return TryCastShot();
        }

        protected virtual bool TryCastShot() => false;
    }

    public class Verb_MeleeAttack : Verb
    {
        /// <summary>Pawns dodge some swings; things never do. Rand decides.</summary>
        public const float PawnHitChance = 0.85f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool TryCastShot()
        {
            Thing target = currentTarget.Thing;
            if (target == null || target.Destroyed) return false;
            if (target is Pawn && Rand.Value >= PawnHitChance) return false;
            DamageDef damage = DefDatabase<DamageDef>.GetNamedSilentFail(tool.capacities.FirstOrDefault()?.defName ?? "Blunt") ?? DamageDefOf.Blunt;
            // The tool's power is dealt unchanged, with zero armor penetration. The game scales
            // melee damage by the weapon's stats and quality.
            target.TakeDamage(new DamageInfo(damage, tool.power, 0f, (target.DrawPos - caster.DrawPos).AngleFlat(), caster, null, equipmentSource?.def));
            return true;
        }
    }

    public class Pawn_MeleeVerbs
    {
        Pawn pawn;
        public int lastAttackTick = -9999;
        public Thing lastAttackTarget;
        public Pawn_MeleeVerbs(Pawn pawn) { this.pawn = pawn; }
        public Pawn Pawn => pawn;

        /// <summary>Uses the primary weapon's melee verb, else the pawn's own; the target must be adjacent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryMeleeAttack(Thing target, Verb verbToUse = null, bool surpriseAttack = false)
        {
            if (target == null || !target.Spawned || !pawn.Spawned || target.Map != pawn.Map) return false;
            if (target.Position.DistanceTo(pawn.Position) > 1.5f) return false;
            if (pawn.stances.FullBodyBusy) return false;
            Verb verb = verbToUse ?? pawn.equipment.Primary?.GetComp<CompEquippable>()?.PrimaryVerb ?? pawn.NativeVerb();
            if (verb == null) return false;
            lastAttackTick = Find.TickManager.TicksGame;
            lastAttackTarget = target;
            verb.TryStartCastOn(target);
            // Hit or miss, the swing is followed by the tool's cooldown, shortened or lengthened by the weapon's stat.
            float multiplier = verb.equipmentSource?.GetStatValue(StatDefOf.MeleeWeapon_CooldownMultiplier) ?? 1f;
            pawn.stances.busyUntilTick = Find.TickManager.TicksGame + (int)(verb.tool.cooldownTime * multiplier * 60f + 0.5f);
            return true;
        }
    }

    /// <summary>Only the cooldown after a melee swing keeps the whole body busy here.</summary>
    public class Pawn_StanceTracker
    {
        internal int busyUntilTick;
        public bool FullBodyBusy => Find.TickManager.TicksGame < busyUntilTick;
        public void CancelBusyStanceHard() => busyUntilTick = 0;
    }

    public class Pawn : ThingWithComps, IThingHolder
    {
        public PawnKindDef kindDef;
        public string name;
        public Pawn_HealthTracker health;
        public Pawn_EquipmentTracker equipment;
        public Pawn_MeleeVerbs meleeVerbs;
        public Pawn_StanceTracker stances = new Pawn_StanceTracker();
        public Pawn_PathFollower pather;
        public Pawn_JobTracker jobs;
        public Pawn_AbilityTracker abilities;
        public Pawn_DraftController drafter = new Pawn_DraftController();
        public Pawn_DrawTracker Drawer = new Pawn_DrawTracker();
        Verb nativeVerb;

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            equipment = new Pawn_EquipmentTracker(this);
            meleeVerbs = new Pawn_MeleeVerbs(this);
            pather = new Pawn_PathFollower(this);
            jobs = new Pawn_JobTracker();
            abilities = new Pawn_AbilityTracker(this);
        }

        public override string LabelShort => name ?? base.LabelShort;
        public RaceProperties RaceProps => def.race;
        public bool Dead => health.Dead;
        public bool Drafted => drafter.Drafted;
        public bool IsColonist => Faction != null && Faction.IsPlayer;

        internal Verb NativeVerb() => nativeVerb ??= def.tools == null ? null
            : new Verb_MeleeAttack { caster = this, tool = def.tools[0] };

        public override Vector3 DrawPos
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Position.ToVector3Shifted() + new Vector3(0f, AltitudeLayer.Pawn.AltitudeFor(), 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed)
        {
            health.PreApplyDamage(ref dinfo, out absorbed);
        }

        protected override void ApplyDamage(DamageInfo dinfo)
        {
            // Pawns here lose plain hit points and die at zero. The game instead injures body
            // parts and kills a pawn by part loss or blood loss.
            HitPoints -= Mathf.FloorToInt(dinfo.Amount + 0.5f);
            if (HitPoints <= 0)
            {
                health.Dead = true;
                Destroy();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var a in abilities.abilities) yield return a.GetGizmo();
            yield return new Command_Action
            {
                defaultLabel = Drafted ? "Undraft" : "Draft",
                action = () => drafter.Drafted = !drafter.Drafted
            };
        }

        /// <summary>
        /// Only path following runs each tick here. Needs, health, jobs and stances are not ticked,
        /// unlike in the game.
        /// </summary>
        public override void Tick() => pather.PatherTick();

        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true)
        {
            if (endCurrentJob) jobs.StopAll();
            if (resetTweenedPos) Drawer.tweener.ResetTweenedPosToRoot();
            pather.StopDead();
        }

        /// <summary>Pawns are drawn through the game's render path, which draws the weapon and extras.</summary>
        public override void DrawAt(Vector3 drawLoc)
        {
            // Only the equipment is drawn. Body, head and apparel are not drawn, unlike the game's
            // pawn renderer.
            PawnRenderUtility.DrawEquipmentAndApparelExtras(this, drawLoc, Rotation, PawnRenderFlags.None);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref name, "name", null);
            Scribe_Values.Look(ref drafter.Drafted, "drafted", false);
            var hediffNames = health.hediffSet.hediffs.Select(h => h.def.defName).ToList();
            string joined = string.Join(",", hediffNames);
            Scribe_Values.Look(ref joined, "hediffs", "");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                foreach (string n in joined.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    health.AddHediff(HediffMaker.MakeHediff(HediffDef.Named(n), this));
        }
    }

    [Flags]
    public enum PawnRenderFlags { None = 0 }

    public enum AltitudeLayer { Item, Pawn, MetaOverlays }

    public static class AltitudeLayerUtility
    {
        public static float AltitudeFor(this AltitudeLayer layer) => layer switch
        {
            AltitudeLayer.Item => 0.3f,
            AltitudeLayer.Pawn => 0.45f,
            _ => 0.7f
        };
    }

    /// <summary>The game's pawn drawing: weapon aimed when drafted or attacking, carried otherwise.</summary>
    public static class PawnRenderUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawEquipmentAndApparelExtras(Pawn pawn, Vector3 drawPos, Rot4 facing, PawnRenderFlags flags)
        {
            ThingWithComps eq = pawn.equipment?.Primary;
            if (eq == null) return;
            Thing target = pawn.meleeVerbs.lastAttackTarget;
            bool aiming = target != null && Find.TickManager.TicksGame - pawn.meleeVerbs.lastAttackTick < 30;
            // The game aims only while a busy stance has a target, and it draws a drafted pawn's
            // weapon as carried. Here any drafted pawn aims, and each swing keeps the weapon aimed
            // for 30 ticks.
            if (pawn.Drafted || aiming)
            {
                float aimAngle = aiming ? (target.DrawPos - drawPos).AngleFlat() : facing.AsAngle == 0f ? 143f : facing.AsAngle;
                Vector3 loc = drawPos + new Vector3(0f, 0.03f, 0f);
                DrawEquipmentAiming(eq, loc, aimAngle);
            }
            else
            {
                DrawCarriedWeapon(eq, drawPos, facing, 1f);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawEquipmentAiming(Thing eq, Vector3 drawLoc, float aimAngle)
        {
            var mat = new Material(ShaderDatabase.Cutout) { name = eq.def.graphicData?.texPath };
            // ThingDef.equippedAngleOffset and the mirrored mesh are never applied. The game adds
            // the offset, and it flips the mesh for leftward aim angles.
            Graphics.DrawMesh(MeshMakerPlanes.NewPlaneMesh(1f), Matrix4x4.TRS(drawLoc, Quaternion.AngleAxis(aimAngle - 90f, Vector3.up), new Vector3(1f, 0f, 1f)), mat, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawCarriedWeapon(ThingWithComps weapon, Vector3 drawPos, Rot4 facing, float equipmentDrawDistanceFactor)
        {
            // Facing is ignored here, so every facing gets the same z offset and a 143 degree
            // angle. The game varies the offset and angle by facing, for example using 217 degrees
            // when facing west.
            DrawEquipmentAiming(weapon, drawPos + new Vector3(0f, 0f, -0.22f * equipmentDrawDistanceFactor), 143f);
        }
    }

    public static class MeshMakerPlanes
    {
        public static Mesh NewPlaneMesh(float size) => new Mesh { name = "plane" + size };
    }

    public static class ShaderDatabase
    {
        public static readonly Shader Cutout = new Shader { name = "Cutout" };
        public static readonly Shader MoteGlow = new Shader { name = "MoteGlow" };
    }
}

namespace Verse.AI
{
    public class Pawn_PathFollower
    {
        private Pawn pawn;
        public IntVec3 destination = IntVec3.Invalid;
        int ticksToNextCell;
        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }
        public bool Moving => destination.IsValid;

        public void StartPath(IntVec3 dest) { destination = dest; ticksToNextCell = CellTicks(); }
        public void StopDead() => destination = IntVec3.Invalid;

        int CellTicks() => Mathf.Max(1, (int)(60f / Mathf.Max(0.1f, pawn.GetStatValue(StatDefOf.MoveSpeed))));

        /// <summary>Steps one cell toward the destination each time the move-speed interval elapses.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PatherTick()
        {
            if (!Moving || !pawn.Spawned || --ticksToNextCell > 0) return;
            IntVec3 d = destination - pawn.Position;
            // There is no pathfinding: the pawn moves one cell straight or diagonally toward the
            // destination and stops at the first unwalkable cell. The game routes around
            // obstacles.
            var next = pawn.Position + new IntVec3(Math.Sign(d.x), 0, Math.Sign(d.z));
            if (next.Walkable(pawn.Map)) pawn.Position = next; else StopDead();
            if (pawn.Position == destination) StopDead();
            ticksToNextCell = CellTicks();
        }
    }

    public class Pawn_JobTracker
    {
        public int stopAllCount;
        public void StopAll() => stopAllCount++;
    }
}
