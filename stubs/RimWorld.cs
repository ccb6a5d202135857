// Stand-in for the game (RimWorld): factions, abilities granted by equipment, stats, targeting and
// the DefOf classes that the defs in stubs/Core and the mod's Defs fill.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace Verse
{
    public struct AcceptanceReport
    {
        readonly string reasonInt;
        readonly bool acceptedInt;
        public AcceptanceReport(string reason) : this(reason, false) { }
        AcceptanceReport(string reason, bool accepted) { reasonInt = reason; acceptedInt = accepted; }
        public bool Accepted => acceptedInt;
        public string Reason => reasonInt;
        public static AcceptanceReport WasAccepted => new AcceptanceReport(null, true);
        public static implicit operator AcceptanceReport(bool value) => value ? WasAccepted : new AcceptanceReport("");
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport(reason);
    }

    public static class GenHostility
    {
        public static bool HostileTo(this Thing a, Thing b) =>
            a.Faction != null && b.Faction != null && a.Faction.HostileTo(b.Faction);
    }
}

namespace RimWorld
{
    public class Faction
    {
        public string name;
        public bool isPlayer;
        public bool IsPlayer => isPlayer;
        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        /// <summary>
        /// In this stub, two factions are hostile only when they differ and one of them is the
        /// player's. The game instead reads the goodwill relation between the two factions.
        /// </summary>
        public bool HostileTo(Faction other) => other != null && other != this && (isPlayer || other.isPlayer);
    }

    public class FactionManager
    {
        public readonly List<Faction> allFactions = new List<Faction>
        {
            new Faction { name = "PlayerColony", isPlayer = true },
            new Faction { name = "Pirates" }
        };
        public Faction OfPlayer => allFactions[0];
        public Faction Named(string name) => allFactions.FirstOrDefault(f => f.name == name);
    }

    public class Building : ThingWithComps { }

    public class AbilityCompProperties
    {
        public Type compClass;
    }

    public class CompProperties_AbilityEffect : AbilityCompProperties { }

    public class AbilityDef : Def
    {
        public string iconPath;
        public List<AbilityCompProperties> comps = new List<AbilityCompProperties>();
    }

    public class AbilityComp
    {
        public Ability parent;
        public AbilityCompProperties props;
    }

    public class CompAbilityEffect : AbilityComp
    {
        public virtual void Apply(LocalTargetInfo target, LocalTargetInfo dest) { }
        public virtual bool Valid(LocalTargetInfo target, bool throwMessages = false) => true;
        public virtual string ExtraTooltipPart() => null;
    }

    public class Ability
    {
        public Pawn pawn;
        public AbilityDef def;
        public List<AbilityComp> comps = new List<AbilityComp>();

        public Ability(Pawn pawn, AbilityDef def)
        {
            this.pawn = pawn;
            this.def = def;
            foreach (var p in def.comps)
            {
                var comp = (AbilityComp)Activator.CreateInstance(p.compClass);
                comp.parent = this;
                comp.props = p;
                comps.Add(comp);
            }
        }

        public IEnumerable<CompAbilityEffect> EffectComps => comps.OfType<CompAbilityEffect>();

        public AcceptanceReport CanCast
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => pawn.Dead ? new AcceptanceReport("Dead") : true;
        }

        /// <summary>Casts on the pawn itself when every effect comp finds the target valid.</summary>
        public bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            if (!EffectComps.All(c => c.Valid(target, true))) return false;
            foreach (var c in EffectComps) c.Apply(target, dest);
            return true;
        }

        public Command_Ability GetGizmo()
        {
            var cmd = new Command_Ability(this);
            var report = CanCast;
            if (!report.Accepted) cmd.Disable(report.Reason);
            return cmd;
        }
    }

    public class Command_Ability : Command
    {
        public readonly Ability ability;
        public Command_Ability(Ability ability)
        {
            this.ability = ability;
            defaultLabel = ability.def.label;
            defaultDesc = ability.def.description;
            icon = ContentFinder<Texture2D>.Get(ability.def.iconPath ?? "", false);
        }

        public override string Desc => string.Join("\n\n", new[] { defaultDesc }
            .Concat(ability.EffectComps.Select(c => c.ExtraTooltipPart())).Where(s => !string.IsNullOrEmpty(s)));

        /// <summary>
        /// This stub casts at once with the caster as both target and destination. The game instead
        /// starts targeting for an ability that needs a target, or queues a casting job.
        /// </summary>
        public override void ProcessInput(Event ev) => ability.Activate(ability.pawn, ability.pawn);
    }

    public class Pawn_AbilityTracker
    {
        readonly Pawn pawn;
        public List<Ability> abilities = new List<Ability>();
        public Pawn_AbilityTracker(Pawn pawn) { this.pawn = pawn; }
        public void GainAbility(AbilityDef def) { if (GetAbility(def) == null) abilities.Add(new Ability(pawn, def)); }
        public void RemoveAbility(AbilityDef def) => abilities.RemoveAll(a => a.def == def);
        public Ability GetAbility(AbilityDef def) => abilities.FirstOrDefault(a => a.def == def);
    }

    /// <summary>Weapon comp holding the melee verbs built from the def's tools.</summary>
    public class CompEquippable : ThingComp
    {
        List<Verb> verbs;
        public List<Verb> AllVerbs => verbs ??= (parent.def.tools ?? new List<Tool>())
            .Select(t => (Verb)new Verb_MeleeAttack { tool = t, equipmentSource = parent }).ToList();
        public Verb PrimaryVerb => AllVerbs.FirstOrDefault();
        public override void Notify_Equipped(Pawn pawn) { foreach (var v in AllVerbs) v.caster = pawn; }
    }

    public class CompProperties_EquippableAbility : CompProperties
    {
        public AbilityDef abilityDef;
        public CompProperties_EquippableAbility() { compClass = typeof(CompEquippableAbility); }
    }

    /// <summary>Grants the ability while the thing is equipped.</summary>
    public class CompEquippableAbility : ThingComp
    {
        AbilityDef AbilityDef => ((CompProperties_EquippableAbility)props).abilityDef;
        public override void Notify_Equipped(Pawn pawn) => pawn.abilities.GainAbility(AbilityDef);
        public override void Notify_Unequipped(Pawn pawn) => pawn.abilities.RemoveAbility(AbilityDef);
    }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
        public Type workerClass = typeof(StatWorker);
        StatWorker workerInt;
        public StatWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (StatWorker)Activator.CreateInstance(workerClass);
                    workerInt.InitSetStat(this);
                }
                return workerInt;
            }
        }
    }

    public struct StatRequest
    {
        public Thing Thing { get; private set; }
        public static StatRequest For(Thing thing) => new StatRequest { Thing = thing };
    }

    public class StatWorker
    {
        protected StatDef stat;
        public void InitSetStat(StatDef newStat) => stat = newStat;

        /// <summary>
        /// This stub returns the base value unfinalized, whereas the game's GetValue also applies
        /// stat parts, postprocess curves and the stat's minimum and maximum.
        /// </summary>
        public float GetValue(StatRequest req) => GetValueUnfinalized(req);

        /// <summary>The thing's def base value for the stat, or the stat's default.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float GetValueUnfinalized(StatRequest req, bool applyPostProcess = true)
        {
            var mod = req.Thing?.def.statBases.FirstOrDefault(s => s.stat == stat);
            return mod?.value ?? stat.defaultBaseValue;
        }
    }

    public static class StatExtension
    {
        public static float GetStatValue(this Thing thing, StatDef stat) => stat.Worker.GetValue(StatRequest.For(thing));
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef MoveSpeed;
        public static StatDef MeleeWeapon_CooldownMultiplier;
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Cut;
        public static DamageDef Burn;
        public static DamageDef Blunt;
    }

    [DefOf]
    public static class FleckDefOf
    {
        public static FleckDef ExplosionFlash;
        public static FleckDef DustPuff;
        public static FleckDef MicroSparks;
        public static FleckDef Smoke;
        public static FleckDef FireGlow;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef PositiveEvent;
        public static MessageTypeDef NeutralEvent;
        public static MessageTypeDef RejectInput;
    }

    public static class EquipmentUtility
    {
        public static Verb GetRecoilVerb(List<Verb> allWeaponVerbs) => allWeaponVerbs.FirstOrDefault();

        /// <summary>Melee verbs have no recoil.</summary>
        public static void Recoil(ThingDef weaponDef, Verb shootVerb, out Vector3 drawOffset, out float angleOffset, float aimAngle)
        {
            drawOffset = Vector3.zero;
            angleOffset = 0f;
        }
    }

    public static class FireUtility
    {
        /// <summary>
        /// This stub only records the fire and always returns true. The game spawns a fire and
        /// returns false where none can start.
        /// </summary>
        public static bool TryStartFireIn(IntVec3 c, Map map, float fireSize)
        {
            StandIn.Effects.Add($"fire at {c} size {fireSize:0.00}");
            return true;
        }
    }

    public class TargetingParameters
    {
        public bool canTargetLocations;
        public bool canTargetPawns;
        public bool canTargetBuildings;
        public Predicate<TargetInfo> validator;
    }

    /// <summary>Holds one targeting request until the player picks a target or cancels.</summary>
    public class Targeter
    {
        TargetingParameters parms;
        Action<LocalTargetInfo> action;
        Action actionWhenFinished;
        public bool IsTargeting => action != null;

        public void BeginTargeting(TargetingParameters targetParams, Action<LocalTargetInfo> action, Pawn caster = null,
            Action actionWhenFinished = null, Texture2D mouseAttachment = null)
        {
            parms = targetParams;
            this.action = action;
            this.actionWhenFinished = actionWhenFinished;
        }

        /// <summary>A click on the map: an invalid target is refused and targeting goes on.</summary>
        public bool ClickTarget(LocalTargetInfo target)
        {
            if (!IsTargeting) return false;
            if (parms.validator != null && !parms.validator(new TargetInfo(target.Cell, Find.CurrentMap)))
            {
                Messages.Message("Invalid target.", MessageTypeDefOf.RejectInput, false);
                return false;
            }
            var a = action;
            action = null;
            a(target);
            return true;
        }

        public void StopTargeting()
        {
            if (!IsTargeting) return;
            action = null;
            actionWhenFinished?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TargeterUpdate()
        {
            // This stub records the word "targeting" where the game draws the targeting cursor and
            // highlights.
            if (IsTargeting) StandIn.Effects.Add("targeting");
        }
    }
}
