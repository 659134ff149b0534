/*
 * Picks a melee swing sound for the psychic knife from a list of Mercenary events, separately for
 * tap and charged swings, and caches the choice. The first call tries each event in order and
 * keeps the first one that PlaySound reports as playing. If none plays, an empty string is cached
 * and Silver's own throw sound plays instead.
 */
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.SkillStates
{
    internal static class KnifeSound
    {
        private static readonly string[] tapEvents = { "Play_merc_sword_swing", "Play_merc_m1_hard_swing", "Play_merc_shift_slice" };
        private static readonly string[] chargedEvents = { "Play_merc_m1_hard_swing", "Play_merc_shift_slice", "Play_merc_m2_uppercut", "Play_merc_sword_swing" };
        private static string tapFound;
        private static string chargedFound;

        internal static void Play(GameObject source, bool charged)
        {
            if (!source) return;
            string[] pool = charged ? chargedEvents : tapEvents;
            string remembered = charged ? chargedFound : tapFound;
            if (remembered != null)
            {
                // Later calls reuse the cached name, falling back to the throw sound when the name
                // is empty or fails to play.
                if (remembered.Length == 0 || Util.PlaySound(remembered, source) == 0u)
                    Util.PlaySound("Play_silver_psych_throw", source);
                return;
            }
            foreach (string sfx in pool)
                if (Util.PlaySound(sfx, source) != 0u) { Remember(charged, sfx); return; }
            Remember(charged, "");
            Util.PlaySound("Play_silver_psych_throw", source);
        }

        private static void Remember(bool charged, string name)
        {
            if (charged) chargedFound = name; else tapFound = name;
            Log.Info("[Silver] som da Psychic Knife (" + (charged ? "carregado" : "tap") + "): " + (name.Length > 0 ? name : "nenhum do Mercenary encontrado, usando o do Silver"));
        }
    }
}
