// Stand-in for R2API's modded damage types, carried from an attack onto each hit it deals.
using RoR2;

namespace R2API
{
    public static class DamageAPI
    {
        public enum ModdedDamageType
        {
        }

        private static int reserved;

        public static ModdedDamageType ReserveDamageType()
        {
            return (ModdedDamageType)(++reserved);
        }

        public static void AddModdedDamageType(OverlapAttack overlapAttack, ModdedDamageType moddedDamageType)
        {
            overlapAttack.damageType.moddedDamageTypes |= 1UL << (int)moddedDamageType;
        }

        public static bool HasModdedDamageType(DamageInfo damageInfo, ModdedDamageType moddedDamageType)
        {
            return (damageInfo.damageType.moddedDamageTypes & 1UL << (int)moddedDamageType) != 0;
        }
    }
}
