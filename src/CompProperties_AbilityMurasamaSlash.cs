/*
 * Holds the slash, armour-piercing and burn values with their constructor defaults, and links the
 * ability to the comp class that performs the toggle.
 */
using RimWorld;

namespace Murasama
{
    public class CompProperties_AbilityMurasamaSlash : CompProperties_AbilityEffect
    {
        public float slashDamage;
        public float armorPenetration;
        public float burnDamage;

        public CompProperties_AbilityMurasamaSlash()
        {
            slashDamage = 120f;
            armorPenetration = 0.85f;
            burnDamage = 40f;
            compClass = typeof(CompAbilityEffect_MurasamaSlash);
        }
    }
}
