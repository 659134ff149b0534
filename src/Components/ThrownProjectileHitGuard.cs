using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// Sits on an enemy projectile Silver threw back: its hits on the thrower's team are rejected.
    /// </summary>
    public class ThrownProjectileHitGuard : MonoBehaviour
    {
        public TeamIndex team;

        internal static void RejectHitsOnTeam(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            var guard = damageInfo != null && damageInfo.inflictor ? damageInfo.inflictor.GetComponent<ThrownProjectileHitGuard>() : null;
            if (guard && self && self.body && self.body.teamComponent && self.body.teamComponent.teamIndex == guard.team) damageInfo.rejected = true;
            orig(self, damageInfo);
        }
    }
}
