/*
 * Turns an exploding projectile into a proximity mine on the server. Every fixed step it overlaps
 * a sphere of `radius` against entity hurtboxes. On the first living target that is not the owner
 * and that friendly-fire rules let the team hit, it calls `Detonate` and stops.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// The Grab Gather sphere blows up when an enemy walks across it. The server
    /// checks around it on its fixed step and, as soon as something that is not the
    /// thrower and may be hit by the thrower's team comes near, detonates.
    /// </summary>
    public class PsychicProximityFuse : MonoBehaviour
    {
        /// <summary>
        /// Shared by all fuses; overlaps past 32 in one step are dropped.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[32];

        /// <summary>
        /// Kept small enough that it does not detonate from something circling it,
        /// large enough that a real step over the marker does.
        /// </summary>
        public float radius = 1f;

        private ProjectileController controller;
        private TeamFilter teamFilter;
        private ProjectileExplosion explosion;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            teamFilter = GetComponent<TeamFilter>();
            explosion = GetComponent<ProjectileExplosion>();
        }

        private void FixedUpdate()
        {
            // Without an explosion or a team filter the fuse is inert.
            if (!NetworkServer.active || !explosion || !teamFilter) return;

            Vector3 position = transform.position;
            int count = Physics.OverlapSphereNonAlloc(position, radius, buffer,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            GameObject owner = controller ? controller.owner : null;

            for (int i = 0; i < count; i++)
            {
                Collider collider = buffer[i];
                HurtBox hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !health.alive) continue;
                if (health.gameObject == owner) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(health, teamFilter.teamIndex)) continue;

                // Only the first qualifying hurtbox matters; the method returns straight after.
                explosion.Detonate();
                return;
            }
        }
    }
}
