/*
 * Runs a server-side hit test for a travelling knife projectile. Each physics step it sweeps an
 * oriented box from the previous position to the current one over entity hurtboxes. It strikes
 * each new living target through `Hit` until `pierce` targets have been struck. Then it raycasts
 * the same segment against world geometry and removes itself on contact. `last` carries the
 * previous position between steps. `alreadyHit` and `hits` persist for the knife's lifetime.
 */
using RoR2;
using RoR2.Projectile;
using SilverTheHedgehog.Modules;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// A flat knife that travels as far as it is thrown and does not come back.
    /// Damage is tested with a box over the distance covered each physics step,
    /// from where it was to where it is, so nothing is passed through at speed.
    /// Each creature is struck once and PIERCE of them is the limit. The ground
    /// ends it, and so does a wall.
    /// </summary>
    public class PsychicKnifeProjectile : MonoBehaviour
    {
        /// <summary>
        /// Shared by every knife; any overlaps beyond 64 in one step are not seen that step.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[64];

        public float halfWidth = 0.8f;
        public float halfHeight = 0.6f;
        /// <summary>
        /// Number of distinct targets after which the knife is destroyed.
        /// </summary>
        public int pierce = 3;

        public GameObject hitEffect;
        public GameObject worldEffect;

        private ProjectileController controller;
        private ProjectileDamage projectileDamage;
        private TeamFilter teamFilter;

        /// <summary>
        /// Keyed by health component, so several hurtboxes of one creature count as a single hit.
        /// </summary>
        private readonly HashSet<HealthComponent> alreadyHit = new HashSet<HealthComponent>();
        private Vector3 last;
        private bool started;
        private int hits;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
            teamFilter = GetComponent<TeamFilter>();
        }

        private void FixedUpdate()
        {
            // Only the server sweeps and deals damage; clients never run the rest.
            if (!NetworkServer.active) return;

            Vector3 position = transform.position;
            if (!started)
            {
                // a step behind, so the very first sweep already covers the muzzle
                // instead of starting empty where the prefab was instantiated
                started = true;
                // Example: on the first step the segment is 0.5 units long behind the spawn point.
                last = position - transform.forward * 0.5f;
            }

            Vector3 travel = position - last;
            float distance = travel.magnitude;

            Quaternion rotation = transform.rotation;
            Vector3 center = (last + position) * 0.5f;
            // Depth is half the travelled distance plus 0.4 padding: a 2-unit step gives a z
            // extent of 1.4, a 2.8-unit box. The box is turned by the knife's rotation, so it
            // lines up with the segment only while the knife moves along its forward axis.
            Vector3 extents = new Vector3(halfWidth, halfHeight, distance * 0.5f + 0.4f);

            int count = Physics.OverlapBoxNonAlloc(center, extents, buffer, rotation,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            GameObject owner = controller ? controller.owner : null;

            for (int i = 0; i < count; i++)
            {
                HurtBox hurtBox = buffer[i] ? buffer[i].GetComponent<HurtBox>() : null;
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !health.alive) continue;
                // Skips the thrower and anything already struck by this knife.
                if (health.gameObject == owner || alreadyHit.Contains(health)) continue;
                if (teamFilter && !FriendlyFireManager.ShouldDirectHitProceed(health, teamFilter.teamIndex))
                {
                    continue;
                }

                // Marked before damage, so a target is never counted twice within the same loop.
                alreadyHit.Add(health);
                Hit(health, hurtBox, owner);
                hits++;
                // With pierce 3, the third distinct target destroys the knife, and later overlaps
                // that step are ignored.
                if (hits >= pierce)
                {
                    Destroy(gameObject);
                    return;
                }
            }

            // Skips the world check when the knife barely moved, which also keeps `travel /
            // distance` from dividing by zero.
            if (distance > 0.001f)
            {
                // Runs after the entity pass, so a creature in front of a wall within the same
                // step is still struck before the knife ends.
                if (Physics.Raycast(last, travel / distance, out RaycastHit hit, distance,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    if (worldEffect)
                    {
                        EffectManager.SpawnEffect(worldEffect, new EffectData
                        {
                            origin = hit.point,
                            rotation = Util.QuaternionSafeLookRotation(hit.normal),
                            scale = 1f,
                        }, true);
                    }
                    Destroy(gameObject);
                    return;
                }
            }

            // Not reached after a destroy, which always returns first.
            last = position;
        }

        private void Hit(HealthComponent health, HurtBox hurtBox, GameObject owner)
        {
            // Each missing component falls back to a default: zero damage, no crit, proc
            // coefficient 1, generic damage type.
            DamageInfo info = new DamageInfo
            {
                attacker = owner,
                inflictor = gameObject,
                damage = projectileDamage ? projectileDamage.damage : 0f,
                crit = projectileDamage && projectileDamage.crit,
                procCoefficient = controller ? controller.procCoefficient : 1f,
                position = hurtBox.transform.position,
                force = transform.forward * 300f,
                damageColorIndex = projectileDamage ? projectileDamage.damageColorIndex : DamageColorIndex.Default,
                damageType = new DamageTypeCombo(
                    projectileDamage ? projectileDamage.damageType.damageType : DamageType.Generic,
                    projectileDamage ? projectileDamage.damageType.damageTypeExtended : DamageTypeExtended.Generic,
                    DamageSource.Primary),
            };
            // one kill must not cash the hold out, and the first thing in the line
            // has to be the one that gives the reserve back, or the cost is profit
            R2API.DamageAPI.AddModdedDamageType(ref info.damageType, DamageTypes.psychicHoldOnKill);
            // `hits` is incremented only after this call, so the first target sees 0 and every
            // later target gets the no-refill tag.
            if (hits > 0) R2API.DamageAPI.AddModdedDamageType(ref info.damageType, DamageTypes.psychicKnifeNoRefill);
            health.TakeDamage(info);
            // Raises the on-hit and on-hit-all events for this strike beside the direct damage
            // call.
            GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            GlobalEventManager.instance.OnHitAll(info, health.gameObject);

            if (hitEffect)
            {
                EffectManager.SpawnEffect(hitEffect, new EffectData
                {
                    origin = info.position,
                    rotation = transform.rotation,
                    scale = 1f,
                }, true);
            }

        }
    }
}
