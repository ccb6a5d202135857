/*
 * Turns a slash mode on or off for a pawn wielding the Murasama by adding or removing a hediff, so
 * that hediff's presence is the only record of the mode. Apply, the tooltip and the static
 * IsSlashModeActive all read that same hediff. The sound cooldown is a static field, so it is
 * shared by every instance and every pawn.
 */
using RimWorld;
using Verse;
using Verse.Sound;

namespace Murasama
{
    public class CompAbilityEffect_MurasamaSlash : CompAbilityEffect
    {
        private static readonly HediffDef SlashModeDef = HediffDef.Named("Hediff_MurasamaSlashMode");
        /// <summary>
        /// The value is in game ticks and is global across all casters, so one pawn's activation
        /// also silences the others for the cooldown.
        /// </summary>
        private static int lastSoundTick = -1;

        public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
        {
            base.Apply(target, dest);
            var caster = this.parent.pawn;
            if (caster == null) return;
            // The same defName check as Valid, repeated here so that a cast which bypasses Valid
            // still does nothing without the weapon.
            if (caster.equipment?.Primary?.def?.defName != "Murasama") return;

            if (IsSlashModeActive(caster))
            {
                var hediff = caster.health.hediffSet.GetFirstHediffOfDef(SlashModeDef);
                if (hediff != null)
                    caster.health.RemoveHediff(hediff);
                Messages.Message($"{caster.LabelShort}: Murasama slash mode OFF.", caster, MessageTypeDefOf.NeutralEvent, historical: false);
            }
            else
            {
                var hediff = HediffMaker.MakeHediff(SlashModeDef, caster);
                // The severity is fixed at 1 on each activation.
                hediff.Severity = 1f;
                caster.health.AddHediff(hediff);

                // Strict comparison: if the sound last played at tick 1000, it plays again only
                // from tick 1151 on, or at once in a game whose tick count is below 1000.
                if (Find.TickManager.TicksGame > lastSoundTick + 150 || Find.TickManager.TicksGame < lastSoundTick)
                {
                    var sound = SoundDef.Named("Murasama_LetsDance");
                    sound?.PlayOneShot(new TargetInfo(caster.Position, caster.Map));
                    lastSoundTick = Find.TickManager.TicksGame;
                }

                Messages.Message($"{caster.LabelShort}: Murasama slash mode ON.", caster, MessageTypeDefOf.PositiveEvent, historical: false);
            }
        }

        /// <summary>
        /// Null-propagation makes a null pawn or a missing health chain count as inactive instead
        /// of throwing.
        /// </summary>
        public static bool IsSlashModeActive(Pawn pawn)
            => pawn?.health?.hediffSet?.GetFirstHediffOfDef(HediffDef.Named("Hediff_MurasamaSlashMode")) != null;

        public override bool Valid(LocalTargetInfo target, bool throwMessages = false)
        {
            var caster = this.parent.pawn;
            if (caster?.equipment?.Primary?.def?.defName != "Murasama")
            {
                if (throwMessages)
                    Messages.Message("Murasama not equipped.", MessageTypeDefOf.RejectInput, historical: false);
                return false;
            }
            return true;
        }

        public override string ExtraTooltipPart()
        {
            var caster = this.parent?.pawn;
            if (caster == null) return null;
            return IsSlashModeActive(caster)
                ? "Click to deactivate slash mode."
                : "Click to activate slash mode. Every melee hit will unleash a crimson slash.";
        }
    }
}
