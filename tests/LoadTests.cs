/*
 * Checks that building a Session loads the mod. The Harmony patch classes are applied under the
 * local.Murasama owner, the content pack is registered, and every def, translation key and texture
 * the mod names can be found. It also checks that a slash-mode melee hit adds charge and bonus
 * damage. The assembly attribute turns off parallel test runs, because all three test classes
 * share the mod's statics and one game.
 */
using System.Linq;
using Example;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Murasama.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ConstructingTheModAppliesEveryHarmonyPatchClass()
        {
            new Session();
            var patchClasses = typeof(MurasamaMod).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
            Assert.NotEmpty(patchClasses);
            foreach (var type in patchClasses)
            {
                // Only classes declaring a method named Prefix or Postfix are checked; others are
                // skipped.
                if (!type.GetMethods().Any(m => m.Name is "Prefix" or "Postfix")) continue;
                // GetMergedFromType combines the class's HarmonyPatch attributes into one target.
                // Getter targets are resolved with PropertyGetter, and all others with Method.
                var info = HarmonyMethodExtensions.GetMergedFromType(type);
                var target = info.methodType == MethodType.Getter
                    ? AccessTools.PropertyGetter(info.declaringType, info.methodName)
                    : AccessTools.Method(info.declaringType, info.methodName);
                // GetPatchInfo returns null for an unpatched method, so a missing patch throws
                // here instead of failing the Contains check.
                Assert.Contains("local.Murasama", Harmony.GetPatchInfo(target).Owners);
            }
            Assert.Contains(MurasamaMod.ContentPack, PlayDataLoader.Mods.Select(m => m.Content));
        }

        [Fact]
        public void LoadedGameFindsEveryDefKeyAndTextureTheModNames()
        {
            new Session();
            Assert.NotNull(DefDatabase<ThingDef>.GetNamedSilentFail("Murasama"));
            Assert.NotNull(DefDatabase<AbilityDef>.GetNamedSilentFail("Ability_MurasamaSlash"));
            Assert.NotNull(DefDatabase<FleckDef>.GetNamedSilentFail("MurasamaFireParticle"));
            foreach (var h in new[] { "Hediff_MurasamaSlashMode", "Hediff_MurasamaParryMode" })
                Assert.NotNull(DefDatabase<HediffDef>.GetNamedSilentFail(h));
            foreach (var s in new[] { "LetsDance", "Parry", "Sheathe", "CounterAttack", "Swing", "HitInorganic", "HitOrganic" })
                Assert.NotNull(DefDatabase<SoundDef>.GetNamedSilentFail("Murasama_" + s));
            foreach (var k in new[] { "CounterMessage", "DimensionSlash_Label", "DimensionSlash_Desc", "ScarletDash_Label",
                         "ScarletDash_Desc", "Counterattack_Label", "Counterattack_Desc", "Parry_Label", "Parry_Label_ON",
                         "Parry_Desc", "NotEnoughCharge", "SlashModeRequired", "CannotUseWhileParrying" })
                Assert.True(("Murasama_" + k).CanTranslate(), k);
            // The Needs key fills in its argument, so "40" yields the full "needs 40%" sentence
            // that the gizmo tests expect.
            Assert.Equal("Not enough charge (needs 40%).", (string)"Murasama_NotEnoughCharge_Needs".Translate("40"));
            foreach (var t in new[] { "Weapons/Murasama", "Weapons/MurasamaGlow", "Weapons/MurasamaFinish", "Weapons/MuraBreakerSlash",
                         "Weapons/MurasamaHeld", "Weapons/MurasamaHeld2", "UI/Mura", "UI/SwordStanceBottom", "UI/SwordStanceTop",
                         "UI/SwordStanceFull", "Icon/Let's_Dance!", "Effects/Line" })
                Assert.NotNull(ContentFinder<Texture2D>.Get(t, false));
            // Single requires exactly one slash comp on the ability, and its compClass must be
            // CompAbilityEffect_MurasamaSlash.
            var slash = DefDatabase<AbilityDef>.GetNamed("Ability_MurasamaSlash").comps.OfType<CompProperties_AbilityMurasamaSlash>().Single();
            Assert.Equal(typeof(CompAbilityEffect_MurasamaSlash), slash.compClass);
        }

        [Fact]
        public void SlashModeMeleeHitAddsChargeAndBonusDamage()
        {
            var s = JobTests.Start();
            s.Run("cast");
            Assert.True(CompAbilityEffect_MurasamaSlash.IsSlashModeActive(s.colonist));
            int before = s.hostiles[0].HitPoints;
            string output = s.Run("attack 0");
            Assert.Contains("Murasama_HitOrganic", output);
            // One slash-mode hit raises charge from 0 to 0.1. The raider loses 30 + 120 + 40 =
            // 190, and the weapon starts a slash.
            Assert.Equal(0.1f, GameComponent_MurasamaHUD.charge, 3);
            Assert.Equal(before - 30 - 120 - 40, s.hostiles[0].HitPoints);
            Assert.True(s.weapon.GetComp<CompMurasamaAnimator>().IsSlashing);
            // Dropping the weapon ends slash mode.
            s.Run("drop");
            Assert.False(CompAbilityEffect_MurasamaSlash.IsSlashModeActive(s.colonist));
        }
    }
}
