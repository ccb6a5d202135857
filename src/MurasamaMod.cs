/*
 * Sets up the mod and the parry stance. The Mod constructor keeps the content pack and applies
 * every Harmony patch in the assembly. A startup hook then loads effect materials from an asset
 * bundle. Parry state is simply whether the pawn has a certain hediff. While a pawn holding the
 * Murasama has it, all incoming damage is absorbed, each block costs 0.01 of the shared HUD
 * charge, and TickParryDrain drains more over time. An empty charge ends the stance. The stance
 * also blocks melee attacks and ability casting for any pawn with the hediff, whatever it holds.
 */
using UnityEngine;
using Verse;
using Verse.Sound;
using RimWorld;
using HarmonyLib;
using System.IO;

namespace Murasama
{
	[StaticConstructorOnStartup]
	public class MurasamaMod : Mod
	{
		public static Material SlashMaterial;
		public static ModContentPack ContentPack;
		public static Material MatShardIntact;
		public static Material MatShardBroken;
		public static Material MatSlashLine;
		public static Material MatAura;
		public static Material MatBrokenMirror;
		public static Material MatDash;
		public static Material MatScarletFire;

		public MurasamaMod(ModContentPack content) : base(content)
		{
			// The static init below reads this path later, so it must be set before that deferred
			// work runs.
			ContentPack = content;
			var harmony = new Harmony("local.Murasama");
			// PatchAll applies every [HarmonyPatch] class in this assembly, including the three
			// parry patches in this file.
			harmony.PatchAll();
		}
	}

	[StaticConstructorOnStartup]
	public static class MurasamaStaticInit
	{
		static MurasamaStaticInit()
		{
			// This runs after the current loading event finishes, by which point the constructor
			// has stored ContentPack. Cached meshes and materials are cleared first so they can be
			// rebuilt from the new materials.
			LongEventHandler.ExecuteWhenFinished(delegate
			{
				HarmonyPatch_DrawEquipment.ClearMeshes();
				HarmonyPatch_DrawEquipment.ClearMaterials();
				HarmonyPatch_DrawScabbard.ClearMeshes();

				string bundlePath = System.IO.Path.Combine(MurasamaMod.ContentPack.RootDir, "Assets", "murasama_effects");
				// If the bundle is missing or fails to load, an error is logged and every material
				// field stays null.
				if (!File.Exists(bundlePath))
				{
					Log.Error("[Murasama] AssetBundle not found at: " + bundlePath);
					return;
				}

				AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
				if (bundle == null)
				{
					Log.Error("[Murasama] Failed to load AssetBundle at: " + bundlePath);
					return;
				}

				// 间 slash 特效材质
				MurasamaMod.SlashMaterial = bundle.LoadAsset<Material>("mat_MuraSlash");
				if (MurasamaMod.SlashMaterial == null)
				{
					Log.Warning("[Murasama] mat_MuraSlash not found in bundle.");
				}

				// 形态一碎片材质一
				MurasamaMod.MatShardIntact = bundle.LoadAsset<Material>("mat_MuraShardIntact");
				if (MurasamaMod.MatShardIntact == null)
				{
					Log.Warning("[Murasama] mat_MuraShardIntact not found in bundle.");
				}

				// 形态二碎片材质
				MurasamaMod.MatShardBroken = bundle.LoadAsset<Material>("mat_MuraShardBroken");
				if (MurasamaMod.MatShardBroken == null)
				{
					Log.Warning("[Murasama] mat_MuraShardBroken not found in bundle.");
				}

				// 形态二线条材质
				MurasamaMod.MatSlashLine = bundle.LoadAsset<Material>("mat_MuraSlashLine");
				if (MurasamaMod.MatSlashLine == null)
				{
					Log.Warning("[Murasama] mat_MuraSlashLine not found in bundle.");
				}

				// 选区增益区域光环
				MurasamaMod.MatAura = bundle.LoadAsset<Material>("mat_MuraAura");
				if (MurasamaMod.MatAura == null)
				{
					Log.Warning("[Murasama] mat_MuraAura not found in bundle.");
				}

				// 形态二破碎镜面背景
				MurasamaMod.MatBrokenMirror = bundle.LoadAsset<Material>("mat_MuraMirror");
				if (MurasamaMod.MatBrokenMirror == null)
				{
					Log.Warning("[Murasama] mat_MuraMirror not found in bundle.");
				}

				// 基础冲刺拖尾
				MurasamaMod.MatDash = bundle.LoadAsset<Material>("mat_MuraDash");
				if (MurasamaMod.MatDash == null)
				{
					Log.Warning("[Murasama] mat_MuraDash not found in bundle.");
				}

				// 鞘中待机余烬
				MurasamaMod.MatScarletFire = bundle.LoadAsset<Material>("mat_MuraScarletFire");
				if (MurasamaMod.MatScarletFire == null)
				{
					Log.Warning("[Murasama] mat_MuraScarletFire not found in bundle.");
				}

				// Unloading with false frees the bundle itself but keeps the materials already
				// loaded from it.
				bundle.Unload(false);
			});
		}
	}

	public static class MurasamaParryUtility
	{
		/// <summary>
		/// Having this hediff is the only parry state. Every check below looks it up.
		/// </summary>
		private static readonly HediffDef ParryModeDef = HediffDef.Named("Hediff_MurasamaParryMode");
		public static bool IsParrying(Pawn pawn)
		{
			return pawn?.health?.hediffSet?.GetFirstHediffOfDef(ParryModeDef) != null;
		}

		public static void ToggleParry(Pawn pawn)
		{
			if (pawn == null) return;

			if (IsParrying(pawn))
			{
				DeactivateParry(pawn);
			}
			else
			{
				ActivateParry(pawn);
			}
		}

		/// <summary>
		/// Adding the stance twice is prevented. The hediff is added at severity 1.
		/// </summary>
		public static void ActivateParry(Pawn pawn)
		{
			if (IsParrying(pawn)) return;

			Hediff hediff = HediffMaker.MakeHediff(ParryModeDef, pawn);
			hediff.Severity = 1f;
			pawn.health.AddHediff(hediff);

			Messages.Message(pawn.LabelShort + ": Parry stance ON.", pawn, MessageTypeDefOf.PositiveEvent, historical: false);
		}

		/// <summary>
		/// The OFF message is shown even when no hediff was found to remove.
		/// </summary>
		public static void DeactivateParry(Pawn pawn)
		{
			Hediff hediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(ParryModeDef);
			if (hediff != null)
			{
				pawn.health.RemoveHediff(hediff);
			}

			Messages.Message(pawn.LabelShort + ": Parry stance OFF.", pawn, MessageTypeDefOf.NeutralEvent, historical: false);
		}

		public static void OnParryBlock(Pawn pawn, DamageInfo dinfo)
		{
			// Each blocked hit costs 0.01, so a full charge of 1 absorbs 100 hits. The hit that
			// empties the charge is still absorbed, because the prefix has already set absorbed,
			// but it ends the stance with no sound or flash. For example, 0.005 clamps to 0 and
			// the stance ends.
			GameComponent_MurasamaHUD.charge = Mathf.Clamp01(GameComponent_MurasamaHUD.charge - 0.01f);

			if (GameComponent_MurasamaHUD.charge <= 0f)
			{
				DeactivateParry(pawn);
				return;
			}

			SoundDef parrySFX = SoundDef.Named("Murasama_Parry");
			if (parrySFX != null)
				parrySFX.PlayOneShot(new TargetInfo(pawn.Position, pawn.Map, false));

			var animComp = pawn.equipment?.Primary?.TryGetComp<CompMurasamaAnimator>();
			if (animComp != null)
				animComp.TriggerParryFlinch();

			Find.CameraDriver?.shaker?.DoShake(0.15f);

			if (pawn.Map != null)
				FleckMaker.Static(pawn.DrawPos, pawn.Map, FleckDefOf.ExplosionFlash, 1.5f);
		}

		/// <summary>
		/// Only spawned free colonists on the current map are checked. Colonists not holding the
		/// Murasama keep their stance and cost nothing. Leaving slash mode ends the stance.
		/// Otherwise each parrying colonist takes 1/6000 of the shared charge per call, so two
		/// parrying colonists drain it twice as fast.
		/// </summary>
		public static void TickParryDrain()
		{
			if (Find.CurrentMap == null) return;

			foreach (Pawn pawn in Find.CurrentMap.mapPawns.FreeColonistsSpawned)
			{
				if (!IsParrying(pawn)) continue;

				if (pawn.equipment?.Primary?.def.defName != "Murasama")
					continue;

				if (!CompAbilityEffect_MurasamaSlash.IsSlashModeActive(pawn))
				{
					DeactivateParry(pawn);
					continue;
				}

				GameComponent_MurasamaHUD.charge = Mathf.Clamp01(GameComponent_MurasamaHUD.charge - (1f / 6000f));
				
				if (GameComponent_MurasamaHUD.charge <= 0f)
				{
					DeactivateParry(pawn);
					continue;
				}
			}
		}
	}

	[HarmonyPatch(typeof(Pawn), "PreApplyDamage")]
	public static class HarmonyPatch_MurasamaParryNegation
	{
		/// <summary>
		/// High priority makes this prefix run ahead of normal-priority prefixes. Returning false
		/// skips the original PreApplyDamage, and absorbed = true tells its caller the damage was
		/// absorbed.
		/// </summary>
		[HarmonyPriority(Priority.High)]
		[HarmonyPrefix]
		public static bool Prefix(Pawn __instance, ref DamageInfo dinfo, out bool absorbed)
		{
			absorbed = false;

			if (!MurasamaParryUtility.IsParrying(__instance)) return true;

			if (__instance.equipment?.Primary?.def.defName != "Murasama")
				return true;

			absorbed = true;
			MurasamaParryUtility.OnParryBlock(__instance, dinfo);
			return false;
		}
	}

	[HarmonyPatch(typeof(Pawn_MeleeVerbs), "TryMeleeAttack")]
	public static class HarmonyPatch_MurasamaParryMeleeDisable
	{
		[HarmonyPrefix]
		public static bool Prefix(Pawn_MeleeVerbs __instance, ref bool __result)
		{
			// Reports the attack as not made and skips the original, so a parrying pawn never
			// starts a melee attack.
			if (__instance.Pawn != null && MurasamaParryUtility.IsParrying(__instance.Pawn))
			{
				__result = false;
				return false;
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(Ability), "get_CanCast")]
	public static class HarmonyPatch_MurasamaParryAbilityDisable
	{
		[HarmonyPostfix]
		public static void Postfix(Ability __instance, ref AcceptanceReport __result)
		{
			// Only a report that was accepted is replaced, so an earlier rejection keeps its own
			// reason.
			if (!__result.Accepted) return;
			if (__instance.pawn != null && MurasamaParryUtility.IsParrying(__instance.pawn))
			{
				__result = new AcceptanceReport("Cannot cast while parrying.");
			}
		}
	}
}
