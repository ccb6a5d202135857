/*
 * Keeps the animation clock and tunable drawing values for the sword, and turns hits into visual
 * effects. Trigger methods stamp the current game tick into start fields. The read-only properties
 * compare that tick with the current one to report whether a slash, counter or flinch is running
 * and which frame to draw, so a caller triggers once and then polls. The custom fields are copied
 * once from the def's properties, handed to an editor window opened from a god-mode gizmo, and
 * saved with the game, so after that first copy the saved values win over the def. Textures load
 * lazily on first access and are dropped when the thing respawns after a load.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Murasama
{
    public class CompMurasamaAnimator : ThingComp
    {
        /// <summary>
        /// Game tick when the last slash began. A value of -1 means no slash has been triggered,
        /// and the slash properties check for it first.
        /// </summary>
        private int slashStartTick = -1;
        /// <summary>
        /// Tick of the last counter. IsCountering treats the 60 ticks after it as the counter
        /// window, and -1 means no counter.
        /// </summary>
        public int counterStartTick = -1;
        /// <summary>
        /// Reset to false by TriggerCounter. Nothing in this class sets it to true, and it is saved
        /// with the game.
        /// </summary>
        public bool hasCountered = false;

        /// <summary>
        /// Stored as passed to TriggerSlash and exposed read-only; this class does not interpret
        /// its sign.
        /// </summary>
        private int slashDirection = 1;
        private float slashRotationDeg;

        /// <summary>
        /// Divides the ticks per slash frame, so a factor of 2 plays the slash twice as fast. It is
        /// clamped to at least 0.1 when read.
        /// </summary>
        private float currentSlashSpeedFactor = 1f;

        /// <summary>
        /// Tick when the last parry flinch began, or -1 for none. It is not saved, so a loaded game
        /// starts with no flinch.
        /// </summary>
        private int parryFlinchTick = -1;
        /// <summary>
        /// Random peak values rolled by TriggerParryFlinch, scaled down over the flinch by an
        /// ease-out factor.
        /// </summary>
        private float parryFlinchAngle;
        private float parryFlinchOffsetX;
        private float parryFlinchOffsetZ;
        /// <summary>
        /// Length of a flinch in ticks, shared by the rotation, offset and IsFlinching checks.
        /// </summary>
        private const int PARRY_FLINCH_DURATION = 12;

        // Textures
        private Texture2D cachedWeaponTex;
        private Texture2D cachedGlowTex;
        private Texture2D cachedSlashTex;
        private Texture2D cachedScabbardTex;
        private Texture2D cachedScabbardDraftedTex;
        private Texture2D cachedFinishTex;
        /// <summary>
        /// Set before the textures are requested, so a missing texture is looked up only once
        /// rather than on every access. It is cleared on respawn after a load.
        /// </summary>
        private bool texturesLoaded;

        // Custom properties (runtime editable)
        public int customSlashFrameCount;
        public int customSlashTicksPerFrame;
        public int customWeaponTicksPerFrame;
        public float customSlashSize;
        public float customForwardOffset;
        public float customSideOffset;
        public float customRotationOffset;
        public float customScabbardSize;
        public bool customDrawScabbard;

        public float customSlashTaperX;
        /// <summary>
        /// Each per-direction array holds four entries, filled in North, East, South, West order by
        /// InitializeCustoms and saved by index.
        /// </summary>
        public Vector2[] customScabbardOffsets = new Vector2[4];
        public float[] customScabbardRots = new float[4];
        public float[] customScabbardTapers = new float[4];
        public bool[] customScabbardFlips = new bool[4];
        public Vector2[] customScabbardDraftedOffsets = new Vector2[4];
        public float[] customScabbardDraftedRots = new float[4];
        public float[] customScabbardDraftedTapers = new float[4];
        public bool[] customScabbardDraftedFlips = new bool[4];
        public bool[] customScabbardFronts = new bool[4];
        public bool[] customScabbardDraftedFronts = new bool[4];

        public Vector2[] customIdleOffsets = new Vector2[4];
        public float[] customIdleRots = new float[4];
        public float[] customIdleTapers = new float[4];
        public bool[] customIdleFlips = new bool[4];
        public bool[] customIdleFronts = new bool[4];

        /// <summary>
        /// Area-of-effect settings. Size, arc, rotation offset and the two scale factors shape the
        /// outline drawn by DrawAoEDebug.
        /// </summary>
        public bool customAoeEnabled;
        public float customAoeSize;
        public float customAoeArc;
        public float customAoeRotationOffset;
        public float customAoeDamageFactor;
        public float customAoeScaleX;
        public float customAoeScaleZ;
        public bool customAoeHitBuildings;
        public bool customAoeHitFriends;
        public bool customAoeShowDebug;

        public float customHudChargePerHit;
        public float customHudChargeDecay;
        public float customHudScale;
        public Vector2 customHudOffset;
        public float customHudMaxChargeDuration;
        public float customMirrorDistortion;

        public float customDashRange;
        public int customDashDurationTicks;
        public float customDashChargeCost;
        public int customDashImpactParticleCount;
        public float customDashImpactParticleSize;
        public float customDashImpactParticleVelocity;

        /// <summary>
        /// Once true, InitializeCustoms does nothing. Saving this flag keeps edited values from
        /// being replaced by the def's values on load.
        /// </summary>
        private bool initializedCustoms;

        public CompProperties_MurasamaAnimator Props => (CompProperties_MurasamaAnimator)props;

        public bool IsSlashing
        {
            get
            {
                if (slashStartTick < 0)
                {
                    return false;
                }

                // The clamp keeps a zero or negative factor from making the duration infinite or
                // negative. Example: 3 ticks per frame at speed 1.5 gives 2 ticks per frame, so 8
                // frames end 16 ticks after the start.
                float speedFactor = Mathf.Max(currentSlashSpeedFactor, 0.1f);
                float framesDuration = (customSlashTicksPerFrame > 0 ? customSlashTicksPerFrame : 1) / speedFactor;
                // The 0.2 floor limits playback to at most five frames per tick, whatever the tick
                // and speed values.
                framesDuration = Mathf.Max(framesDuration, 0.2f);
                int frameCount = customSlashFrameCount > 0 ? customSlashFrameCount : 1;

                // A slash ends by itself once all its frames have elapsed; slashStartTick is never
                // reset.
                return Find.TickManager.TicksGame < slashStartTick + frameCount * framesDuration;
            }
        }

        /// <summary>
        /// Current slash frame index (0-based), 0 if not slashing.
        /// </summary>
        public int SlashFrame
        {
            get
            {
                if (!IsSlashing)
                {
                    return 0;
                }

                float speedFactor = Mathf.Max(currentSlashSpeedFactor, 0.1f);
                float framesDuration = Mathf.Max((customSlashTicksPerFrame > 0 ? customSlashTicksPerFrame : 1) / speedFactor, 0.2f);
                int frameCount = customSlashFrameCount > 0 ? customSlashFrameCount : 1;
                // IsSlashing already keeps the elapsed time below the full duration, so the index
                // stays within 0 to frameCount - 1. Example: 5 ticks in at 2 ticks per frame gives
                // frame 2.
                return Mathf.FloorToInt((Find.TickManager.TicksGame - slashStartTick) / framesDuration) % frameCount;
            }
        }

        public float CurrentDamageMultiplier
        {
            get
            {
                if (!IsSlashing)
                {
                    return 1f;
                }

                int frame = SlashFrame;
                // Frame numbers are fixed here rather than scaled to the frame count. With six or
                // fewer frames the 0.5 recovery factor never applies, and with four or fewer the
                // peak never does.
                if (frame == 4)
                {
                    return 2f; // Peak
                }

                if (frame >= 6)
                {
                    return 0.5f; // Recovery
                }

                return 1f;
            }
        }

        public float SlashRotationDeg => slashRotationDeg;
        public int SlashDirection => slashDirection;

        public int WeaponFrame
        {
            get
            {
                // Returns 0 when there is no tick manager; the other frame properties read it
                // without this check.
                if (Find.TickManager == null)
                {
                    return 0;
                }

                // Loops the weapon frames from the global tick, so it runs whether or not a slash
                // is active, and copies with the same settings stay in step. Example: 5 ticks per
                // frame, 4 frames and tick 23 give 23 / 5 = 4, and 4 % 4 = 0.
                int ticksPerFrame = customWeaponTicksPerFrame > 0 ? customWeaponTicksPerFrame : 1;
                int frameCount = Props != null && Props.weaponFrameCount > 0 ? Props.weaponFrameCount : 1;
                return (Find.TickManager.TicksGame / ticksPerFrame) % frameCount;
            }
        }

        public bool IsCountering
        {
            get
            {
                if (counterStartTick < 0)
                {
                    return false;
                }

                // The counter window is a fixed 60 ticks and does not depend on the slash timing
                // values.
                return Find.TickManager.TicksGame < counterStartTick + 60;
            }
        }

        public int CounterFrame
        {
            get
            {
                if (!IsCountering)
                {
                    return 0;
                }

                // Advances one frame every 4 ticks and holds the last frame, index 3, from tick 12
                // until the window closes. Example: 9 ticks in gives 9 / 4 = 2.
                return Mathf.Min((Find.TickManager.TicksGame - counterStartTick) / 4, 3);
            }
        }

        public Texture2D WeaponTex
        {
            get
            {
                // Each texture getter loads all six textures on first use, so whichever getter
                // runs first pays the lookup cost.
                EnsureTexturesLoaded();
                return cachedWeaponTex;
            }
        }

        public Texture2D GlowTex
        {
            get
            {
                EnsureTexturesLoaded();
                return cachedGlowTex;
            }
        }

        public Texture2D SlashTex
        {
            get
            {
                EnsureTexturesLoaded();
                return cachedSlashTex;
            }
        }

        public Texture2D ScabbardTex
        {
            get
            {
                EnsureTexturesLoaded();
                return cachedScabbardTex;
            }
        }

        public Texture2D ScabbardDraftedTex
        {
            get
            {
                EnsureTexturesLoaded();
                return cachedScabbardDraftedTex;
            }
        }

        public Texture2D FinishTex
        {
            get
            {
                EnsureTexturesLoaded();
                return cachedFinishTex;
            }
        }

        private void EnsureTexturesLoaded()
        {
            if (texturesLoaded)
            {
                return;
            }

            texturesLoaded = true;
            // Passing false tells ContentFinder not to report a missing asset, so a bad path just
            // leaves the field null. Only the weapon and slash textures log a warning.
            cachedWeaponTex = ContentFinder<Texture2D>.Get(Props.weaponTexPath, false);
            cachedGlowTex = ContentFinder<Texture2D>.Get(Props.glowTexPath, false);
            cachedSlashTex = ContentFinder<Texture2D>.Get(Props.slashTexPath, false);
            cachedScabbardTex = ContentFinder<Texture2D>.Get(Props.scabbardTexPath, false);
            cachedScabbardDraftedTex = ContentFinder<Texture2D>.Get(Props.scabbardDraftedTexPath, false);
            cachedFinishTex = ContentFinder<Texture2D>.Get(Props.weaponFinishTexPath, false);
            if (cachedWeaponTex == null)
            {
                Log.Warning("[Murasama] Failed to load weapon texture: " + Props.weaponTexPath);
            }

            if (cachedSlashTex == null)
            {
                Log.Warning("[Murasama] Failed to load slash texture: " + Props.slashTexPath);
            }
        }

        public void TriggerSlash(float aimAngleDeg, int direction, float speedFactor = 1f)
        {
            // Restarts the slash clock at the current tick and replaces any slash still playing.
            // The angle, direction and speed are kept until the next call.
            slashStartTick = Find.TickManager.TicksGame;
            slashRotationDeg = aimAngleDeg;
            slashDirection = direction;
            currentSlashSpeedFactor = speedFactor;
        }

        public void TriggerCounter()
        {
            counterStartTick = Find.TickManager.TicksGame;
            // A new counter starts unused, so the flag from the previous counter can't carry over.
            hasCountered = false;
        }

        public void TriggerParryFlinch()
        {
            parryFlinchTick = Find.TickManager.TicksGame;
            // The angle is in degrees, within plus or minus 25. The sideways offset falls within
            // plus or minus 0.15. The depth offset is biased toward positive, from -0.05 to 0.1.
            parryFlinchAngle = Random.Range(-25f, 25f);
            parryFlinchOffsetX = Random.Range(-0.15f, 0.15f);
            parryFlinchOffsetZ = Random.Range(-0.05f, 0.1f);
        }

        public float ParryFlinchRotation
        {
            get
            {
                if (parryFlinchTick < 0)
                {
                    return 0f;
                }

                int elapsed = Find.TickManager.TicksGame - parryFlinchTick;
                // Once the duration is over, the rotation reads as zero even though
                // parryFlinchTick keeps its old value.
                if (elapsed >= PARRY_FLINCH_DURATION)
                {
                    return 0f;
                }

                float t = elapsed / (float)PARRY_FLINCH_DURATION; // 0 → 1
                // Ease-out: bigger kick at the start, settles back
                float ease = Mathf.Pow(1f - t, 2f);
                // Example: a peak angle of 20 at 6 of 12 ticks gives t 0.5 and ease 0.25, so the
                // rotation is 5 degrees.
                return parryFlinchAngle * ease;
            }
        }

        public Vector2 ParryFlinchOffset
        {
            get
            {
                if (parryFlinchTick < 0)
                {
                    return Vector2.zero;
                }

                int elapsed = Find.TickManager.TicksGame - parryFlinchTick;
                if (elapsed >= PARRY_FLINCH_DURATION)
                {
                    return Vector2.zero;
                }

                float t = elapsed / (float)PARRY_FLINCH_DURATION;
                float ease = Mathf.Pow(1f - t, 2f);
                // Uses the same ease as the rotation, so position and angle settle back together
                // and reach zero on the same tick.
                return new Vector2(parryFlinchOffsetX * ease, parryFlinchOffsetZ * ease);
            }
        }

        public bool IsFlinching
        {
            get
            {
                if (parryFlinchTick < 0)
                {
                    return false;
                }

                // True for exactly PARRY_FLINCH_DURATION ticks after the trigger, the same ticks
                // in which rotation and offset can be non-zero.
                return Find.TickManager.TicksGame < parryFlinchTick + PARRY_FLINCH_DURATION;
            }
        }

        public void EmitImpactEffects(Map map, Vector3 pos, float damageAmount, Thing target = null)
        {
            // Without a map no effects are spawned, and the damage value goes unused.
            if (map == null)
            {
                return;
            }

            // Screen Shake (intensity based on damage)
            float shakeMag = damageAmount > 50f ? 0.35f : damageAmount > 30f ? 0.2f : 0.1f;
            // Example: 45 damage is above 30 but not above 50, so the shake is 0.2.
            // Null-conditional access skips the shake when there is no camera driver or shaker.
            Find.CameraDriver?.shaker?.DoShake(shakeMag);

            // Visual Sparks (directional bursts)
            int sparkCount = damageAmount > 40f ? 10 : 5;
            // Example: 45 damage throws 10 sparks, while exactly 40 throws only 5.
            for (int i = 0; i < sparkCount; i++)
            {
                // Rand.UnitVector3 has a vertical part, so y is reset to keep each spark on the
                // hit's altitude. Each spark then lands at most 0.5 cells from the hit.
                Vector3 sparkPos = pos + Rand.UnitVector3 * Rand.Range(0.1f, 0.5f);
                sparkPos.y = pos.y;
                FleckMaker.ThrowMicroSparks(sparkPos, map);
            }

            // Dynamic Lighting Flash (white/silver flash on hit)
            FleckMaker.Static(pos, map, FleckDefOf.ExplosionFlash, Rand.Range(0.8f, 1.6f));

            // Smoke and dust for high-damage hits
            if (damageAmount > 20f)
            {
                FleckMaker.ThrowSmoke(pos, map, Rand.Range(0.4f, 0.9f));
            }

            // Heat/Fire Glow at impact point
            FleckMaker.ThrowFireGlow(pos, map, Rand.Range(0.5f, 1.2f));

            // Ground dust puffs for heavy hits
            if (damageAmount > 40f)
            {
                // Flattened the same way as the sparks: three puffs, each at most 0.6 cells out.
                for (int d = 0; d < 3; d++)
                {
                    Vector3 dustPos = pos + Rand.UnitVector3 * Rand.Range(0.2f, 0.6f);
                    dustPos.y = pos.y;
                    FleckMaker.ThrowDustPuff(dustPos, map, Rand.Range(0.5f, 1f));
                }
            }

            // Ignition: small chance to ignite flesh targets on heavy hits
            if (target is Pawn pawn && pawn.RaceProps.IsFlesh && damageAmount > 10f)
            {
                // Only flesh pawns hit for more than 10 damage can ignite. Example: 45 damage
                // gives a 35% chance and 25 damage gives 15%. The fire starts in the pawn's cell,
                // not at pos.
                float igniteChance = damageAmount > 40f ? 0.35f : 0.15f;
                if (Rand.Value < igniteChance)
                {
                    FireUtility.TryStartFireIn(pawn.Position, map, Rand.Range(0.1f, 0.3f));
                }
            }

            // Line Slashes for high-damage hits
            var slashDrawer = map.GetComponent<DimensionSlashDrawer>();
            // Lines are drawn only when the map has the slash drawer component and damage exceeds
            // 15. Example: 45 damage draws 2 red lines, and 70 draws 4 white ones.
            if (slashDrawer != null && damageAmount > 15f)
            {
                int slashCount = damageAmount > 60f ? 4 : damageAmount > 30f ? 2 : 1;
                for (int s = 0; s < slashCount; s++)
                {
                    // Each line gets a random angle, length and width. The two random integers are
                    // passed straight to AddLineSlash.
                    float rot = Rand.Range(0f, 360f);
                    float length = Rand.Range(1.5f, 4f);
                    float width = Rand.Range(0.04f, 0.1f);
                    var slashColor = damageAmount > 60f
                        ? new Color(1f, 1f, 1f, Rand.Range(0.7f, 1f))
                        : new Color(Rand.Range(0.7f, 1f), 0f, 0f, Rand.Range(0.6f, 0.9f));
                    slashDrawer.AddLineSlash(pos, rot, length, width, slashColor, Rand.Range(3, 7), Rand.Range(5, 10), false);
                }
            }
        }

        public void MarkMeshesDirty()
        {
            // Both calls go to the patch classes themselves, not this instance, so their mesh
            // caches are cleared for every weapon.
            HarmonyPatch_DrawEquipment.ClearMeshes();
            HarmonyPatch_DrawScabbard.ClearMeshes();
        }

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // After a load the cached textures are dropped, and the next getter access reloads
            // them.
            if (respawningAfterLoad)
            {
                texturesLoaded = false;
                cachedWeaponTex = null;
                cachedGlowTex = null;
                cachedSlashTex = null;
                cachedScabbardTex = null;
                cachedScabbardDraftedTex = null;
                cachedFinishTex = null;
            }

            // InitializeCustoms returns at once if the saved flag is already set, so loaded values
            // survive this call.
            InitializeCustoms();
        }

        public override void PostDraw()
        {
            base.PostDraw();

            // Drawn only in god mode, with the debug flag on, while the weapon lies directly on a
            // map. An aim angle of 0 makes the arc face north.
            if (customAoeShowDebug && DebugSettings.godMode && parent.ParentHolder is Map)
            {
                // Draw a static debug ring around the holder
                DrawAoEDebug(parent.DrawPos, 0f);
            }
        }

        public void DrawAoEDebug(Vector3 center, float currentAimAngle)
        {
            // Returns only when the weapon has no map and its holder is a pawn that has no map
            // either.
            if (parent.Map == null && parent.ParentHolder is Pawn pawn && pawn.Map == null)
            {
                return; // Can't draw without a map context
            }
            float size = customAoeSize;
            float arc = customAoeArc;
            float offset = customAoeRotationOffset;

            float baseAngle = currentAimAngle + offset;

            float scaleX = customAoeScaleX;
            float scaleZ = customAoeScaleZ;
            // A full, unstretched circle uses the built-in radius ring around the center cell; any
            // other shape is drawn by hand below.
            if (arc >= 360f && scaleX == 1f && scaleZ == 1f)
            {
                GenDraw.DrawRadiusRing(center.ToIntVec3(), size);
                return;
            }

            int segments = 60;
            // Sixty segments are used for any arc, so a 90 degree arc is drawn in 1.5 degree
            // steps.
            float startAngle = baseAngle - (arc / 2f);

            // Draw arc as multiple lines
            Vector3 prevPoint = Vector3.zero;
            for (int i = 0; i <= segments; i++)
            {
                float angle = startAngle + (arc * i / segments);
                // Sine for x and cosine for z make 0 degrees point along +z, with angles growing
                // toward +x. Example: aim 0, offset 0 and arc 90 run from -45 to 45. The scales
                // stretch the outline into an ellipse before size multiplies both axes.
                float x = Mathf.Sin(angle * Mathf.Deg2Rad) * scaleX;
                float z = Mathf.Cos(angle * Mathf.Deg2Rad) * scaleZ;
                Vector3 point = center + new Vector3(x, 0f, z) * size;

                if (i > 0)
                {
                    GenDraw.DrawLineBetween(prevPoint, point, SimpleColor.Red);
                }

                prevPoint = point;
            }

            // Draw the "cut" lines from center to arc ends
            Vector3 end1 = center + new Vector3(Mathf.Sin(startAngle * Mathf.Deg2Rad) * scaleX, 0f, Mathf.Cos(startAngle * Mathf.Deg2Rad) * scaleZ) * size;
            Vector3 end2 = center + new Vector3(Mathf.Sin((startAngle + arc) * Mathf.Deg2Rad) * scaleX, 0f, Mathf.Cos((startAngle + arc) * Mathf.Deg2Rad) * scaleZ) * size;
            // The two radial edges close the wedge; at a 360 degree arc they fall on the same
            // line.
            GenDraw.DrawLineBetween(center, end1, SimpleColor.Red);
            GenDraw.DrawLineBetween(center, end2, SimpleColor.Red);
        }

        public override void PostMapInit()
        {
            base.PostMapInit();
            // Called again here. After the first successful copy, further calls do nothing.
            InitializeCustoms();
        }

        public void InitializeCustoms()
        {
            // A null Props leaves every custom value at its field default. The flag stays false,
            // so a later call can copy again.
            if (initializedCustoms || Props == null)
            {
                return;
            }

            // A zero frame or tick count copied here still works, because the frame properties
            // substitute 1 for values of zero or below.
            customSlashFrameCount = Props.slashFrameCount;
            customSlashTicksPerFrame = Props.slashTicksPerFrame;
            customWeaponTicksPerFrame = Props.weaponTicksPerFrame;
            customSlashSize = Props.slashSize;
            customForwardOffset = Props.slashForwardOffset;
            customSideOffset = Props.slashSideOffset;
            customRotationOffset = Props.slashRotationOffset;
            customScabbardSize = Props.scabbardSize;
            customDrawScabbard = Props.drawScabbard;

            customSlashTaperX = Props.slashTaperX;

            // Directional Scabbard
            customScabbardOffsets[0] = Props.scabbardOffsetNorth;
            customScabbardRots[0] = Props.scabbardRotNorth;
            customScabbardTapers[0] = Props.scabbardTaperNorth;
            customScabbardFlips[0] = Props.scabbardFlipNorth;
            customScabbardOffsets[1] = Props.scabbardOffsetEast;
            customScabbardRots[1] = Props.scabbardRotEast;
            customScabbardTapers[1] = Props.scabbardTaperEast;
            customScabbardFlips[1] = Props.scabbardFlipEast;
            customScabbardOffsets[2] = Props.scabbardOffsetSouth;
            customScabbardRots[2] = Props.scabbardRotSouth;
            customScabbardTapers[2] = Props.scabbardTaperSouth;
            customScabbardFlips[2] = Props.scabbardFlipSouth;
            customScabbardOffsets[3] = Props.scabbardOffsetWest;
            customScabbardRots[3] = Props.scabbardRotWest;
            customScabbardTapers[3] = Props.scabbardTaperWest;
            customScabbardFlips[3] = Props.scabbardFlipWest;

            customScabbardFronts[0] = Props.scabbardFrontNorth;
            customScabbardFronts[1] = Props.scabbardFrontEast;
            customScabbardFronts[2] = Props.scabbardFrontSouth;
            customScabbardFronts[3] = Props.scabbardFrontWest;

            customScabbardDraftedOffsets[0] = Props.scabbardDraftedOffsetNorth;
            customScabbardDraftedRots[0] = Props.scabbardDraftedRotNorth;
            customScabbardDraftedTapers[0] = Props.scabbardDraftedTaperNorth;
            customScabbardDraftedFlips[0] = Props.scabbardDraftedFlipNorth;
            customScabbardDraftedOffsets[1] = Props.scabbardDraftedOffsetEast;
            customScabbardDraftedRots[1] = Props.scabbardDraftedRotEast;
            customScabbardDraftedTapers[1] = Props.scabbardDraftedTaperEast;
            customScabbardDraftedFlips[1] = Props.scabbardDraftedFlipEast;
            customScabbardDraftedOffsets[2] = Props.scabbardDraftedOffsetSouth;
            customScabbardDraftedRots[2] = Props.scabbardDraftedRotSouth;
            customScabbardDraftedTapers[2] = Props.scabbardDraftedTaperSouth;
            customScabbardDraftedFlips[2] = Props.scabbardDraftedFlipSouth;
            customScabbardDraftedOffsets[3] = Props.scabbardDraftedOffsetWest;
            customScabbardDraftedRots[3] = Props.scabbardDraftedRotWest;
            customScabbardDraftedTapers[3] = Props.scabbardDraftedTaperWest;
            customScabbardDraftedFlips[3] = Props.scabbardDraftedFlipWest;

            customScabbardDraftedFronts[0] = Props.scabbardDraftedFrontNorth;
            customScabbardDraftedFronts[1] = Props.scabbardDraftedFrontEast;
            customScabbardDraftedFronts[2] = Props.scabbardDraftedFrontSouth;
            customScabbardDraftedFronts[3] = Props.scabbardDraftedFrontWest;

            // Directional Idle
            customIdleOffsets[0] = Props.idleOffsetNorth;
            customIdleRots[0] = Props.idleRotNorth;
            customIdleTapers[0] = Props.idleTaperNorth;
            customIdleFlips[0] = Props.idleFlipNorth;
            customIdleOffsets[1] = Props.idleOffsetEast;
            customIdleRots[1] = Props.idleRotEast;
            customIdleTapers[1] = Props.idleTaperEast;
            customIdleFlips[1] = Props.idleFlipEast;
            customIdleOffsets[2] = Props.idleOffsetSouth;
            customIdleRots[2] = Props.idleRotSouth;
            customIdleTapers[2] = Props.idleTaperSouth;
            customIdleFlips[2] = Props.idleFlipSouth;
            customIdleOffsets[3] = Props.idleOffsetWest;
            customIdleRots[3] = Props.idleRotWest;
            customIdleTapers[3] = Props.idleTaperWest;
            customIdleFlips[3] = Props.idleFlipWest;

            customIdleFronts[0] = Props.idleFrontNorth;
            customIdleFronts[1] = Props.idleFrontEast;
            customIdleFronts[2] = Props.idleFrontSouth;
            customIdleFronts[3] = Props.idleFrontWest;

            customAoeEnabled = Props.aoeEnabled;
            customAoeSize = Props.aoeSize;
            customAoeArc = Props.aoeArc;
            customAoeRotationOffset = Props.aoeRotationOffset;
            customAoeDamageFactor = Props.aoeDamageFactor;
            customAoeScaleX = Props.aoeScaleX;
            customAoeScaleZ = Props.aoeScaleZ;
            customAoeHitBuildings = Props.aoeHitBuildings;
            customAoeHitFriends = Props.aoeHitFriends;
            customAoeShowDebug = Props.aoeShowDebug;

            customHudChargePerHit = Props.hudChargePerHit;
            customHudChargeDecay = Props.hudChargeDecay;
            customHudScale = Props.hudScale;
            customHudOffset = Props.hudOffset;
            customHudMaxChargeDuration = Props.hudMaxChargeDuration;

            customMirrorDistortion = Props.mirrorDistortion;

            customDashRange = Props.dashRange;
            customDashDurationTicks = Props.dashDurationTicks;
            customDashChargeCost = Props.dashChargeCost;
            customDashImpactParticleCount = Props.dashImpactParticleCount;
            customDashImpactParticleSize = Props.dashImpactParticleSize;
            customDashImpactParticleVelocity = Props.dashImpactParticleVelocity;

            // After this flag is set, only edits and loads change the custom values.
            initializedCustoms = true;
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // Base gizmos come first, then the editor button in god mode only.
            foreach (var g in base.CompGetGizmosExtra())
            {
                yield return g;
            }

            if (DebugSettings.godMode)
            {
                yield return new Command_Action
                {
                    defaultLabel = "Edit Murasama Slash",
                    defaultDesc = "Open the live editor to adjust slash/scabbard/idle values in Dev Mode.",
                    icon = ContentFinder<Texture2D>.Get("UI/Designators/Deconstruct"),
                    action = () =>
                    {
                        // Copies the def's values first if that has not happened yet, so the
                        // editor does not open on zeroed fields.
                        InitializeCustoms();
                        Find.WindowStack.Add(new Window_MurasamaEditor(this));
                    }
                };
            }
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            // The slash and counter clocks are saved, so an animation in progress resumes where it
            // was. A missing key falls back to the -1 sentinel.
            Scribe_Values.Look(ref slashStartTick, "slashStartTick", -1);
            Scribe_Values.Look(ref counterStartTick, "counterStartTick", -1);
            Scribe_Values.Look(ref hasCountered, "hasCountered", false);
            Scribe_Values.Look(ref slashRotationDeg, "slashRotationDeg", 0f);
            Scribe_Values.Look(ref slashDirection, "slashDirection", 1);
            Scribe_Values.Look(ref currentSlashSpeedFactor, "currentSlashSpeedFactor", 1f);
            // Read before the custom values. If it comes back false, the post-load step below
            // replaces them with the def's values.
            Scribe_Values.Look(ref initializedCustoms, "initializedCustoms", false);

            Scribe_Values.Look(ref customSlashFrameCount, "customSlashFrameCount", 0);
            Scribe_Values.Look(ref customSlashTicksPerFrame, "customSlashTicksPerFrame", 0);
            Scribe_Values.Look(ref customWeaponTicksPerFrame, "customWeaponTicksPerFrame", 0);
            Scribe_Values.Look(ref customSlashSize, "customSlashSize", 0f);
            Scribe_Values.Look(ref customForwardOffset, "customForwardOffset", 0f);
            Scribe_Values.Look(ref customSideOffset, "customSideOffset", 0f);
            Scribe_Values.Look(ref customRotationOffset, "customRotationOffset", 0f);
            Scribe_Values.Look(ref customSlashTaperX, "customSlashTaperX", 0f);
            Scribe_Values.Look(ref customDrawScabbard, "customDrawScabbard", true);
            Scribe_Values.Look(ref customScabbardSize, "customScabbardSize", 1f);

            // Keys carry the direction index, so changing the North, East, South, West order from
            // InitializeCustoms would load saved values onto the wrong side.
            for (int i = 0; i < 4; i++)
            {
                Scribe_Values.Look(ref customScabbardOffsets[i], $"scabbardOffset{i}", Vector2.zero);
                Scribe_Values.Look(ref customScabbardRots[i], $"scabbardRot{i}", 0f);
                Scribe_Values.Look(ref customScabbardTapers[i], $"scabbardTaper{i}", 0f);
                Scribe_Values.Look(ref customScabbardFlips[i], $"scabbardFlip{i}", false);

                Scribe_Values.Look(ref customScabbardDraftedOffsets[i], $"scabbardDraftedOffset{i}", Vector2.zero);
                Scribe_Values.Look(ref customScabbardDraftedRots[i], $"scabbardDraftedRot{i}", 0f);
                Scribe_Values.Look(ref customScabbardDraftedTapers[i], $"scabbardDraftedTaper{i}", 0f);
                Scribe_Values.Look(ref customScabbardDraftedFlips[i], $"scabbardDraftedFlip{i}", false);

                Scribe_Values.Look(ref customScabbardFronts[i], $"scabbardFront{i}", false);
                Scribe_Values.Look(ref customScabbardDraftedFronts[i], $"scabbardDraftedFront{i}", false);
            }

            for (int i = 0; i < 4; i++)
            {
                Scribe_Values.Look(ref customIdleOffsets[i], $"idleOffset{i}", Vector2.zero);
                Scribe_Values.Look(ref customIdleRots[i], $"idleRot{i}", 0f);
                Scribe_Values.Look(ref customIdleTapers[i], $"idleTaper{i}", 0f);
                Scribe_Values.Look(ref customIdleFlips[i], $"idleFlip{i}", false);
                Scribe_Values.Look(ref customIdleFronts[i], $"idleFront{i}", false);
            }

            // These defaults apply only to keys missing from the save, and they are replaced from
            // the def anyway when the flag is false.
            Scribe_Values.Look(ref customAoeEnabled, "aoeEnabled", false);
            Scribe_Values.Look(ref customAoeSize, "aoeSize", 3f);
            Scribe_Values.Look(ref customAoeArc, "aoeArc", 360f);
            Scribe_Values.Look(ref customAoeRotationOffset, "aoeRotationOffset", 0f);
            Scribe_Values.Look(ref customAoeDamageFactor, "aoeDamageFactor", 0.5f);
            Scribe_Values.Look(ref customAoeScaleX, "aoeScaleX", 1f);
            Scribe_Values.Look(ref customAoeScaleZ, "customAoeScaleZ", 1f);
            Scribe_Values.Look(ref customAoeHitBuildings, "customAoeHitBuildings", true);
            Scribe_Values.Look(ref customAoeHitFriends, "customAoeHitFriends", true);
            Scribe_Values.Look(ref customAoeShowDebug, "customAoeShowDebug", false);

            Scribe_Values.Look(ref customHudChargePerHit, "customHudChargePerHit", 0.1f);
            Scribe_Values.Look(ref customHudChargeDecay, "customHudChargeDecay", 0.002f);
            Scribe_Values.Look(ref customHudScale, "customHudScale", 2f);
            Scribe_Values.Look(ref customHudOffset, "customHudOffset", new Vector2(-40f, -40f));
            Scribe_Values.Look(ref customHudMaxChargeDuration, "customHudMaxChargeDuration", 10f);

            Scribe_Values.Look(ref customDashRange, "customDashRange", 15f);
            Scribe_Values.Look(ref customDashDurationTicks, "customDashDurationTicks", 15);
            Scribe_Values.Look(ref customDashChargeCost, "customDashChargeCost", 0.4f);
            Scribe_Values.Look(ref customDashImpactParticleCount, "customDashImpactParticleCount", 25);
            Scribe_Values.Look(ref customDashImpactParticleSize, "customDashImpactParticleSize", 1f);
            Scribe_Values.Look(ref customDashImpactParticleVelocity, "customDashImpactParticleVelocity", 5f);
            Scribe_Values.Look(ref customMirrorDistortion, "customMirrorDistortion", 0.012f);

            // Runs in the post-load pass after every value has been read, so def values fill in
            // only for saves that never copied them.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && !initializedCustoms)
            {
                InitializeCustoms();
            }
        }
    }
}
