/*
 * Moves a pawn in a straight line over a few ticks, striking the pawns and buildings it passes and
 * making it immune to damage on the way. StartDash clips the requested target at the first
 * impassable cell, halts pathing and jobs, and queues a DashInfo in the shared static activeDashes
 * list. TickDashes advances each entry from the game tick count, moving the pawn cell by cell and
 * attacking neighbours, then on arrival plays impact effects, places the pawn and drops the entry.
 * Three Harmony patches read the same list: one smooths the drawn position, one suppresses path
 * following, one absorbs damage.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;
using RimWorld;
using HarmonyLib;

namespace Murasama
{
    /// <summary>
    /// State of one dash in progress. startPos is a fractional drawn position, while startCell and
    /// targetCell are grid cells, and hitThings keeps a thing from being struck twice by the same
    /// dash.
    /// </summary>
    public class DashInfo
    {
        public Pawn pawn;
        public IntVec3 startCell;
        public IntVec3 targetCell;
        public Vector3 startPos;
        public int startTick;
        public int durationTicks = 15; // Very fast, 0.25s
        public bool finished;
        public HashSet<Thing> hitThings = new HashSet<Thing>();
    }

    public static class MurasamaDashUtility
    {
        /// <summary>
        /// Shared by TickDashes and all three patches below; an entry stays from StartDash until
        /// its pawn arrives, despawns, dies or becomes null.
        /// </summary>
        public static List<DashInfo> activeDashes = new List<DashInfo>();

        public static bool IsDashing(Pawn pawn)
        {
            return activeDashes.Any(d => d.pawn == pawn);
        }

        public static void StartDash(Pawn pawn, IntVec3 targetCell)
        {
            if (pawn == null || !pawn.Spawned || targetCell == pawn.Position) return;

            // finalTarget ends at the last passable cell before any obstacle on the line; if the
            // first cell checked is impassable it stays on the pawn and the method returns without
            // dashing.
            IntVec3 finalTarget = pawn.Position;
            bool stopAtEnd = false;

            // Find valid cells in line of sight
            foreach (IntVec3 c in GenSight.PointsOnLineOfSight(pawn.Position, targetCell))
            {
                if (c.Impassable(pawn.Map))
                {
                    stopAtEnd = true;
                    break;
                }
                finalTarget = c;
            }

            // With no obstacle on the line and a passable target, the requested cell itself is
            // used.
            if (!stopAtEnd && !targetCell.Impassable(pawn.Map))
            {
                finalTarget = targetCell;
            }

            if (finalTarget == pawn.Position) return;

            var murasamaComp = pawn.equipment?.Primary?.TryGetComp<CompMurasamaAnimator>();
            // Uses the weapon component's duration when present, otherwise 15 ticks.
            int dashDuration = murasamaComp?.customDashDurationTicks ?? 15;

            var dash = new DashInfo
            {
                pawn = pawn,
                startCell = pawn.Position,
                targetCell = finalTarget,
                startPos = pawn.DrawPos,
                startTick = Find.TickManager.TicksGame,
                durationTicks = dashDuration
            };

            // Stop pather
            pawn.pather.StopDead();
            // Movement and jobs are cleared before registering, so nothing else relocates the pawn
            // while TickDashes controls it.
            pawn.jobs.StopAll();

            activeDashes.Add(dash);
        }

        public static void TickDashes()
        {
            if (Find.TickManager.Paused) return; // Dashes only advance while the game is running

            int currentTick = Find.TickManager.TicksGame;
            
            // Iterating backwards lets RemoveAt drop the current entry without skipping the next
            // one.
            for (int i = activeDashes.Count - 1; i >= 0; i--)
            {
                var dash = activeDashes[i];
                if (dash.pawn == null || !dash.pawn.Spawned || dash.pawn.Dead)
                {
                    activeDashes.RemoveAt(i);
                    continue;
                }

                // Progress depends on elapsed game ticks, not on how often this runs: with
                // durationTicks 15, six ticks in gives 0.4, putting the pawn in the cell 40% of
                // the way from startPos to the target centre.
                float progress = Mathf.Clamp01((float)(currentTick - dash.startTick) / dash.durationTicks);
                
                // Calculate current position
                Vector3 currentVec = Vector3.Lerp(dash.startPos, dash.targetCell.ToVector3Shifted(), progress);
                IntVec3 currentCell = currentVec.ToIntVec3();

                // The pawn's cell changes only when the interpolated point crosses into a new cell
                // that lies inside the map.
                if (currentCell != dash.pawn.Position)
                {
                    if (currentCell.InBounds(dash.pawn.Map))
                    {
                        dash.pawn.Position = currentCell;
                    }
                }

                // Hit anything along the way
               if (currentCell.InBounds(dash.pawn.Map))
{
    // Radius 1.5 covers the current cell and its eight neighbours. Each pawn or building is added
    // to hitThings before it is attacked, so it is struck at most once per dash even though the
    // area is rescanned every tick. The cooldown of the last swing is ended before each attack, so
    // every thing passed is struck.
    var thingsAlongPath = GenRadial.RadialDistinctThingsAround(currentCell, dash.pawn.Map, 1.5f, true)
        .Where(x => (x is Pawn || x is Building) && x != dash.pawn && !dash.hitThings.Contains(x))
        .ToList();

    foreach (var thing in thingsAlongPath)
    {
        dash.hitThings.Add(thing);
        dash.pawn.stances.CancelBusyStanceHard();
        dash.pawn.meleeVerbs.TryMeleeAttack(thing, null);
    }
}

                // Complete dash
                if (progress >= 1f)
                {
                   // Check target cell for any solid/pawn things to play impact sound and particles
                    var hitThingsInTarget = dash.targetCell.GetThingList(dash.pawn.Map)
                        .Where(x => (x is Pawn || x is Building) && !dash.hitThings.Contains(x))
                        .ToList();

                    // Impact effects run when the target cell holds a pawn or building, whether the
                    // path scan already struck it or it is struck here.
                    bool struckSomething = dash.targetCell.GetThingList(dash.pawn.Map).Any(x => x != dash.pawn && dash.hitThings.Contains(x));
                    foreach (var thing in hitThingsInTarget)
                    {
                        if (thing == dash.pawn) continue;
                        dash.hitThings.Add(thing);
                        dash.pawn.stances.CancelBusyStanceHard();
                        dash.pawn.meleeVerbs.TryMeleeAttack(thing, null);
                        struckSomething = true;
                    }

                    // If the dash struck a pawn or structure in the target cell,
                    // play hit sound + particles
                    if (struckSomething)
                    {
                        Vector3 impactPos = dash.targetCell.ToVector3Shifted();
                        // The impact point takes the pawn's drawing height so the effects are
                        // layered with it.
                        impactPos.y = dash.pawn.DrawPos.y;

                        // 1. Screen Shake
                        Find.CameraDriver?.shaker?.DoShake(0.5f);

                        // 2. Play hit sound
                        SoundDef.Named("Murasama_HitInorganic").PlayOneShot(new TargetInfo(dash.targetCell, dash.pawn.Map));

                        // 3. Dimension Slash crimson flare particles
                        var drawer = dash.pawn.Map.GetComponent<DimensionSlashDrawer>();
                        if (drawer != null)
                        {
                            // Crimson impact flare flares
                            for (int k = 0; k < 6; k++)
                            {
                                float angleOffset = Rand.Range(-30f, 30f);
                                // Each of the six flares points along the start-to-target
                                // direction turned by up to 30 degrees either way, with a length
                                // from 2 to 5.
                                float spreadDir = (dash.targetCell - dash.startCell).ToVector3().normalized.AngleFlat() + angleOffset;
                                float length = Rand.Range(2.0f, 5.0f);

                                drawer.AddLineSlash(
                                    impactPos,
                                    spreadDir,
                                    length,
                                    0.08f,
                                    new Color(1f, 0.2f, 0f, 0.9f), // Crimson
                                    5,
                                    10,
                                    false // Not a phase-1 effect
                                );
                            }
                        }

                        // 4. Glowing Embers Flecks (orange-red, rising high)
                        var murasamaComp = dash.pawn.equipment?.Primary?.TryGetComp<CompMurasamaAnimator>();
                        // Count, size and speed come from the weapon component, defaulting to 25
                        // particles, size 1 and speed 5.
                        int particleCount = murasamaComp?.customDashImpactParticleCount ?? 25;
                        float particleSize = murasamaComp?.customDashImpactParticleSize ?? 1.0f;
                        float particleVelocity = murasamaComp?.customDashImpactParticleVelocity ?? 5.0f;

                        // Horizontal speed is 0.6 to 1.2 times particleVelocity, so 3 to 6 with the
                        // default, swung up to 30 degrees around the vertical axis. The vertical
                        // part is then replaced with a value from 1.5 to 3.5, and each fleck lives
                        // 0.4 to 0.8 in the air.
                        for (int k = 0; k < particleCount; k++)
                        {
                            // Radiate outwards in a cone along the direction of travel, with massive upward lift!
                            Vector3 velocity = Quaternion.Euler(0f, Rand.Range(-30f, 30f), 0f) * ((dash.targetCell - dash.startCell).ToVector3().normalized * Rand.Range(particleVelocity * 0.6f, particleVelocity * 1.2f));
                            velocity.y = Rand.Range(1.5f, 3.5f); // Massive fountain eject upwards!

                            var fleck = FleckMaker.GetDataStatic(impactPos + Rand.InsideUnitCircleVec3 * 0.3f, dash.pawn.Map, DefDatabase<FleckDef>.GetNamed("MurasamaFireParticle"), particleSize * Rand.Range(0.8f, 1.5f));
                            fleck.velocity = velocity;
                            fleck.airTimeLeft = Rand.Range(0.4f, 0.8f);
                            fleck.instanceColor = new Color(1f, Rand.Range(0.1f, 0.4f), 0f, 0.9f); // Fiery red/orange crimson burst

                            dash.pawn.Map.flecks.CreateFleck(fleck);
                        }
                    }

                    // The pawn is snapped to the exact target cell and its pathing and jobs
                    // cleared again before removal, which also ends its immunity and the draw
                    // override.
                    dash.pawn.Position = dash.targetCell;
                    dash.pawn.Notify_Teleported(true, true);
                    dash.pawn.pather.StopDead();
                    dash.pawn.jobs.StopAll();
                    activeDashes.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Replaces the drawn position of a dashing pawn with the same interpolation TickDashes uses,
    /// so the sprite glides between cells.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.DrawPos), MethodType.Getter)]
    public static class HarmonyPatch_MurasamaDashDrawPos
    {
        [HarmonyPostfix]
        public static void Postfix(Pawn __instance, ref Vector3 __result)
        {
            foreach (var dash in MurasamaDashUtility.activeDashes)
            {
                if (dash.pawn == __instance)
                {
                    // While running, progress is pushed ahead by the share of the dash that one
                    // frame covers at the current speed. A 15-tick dash lasts 0.25 s at speed 1,
                    // so a 1/60 s frame adds about 0.067. This lead is recomputed every frame
                    // rather than accumulated.
                    float progress = Mathf.Clamp01((float)(Find.TickManager.TicksGame - dash.startTick) / dash.durationTicks);
                    if (!Find.TickManager.Paused)
                    {
                        // Smooth visual
                        progress += Find.TickManager.TickRateMultiplier * Time.deltaTime / (dash.durationTicks / 60f);
                        progress = Mathf.Clamp01(progress);
                    }
                    __result = Vector3.Lerp(dash.startPos, dash.targetCell.ToVector3Shifted(), progress);
                    break;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Pawn_PathFollower), "PatherTick")]
    public static class HarmonyPatch_MurasamaDashPatherTick
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn_PathFollower __instance)
        {
            // The pawn is read from PatherTick's instance field named pawn through Traverse; a
            // null result lets the original run.
            var pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (pawn != null && MurasamaDashUtility.IsDashing(pawn))
            {
                return false; // Skip pather tick while dashing so movement doesn't interrupt custom lerp logic
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.PreApplyDamage))]
    public static class HarmonyPatch_MurasamaDashInvulnerability
    {
        [HarmonyPrefix]
        public static bool Prefix(Pawn __instance, ref DamageInfo dinfo, out bool absorbed)
        {
            absorbed = false;
            // Every hit, whatever its source, is absorbed while the pawn has an entry in
            // activeDashes.
            if (MurasamaDashUtility.IsDashing(__instance))
            {
                // Invulnerable during dash
                absorbed = true;
                return false;
            }
            return true;
        }
    }
}
