/*
 * Plays a knife hit sound each time the component is enabled. The first enable searches the event
 * list and caches the first name that `Util.PlaySound` returns a nonzero id for. That search also
 * plays it. Every later enable, on any instance, reuses the cached name, or plays nothing if none
 * matched.
 */
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// Plays the knife's hit sound when enabled. The first event from the list
    /// that the sound banks accept is remembered and used from then on.
    /// </summary>
    public class PsychicKnifeHitSound : MonoBehaviour
    {
        // Searched in order. Found once, at first use, because the names have to
        // exist in the game's sound banks and those are not known at compile time.
        private static readonly string[] events =
        {
            "Play_merc_sword_impact",
            "Play_merc_m1_impact",
            "Play_merc_impact",
            "Play_merc_shift_impact",
        };

        /// <summary>
        /// Three states: null means not searched yet, empty means searched with no match, otherwise
        /// the event to play.
        /// </summary>
        private static string found;

        private void OnEnable()
        {
            if (found != null)
            {
                if (found.Length > 0) Util.PlaySound(found, gameObject);
                return;
            }

            for (int i = 0; i < events.Length; i++)
            {
                // A zero return is treated as a rejected event and the next name is tried.
                if (Util.PlaySound(events[i], gameObject) != 0u)
                {
                    found = events[i];
                    Log.Info("[Silver] som de acerto da Psychic Knife: " + events[i]);
                    return;
                }
            }

            // An empty string stops later enables from searching again and makes them silent.
            found = "";
            Log.Info("[Silver] som de acerto da Psychic Knife: nenhum do Mercenary encontrado");
        }
    }
}
