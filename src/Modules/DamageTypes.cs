using R2API;

namespace SilverTheHedgehog.Modules
{
    public static class DamageTypes
    {
        // An enemy killed by damage of this type floats in a hold, ready to be grabbed.
        public static DamageAPI.ModdedDamageType psychicHoldOnKill;

        // An enemy killed by the psychic ball is launched away.
        public static DamageAPI.ModdedDamageType psychicBallLaunchOnKill;

        // Knife hits after the first pierce restore no Boost.
        public static DamageAPI.ModdedDamageType psychicKnifeNoRefill;

        internal static void Initialize()
        {
            psychicHoldOnKill = DamageAPI.ReserveDamageType();
            psychicBallLaunchOnKill = DamageAPI.ReserveDamageType();
            psychicKnifeNoRefill = DamageAPI.ReserveDamageType();
        }
    }
}
