/*
 * Gives a pawn whose primary weapon carries CompMurasamaAnimator a timed parry, driven by a
 * Harmony prefix on Pawn.PreApplyDamage. StartCounter arms the component and plays a cue. From
 * then on, each incoming hit goes through ShouldNegateDamage, which counts ticks since
 * counterStartTick. Hits in the first 18 ticks are dropped, the first hit up to tick 60 launches
 * ExecuteCounter and is also dropped, and later hits pass through; the counter moves the pawn
 * beside the attacker for up to three melee attacks.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Murasama
{
    public static class MurasamaCounterUtility
    {
        public static void StartCounter(Pawn pawn)
        {
            // Only a pawn wielding a weapon with this component can counter; without one the call
            // does nothing.
            var murasamaComp = pawn.equipment?.Primary?.TryGetComp<CompMurasamaAnimator>();
            if (murasamaComp != null)
            {
                murasamaComp.TriggerCounter();
                // Let's play a warning sound.
                SoundDef.Named("Murasama_Sheathe")?.PlayOneShot(new TargetInfo(pawn.Position, pawn.Map));
            }
        }

        /// <summary>
        /// Besides answering yes or no, this fires the counter, so it belongs on the damage path
        /// once per hit. With counterStartTick 1000, a hit at tick 1010 is ignored and one at 1040
        /// counters. A second hit at 1045 finds hasCountered set and lands, as does any hit after
        /// tick 1060.
        /// </summary>
        public static bool ShouldNegateDamage(Pawn pawn, DamageInfo dinfo)
        {
            var murasamaComp = pawn.equipment?.Primary?.TryGetComp<CompMurasamaAnimator>();
            if (murasamaComp == null || !murasamaComp.IsCountering) return false;

            int ticksElapsed = Find.TickManager.TicksGame - murasamaComp.counterStartTick;

            // Early in the sheathe, damage is simply ignored
            if (ticksElapsed <= 18)
            {
                return true;
            }

            // Damage received during the counter window triggers a single counter attack
            if (ticksElapsed <= 60 && !murasamaComp.hasCountered)
            {
                ExecuteCounter(pawn, dinfo.Instigator);
                return true; // Absorb the original damage since we counterattacked
            }

            return false;
        }

        private static void ExecuteCounter(Pawn pawn, Thing instigator)
        {
            var murasamaComp = pawn.equipment?.Primary?.TryGetComp<CompMurasamaAnimator>();
            if (murasamaComp != null)
            {
                // The counter is spent here, before the instigator is checked, so a hit with no
                // attacker or from another map still uses up the single counter.
                murasamaComp.hasCountered = true;
            }

            if (instigator != null && instigator.Map == pawn.Map)
            {
                // Teleport next to the enemy
                IntVec3 enemyPos = instigator.Position;
                // If no adjacent cell is in bounds and walkable, the attacker's own cell is kept
                // as the destination.
                IntVec3 behindPos = enemyPos;
                // Try to find a walkable cell near the enemy
                foreach (var offset in GenAdj.AdjacentCells.InRandomOrder())
                {
                    IntVec3 testPos = enemyPos + offset;
                    if (testPos.InBounds(pawn.Map) && testPos.Walkable(pawn.Map))
                    {
                        behindPos = testPos;
                        break;
                    }
                }

                // When the chosen cell is the pawn's own, there is no teleport, flash or attack,
                // though the caller still absorbs the hit.
                if (behindPos != pawn.Position)
                {
                    // Visual flash at origin
                    FleckMaker.Static(pawn.Position, pawn.Map, FleckDefOf.ExplosionFlash, 2f);

                    pawn.Position = behindPos;
                    pawn.Notify_Teleported(true, true);

                    // Visual flash at destination
                    FleckMaker.Static(pawn.Position, pawn.Map, FleckDefOf.ExplosionFlash, 2f);

                    // Face the enemy
                    pawn.Rotation = Rot4.FromAngleFlat((instigator.Position - pawn.Position).AngleFlat);

                    // Screen shake & Sound
                    Find.CameraDriver?.shaker?.DoShake(0.5f);
                    SoundDef.Named("Murasama_CounterAttack")?.PlayOneShot(new TargetInfo(pawn.Position, pawn.Map));

                    Messages.Message("Murasama_CounterMessage".Translate(), pawn, MessageTypeDefOf.PositiveEvent, false);

                    // Trigger massive melee attack
                    for (int i = 0; i < 3; i++)
                    {
                        // Stops once the target is destroyed, so at most three attacks are tried.
                        // Each first ends the cooldown the swing before left.
                        if (instigator == null || instigator.Destroyed) break;
                        pawn.stances.CancelBusyStanceHard();
                        pawn.meleeVerbs.TryMeleeAttack(instigator, null, false);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.PreApplyDamage))]
    public static class HarmonyPatch_MurasamaCounterNegation
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn __instance, ref DamageInfo dinfo, out bool absorbed)
        {
            // The out parameter must be set on every path; returning false skips the original
            // PreApplyDamage, and with absorbed true the damage is dropped.
            absorbed = false;
            if (MurasamaCounterUtility.ShouldNegateDamage(__instance, dinfo))
            {
                absorbed = true;
                return false; // Skip original PreApplyDamage, effectively ignoring damage
            }
            return true;
        }
    }
}
