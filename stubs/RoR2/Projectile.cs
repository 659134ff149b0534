// Stand-in for the game's projectiles (not the real game): firing spawns the prefab with owner, team,
// damage, crit and target; a simple projectile flies straight along its forward for its lifetime; an
// impact on an enemy hurtbox or the world reaches the projectile's impact behaviours; an impact explosion
// fires a blast attack; the target finder and steering home on enemies; ghosts follow their projectile.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact, estimatedImpactNormal;
    }
    public interface IProjectileImpactBehavior { void OnProjectileImpact(ProjectileImpactInfo impactInfo); }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force, speedOverride;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
        public ProcChainMask procChainMask;
    }

    public class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager instanceValue;
        public static ProjectileManager instance
        {
            get { if (!instanceValue) instanceValue = new GameObject("ProjectileManager").AddComponent<ProjectileManager>(); return instanceValue; }
        }
        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageType = null)
            => FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit, damageColorIndex = damageColorIndex, target = target, speedOverride = speedOverride, damageTypeOverride = damageType });
        /// <summary>
        /// This always instantiates and spawns the projectile on the local instance, with no client
        /// path, unlike the game, where a client sends a fire request to the server and only the
        /// server spawns the projectile.
        /// </summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            var projectile = Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = projectile.GetComponent<ProjectileController>();
            if (controller) { controller.owner = info.owner; controller.procChainMask = info.procChainMask; }
            var filter = projectile.GetComponent<TeamFilter>();
            var ownerTeam = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
            if (filter) filter.teamIndex = ownerTeam ? ownerTeam.teamIndex : TeamIndex.None;
            var damage = projectile.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
                damage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            var target = projectile.GetComponent<ProjectileTargetComponent>();
            if (target && info.target) target.target = info.target.transform;
            var simple = projectile.GetComponent<ProjectileSimple>();
            if (simple && info.speedOverride >= 0f) simple.desiredForwardSpeed = info.speedOverride;
            NetworkServer.Spawn(projectile);
        }
    }

    public class ProjectileController : NetworkBehaviour
    {
        public GameObject ghostPrefab;
        public bool allowPrediction = true, cannotBeDeleted;
        public string startSound = "";
        /// <summary>
        /// The flight sound loop is stored but never played in this stub, unlike the game's
        /// controller, which starts the loop when the projectile starts.
        /// </summary>
        public RoR2.Audio.LoopSoundDef flightSoundLoop;
        public float procCoefficient = 1f;
        [NonSerialized] public GameObject owner;
        [NonSerialized] public ProjectileGhostController ghost;
        [NonSerialized] public ProcChainMask procChainMask;
        [NonSerialized] bool ignoreOwner = true, impacted;
        [NonSerialized] Vector3 lastPosition;
        public GameObject Networkowner { get => owner; set => owner = value; }
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public void IgnoreCollisionsWithOwner(bool ignore) => ignoreOwner = ignore;

        void Awake() => lastPosition = transform.position;
        void OnEnable() => InstanceTracker.Add(this);
        void OnDisable() => InstanceTracker.Remove(this);
        void Start()
        {
            lastPosition = transform.position;
            if (ghostPrefab)
            {
                var ghostObject = Instantiate(ghostPrefab, transform.position, transform.rotation);
                ghost = ghostObject.GetComponent<ProjectileGhostController>();
                if (ghost) ghost.authorityTransform = transform;
            }
            Util.PlaySound(startSound, gameObject);
        }
        void OnDestroy() { if (ghost) Destroy(ghost.gameObject); }

        /// <summary>Sweeps the projectile's collider from where it was to where it is; the first enemy hurtbox or world surface met is an impact.</summary>
        void FixedUpdate()
        {
            var collider = GetComponent<Collider>();
            var from = lastPosition;
            lastPosition = transform.position;
            if (!collider || !collider.enabled) return;
            float radius = collider.bounds.extents.x;
            var travel = transform.position - from;
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            // Impacts here come from sweeping a sphere from the last position to the current one,
            // or from an overlap test when the projectile has not moved, unlike the game, which
            // gets impacts from Unity collision and trigger callbacks; only the first qualifying
            // hit in a step reaches the impact behaviours.
            var hits = travel.sqrMagnitude > 1e-8f
                ? Physics.SphereCastAll(from, radius, travel, travel.magnitude, mask, QueryTriggerInteraction.Ignore)
                : Physics.OverlapSphere(transform.position, radius, mask, QueryTriggerInteraction.Ignore).Select(c => new RaycastHit { collider = c, point = c.ClosestPoint(transform.position), normal = -transform.forward }).ToArray();
            foreach (var hit in hits)
            {
                if (!this || !gameObject.activeInHierarchy) return;
                if (!hit.collider || hit.collider.transform.IsChildOf(transform)) continue;
                var hurtBox = hit.collider.GetComponent<HurtBox>();
                if (hurtBox)
                {
                    var health = hurtBox.healthComponent;
                    if (!health || (ignoreOwner && owner && health.gameObject == owner)) continue;
                    if (!FriendlyFireManager.ShouldDirectHitProceed(health, teamFilter ? teamFilter.teamIndex : TeamIndex.None)) continue;
                }
                else if (hit.collider.gameObject.layer != LayerIndex.world.intVal) continue;
                var info = new ProjectileImpactInfo { collider = hit.collider, estimatedPointOfImpact = hit.distance > 0f ? hit.point : transform.position, estimatedImpactNormal = hit.normal };
                foreach (var behavior in GetComponents<IProjectileImpactBehavior>()) behavior.OnProjectileImpact(info);
                impacted = true;
                break;
            }
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        [NonSerialized] public Transform authorityTransform;
        public bool inheritScaleFromProjectile;
        void LateUpdate()
        {
            if (!authorityTransform) { Destroy(gameObject); return; }
            transform.position = authorityTransform.position;
            transform.rotation = authorityTransform.rotation;
            if (inheritScaleFromProjectile) transform.localScale = authorityTransform.localScale;
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        [NonSerialized] public float damage, force;
        [NonSerialized] public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f, lifetime = 5f, deltaHeight;
        public bool updateAfterFiring, enableVelocityOverLifetime, oscillate;
        public AnimationCurve velocityOverLifetime;
        [NonSerialized] float stopwatch;
        void Start() => SetVelocity();
        void SetVelocity()
        {
            var rb = GetComponent<Rigidbody>();
            float speed = desiredForwardSpeed * (enableVelocityOverLifetime && velocityOverLifetime != null ? velocityOverLifetime.Evaluate(stopwatch / Mathf.Max(0.01f, lifetime)) : 1f);
            if (rb && !rb.isKinematic) rb.velocity = transform.forward * speed;
            else if (!rb) transform.position += transform.forward * speed * Time.fixedDeltaTime;
        }
        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (updateAfterFiring || enableVelocityOverLifetime || !GetComponent<Rigidbody>()) SetVelocity();
            if (stopwatch > lifetime) Destroy(gameObject);
        }
    }

    public class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius, blastDamageCoefficient = 1f, blastProcCoefficient = 1f;
        public Vector3 bonusBlastForce;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public AttackerFiltering blastAttackerFiltering;
        public GameObject explosionEffect, childrenProjectilePrefab;
        public bool fireChildren, canRejectForce = true;
        public int childrenCount;
        public float childrenDamageCoefficient = 0.1f;
        [NonSerialized] protected bool alive = true;

        /// <summary>Explodes on the server with the projectile's owner, team and damage, then removes the projectile.</summary>
        public void Detonate()
        {
            if (!alive) return;
            alive = false;
            if (NetworkServer.active)
            {
                var controller = GetComponent<ProjectileController>();
                var damage = GetComponent<ProjectileDamage>();
                var filter = GetComponent<TeamFilter>();
                if (explosionEffect) EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
                if (damage && blastRadius > 0f)
                {
                    new BlastAttack
                    {
                        attacker = controller ? controller.owner : null, inflictor = gameObject, teamIndex = filter ? filter.teamIndex : TeamIndex.None,
                        position = transform.position, radius = blastRadius, baseDamage = damage.damage * blastDamageCoefficient, crit = damage.crit,
                        procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient, falloffModel = falloffModel,
                        damageType = damage.damageType, baseForce = damage.force, bonusForce = bonusBlastForce, attackerFiltering = blastAttackerFiltering,
                        damageColorIndex = damage.damageColorIndex, canRejectForce = canRejectForce
                    }.Fire();
                }
                if (fireChildren && childrenProjectilePrefab && damage)
                    for (int i = 0; i < childrenCount; i++)
                        ProjectileManager.instance.FireProjectile(childrenProjectilePrefab, transform.position, UnityEngine.Random.rotation, controller ? controller.owner : null, damage.damage * childrenDamageCoefficient, damage.force, damage.crit);
            }
            Destroy(gameObject);
        }
    }

    public class ProjectileImpactExplosion : ProjectileExplosion, IProjectileImpactBehavior
    {
        public bool destroyOnEnemy = true, destroyOnWorld = true, timerAfterImpact, explodeOnLifeTimeExpiration = true;
        public float lifetime = 10f, lifetimeAfterImpact;
        public GameObject impactEffect;
        [NonSerialized] float stopwatch, stopwatchAfterImpact;
        [NonSerialized] bool hasImpact;
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!alive) return;
            var hurtBox = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            if (impactEffect) EffectManager.SimpleImpactEffect(impactEffect, impactInfo.estimatedPointOfImpact, -impactInfo.estimatedImpactNormal, true);
            if (hurtBox ? destroyOnEnemy : destroyOnWorld) { transform.position = impactInfo.estimatedPointOfImpact; Detonate(); }
            else if (timerAfterImpact) hasImpact = true;
        }
        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (hasImpact) stopwatchAfterImpact += Time.fixedDeltaTime;
            if ((stopwatch >= lifetime && explodeOnLifeTimeExpiration) || (hasImpact && stopwatchAfterImpact >= lifetimeAfterImpact)) Detonate();
        }
    }


    public class ProjectileStickOnImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        [NonSerialized] public bool stuck;
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (stuck) return;
            stuck = true;
            var rb = GetComponent<Rigidbody>();
            if (rb) { rb.velocity = Vector3.zero; rb.isKinematic = true; }
            transform.SetParent(impactInfo.collider.transform, true);
        }
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        [NonSerialized] public Transform target;
    }

    public class ProjectileDirectionalTargetFinder : MonoBehaviour
    {
        public float lookRange = 20f, lookCone = 30f, targetSearchInterval = 0.5f, flierAltitudeTolerance = float.PositiveInfinity;
        /// <summary>
        /// Nothing in this stub reads ignoreAir or flierAltitudeTolerance, so flying targets are
        /// never excluded or limited by height, unlike the game's target finder, which filters
        /// candidates on both.
        /// </summary>
        public bool onlySearchIfNoTarget, allowTargetLoss = true, testLoS, ignoreAir;
        [NonSerialized] float stopwatch;
        void FixedUpdate()
        {
            stopwatch -= Time.fixedDeltaTime;
            if (stopwatch > 0f) return;
            stopwatch = targetSearchInterval;
            var targetComponent = GetComponent<ProjectileTargetComponent>();
            if (!targetComponent) return;
            if (allowTargetLoss && targetComponent.target)
            {
                var box = targetComponent.target.GetComponent<HurtBox>();
                if (box && (!box.healthComponent || !box.healthComponent.alive)) targetComponent.target = null;
            }
            if (onlySearchIfNoTarget && targetComponent.target) return;
            var filter = GetComponent<TeamFilter>();
            var search = new BullseyeSearch
            {
                searchOrigin = transform.position, searchDirection = transform.forward, maxDistanceFilter = lookRange, maxAngleFilter = lookCone,
                teamMaskFilter = TeamMask.GetEnemyTeams(filter ? filter.teamIndex : TeamIndex.None), filterByLoS = testLoS, sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            var found = search.GetResults().FirstOrDefault();
            if (found) targetComponent.target = found.transform;
            else if (allowTargetLoss) targetComponent.target = null;
        }
    }

    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public float rotationSpeed = 90f;
        public bool yAxisOnly;
        void FixedUpdate()
        {
            var targetComponent = GetComponent<ProjectileTargetComponent>();
            if (!targetComponent || !targetComponent.target) return;
            var to = targetComponent.target.position - transform.position;
            if (yAxisOnly) to.y = 0f;
            if (to.sqrMagnitude < 1e-6f) return;
            transform.forward = Vector3.RotateTowards(transform.forward, to, rotationSpeed * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
        }
    }

    /// <summary>A thrown object: carries a passenger in its seat and lets it out where it lands.</summary>
    public class ThrownObjectProjectileController : MonoBehaviour, IProjectileImpactBehavior
    {
        public void SetPassengerServer(GameObject passenger)
        {
            var seat = GetComponent<VehicleSeat>();
            if (seat && passenger) seat.AssignPassenger(passenger);
        }
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            var seat = GetComponent<VehicleSeat>();
            if (seat && seat.hasPassenger) seat.EjectPassenger();
        }
        void OnDestroy()
        {
            var seat = GetComponent<VehicleSeat>();
            if (seat && seat.hasPassenger) seat.EjectPassenger();
        }
    }
}

namespace RoR2.Audio
{
    /// <summary>
    /// This stub has no fields, unlike the game's loop sound definition, which names the sounds
    /// that start and stop the loop.
    /// </summary>
    public class LoopSoundDef : UnityEngine.ScriptableObject { }
}
