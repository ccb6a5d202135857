/*
 * Runs a short real-time ability sequence whose state is all held in static fields, so only one
 * sequence can run at a time. ExecuteDimensionSlash records the wielder, weapon, map, centre and
 * starting cell, empties the HUD charge, pauses the game and plays the opening effects.
 * TickSequence must then be called repeatedly and measures elapsed time with
 * Time.realtimeSinceStartup, which keeps running while the game is paused. Slashes, rings, cracks,
 * shakes and flashes appear until 1.5 s, and the wielder hops to random walkable cells. At 2.3 s
 * hostile or damageable things in range take heavy damage and the game resumes. Trail slashes
 * continue until 4.5 s, when AbortSequence restores the state.
 */
using System;
using UnityEngine;
using Verse;
using Verse.Sound;
using RimWorld;
using Verse.AI;

namespace Murasama
{
	public static class MurasamaDimensionSlashUtility
	{
		public static bool IsSequenceActive => sequenceActive;
		public static Map  SequenceMap         => sequenceMap;
		/// <summary>
		/// Reads as 0 whenever no sequence is running.
		/// </summary>
		public static float CurrentSequenceTime => sequenceActive ? Time.realtimeSinceStartup - sequenceStart : 0f;
		public static Vector3 SequenceCenter    => sequenceCenter;
		public static ThingWithComps SequenceWeapon => sequenceWeapon;

		/// <summary>
		/// True only for the pawn running the sequence, and only during the 2.0–2.3 s window that
		/// GetFinishAnimFrame animates.
		/// </summary>
		public static bool ShouldHideWeapon(Pawn pawn)
		{
			if (!sequenceActive || sequencePawn != pawn) return false;
			float t = Time.realtimeSinceStartup - sequenceStart;
			return t >= 2f && t < 2.3f;
		}

		/// <summary>
		/// Maps the 0.3 s window starting at 2.0 s onto frames 0–3, and returns -1 outside it. For
		/// example, t = 2.15 gives 0.15 / 0.3 * 4 = 2, so frame 2, and t = 2.29 floors 3.87 to
		/// frame 3. Unlike ShouldHideWeapon, it does not check which pawn is asking.
		/// </summary>
		public static int GetFinishAnimFrame()
		{
			if (!sequenceActive) return -1;
			float t = Time.realtimeSinceStartup - sequenceStart;
			if (t < 2f || t >= 2.3f) return -1;
			return Mathf.Clamp(Mathf.FloorToInt((t - 2f) / 0.3f * 4f), 0, 3);
		}

		/// <summary>
		/// AbilityRadius sets both the damage radius and the size of every effect, because all
		/// spawn radii below are fractions of it.
		/// </summary>
		public static float AbilityRadius   = 15f;
		public static bool  ShowRangeCircle = false;
		public static float   SlashThickness   = 0.04f;
		public static float   SlashLengthMin   = 22f;
		public static float   SlashLengthMax   = 40f;
		public static int     SlashCount       = 25;

		/// <summary>
		/// Phase 1 spawning stops at this time, the drawer alpha starts fading, and the wielder is
		/// put back on the starting cell.
		/// </summary>
		private const float TIME_FADE_START   = 1.5f;


		/// <summary>
		/// Burst and unfreeze share the same time. TickSequence checks the burst first, so the
		/// damage is dealt while the game is still paused and speed returns to Normal later in that
		/// same call.
		/// </summary>
		private const float TIME_BURST        = 2.3f;
		private const float TIME_UNFREEZE     = 2.3f;
		private const float TIME_TOTAL        = 4.5f;

		/// <summary>
		/// These are intervals in real seconds. Each next* time is set to now plus the interval, so
		/// a slow caller gets at most one spawn of each kind per call and nothing is caught up.
		/// </summary>
		private const float INTERVAL_LINE_SLASH  = 0.033f;
		private const float INTERVAL_ARC_RING    = 0.2f;
		private const float INTERVAL_LIGHT_SHAKE = 0.33f;
		private const float INTERVAL_TRAIL_SLASH = 0.1f;
		private const float INTERVAL_CRACK_LINE  = 0.12f;

		/// <summary>
		/// All three times fall before TIME_FADE_START, which they must, because flashes are only
		/// checked inside the Phase 1 block.
		/// </summary>
		private static readonly float[] FLASH_TIMES = new float[] { 0.5f, 0.9f, 1.25f };

		private static readonly Color TINT_FROZEN = new Color(0.35f, 0.55f, 0.85f, 0.22f);
		private static readonly Color TINT_BURST  = new Color(1.0f,  0.2f,  0.1f,  0.40f);

		/// <summary>
		/// These one-shot flags make each timed event fire exactly once per sequence.
		/// ExecuteDimensionSlash resets them.
		/// </summary>
		private static bool    sequenceActive = false;
		private static float   sequenceStart  = 0f;
		private static bool    burstFired     = false;
		private static bool    pawnReturned   = false;
		private static bool    unfrozen       = false;
		private static bool    sheatheFired   = false;

		private static float   nextLineSlash  = 0f;
		private static float   nextArcRing    = 0f;
		private static float   nextLightShake = 0f;
		private static float   nextTrailSlash = 0f;
		private static float   nextCrackLine  = 0f;
		private static bool[]  flashFired;

		private static Pawn           sequencePawn;
		private static ThingWithComps sequenceWeapon;
		private static Map            sequenceMap;
		private static Vector3        sequenceCenter;
		/// <summary>
		/// This is the cell the wielder returns to after the Phase 1 hops.
		/// </summary>
		private static IntVec3        originalPawnPos = IntVec3.Invalid;

		// 触发入口
		public static void ExecuteDimensionSlash(Pawn wielder, ThingWithComps weapon)
		{
			if (wielder == null || wielder.Map == null) return;
			// A trigger during a running sequence is ignored, and the charge is left untouched.
			if (sequenceActive) return; 

			GameComponent_MurasamaHUD.charge         = 0f;
			GameComponent_MurasamaHUD.maxChargeTimer = 0f;

			sequencePawn   = wielder;
			sequenceWeapon = weapon;
			sequenceMap    = wielder.Map;
			// The centre is fixed here, so the effects stay put while the wielder teleports
			// around.
			sequenceCenter = wielder.DrawPos;

			originalPawnPos = wielder.Position;

			// 重置所有状态
			sequenceStart  = Time.realtimeSinceStartup;
			burstFired     = false;
			pawnReturned   = false;
			unfrozen       = false;
			sheatheFired   = false;
			flashFired     = new bool[FLASH_TIMES.Length];

			// Line slashes start on the first tick. Trail slashes are scheduled 0.1 s after the
			// burst time, so the first one comes just after the burst.
			float now      = Time.realtimeSinceStartup;
			nextLineSlash  = now;
			nextArcRing    = now + INTERVAL_ARC_RING;
			nextLightShake = now + INTERVAL_LIGHT_SHAKE;
			nextTrailSlash = now + TIME_BURST + INTERVAL_TRAIL_SLASH;
			nextCrackLine  = now + 0.15f;

			sequenceActive = true;

			// 重置 SpawnOrder
			var drawer = sequenceMap.GetComponent<DimensionSlashDrawer>();
			drawer?.ResetSpawnOrder();

			ExecutePhase0();
		}

		// 每帧调用
		public static void TickSequence(float deltaTime)
		{
			// The timing comes only from real time, not from the deltaTime argument.
			if (!sequenceActive) return;
			// If the pawn or map reference is lost, the run is cut short, which restores time
			// speed and clears the tint.
			if (sequenceMap == null || sequencePawn == null)
			{
				AbortSequence();
				return;
			}

			float now = Time.realtimeSinceStartup;
			float elapsed = now - sequenceStart;

			var drawer = sequenceMap.GetComponent<DimensionSlashDrawer>();

			// Time stop management
			if (!unfrozen && elapsed < TIME_BURST)
			{
				// Pausing again on every tick stops anything else from unpausing before the burst.
				Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;
			}

			// Phase 1 alpha fade
			if (drawer != null)
			{
				if (elapsed < TIME_FADE_START)
				{
					drawer.Phase1GlobalAlpha = 1f;
				}
				else
				{
					// The alpha drops linearly over 0.5 s. For example, elapsed 1.75 gives 1 -
					// 0.25 / 0.5 = 0.5, and it reaches 0 at 2.0 s.
					drawer.Phase1GlobalAlpha = Mathf.Clamp01(1f - (elapsed - TIME_FADE_START) / 0.5f);
				}
			}

			// Ambient tint fade-in
			if (!burstFired)
			{
				// The frozen tint ramps up over the first 0.5 s, reaching half strength at 0.25 s.
				// It stops updating once the burst fires.
				float tintT = Mathf.Clamp01(elapsed / 0.5f);
				GameComponent_MurasamaHUD.SetAmbientTint(TINT_FROZEN, tintT);
			}

			// Phase 1 continuous effects
			if (elapsed < TIME_FADE_START)
			{
				if (drawer != null && now >= nextLineSlash)
				{
					nextLineSlash = now + INTERVAL_LINE_SLASH;
					// Slashes are white for the first second and red after that. Each one also
					// moves the wielder onto the slash's cell.
					SpawnRandomLineSlash(drawer, sequenceCenter, AbilityRadius * 0.95f,
						isWhite: elapsed < 1f,
						lengthMult: 1f,
						teleportPawn: true,
						isPhase1: true);
				}

				if (drawer != null && now >= nextArcRing)
				{
					nextArcRing = now + INTERVAL_ARC_RING;
					SpawnArcRing(drawer, sequenceCenter, AbilityRadius * 0.85f, 8, true, true);
				}

				if (drawer != null && now >= nextCrackLine)
				{
					nextCrackLine = now + INTERVAL_CRACK_LINE;
					SpawnGlassCrack(drawer, sequenceCenter, AbilityRadius * 0.9f, isPhase1: true);
				}

				if (now >= nextLightShake)
				{
					nextLightShake = now + INTERVAL_LIGHT_SHAKE;
					Find.CameraDriver.shaker.DoShake(0.3f);
				}

				// Each flash fires once. It adds a strong shake, a red screen flash and three
				// extra cracks.
				for (int i = 0; i < FLASH_TIMES.Length; i++)
				{
					if (!flashFired[i] && elapsed >= FLASH_TIMES[i])
					{
						flashFired[i] = true;
						Find.CameraDriver.shaker.DoShake(0.6f);
						GameComponent_MurasamaHUD.TriggerFlash(new Color(0.6f, 0f, 0f, 0.35f), 8);
						if (drawer != null)
						{
							for (int j = 0; j < 3; j++)
								SpawnGlassCrack(drawer, sequenceCenter, AbilityRadius * 0.95f, isPhase1: true);
						}
					}
				}
			}

			// Mid-sequence sheathe SFX
			if (!sheatheFired && elapsed >= 2f)
			{
				sheatheFired = true;
				var sfxSheathe = SoundDef.Named("Murasama_Sheathe");
				if (sfxSheathe != null)
					sfxSheathe.PlayOneShot(new TargetInfo(sequencePawn.Position, sequenceMap, false));
			}

			// Restore pawn position at end of Phase 1
			if (!pawnReturned && elapsed >= TIME_FADE_START)
			{
				pawnReturned = true;
				// The flag is set even when the position is invalid, so the restore is tried only
				// once here, and AbortSequence skips it afterwards.
				if (sequencePawn != null && sequenceMap != null && originalPawnPos.IsValid)
				{
					sequencePawn.Position = originalPawnPos;
					sequencePawn.Drawer.tweener.ResetTweenedPosToRoot();
				}
			}

			// Burst phase
			if (!burstFired && elapsed >= TIME_BURST)
			{
				burstFired = true;
				GameComponent_MurasamaHUD.SetAmbientTint(TINT_BURST, 1f);
				ExecutePhaseBurst(drawer);
			}

			// Resume time after the burst
			if (!unfrozen && elapsed >= TIME_UNFREEZE)
			{
				unfrozen = true;
				Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;
			}

			// Phase 2: fade out ambient tint
			if (burstFired)
			{
				float phase2Elapsed = elapsed - TIME_BURST;
				float phase2Dur     = 1.5f;
				// The red tint fades over 1.5 s after the burst. For example, 0.75 s after the
				// burst gives 0.5. Once it falls to 0.01 or below, which is about 3.785 s overall,
				// it is cleared.
				float tintA         = Mathf.Clamp01(1f - phase2Elapsed / phase2Dur);
				if (tintA > 0.01f)
					GameComponent_MurasamaHUD.SetAmbientTint(TINT_BURST, tintA);
				else
					GameComponent_MurasamaHUD.ClearAmbientTint();
			}

			// Phase 2: random trail line slashes
			if (burstFired && elapsed <= TIME_TOTAL && drawer != null && now >= nextTrailSlash)
			{
				nextTrailSlash = now + INTERVAL_TRAIL_SLASH;
				SpawnRandomLineSlash(drawer, sequenceCenter, AbilityRadius * 0.85f, isWhite: false,
					lengthMult: 0.6f, teleportPawn: false, isPhase1: false);
			}

			// End of sequence
			if (elapsed >= TIME_TOTAL)
			{
				AbortSequence();
			}
		}

		/// <summary>
		/// This is both the normal ending and the early exit. It undoes only what has not already
		/// been undone, and always clears the tint.
		/// </summary>
		private static void AbortSequence()
		{
			if (!unfrozen)
			{
				Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;
				unfrozen = true;
			}
			if (sequencePawn != null && sequenceMap != null && !pawnReturned && originalPawnPos.IsValid)
			{
				sequencePawn.Position = originalPawnPos;
				sequencePawn.Drawer.tweener.ResetTweenedPosToRoot();
			}
			GameComponent_MurasamaHUD.ClearAmbientTint();
			sequenceActive = false;
		}

		private static void ExecutePhase0()
		{
			// 时停
			Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;

			// 首帧大震动
			Find.CameraDriver.shaker.DoShake(1.8f);

			// 异世界拔剑音效
			SoundDef sfxSwing = DefDatabase<SoundDef>.GetNamedSilentFail("Murasama_Swing");
			if (sfxSwing != null)
				sfxSwing.PlayOneShot(new TargetInfo(sequencePawn.Position, sequenceMap, false));

			// 全屏浅蓝/白短闪
			GameComponent_MurasamaHUD.TriggerFlash(new Color(0.4f, 0.5f, 0.8f, 0.5f), 15);

			// Phase 0: 少量弧环 + 裂纹
			var drawer = sequenceMap.GetComponent<DimensionSlashDrawer>();
			if (drawer != null)
			{
				SpawnArcRing(drawer, sequenceCenter, AbilityRadius * 0.9f, 8, true, true);
				for (int i = 0; i < 6; i++)
					SpawnGlassCrack(drawer, sequenceCenter, AbilityRadius * 0.95f, true);
			}
		}

		/// <summary>
		/// Targets are gathered around the wielder's current cell, which is normally the starting
		/// cell again after the 1.5 s return. Pawns must be hostile to the wielder. Other things
		/// are hit if they use hit points, whatever their owner.
		/// </summary>
		private static void ExecutePhaseBurst(DimensionSlashDrawer drawer)
		{
			// 爆裂声 + 强震动
			Find.CameraDriver.shaker.DoShake(2.5f);

			// 全屏爆闪
			GameComponent_MurasamaHUD.TriggerFlash(new Color(1f, 0.9f, 0.9f, 0.7f), 12);

			// 大范围破坏声
			SoundDef sfxBurst = DefDatabase<SoundDef>.GetNamedSilentFail("Murasama_HitInorganic");
			if (sfxBurst != null)
				sfxBurst.PlayOneShot(new TargetInfo(sequencePawn.Position, sequenceMap, false));

			// 范围秒杀
			foreach (Thing t in GenRadial.RadialDistinctThingsAround(
				sequencePawn.Position, sequenceMap, AbilityRadius, useCenter: true))
			{
				if (t == sequencePawn) continue;
				bool isKillable = t.def.useHitPoints || t is Pawn;
				if (!isKillable) continue;
				if (t is Pawn tPawn && !GenHostility.HostileTo(tPawn, sequencePawn)) continue;

				// Each target takes five separate 75-point Cut hits, 375 in total before armour,
				// with armour penetration 1.
				for (int i = 0; i < 5; i++)
				{
					t.TakeDamage(new DamageInfo(
						def:            DamageDefOf.Cut,
						amount:         75f,
						armorPenetration: 1f,
						angle:          -1f,
						instigator:     sequencePawn,
						weapon:         sequenceWeapon.def,
						category:       DamageInfo.SourceCategory.ThingOrUnknown));
				}

				var animComp = sequenceWeapon.TryGetComp<CompMurasamaAnimator>();
				animComp?.EmitImpactEffects(sequenceMap, t.DrawPos, 150f, t);
			}

			// Phase 2 视觉
			if (drawer != null)
			{
				for (int i = 0; i < 6; i++)
					SpawnRandomLineSlash(drawer, sequenceCenter, AbilityRadius * 0.9f, true, 1.4f, false, false);

				SpawnArcRing(drawer, sequenceCenter, AbilityRadius, 12, false, false);

				for (int i = 0; i < 10; i++)
					SpawnGlassCrack(drawer, sequenceCenter, AbilityRadius * 0.9f, false);

				for (int i = 0; i < SlashCount; i++)
				{
					// The offset is picked in a square and pulled back onto the circle. For
					// example, (12, 12) with radius 15 has length about 16.97, so it is scaled to
					// about (10.6, 10.6).
					Vector3 offset = new Vector3(Rand.Range(-AbilityRadius, AbilityRadius), 0f, Rand.Range(-AbilityRadius, AbilityRadius));
					if (offset.magnitude > AbilityRadius)
						offset = offset.normalized * AbilityRadius;

					drawer.AddSlash(sequenceCenter + offset, Rand.Range(0f, 360f), Rand.Range(SlashLengthMin, SlashLengthMax), 180);
				}
			}
		}

		// 生成大范围极速划痕
		private static void SpawnRandomLineSlash(DimensionSlashDrawer drawer, Vector3 center, float radius,
			bool isWhite, float lengthMult, bool teleportPawn, bool isPhase1)
		{
			Vector3 pos = new Vector3(Rand.Range(-radius, radius), 0f, Rand.Range(-radius, radius));
			if (pos.magnitude > radius) pos = pos.normalized * radius;

			// Length is 1.3× the public slash range, so 28.6–52 with the defaults, multiplied by
			// lengthMult.
			float len   = Rand.Range(SlashLengthMin * 1.3f, SlashLengthMax * 1.3f) * lengthMult;
			float thick = Rand.Range(0.08f, 0.24f);
			float angle = Rand.Range(0f, 360f);

			Color col = isWhite
				? new Color(1f, 1f, 1f, Rand.Range(0.6f, 1f))
				: new Color(Rand.Range(0.7f, 1f), 0f, 0f, Rand.Range(0.7f, 1f));

			Vector3 worldPos = center + pos;
			drawer.AddLineSlash(worldPos, angle, len, thick, col, Rand.Range(6, 14), Rand.Range(8, 16), isPhase1);


			// The wielder moves only when the slash centre is an in-bounds, walkable cell.
			// Otherwise it stays where it is.
			if (teleportPawn && sequencePawn != null && sequenceMap != null)
			{
				IntVec3 cell = worldPos.ToIntVec3();
				if (cell.InBounds(sequenceMap) && cell.Walkable(sequenceMap))
				{
					sequencePawn.Position = cell;
					sequencePawn.Drawer.tweener.ResetTweenedPosToRoot();
				}
			}
		}

		private static void SpawnArcRing(DimensionSlashDrawer drawer, Vector3 center, float radius,
			int count, bool isWhite, bool isPhase1)
		{
			for (int i = 0; i < count; i++)
			{
				// Points are spaced evenly with ±15° jitter, so count 8 gives about 45° steps. Sin
				// goes on x and Cos on z, so 0° points along +z. The extra 90° lays each slash
				// along the ring's tangent.
				float angle = (360f / count) * i + Rand.Range(-15f, 15f);
				float rad   = angle * Mathf.Deg2Rad;
				Vector3 pos = center + new Vector3(Mathf.Sin(rad) * radius, 0f, Mathf.Cos(rad) * radius);
				float len   = Rand.Range(SlashLengthMin * 0.65f, SlashLengthMax * 0.91f);
				float thick = Rand.Range(0.065f, 0.156f);

				Color col = isWhite
					? new Color(1f, 1f, 1f, Rand.Range(0.5f, 0.9f))
					: new Color(Rand.Range(0.6f, 1f), 0f, 0f, Rand.Range(0.6f, 0.9f));

				drawer.AddLineSlash(pos, angle + 90f, len, thick, col,
					Rand.Range(5, 10), Rand.Range(10, 20), isPhase1);
			}
		}

		private static void SpawnGlassCrack(DimensionSlashDrawer drawer, Vector3 center, float radius,
			bool isPhase1)
		{
			// A crack runs outward along one random direction. It starts within 30% of the radius
			// and ends at 40–100% of it. The end is then nudged by up to ±15% on each axis. With
			// radius 13.5, that is a start within 4.05, an end at 5.4–13.5, and a jitter of
			// ±2.025.
			float angle = Rand.Range(0f, 360f) * Mathf.Deg2Rad;
			float startDist  = Rand.Range(0f, radius * 0.3f);
			float endDist  = Rand.Range(radius * 0.4f, radius);

			Vector3 start  = center + new Vector3(Mathf.Sin(angle) * startDist, 0f, Mathf.Cos(angle) * startDist);
			Vector3 end    = center + new Vector3(Mathf.Sin(angle) * endDist, 0f, Mathf.Cos(angle) * endDist);
			end           += new Vector3(Rand.Range(-radius * 0.15f, radius * 0.15f), 0f,
										  Rand.Range(-radius * 0.15f, radius * 0.15f));

			float thick = Rand.Range(0.03f, 0.08f);
			Color col   = Rand.Bool
				? new Color(1f, 1f, 1f, Rand.Range(0.4f, 0.8f))
				: new Color(0.8f, 0.1f, 0.1f, Rand.Range(0.5f, 0.9f));

			drawer.AddCrackLine(start, end, thick, col,
				Rand.Range(15, 30), Rand.Range(20, 40), isPhase1);
		}
	}
}
