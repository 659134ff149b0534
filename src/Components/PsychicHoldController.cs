/*
 * Carries a captured character body, frozen projectile or world interactable around a holder, then
 * releases it by throw, scatter, drop, ball or expiry. Server setup methods
 * (ServerSetupVulnerable, ServerSetupProjectile, ServerSetupInteractable, then ServerAttach) fill
 * in state, and the first FixedUpdate that finds content runs VehicleReady, InteractableReady or
 * ProjectileReady to disable collisions and add visuals. Update then moves the object along an
 * orbit, toward a cluster in front of the holder, around a ball or along a straight flight line,
 * while FixedUpdate on the server handles expiry, drops, elite buffs and flight hits. Static
 * tables shared by every instance track which controllers each holder has, which projectiles are
 * captured and which interactables have their colliders off. Dirty-bit serialization mirrors
 * holder, slot, gather index, ball and flight to clients, and OnDestroy undoes whatever was
 * changed and refunds the boost reserve of anything not thrown.
 */
using System.Collections.Generic;
using System.Collections;
using HedgehogUtils.Boost;
using HedgehogUtils.Launch;
using R2API;
using RoR2;
using RoR2.Projectile;
using SilverTheHedgehog.Modules;
using SilverTheHedgehog.SkillStates;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.Components
{
    // A world object ridden as a VehicleSeat passenger while Silver holds it: its own collider, damage,
    // visibility and wounds are all disabled, and it can be thrown like a character or a projectile.
    public class PsychicHoldController : NetworkBehaviour
    {
        /// <summary>
        /// Body carrying this object; null while the object only waits to be grabbed. Once the
        /// holder is destroyed, Unity's null check makes IsHeld false while the reference itself
        /// stays set, which FixedUpdate uses to tell an expired hold apart.
        /// </summary>
        public CharacterBody holder;
        /// <summary>
        /// Lowest index not taken by another controller of the same holder, picked in ServerAttach;
        /// OrbitPoint turns it into a ring and phase, and PickNext prefers the smallest.
        /// </summary>
        public int slot;
        /// <summary>
        /// Position inside the front cluster; -1 means not readied, and ServerSetReadied only
        /// writes it while it is still -1.
        /// </summary>
        public int gatherIndex = -1;
        /// <summary>
        /// Seconds an ungrabbed object lasts; FixedUpdate destroys it once age passes this, and
        /// UpdateOutline blinks as the end nears.
        /// </summary>
        public float duration;
        /// <summary>
        /// Grows each FixedUpdate until the object is readied; it drives orbit phase, tumble, blink
        /// timing and expiry, and AttachLocal resets it to zero.
        /// </summary>
        public float age;
        /// <summary>
        /// Boost taken from the holder for this object; OnDestroy and ServerDrop hand it back,
        /// while a flight start or ball join zeroes it so nothing returns.
        /// </summary>
        public float boostReserve;
        /// <summary>
        /// Ball membership: ballCount above zero marks it, and ballIndex with ballCount choose the
        /// ClusterOffset point around the ball's position.
        /// </summary>
        public GameObject ball;
        public int ballIndex;
        public int ballCount;
        public bool readied => gatherIndex >= 0;
        public bool InBall => ballCount > 0;
        /// <summary>
        /// Interactables whose colliders this class has switched off; ReenableWhenLanded removes an
        /// entry after landing, and SweepStaleInteractables reclaims entries left unseated for over
        /// three seconds.
        /// </summary>
        public static readonly HashSet<GameObject> heldInteractables = new HashSet<GameObject>();
        /// <summary>
        /// Per object, the Time.time before which a new grab is refused; written by
        /// ReenableWhenLanded.
        /// </summary>
        static readonly Dictionary<GameObject, float> regrabBlockedUntil = new Dictionary<GameObject, float>();
        public static bool RegrabBlocked(GameObject target)
        {
            // An object with no entry is never blocked; one with an entry is blocked only until
            // its stored time passes.
            return regrabBlockedUntil.TryGetValue(target, out float until) && Time.time < until;
        }
        public bool isProjectile;
        public GameObject projectile;
        /// <summary>
        /// Projectiles frozen by ServerSetupProjectile; ReleaseProjectile and OnDestroy take them
        /// out again.
        /// </summary>
        static readonly HashSet<GameObject> captured = new HashSet<GameObject>();
        public static bool IsCaptured(GameObject projectileObject) => captured.Contains(projectileObject);

        /// <summary>
        /// Controllers still in each holder's hands. AttachLocal adds to it and LeaveHolderList
        /// removes, dropping a holder's list once it is empty, so flying and ball members no longer
        /// count here.
        /// </summary>
        static readonly Dictionary<CharacterBody, List<PsychicHoldController>> heldBy = new Dictionary<CharacterBody, List<PsychicHoldController>>();

        /// <summary>
        /// Which object counts as content depends on the kind; Unity's bool conversion makes a
        /// destroyed projectile, passenger or body count as empty.
        /// </summary>
        public bool HasContent
        {
            get
            {
                if (isProjectile) return projectile;
                if (isInteractable) return vehicle.passengerBodyObject;
                return body;
            }
        }

        /// <summary>
        /// Rough size of the held item, used for the orbit radius of projectiles and the front
        /// cluster distance in FrontPoint.
        /// </summary>
        float ItemRadius
        {
            get
            {
                if (isProjectile) return 0.6f;
                if (isInteractable) return interactableRadius;
                return body ? body.bestFitRadius : 1f;
            }
        }

        /// <summary>
        /// Projectiles and interactables share one set of coefficients; character bodies use the
        /// other.
        /// </summary>
        public float ThrowDamageCoefficient => (isProjectile || isInteractable ? StaticValues.psychicProjectileThrowDamageCoefficient : StaticValues.psychicThrowDamageCoefficient);
        public float BallDamageCoefficient => (isProjectile || isInteractable ? StaticValues.psychicBallProjectileCoefficient : StaticValues.psychicBallBodyCoefficient);

        /// <summary>
        /// Base reserve for the kind, scaled by the holder's cost multiplier; computed fresh from
        /// the kind rather than read from boostReserve.
        /// </summary>
        public float ReserveAmount => (isProjectile || isInteractable ? StaticValues.psychicProjectileThrowBoostReserve : StaticValues.psychicThrowBoostReserve) * Modules.PsychicHold.CostMultiplier(holder);

        public static float TotalReserve(CharacterBody holder)
        {
            // Sums ReserveAmount over the holder's current list, skipping destroyed entries; a
            // null holder or one with no list gives 0.
            float total = 0f;
            if (holder && heldBy.TryGetValue(holder, out List<PsychicHoldController> list))
            {
                foreach (PsychicHoldController held in list)
                {
                    if (held) total += held.ReserveAmount;
                }
            }
            return total;
        }
        public bool isInteractable;

        // Interactables enlarge the orbit by their own size.
        const float StaticOrbitBaseRadius = 2.5f;
        GameObject interactableObject;
        GameObject interactableGlow;
        /// <summary>
        /// Colliders switched off by InteractableReady, handed to ReenableWhenLanded so they come
        /// back after the object lands.
        /// </summary>
        readonly List<Collider> interactableColliders = new List<Collider>();
        readonly List<Highlight> interactableHighlights = new List<Highlight>();
        /// <summary>
        /// Each tinted renderer with its original sharedMaterials, so RemoveAura and
        /// UpdateAuraOutline can rebuild from the originals.
        /// </summary>
        readonly List<KeyValuePair<Renderer, Material[]>> interactableMaterials = new List<KeyValuePair<Renderer, Material[]>>();
        float interactableRadius = 1f;
        /// <summary>
        /// Recorded on launch and passed to ReenableWhenLanded, which kills the landed object on
        /// this attacker's behalf; null means the object survives.
        /// </summary>
        GameObject launchAttacker;

        Rigidbody projectileRigidbody;
        bool projectileWasKinematic;
        /// <summary>
        /// Behaviours and colliders switched off while the projectile is held; ReleaseProjectile
        /// turns them back on and clears both lists.
        /// </summary>
        readonly List<Behaviour> frozenBehaviours = new List<Behaviour>();
        readonly List<Collider> frozenColliders = new List<Collider>();
        /// <summary>
        /// Speed the projectile had when grabbed, reused as the floor for its throw speed in
        /// ReleaseProjectile.
        /// </summary>
        float projectileSpeed;
        /// <summary>
        /// Placeholder until VehicleReady, InteractableReady or ProjectileReady sets it from the
        /// item's size.
        /// </summary>
        float orbitRadius = 3f;
        GameObject projectileGlow;

        /// <summary>
        /// Ghost particle colours and light colours replaced by TintGhost, kept with their
        /// originals for RestoreTint.
        /// </summary>
        readonly List<KeyValuePair<ParticleSystem, ParticleSystem.MinMaxGradient>> tintedParticles = new List<KeyValuePair<ParticleSystem, ParticleSystem.MinMaxGradient>>();
        readonly List<KeyValuePair<Light, Color>> tintedLights = new List<KeyValuePair<Light, Color>>();
        /// <summary>
        /// Set once the object is on its way out; most server methods return early when it is true,
        /// and OnDestroy then refunds nothing and skips the projectile fizzle.
        /// </summary>
        bool thrown;

        /// <summary>
        /// VehicleSeat on this same object, fetched in Awake; bodies and interactables ride it as
        /// passengers.
        /// </summary>
        VehicleSeat vehicle;
        CharacterBody body;
        /// <summary>
        /// True once the content has been seen and the matching Ready method has run; Update and
        /// the outline logic wait for it.
        /// </summary>
        bool vehicleInit;
        TemporaryOverlayInstance outline;
        Material outlineMaterial;
        CharacterModel characterModel;
        TemporaryOverlayInstance psychicGlow;
        Vector3 smoothVelocity;
        /// <summary>
        /// Hurt box group whose deactivator counter VehicleReady raised; RestorePassenger lowers it
        /// once and clears the field so repeat calls do nothing.
        /// </summary>
        HurtBoxGroup hurtBoxGroup;
        CharacterMotor passengerMotor;
        Rigidbody passengerRigidbody;

        /// <summary>
        /// Each bit selects one group of fields in OnSerialize; OnDeserialize reads the groups in
        /// the same bit order.
        /// </summary>
        const uint DirtyReadied = 1u;
        const uint DirtyHolder = 2u;
        const uint DirtyBall = 4u;
        const uint DirtyFlight = 8u;

        /// <summary>
        /// Interactable flight: Update moves it along a straight line on every peer, and the
        /// server's ServerFlightStep checks what it passes.
        /// </summary>
        public bool flying;
        Vector3 flightStart;
        Vector3 flightDirection;
        float flightSpeed;
        float flightTime;
        Vector3 flightLast;
        CharacterBody flightAttacker;
        float flightDamage;
        bool flightCrit;
        /// <summary>
        /// Earliest time SweepStaleInteractables does work again; shared by all instances.
        /// </summary>
        static float nextSweep;

        /// <summary>
        /// Server only, and only once; the launch start is pulled back from walls between the
        /// holder and the throw point, and DirtyFlight sends start, direction and speed so clients
        /// run the same straight flight. Reach example: interactableRadius 3 gives 1.8, clamped to
        /// 1.5; radius 0.4 gives 0.24, raised to 0.3.
        /// </summary>
        public void ServerStartFlight(Vector3 from, Vector3 direction, float damage, bool crit)
        {
            if (!NetworkServer.active || flying || thrown) return;
            flightAttacker = holder;
            flightDamage = damage;
            flightCrit = crit;
            // The reserve is spent by the throw itself, not refunded when the object dies away.
            boostReserve = 0f;
            from = SafePoint(HolderReference(from), from, Mathf.Clamp(interactableRadius * 0.6f, 0.3f, 1.5f));
            StartFlightLocal(from, direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward, StaticValues.psychicInteractableThrowSpeed);
            SetDirtyBit(DirtyFlight);
        }

        // An object held back by the orbit can sit behind a wall. It launches from the last
        // clear point on the line from the reference to the throw point instead.
        static Vector3 SafePoint(Vector3 reference, Vector3 point, float radius)
        {
            Vector3 delta = point - reference;
            float distance = delta.magnitude;
            if (distance < 0.01f) return point;
            Vector3 direction = delta / distance;
            float clearance = Mathf.Clamp(radius, 0.2f, 0.5f);
            return Physics.SphereCast(reference, clearance, direction, out RaycastHit hit, distance + clearance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? reference + direction * Mathf.Max(0f, hit.distance - 0.1f)
                : point;
        }

        Vector3 HolderReference(Vector3 fallback)
        {
            // Falls back to the caller's point once the holder is gone, which makes SafePoint
            // return that point unchanged.
            return holder ? holder.corePosition : fallback;
        }

        /// <summary>
        /// Runs on server and clients alike; leaving the holder list means a flying object no
        /// longer counts as held or readied and the holder's stats are marked dirty.
        /// </summary>
        void StartFlightLocal(Vector3 from, Vector3 direction, float speed)
        {
            flying = true;
            flightStart = from;
            flightDirection = direction;
            flightSpeed = speed;
            flightTime = 0f;
            flightLast = from;
            transform.position = from;
            LeaveHolderList();
        }

        /// <summary>
        /// Tests the segment travelled since the last fixed step, world geometry first and then
        /// enemy hurt boxes; the first hit ends the flight through FlightImpact.
        /// </summary>
        void ServerFlightStep()
        {
            Vector3 position = transform.position;
            Vector3 delta = position - flightLast;
            float distance = delta.magnitude;
            float reach = Mathf.Clamp(interactableRadius * 0.6f, 0.3f, 1.5f);
            if (distance > 0.001f)
            {
                Vector3 step = delta / distance;
                // The extra ray, reaching reach further, catches a wall the sphere already
                // overlaps at its start, which a sphere cast does not report.
                if (Physics.SphereCast(flightLast, reach, step, out RaycastHit wall, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || Physics.Raycast(flightLast, step, out wall, distance + reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    FlightImpact(wall.point, wall.normal, reach);
                    return;
                }
                // With no attacker team the object hits as the Player team.
                TeamIndex team = flightAttacker && flightAttacker.teamComponent ? flightAttacker.teamComponent.teamIndex : TeamIndex.Player;
                // The hurt box sweep is 0.3 wider than the world sweep and includes trigger
                // colliders; only a living hurt box on another team that friendly-fire rules allow
                // ends the flight.
                foreach (RaycastHit hit in Physics.SphereCastAll(flightLast, reach + 0.3f, step, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox box = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                    if (!box || !box.healthComponent || !box.healthComponent.alive) continue;
                    if (box.teamIndex == team) continue;
                    if (box.healthComponent && !FriendlyFireManager.ShouldDirectHitProceed(box.healthComponent, team)) continue;
                    // A sweep that starts inside a collider reports a zero point, so the hurt box
                    // position stands in.
                    Vector3 point = hit.point == Vector3.zero ? box.transform.position : hit.point;
                    // Normal points from the struck box back toward the object, so the bounce
                    // heads away from it.
                    Vector3 normal = flightLast - box.transform.position;
                    FlightImpact(point, normal.sqrMagnitude > 0.0001f ? normal.normalized : -flightDirection, reach);
                    return;
                }
            }
            // Only advanced when nothing was hit, so the next step checks from here.
            flightLast = position;
            // After a while without hitting anything the object carries on as a plain thrown object.
            if (flightTime > StaticValues.psychicInteractableMaxFlight)
            {
                flying = false;
                // Relaunched at 60% of flight speed with zero damage and no crit, keeping the
                // flight attacker.
                ServerLaunchInteractable(position, flightDirection, flightSpeed * 0.6f, flightAttacker, 0f, false);
            }
        }

        /// <summary>
        /// Fires a no-falloff, no-force blast of the flight damage at the point, spawns the
        /// holder's fizzle effect, then relaunches the object bouncing away. Example: flying
        /// (0,0,-1) into a wall with normal (0,0,1): reflection (0,0,1) halved plus half the normal
        /// plus 0.6 up gives (0,0.6,1), normalized to about (0,0.51,0.86).
        /// </summary>
        void FlightImpact(Vector3 point, Vector3 normal, float radius)
        {
            CharacterBody attacker = flightAttacker;
            DamageTypeCombo damage = DamageType.Generic;
            damage.damageSource = DamageSource.Secondary;
            DamageAPI.AddModdedDamageType(ref damage, DamageTypes.psychicHoldOnKill);
            new BlastAttack
            {
                attacker = attacker ? attacker.gameObject : null,
                inflictor = gameObject,
                teamIndex = attacker && attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                position = point,
                radius = StaticValues.psychicInteractableImpactRadius,
                baseDamage = flightDamage,
                crit = flightCrit,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                damageType = damage,
                baseForce = 0f,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            GameObject fizzle = PsychicProjectiles.For(attacker).fizzleEffect;
            if (fizzle) EffectManager.SpawnEffect(fizzle, new EffectData { origin = point, scale = 4f }, true);
            Vector3 direction = Vector3.Reflect(flightDirection, normal) * 0.5f + normal * 0.5f + Vector3.up * 0.6f;
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.up;
            flying = false;
            // The restart point sits radius + 0.3 off the surface along the normal, pulled back by
            // SafePoint from the last clear position if that spot is blocked.
            ServerLaunchInteractable(SafePoint(flightLast, point + normal * (radius + 0.3f), radius), direction, StaticValues.psychicInteractableBounceSpeed, attacker, 0f, false);
        }

        public bool IsHeld => holder;

        public CharacterBody Passenger => body;

        /// <summary>
        /// Counts controllers still in the list, so flying and ball members are not included.
        /// </summary>
        public static int CountHeld(CharacterBody holder)
        {
            return holder && heldBy.TryGetValue(holder, out List<PsychicHoldController> list) ? list.Count : 0;
        }

        /// <summary>
        /// A copy, since throwing or destroying an entry removes it from the live list through
        /// LeaveHolderList.
        /// </summary>
        public static List<PsychicHoldController> GetHeldCopy(CharacterBody holder)
        {
            return holder && heldBy.TryGetValue(holder, out List<PsychicHoldController> list)
                ? new List<PsychicHoldController>(list)
                : new List<PsychicHoldController>();
        }

        /// <summary>
        /// Creates the holder's list on first use; holder must be non-null because it is the
        /// dictionary key.
        /// </summary>
        static List<PsychicHoldController> GetList(CharacterBody holder)
        {
            if (!heldBy.TryGetValue(holder, out List<PsychicHoldController> list))
            {
                list = new List<PsychicHoldController>();
                heldBy[holder] = list;
            }
            return list;
        }

        void Awake()
        {
            // The VehicleSeat is used without a check, so it has to sit on the same object; both
            // callbacks refuse entering and leaving the seat through interaction.
            vehicle = GetComponent<VehicleSeat>();
            vehicle.enterVehicleAllowedCheck.AddCallback(NoInteracting);
            vehicle.exitVehicleAllowedCheck.AddCallback(NoInteracting);
        }

        /// <summary>
        /// Ungrabbed controllers; added by ServerSetupVulnerable or by a client's first deserialize
        /// without a holder, removed by AttachLocal and OnDestroy.
        /// </summary>
        public static readonly List<PsychicHoldController> vulnerable = new List<PsychicHoldController>();

        public void ServerSetupVulnerable(float duration)
        {
            this.duration = duration;
            vulnerable.Add(this);
        }

        /// <summary>
        /// Ignored on clients and for objects already held or thrown. Slot example: the holder's
        /// others use slots 0, 1 and 3, so the loop stops at 2.
        /// </summary>
        public void ServerAttach(CharacterBody holder, float boostReserve)
        {
            if (!NetworkServer.active || IsHeld || thrown) return;
            this.boostReserve = boostReserve;
            AttachLocal(holder);
            List<PsychicHoldController> list = GetList(holder);
            int free = 0;
            while (list.Exists(c => c != this && c.slot == free)) free++;
            slot = free;
            SetDirtyBit(DirtyHolder);
        }

        void AttachLocal(CharacterBody newHolder)
        {
            // Runs on server and clients; leaving the vulnerable list and zeroing age restarts the
            // orbit phase, and adding to the holder's list marks the holder's stats dirty.
            vulnerable.Remove(this);
            holder = newHolder;
            age = 0f;
            smoothVelocity = Vector3.zero;
            if (holder)
            {
                GetList(holder).Add(this);
                holder.MarkAllStatsDirty();
                Util.PlaySound("Play_silver_psych_grab", holder.gameObject);
            }
        }

        public static PsychicHoldController FindReadied(CharacterBody holder)
        {
            // First match in list order, not the lowest gatherIndex.
            if (!holder || !heldBy.TryGetValue(holder, out List<PsychicHoldController> list)) return null;
            return list.Find(c => c && c.readied && !c.thrown && c.HasContent);
        }

        // Ordered by the order they were called in, so the cluster keeps its shape.
        public static List<PsychicHoldController> GetGathered(CharacterBody holder)
        {
            if (!holder || !heldBy.TryGetValue(holder, out List<PsychicHoldController> list)) return new List<PsychicHoldController>();
            // Same filters as FindReadied plus not in a ball, sorted by gatherIndex.
            List<PsychicHoldController> gathered = list.FindAll(c => c && c.readied && !c.thrown && !c.InBall && c.HasContent);
            gathered.Sort((a, b) => a.gatherIndex.CompareTo(b.gatherIndex));
            return gathered;
        }

        /// <summary>
        /// Counts by flags alone without HasContent, so a readied entry whose content is gone still
        /// counts here.
        /// </summary>
        public static int CountGathered(CharacterBody holder)
        {
            if (!holder || !heldBy.TryGetValue(holder, out List<PsychicHoldController> list)) return 0;
            int count = 0;
            foreach (PsychicHoldController controller in list)
            {
                if (controller && controller.readied && !controller.thrown && !controller.InBall) count++;
            }
            return count;
        }

        public static float ClusterRadius(int count)
        {
            // A single object sits in the middle; several spread out enough to be counted.
            return count > 1 ? StaticValues.psychicBallClusterSpacing * Mathf.Pow(count, 1f / 3f) : 0f;
        }

        // Each cluster member takes its own point on the sphere, so the count reads at a glance.
        public static Vector3 ClusterOffset(int index, int count)
        {
            if (count <= 1) return Vector3.zero;
            // Heights run evenly from 1 - 1/count down to -1 + 1/count, and the ring radius keeps
            // each point on the unit sphere before scaling. Example count 2: index 0 at height
            // 0.5, index 1 at -0.5, each with ring radius about 0.866.
            float height = 1f - 2f * (index + 0.5f) / count;
            float ring = Mathf.Sqrt(Mathf.Max(0f, 1f - height * height));
            // Each index advances 2.39996 radians around the vertical axis, and the whole pattern
            // turns 2 radians per second.
            float angle = index * 2.39996f + Time.time * 2f;
            return new Vector3(Mathf.Cos(angle) * ring, height, Mathf.Sin(angle) * ring) * ClusterRadius(count);
        }

        public static PsychicHoldController PickRandom(CharacterBody holder)
        {
            if (!holder || !heldBy.TryGetValue(holder, out List<PsychicHoldController> list)) return null;
            // Only initialized, unreadied, unthrown members with content qualify; null when none
            // do.
            List<PsychicHoldController> free = list.FindAll(c => c && c.vehicleInit && !c.readied && !c.thrown && c.HasContent);
            return free.Count > 0 ? free[UnityEngine.Random.Range(0, free.Count)] : null;
        }

        public static PsychicHoldController PickNext(CharacterBody holder)
        {
            // Lowest slot among initialized members that are not readied, thrown, flying or in a
            // ball and still have content; null when none qualify.
            if (!holder || !heldBy.TryGetValue(holder, out List<PsychicHoldController> list)) return null;
            PsychicHoldController best = null;
            foreach (PsychicHoldController controller in list)
            {
                if (controller && controller.vehicleInit && !controller.readied && !controller.thrown && !controller.flying && !controller.InBall && controller.HasContent)
                {
                    if (best == null || controller.slot < best.slot) best = controller;
                }
            }
            return best;
        }

        // The one the next throw lifts into the air, shown before it moves.
        public bool IsNext => IsHeld && !readied && !thrown && !flying && !InBall && vehicleInit && CountHeld(holder) > 1 && PickNext(holder) == this;

        public void ServerSetReadied(int index)
        {
            // Server only and one time only; once gatherIndex is set, age stops advancing and
            // Update steers toward FrontPoint.
            if (!NetworkServer.active || readied) return;
            gatherIndex = index;
            SetDirtyBit(DirtyReadied);
        }

        /// <summary>
        /// Needs a holder. Distance along aim is holder radius + the larger of item size and
        /// cluster radius + psychicThrowReadyDistance, then 0.5 up and the member's ClusterOffset.
        /// </summary>
        Vector3 FrontPoint()
        {
            Vector3 aim = holder.inputBank ? holder.inputBank.aimDirection : holder.transform.forward;
            int total = CountGathered(holder);
            float clusterSize = Mathf.Max(ItemRadius, ClusterRadius(total));
            return holder.corePosition
                + aim.normalized * (holder.radius + clusterSize + StaticValues.psychicThrowReadyDistance)
                + Vector3.up * 0.5f
                + ClusterOffset(gatherIndex, total);
        }

        /// <summary>
        /// Zeroing the reserve first means OnDestroy refunds nothing for ball members.
        /// </summary>
        public void ServerJoinBall(GameObject ballObject, int index, int count)
        {
            if (!NetworkServer.active || thrown || InBall) return;
            boostReserve = 0f;
            JoinBallLocal(ballObject, index, count);
            SetDirtyBit(DirtyBall);
        }

        void JoinBallLocal(GameObject ballObject, int index, int count)
        {
            ball = ballObject;
            ballIndex = index;
            // A count of 0 is raised to 1 so InBall still becomes true.
            ballCount = Mathf.Max(1, count);
            LeaveHolderList();
        }

        /// <summary>
        /// Safe to call repeatedly: removing an absent entry does nothing, and the empty list is
        /// dropped from the table.
        /// </summary>
        void LeaveHolderList()
        {
            if (holder && heldBy.TryGetValue(holder, out List<PsychicHoldController> list))
            {
                list.Remove(this);
                if (list.Count == 0) heldBy.Remove(holder);
                holder.MarkAllStatsDirty();
            }
        }

        /// <summary>
        /// Projectiles are released along direction and this marker destroyed. Interactables fly
        /// off mostly sideways with 0.7 up, from 1.5 above origin and pulled back from walls;
        /// direction (1,0,0) gives about (0.82,0.57,0). Bodies are freed and launched toward a
        /// point 30 units along direction.
        /// </summary>
        public void ServerScatter(Vector3 direction, Vector3 origin, CharacterBody attacker, float damage, bool crit)
        {
            if (!NetworkServer.active || thrown || !HasContent) return;
            if (isProjectile)
            {
                thrown = true;
                ReleaseProjectile(direction, damage, crit);
                Destroy(gameObject);
                return;
            }
            if (isInteractable)
            {
                Vector3 horizontal = new Vector3(direction.x, 0f, direction.z);
                // A direction with no sideways part gets a random one instead.
                horizontal = horizontal.sqrMagnitude > 0.0001f ? horizontal.normalized : UnityEngine.Random.insideUnitSphere;
                horizontal.y = 0f;
                Vector3 flightDirection = (horizontal.normalized + Vector3.up * 0.7f).normalized;
                Vector3 start = origin + Vector3.up * 1.5f;
                ServerLaunchInteractable(SafePoint(origin, start, interactableRadius), flightDirection, StaticValues.psychicInteractableScatterSpeed, attacker, damage, crit);
                return;
            }
            thrown = true;
            SetPsychicFire(false);
            CharacterBody target = body;
            RestorePassenger();
            Destroy(gameObject);
            // The coroutine runs on the plugin instance because this object was just destroyed,
            // which would stop a coroutine started on it.
            SilverTheHedgehogPlugin.instance.StartCoroutine(LaunchNextFrame(target, attacker, target.corePosition + direction.normalized * 30f, damage, crit));
        }

        public void ServerThrow(Vector3 aimPoint, float damage, bool crit)
        {
            // Requires a live holder, unlike ServerScatter, since FrontPoint and the fallback aim
            // read it.
            if (!NetworkServer.active || thrown || !HasContent || !IsHeld) return;
            if (isProjectile)
            {
                thrown = true;
                // An object that was behind the holder has to leave from where Silver is throwing,
                // or it clips through everything he passes on the way out.
                transform.position = FrontPoint();
                Vector3 direction = aimPoint - transform.position;
                // An aim point on top of the start gives no direction, so the holder's aim is
                // used.
                if (direction.sqrMagnitude < 0.01f)
                {
                    direction = holder.inputBank ? holder.inputBank.aimDirection : holder.transform.forward;
                }
                ReleaseProjectile(direction, damage, crit);
                Destroy(gameObject);
                return;
            }
            if (isInteractable)
            {
                Vector3 start = FrontPoint();
                Vector3 aim = aimPoint - start;
                if (aim.sqrMagnitude < 0.01f) aim = holder.inputBank ? holder.inputBank.aimDirection : holder.transform.forward;
                ServerStartFlight(start, aim, damage, crit);
                return;
            }
            // The body path passes the front point along so LaunchNextFrame can place the body
            // there before launching.
            thrown = true;
            SetPsychicFire(false);
            Vector3 front = FrontPoint();
            transform.position = front;
            CharacterBody target = body;
            CharacterBody thrower = holder;
            RestorePassenger();
            Destroy(gameObject);
            SilverTheHedgehogPlugin.instance.StartCoroutine(LaunchNextFrame(target, thrower, aimPoint, damage, crit, front));
        }

        /// <summary>
        /// Moves the body to the start now and again after one fixed update, then launches it
        /// toward the aim point from its current core, adding homing for a super attacker. Only
        /// afterward is the suppress-death buff removed, and a dead body that the launch did not
        /// mark as launched finishes dying here.
        /// </summary>
        internal static IEnumerator LaunchNextFrame(CharacterBody target, CharacterBody attacker, Vector3 aimPoint, float damage, bool crit, Vector3? startPoint = null)
        {
            if (startPoint.HasValue && target) MoveBodyTo(target, startPoint.Value);
            yield return new WaitForFixedUpdate();
            // The body can be destroyed during the wait.
            if (!target) yield break;
            // Physics at the start of that fixed update can push the body before the launch lands.
            if (startPoint.HasValue) MoveBodyTo(target, startPoint.Value);
            if (attacker)
            {
                Vector3 aim = aimPoint - target.corePosition;
                if (aim.sqrMagnitude < 0.01f)
                {
                    aim = attacker.inputBank ? attacker.inputBank.aimDirection : attacker.transform.forward;
                }
                // With no attacker nothing is launched, but the buff removal and death check below
                // still run.
                LaunchManager.Launch(target, attacker, aim.normalized, damage, crit);
                if (SuperSilver.IsSuper(attacker)) SuperLaunchHoming.Attach(attacker);
            }
            target.RemoveBuff(HedgehogUtils.Buffs.suppressDeathBuff);
            if (!target.HasBuff(HedgehogUtils.Buffs.launchedBuff) && target.healthComponent && !target.healthComponent.alive)
            {
                CharacterDeathBehavior death = target.GetComponent<CharacterDeathBehavior>();
                if (death) death.OnDeath();
            }
        }

        // A throw has to leave from where Silver actually holds the object, not from wherever
        // the holding window parked it — otherwise every throw opens with a visible jump.
        static void MoveBodyTo(CharacterBody target, Vector3 point)
        {
            // Shifts by the gap between the point and corePosition, so the core lands on the
            // point; gaps under 0.01 units are skipped.
            Vector3 delta = point - target.corePosition;
            if (delta.sqrMagnitude < 0.0001f) return;
            Vector3 position = target.transform.position + delta;
            // A character motor is moved through its motor and a plain rigidbody directly, with
            // velocity zeroed either way, and the transform is set as well.
            if (target.characterMotor && target.characterMotor.Motor)
            {
                target.characterMotor.Motor.SetPosition(position);
                target.characterMotor.velocity = Vector3.zero;
            }
            else if (target.rigidbody)
            {
                target.rigidbody.position = position;
                target.rigidbody.velocity = Vector3.zero;
            }
            target.transform.position = position;
        }

        /// <summary>
        /// Only flags and positions the controller; colliders and visuals wait for
        /// InteractableReady once the seat has a passenger.
        /// </summary>
        public void ServerSetupInteractable(GameObject target)
        {
            isInteractable = true;
            transform.position = target.transform.position;
        }

        /// <summary>
        /// Server only, and thrown is set first so a second call returns. Restoring starts the
        /// landing watcher, then the passenger is ejected and placed at from. With a prefab, a
        /// thrown-object projectile is spawned carrying the passenger with this damage, speed,
        /// owner and team; this marker is destroyed on every path.
        /// </summary>
        public void ServerLaunchInteractable(Vector3 from, Vector3 direction, float speed, CharacterBody attacker, float damage, bool crit)
        {
            if (!NetworkServer.active || thrown) return;
            thrown = true;
            GameObject target = vehicle.passengerBodyObject;
            launchAttacker = attacker ? attacker.gameObject : null;
            // Nothing was recorded to restore, but the passenger is still watched until it lands.
            if (!RestoreInteractable() && target)
                SilverTheHedgehogPlugin.instance.StartCoroutine(ReenableWhenLanded(target, new List<Collider>(), launchAttacker));
            if (target)
            {
                vehicle.EjectPassenger();
                target.transform.position = from;
            }

            GameObject prefab = PsychicHold.ThrownObjectPrefab;
            if (!target)
            {
                Destroy(gameObject);
                return;
            }
            if (!prefab)
            {
                // Without a thrown-object prefab the object is set down on the ground below.
                // Searches 200 units down from 1 above. If nothing is found, the object stays
                // where it was placed.
                if (Physics.Raycast(from + Vector3.up, Vector3.down, out RaycastHit grounded, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    target.transform.position = grounded.point;
                }
                Destroy(gameObject);
                return;
            }
            // A zero direction falls back to straight down.
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.down;
            GameObject thrownObject = Instantiate(prefab, from, Util.QuaternionSafeLookRotation(direction));
            ProjectileController projectileController = thrownObject.GetComponent<ProjectileController>();
            // With no attacker the holder's team is used, while the owner stays empty.
            CharacterBody thrower = attacker ? attacker : holder;
            if (projectileController)
            {
                projectileController.owner = attacker ? attacker.gameObject : null;
                projectileController.procCoefficient = 1f;
            }
            TeamFilter teamFilter = thrownObject.GetComponent<TeamFilter>();
            if (teamFilter && thrower && thrower.teamComponent)
            {
                teamFilter.teamIndex = thrower.teamComponent.teamIndex;
            }
            ProjectileDamage projectileDamage = thrownObject.GetComponent<ProjectileDamage>();
            if (projectileDamage)
            {
                projectileDamage.damage = damage;
                projectileDamage.crit = crit;
                projectileDamage.damageType.damageSource = DamageSource.Secondary;
                DamageAPI.AddModdedDamageType(ref projectileDamage.damageType, DamageTypes.psychicHoldOnKill);
            }
            ProjectileSimple projectileSimple = thrownObject.GetComponent<ProjectileSimple>();
            if (projectileSimple)
            {
                projectileSimple.desiredForwardSpeed = speed;
            }
            Rigidbody throwRigidbody = thrownObject.GetComponent<Rigidbody>();
            if (throwRigidbody)
            {
                throwRigidbody.velocity = direction * speed;
            }
            // Used without a check, so the thrown-object prefab has to carry this component.
            thrownObject.GetComponent<ThrownObjectProjectileController>().SetPassengerServer(target);
            NetworkServer.Spawn(thrownObject);
            // Tracked again so the sweep can recover it if the landing watcher ends early.
            heldInteractables.Add(target);
            Destroy(gameObject);
        }

        // When each released object was first seen out of every seat.
        static readonly Dictionary<GameObject, float> freeSince = new Dictionary<GameObject, float>();

        /// <summary>
        /// Waits 0.25 s, then up to about 15 s while the object still sits in any seat. It then
        /// turns the colliders back on, stops rigidbodies, watches 20 fixed steps for a sink of
        /// over 1.5 below the landing spot, rescues it from below the world, untracks it and blocks
        /// regrabs. With an attacker, the server kills it if it is still alive.
        /// </summary>
        static IEnumerator ReenableWhenLanded(GameObject target, List<Collider> colliders, GameObject attacker)
        {
            Vector3 start = target ? target.transform.position : Vector3.zero;
            yield return new WaitForSeconds(0.25f);
            float timeout = 15f;
            // Wait until the object has left its seat, or give up after a while.
            while (target && VehicleSeat.FindVehicleSeatWithPassenger(target, null) && timeout > 0f)
            {
                // The timeout counts frame time, one frame per loop.
                timeout -= Time.deltaTime;
                yield return null;
            }
            // The landing spot, sampled before physics gets any chance to push the body elsewhere.
            Vector3 landed = target ? target.transform.position : start;
            foreach (Collider collider in colliders)
            {
                if (collider) collider.enabled = true;
            }
            if (target)
            {
                StopRigidbodies(target);
                // Stops early once the body is put back, or when the object is destroyed.
                for (int step = 0; step < 20 && target; step++)
                {
                    yield return new WaitForFixedUpdate();
                    // A body that sinks right after landing is put back on the surface below its landing spot.
                    if (target.transform.position.y < landed.y - 1.5f)
                    {
                        PlaceOnSurface(target, landed);
                        break;
                    }
                }
            }
            if (target)
            {
                RescueIfUnderground(target, start);
                heldInteractables.Remove(target);
                // Held off from being grabbed again right after landing.
                regrabBlockedUntil[target] = Time.time + StaticValues.psychicInteractableRegrabDelay;
                HealthComponent health = target.GetComponent<HealthComponent>();
                // ServerDrop passes no attacker, so a dropped object is not killed.
                if (NetworkServer.active && attacker && health && health.alive)
                {
                    health.Suicide(attacker, attacker);
                }
            }
        }

        static void StopRigidbodies(GameObject target)
        {
            // Kinematic bodies are left alone; the rest lose both linear and angular motion.
            foreach (Rigidbody body in target.GetComponentsInChildren<Rigidbody>())
            {
                if (body && !body.isKinematic)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
        }

        static void PlaceOnSurface(GameObject target, Vector3 point)
        {
            // Casts against the default layers from 1.5 above; the hits come back in no set order,
            // so they are sorted nearest first.
            RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 1.5f, Vector3.down, 200f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (!hit.collider) continue;
                // The object's own colliders and any character are skipped; the first other
                // surface gets the object 0.05 above it, and with none it goes back to the given
                // point.
                if (hit.collider.transform.IsChildOf(target.transform)) continue;
                if (hit.collider.GetComponentInParent<CharacterBody>()) continue;
                target.transform.position = hit.point + Vector3.up * 0.05f;
                StopRigidbodies(target);
                return;
            }
            target.transform.position = point;
            StopRigidbodies(target);
        }

        static void RescueIfUnderground(GameObject target, Vector3 start)
        {
            Vector3 position = target.transform.position;
            // Only acts when no world geometry lies within 1000 below a point 1 above the object.
            bool air = !Physics.Raycast(position + Vector3.up * 1f, Vector3.down, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (!air) return;

            // First choice is the ground below where the watch began; failing that, the whole
            // column from 1000 above is searched for ground.
            Vector3 probe = start + Vector3.up * 1f;
            if (Physics.Raycast(probe, Vector3.down, out RaycastHit underStart, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                target.transform.position = underStart.point;
                return;
            }

            if (Physics.Raycast(new Vector3(position.x, position.y + 1000f, position.z), Vector3.down, out RaycastHit downwards, 2000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                target.transform.position = downwards.point;
            }
        }

        public void ServerDrop()
        {
            // Only interactables get the landing path here; bodies and projectiles are destroyed,
            // and OnDestroy refunds their reserve and fizzles a held projectile.
            if (isInteractable && !thrown && NetworkServer.active)
            {
                // A drop is no throw, so the reserve goes back here as it does for a dropped body;
                // the launch below marks the object thrown, and OnDestroy then refunds nothing.
                BoostLogic boost = holder ? holder.GetComponent<BoostLogic>() : null;
                if (boost) boost.AddBoost(boostReserve);
                boostReserve = 0f;
                // Falls straight down at the drop speed with no attacker, damage or crit, from a
                // start pulled back toward the holder.
                ServerLaunchInteractable(SafePoint(HolderReference(transform.position), transform.position, interactableRadius), Vector3.down, StaticValues.psychicInteractableDropSpeed, null, 0f, false);
                return;
            }
            Destroy(gameObject);
        }

        void InteractableReady()
        {
            interactableObject = vehicle.passengerBodyObject;
            if (!interactableObject) return;
            heldInteractables.Add(interactableObject);
            // Renderers may sit on a model outside the object's own hierarchy.
            List<Renderer> renderers = InteractableParts<Renderer>(interactableObject);
            // Bounds grow over enabled, non-particle renderers. Example: extents (1,1,1) have
            // magnitude 1.73, times 0.7 gives a radius of about 1.21; results stay within 0.6 to
            // 3, and with no renderer the radius is 1.
            Bounds bounds = new Bounds(interactableObject.transform.position, Vector3.zero);
            bool found = false;
            foreach (Renderer renderer in renderers)
            {
                if (!renderer || renderer is ParticleSystemRenderer || !renderer.enabled) continue;
                if (found) bounds.Encapsulate(renderer.bounds);
                else
                {
                    bounds = renderer.bounds;
                    found = true;
                }
            }
            // An interactable that has a character model gets the character outline from
            // VehicleReady rather than the material aura.
            if (!characterModel) AddAura(renderers);
            interactableRadius = found ? Mathf.Clamp(bounds.extents.magnitude * 0.7f, 0.6f, 3f) : 1f;
            GameObject glowPrefab = PsychicProjectiles.For(holder).slapHandGlow;
            if (glowPrefab)
            {
                interactableGlow = Instantiate(glowPrefab, found ? bounds.center : interactableObject.transform.position, Quaternion.identity, interactableObject.transform);
            }
            // The object orbits further out by its own size.
            orbitRadius = StaticOrbitBaseRadius + interactableRadius;
            // Only colliders enabled now are switched off and recorded, so ones that started
            // disabled stay that way after landing.
            foreach (Collider collider in InteractableParts<Collider>(interactableObject))
            {
                if (collider && collider.enabled)
                {
                    collider.enabled = false;
                    interactableColliders.Add(collider);
                }
            }
        }

        /// <summary>
        /// Returns true when a landing watcher was started. The colliders go to it as a copy
        /// because the list is cleared right after, and the aura and glow come off either way.
        /// </summary>
        bool RestoreInteractable()
        {
            bool restored = false;
            if (interactableColliders.Count > 0 || interactableObject)
            {
                GameObject target = interactableObject ? interactableObject : vehicle.passengerBodyObject;
                SilverTheHedgehogPlugin.instance.StartCoroutine(ReenableWhenLanded(target, new List<Collider>(interactableColliders), launchAttacker));
                restored = true;
            }
            interactableColliders.Clear();
            RemoveAura();
            if (interactableGlow)
            {
                PsychicSlap.ReleaseHandGlow(interactableGlow);
                interactableGlow = null;
            }
            interactableObject = null;
            return restored;
        }

        // Objects that have been out of every seat for a while get their colliders back
        // and are no longer tracked.
        internal static void SweepStaleInteractables()
        {
            // Runs at most every 0.5 s, and not at all with nothing tracked. Example: an object
            // first seen unseated at t=10 is reclaimed by the first sweep after t=13, and a seated
            // sighting in between restarts its timer.
            if (Time.time < nextSweep || heldInteractables.Count == 0) return;
            nextSweep = Time.time + 0.5f;

            // Reclaimed entries are gathered first because the set cannot change while it is being
            // iterated.
            List<GameObject> reclaim = null;
            foreach (GameObject target in heldInteractables)
            {
                if (!target)
                {
                    (reclaim ?? (reclaim = new List<GameObject>())).Add(target);
                    continue;
                }
                if (VehicleSeat.FindVehicleSeatWithPassenger(target, null))
                {
                    // Still seated, so not free yet.
                    freeSince.Remove(target);
                    continue;
                }
                if (!freeSince.TryGetValue(target, out float since))
                {
                    freeSince[target] = Time.time;
                    continue;
                }
                if (Time.time - since > 3f)
                {
                    (reclaim ?? (reclaim = new List<GameObject>())).Add(target);
                }
            }
            if (reclaim == null) return;
            foreach (GameObject target in reclaim)
            {
                heldInteractables.Remove(target);
                freeSince.Remove(target);
                if (!target) continue;
                foreach (Collider collider in InteractableParts<Collider>(target))
                {
                    // Trigger colliders are left alone; only disabled solid colliders are switched
                    // back on.
                    if (collider && !collider.isTrigger && !collider.enabled)
                    {
                        collider.enabled = true;
                    }
                }
            }
        }

        static List<T> InteractableParts<T>(GameObject target) where T : Component
        {
            // Collects from the object's own hierarchy, plus a model placed outside it, without
            // duplicates.
            List<T> parts = new List<T>(target.GetComponentsInChildren<T>());
            ModelLocator locator = target.GetComponent<ModelLocator>();
            if (locator && locator.modelTransform && !locator.modelTransform.IsChildOf(target.transform))
            {
                foreach (T part in locator.modelTransform.GetComponentsInChildren<T>())
                {
                    if (!parts.Contains(part)) parts.Add(part);
                }
            }
            return parts;
        }

        /// <summary>
        /// Takes a projectile over for newHolder, which must be non-null: ownership and team pass
        /// to the holder, and behaviours, colliders and rigidbody motion are frozen, with each
        /// change recorded for ReleaseProjectile. The marker starts at the projectile's position,
        /// and LateUpdate pulls the projectile along afterward.
        /// </summary>
        public void ServerSetupProjectile(GameObject projectileObject, CharacterBody newHolder)
        {
            isProjectile = true;
            projectile = projectileObject;
            captured.Add(projectileObject);
            transform.position = projectileObject.transform.position;

            ProjectileController controller = projectileObject.GetComponent<ProjectileController>();
            projectileRigidbody = projectileObject.GetComponent<Rigidbody>();
            // The rigidbody may not carry the projectile's speed yet, so the desired forward speed counts too.
            projectileSpeed = projectileRigidbody ? projectileRigidbody.velocity.magnitude : 0f;
            ProjectileSimple simple = projectileObject.GetComponent<ProjectileSimple>();
            if (simple) projectileSpeed = Mathf.Max(projectileSpeed, simple.desiredForwardSpeed);

            if (controller)
            {
                controller.IgnoreCollisionsWithOwner(false);
                controller.Networkowner = newHolder.gameObject;
                if (controller.teamFilter && newHolder.teamComponent)
                    controller.teamFilter.teamIndex = newHolder.teamComponent.teamIndex;
            }

            foreach (MonoBehaviour behaviour in projectileObject.GetComponentsInChildren<MonoBehaviour>())
            {
                if (!behaviour || !behaviour.enabled) continue;
                // Audio and networking stay alive, or the object goes silently inert.
                if (behaviour is NetworkBehaviour || behaviour is ProjectileDamage || behaviour.GetType().Name.StartsWith("Ak")) continue;
                behaviour.enabled = false;
                frozenBehaviours.Add(behaviour);
            }
            foreach (Collider collider in projectileObject.GetComponentsInChildren<Collider>())
            {
                if (collider && collider.enabled)
                {
                    collider.enabled = false;
                    frozenColliders.Add(collider);
                }
            }
            if (projectileRigidbody)
            {
                // The kinematic flag is kept so release can put it back.
                projectileWasKinematic = projectileRigidbody.isKinematic;
                projectileRigidbody.velocity = Vector3.zero;
                projectileRigidbody.angularVelocity = Vector3.zero;
                projectileRigidbody.isKinematic = true;
            }
        }

        /// <summary>
        /// Puts the projectile at the marker facing the throw direction, sets its damage and crit,
        /// and speeds it to at least the minimum throw speed. Example: grabbed at 20 with a minimum
        /// of 40, it leaves at 40. Recorded colliders and behaviours come back except path-benders,
        /// and a hit guard with the holder's team is added.
        /// </summary>
        void ReleaseProjectile(Vector3 direction, float damage, bool crit)
        {
            if (!projectile) return;
            captured.Remove(projectile);
            // A zero direction falls back to the world forward axis.
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;

            projectile.transform.position = transform.position;
            projectile.transform.rotation = Util.QuaternionSafeLookRotation(direction);

            ProjectileDamage projectileDamage = projectile.GetComponent<ProjectileDamage>();
            if (projectileDamage)
            {
                projectileDamage.damage = damage;
                projectileDamage.crit = crit;
                projectileDamage.damageType.damageSource = DamageSource.Secondary;
                DamageAPI.AddModdedDamageType(ref projectileDamage.damageType, DamageTypes.psychicHoldOnKill);
            }

            float speed = Mathf.Max(projectileSpeed, StaticValues.psychicProjectileMinThrowSpeed);
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = speed;
                simple.updateAfterFiring = true;
                simple.enableVelocityOverLifetime = false;
                simple.oscillate = false;
            }
            if (projectileRigidbody)
            {
                projectileRigidbody.isKinematic = projectileWasKinematic;
                // It is going somewhere, not falling to the floor or drifting on residue motion.
                projectileRigidbody.useGravity = false;
                projectileRigidbody.drag = 0f;
                projectileRigidbody.angularVelocity = Vector3.zero;
                projectileRigidbody.freezeRotation = true;
            }

            foreach (Collider collider in frozenColliders)
            {
                if (collider) collider.enabled = true;
            }
            foreach (Behaviour behaviour in frozenBehaviours)
            {
                // Components that would bend the thrown projectile's path stay off.
                if (behaviour && !BendsPath(behaviour)) behaviour.enabled = true;
            }
            frozenColliders.Clear();
            frozenBehaviours.Clear();

            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                // The thrower is not hit by its own throw.
                controller.IgnoreCollisionsWithOwner(true);
            }

            // A kinematic rigidbody keeps no velocity, so it is only set when physics moves the
            // body.
            if (projectileRigidbody && !projectileRigidbody.isKinematic)
            {
                projectileRigidbody.velocity = direction * speed;
            }
            ThrownProjectileHitGuard hitGuard = projectile.AddComponent<ThrownProjectileHitGuard>();
            hitGuard.team = holder && holder.teamComponent ? holder.teamComponent.teamIndex : TeamIndex.Player;
        }

        static bool BendsPath(Behaviour behaviour)
        {
            // Matches by substring of the component's type name.
            string name = behaviour.GetType().Name;
            return name.Contains("Steer") || name.Contains("TargetFinder") || name.Contains("Gravity")
                || name.Contains("Torque") || name.Contains("MoveToward") || name.Contains("Homing");
        }

        void ProjectileReady()
        {
            // Projectiles count as ready as soon as the projectile exists, with no seat passenger.
            vehicleInit = true;
            orbitRadius = StaticOrbitBaseRadius + ItemRadius;
            GameObject glowPrefab = PsychicProjectiles.For(holder).slapHandGlow;
            if (glowPrefab && projectile)
            {
                // Parented to the projectile, so the energy orb stays around it in flight.
                projectileGlow = Instantiate(glowPrefab, projectile.transform.position, Quaternion.identity, projectile.transform);
            }

            if (projectile)
            {
                List<Renderer> renderers = new List<Renderer>(projectile.GetComponentsInChildren<Renderer>());
                ProjectileController controller = projectile.GetComponent<ProjectileController>();
                if (controller && controller.ghost)
                {
                    // The visible ghost is a separate object, so its renderers are added and its
                    // effects tinted.
                    renderers.AddRange(controller.ghost.GetComponentsInChildren<Renderer>());
                    TintGhost(controller.ghost.gameObject);
                }
                AddAura(renderers);
            }
        }

        // Recolours the ghost's particles and lights, keeping the originals for RestoreTint.
        void TintGhost(GameObject ghost)
        {
            Color color = SilverColors.Psychic(holder);
            foreach (ParticleSystem particles in ghost.GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.MainModule main = particles.main;
                tintedParticles.Add(new KeyValuePair<ParticleSystem, ParticleSystem.MinMaxGradient>(particles, main.startColor));
                // Start colour becomes a range from the psychic colour to halfway toward white.
                main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
            }
            foreach (Light light in ghost.GetComponentsInChildren<Light>())
            {
                tintedLights.Add(new KeyValuePair<Light, Color>(light, light.color));
                light.color = color;
            }
        }

        void RestoreTint()
        {
            foreach (KeyValuePair<ParticleSystem, ParticleSystem.MinMaxGradient> tint in tintedParticles)
            {
                if (tint.Key)
                {
                    ParticleSystem.MainModule main = tint.Key.main;
                    main.startColor = tint.Value;
                }
            }
            tintedParticles.Clear();
            foreach (KeyValuePair<Light, Color> tint in tintedLights)
            {
                if (tint.Key) tint.Key.color = tint.Value;
            }
            tintedLights.Clear();
        }

        /// <summary>
        /// Outline material currently applied to the aura; UpdateAuraOutline compares against it so
        /// the material arrays are rebuilt only when it changes.
        /// </summary>
        Material auraOutline;

        /// <summary>
        /// Skips particle, trail, line and disabled renderers; each remaining one gets outline and
        /// glow materials appended after its originals and a custom-coloured Highlight, and both
        /// changes are recorded for RemoveAura.
        /// </summary>
        void AddAura(IEnumerable<Renderer> renderers)
        {
            foreach (Renderer renderer in renderers)
            {
                if (!renderer || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer || !renderer.enabled) continue;
                Material[] original = renderer.sharedMaterials;
                auraOutline = Assets.PsychicStrongOutlineFor(holder);
                renderer.sharedMaterials = WithAura(original, auraOutline, Assets.PsychicGlowOverlayFor(holder));
                interactableMaterials.Add(new KeyValuePair<Renderer, Material[]>(renderer, original));

                Highlight highlight = renderer.gameObject.AddComponent<Highlight>();
                highlight.CustomColor = SilverColors.Psychic(holder);
                highlight.highlightColor = Highlight.HighlightColor.custom;
                highlight.targetRenderer = renderer;
                highlight.strength = 1f;
                highlight.isOn = true;
                interactableHighlights.Add(highlight);
            }
        }

        static Material[] WithAura(Material[] original, Material outline, Material glow)
        {
            // Missing outline or glow materials are skipped, leaving only the originals.
            List<Material> materials = new List<Material>(original);
            if (outline) materials.Add(outline);
            if (glow) materials.Add(glow);
            return materials.ToArray();
        }

        void UpdateAuraOutline()
        {
            // Switches between the next-in-line and the standard outline as IsNext changes, and
            // only when a next outline exists for the holder.
            if (interactableMaterials.Count == 0) return;
            bool next = IsNext && Assets.PsychicNextOutlineFor(holder);
            Material outline = next ? Assets.PsychicNextOutlineFor(holder) : Assets.PsychicStrongOutlineFor(holder);
            if (outline == auraOutline) return;
            auraOutline = outline;
            foreach (KeyValuePair<Renderer, Material[]> entry in interactableMaterials)
            {
                if (entry.Key) entry.Key.sharedMaterials = WithAura(entry.Value, outline, Assets.PsychicGlowOverlayFor(holder));
            }
            foreach (Highlight highlight in interactableHighlights)
            {
                if (highlight)
                {
                    highlight.CustomColor = next ? SilverColors.PsychicNext(holder) : SilverColors.Psychic(holder);
                }
            }
        }

        // Puts back the original materials and drops the highlights and tint.
        void RemoveAura()
        {
            foreach (KeyValuePair<Renderer, Material[]> entry in interactableMaterials)
            {
                if (entry.Key) entry.Key.sharedMaterials = entry.Value;
            }
            interactableMaterials.Clear();
            foreach (Highlight highlight in interactableHighlights)
            {
                if (highlight) Destroy(highlight);
            }
            interactableHighlights.Clear();
            RestoreTint();
        }

        void LateUpdate()
        {
            // The held projectile follows this object.
            if (NetworkServer.active && isProjectile && !thrown && projectile)
            {
                // Server only; the frozen projectile's transform is copied here after the marker
                // has moved.
                projectile.transform.position = transform.position;
            }
            // A held interactable slowly tumbles while it is carried.
            if (isInteractable && !thrown && vehicleInit && interactableObject && !body)
            {
                // Example: netId 3 gives 412.5 mod 360 = 52.5 degrees, so different objects tumble
                // out of step. The spin yaws at 35 degrees per second with up to 15 degrees of
                // wobble on the other two axes, and it is skipped for anything with a character
                // body.
                float offset = (netId.Value * 137.5f) % 360f;
                Quaternion spin = Quaternion.Euler(Mathf.Sin(age * 0.8f + offset) * 15f, offset + age * 35f, Mathf.Cos(age * 0.6f + offset) * 15f);
                transform.rotation = spin;
                interactableObject.transform.rotation = spin;
            }
        }

        void VehicleReady()
        {
            vehicleInit = true;
            // For an interactable this can be null, leaving an orbit of 3.5 until
            // InteractableReady replaces it.
            body = vehicle.passengerInfo.body;
            orbitRadius = StaticOrbitBaseRadius + (body ? body.bestFitRadius : 1f);
            if (body)
            {
                if (body.modelLocator && body.modelLocator.modelTransform)
                {
                    hurtBoxGroup = body.modelLocator.modelTransform.GetComponent<HurtBoxGroup>();
                    // Raising the counter switches the hurt boxes off; RestorePassenger lowers it
                    // again.
                    if (hurtBoxGroup) hurtBoxGroup.hurtBoxesDeactivatorCounter++;
                }
                SetPassengerCollision(false);
                if (body.modelLocator && body.modelLocator.modelTransform)
                {
                    characterModel = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                }
                UpdateOutline();
            }
        }

        void RemoveEliteBuffs()
        {
            // A held body loses its elite buffs.
            if (!body || thrown) return;
            foreach (BuffIndex buffIndex in BuffCatalog.eliteBuffIndices)
            {
                if (body.HasBuff(buffIndex)) body.SetBuffCount(buffIndex, 0);
            }
        }

        Vector3 OrbitPoint()
        {
            // Five slots per ring, 72 degrees apart, each later ring turned 36 degrees and set 1.5
            // further out and 1.2 higher. Example: slot 6 is ring 1 at phase 468, that is 108
            // degrees, plus age times orbit speed, radius orbitRadius + 1.5 and height 2.2.
            const float RingSpacing = 1.5f;
            int ring = slot / 5;
            float phaseOffset = slot * 72f + ring * 36f + age * StaticValues.psychicHoldOrbitSpeed;
            Vector3 radial = Quaternion.AngleAxis(phaseOffset, Vector3.up) * Vector3.forward;
            return holder.corePosition + radial * (orbitRadius + ring * RingSpacing) + Vector3.up * (1f + ring * 1.2f);
        }

        void FixedUpdate()
        {
            // Waits for content, then runs the matching Ready method once; interactables run
            // VehicleReady first and InteractableReady after it.
            if (!vehicleInit)
            {
                if (isProjectile)
                {
                    if (!projectile) return;
                    ProjectileReady();
                }
                else
                {
                    if (!vehicle.passengerBodyObject) return;
                    VehicleReady();
                    if (isInteractable) InteractableReady();
                }
            }
            // Everything after the age tick is server-only.
            if (!readied) age += Time.fixedDeltaTime;
            if (!NetworkServer.active) return;
            if (flying && !thrown)
            {
                // A flying object whose passenger is gone is removed.
                if (!vehicle.passengerBodyObject)
                {
                    Destroy(gameObject);
                    return;
                }
                ServerFlightStep();
                return;
            }
            // An escaped or destroyed projectile — or an interaction object whose body vanished —
            // must not sit as an empty marker floating around Silver.
            if ((isProjectile && !projectile && !thrown) || (isInteractable && vehicleInit && !vehicle.passengerBodyObject && !thrown))
            {
                Destroy(gameObject);
                return;
            }
            // Only objects still held reach the checks below.
            RemoveEliteBuffs();
            if (IsHeld)
            {
                if (InBall)
                {
                    // Once the ball is gone its members are let go.
                    if (!ball)
                    {
                        ServerDrop();
                        return;
                    }
                }
                else if (!holder.healthComponent || !holder.healthComponent.alive)
                {
                    // Silver died while holding: the object is let go.
                    ServerDrop();
                    return;
                }
            }
            else if (age > duration || !ReferenceEquals(holder, null))
            {
                Destroy(gameObject);
            }
        }

        void Update()
        {
            // Runs on server and clients, so each peer moves its own copy from the same synced
            // state.
            if (vehicleInit && !thrown)
            {
                UpdateOutline();
                UpdateAuraOutline();
            }
            if (!vehicleInit || thrown) return;
            if (flying)
            {
                // Flies in a straight line from where the flight started.
                flightTime += Time.deltaTime;
                // Position comes from elapsed time, not accumulated steps, so peers that started
                // from the same synced values follow the same line.
                transform.position = flightStart + flightDirection * flightSpeed * flightTime;
                return;
            }
            if (InBall)
            {
                if (ball) transform.position = ball.transform.position + ClusterOffset(ballIndex, ballCount);
                return;
            }
            if (!IsHeld)
            {
                SettleVulnerable();
                return;
            }
            // Readied objects catch up to the front point faster, in 0.06 s instead of the orbit's
            // 0.15 s.
            transform.position = readied
                ? Vector3.SmoothDamp(transform.position, FrontPoint(), ref smoothVelocity, 0.06f)
                : Vector3.SmoothDamp(transform.position, OrbitPoint(), ref smoothVelocity, 0.15f);
        }

        // A body waiting to be grabbed sinks to the ground below it.
        bool groundFound;
        /// <summary>
        /// Foot-adjusted ground point, chosen on the first call only.
        /// </summary>
        Vector3 groundTarget;
        float fallSpeed;

        /// <summary>
        /// Only for unheld character bodies. The target is the ground hit from 0.5 above plus the
        /// gap between transform and feet, at least 0.3 or half the radius when that gap is under
        /// 0.1. Fall speed rises by 45 per second up to 45; example: after 0.5 s it falls at 22.5.
        /// </summary>
        void SettleVulnerable()
        {
            if (!vehicleInit || isProjectile || isInteractable || !body) return;
            if (!groundFound)
            {
                groundFound = true;
                float footDrop = body.transform.position.y - body.footPosition.y;
                if (footDrop < 0.1f) footDrop = Mathf.Max(0.3f, body.radius * 0.5f);
                groundTarget = transform.position;
                if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    groundTarget = hit.point + Vector3.up * footDrop;
                }
            }
            fallSpeed = Mathf.Min(fallSpeed + 45f * Time.deltaTime, 45f);
            transform.position = Vector3.MoveTowards(transform.position, groundTarget, fallSpeed * Time.deltaTime);
        }

        void UpdateOutline()
        {
            Material target = null;
            bool showOutline = true;
            if (IsHeld)
            {
                target = IsNext && Assets.PsychicNextOutlineFor(holder) ? Assets.PsychicNextOutlineFor(holder) : Assets.PsychicStrongOutlineFor(holder);
            }
            else
            {
                target = Assets.PsychicPaleOutline;
                // Near expiry it flashes faster and faster, visibly running out instead of vanishing.
                float remaining = duration - age;
                if (remaining < StaticValues.psychicVulnerableBlinkTime)
                {
                    float urgency = 1f - Mathf.Clamp01(remaining / StaticValues.psychicVulnerableBlinkTime);
                    float rate = Mathf.Lerp(4f, 12f, urgency);
                    if (Mathf.Repeat(age * rate, 1f) >= 0.5f) showOutline = false;
                }
            }
            SetOutline(showOutline ? target : null);
            // The glow overlay follows whether the object is held.
            SetPsychicFire(IsHeld);
        }

        // The held body wears the psychic glow overlay; it is removed once released.
        void SetPsychicFire(bool on)
        {
            // Needs a character model, and nothing is added when the holder has no glow material.
            if (on && psychicGlow == null && characterModel && Assets.PsychicGlowOverlayFor(holder))
            {
                psychicGlow = TemporaryOverlayManager.AddOverlay(characterModel.gameObject);
                psychicGlow.originalMaterial = Assets.PsychicGlowOverlayFor(holder);
                psychicGlow.destroyComponentOnEnd = false;
                psychicGlow.inspectorCharacterModel = characterModel;
                psychicGlow.transmit = false;
                psychicGlow.Start();
            }
            else if (!on && psychicGlow != null)
            {
                psychicGlow.Destroy();
                psychicGlow = null;
            }
        }

        void SetOutline(Material material)
        {
            // Same material with a live overlay, or both null, changes nothing; the same material
            // without an overlay retries, for a character model that appeared later.
            if (material == outlineMaterial && (outline != null || !material)) return;
            if (outline != null)
            {
                outline.Destroy();
                outline = null;
            }
            outlineMaterial = material;
            if (material && characterModel)
            {
                outline = TemporaryOverlayManager.AddOverlay(characterModel.gameObject);
                outline.originalMaterial = material;
                outline.destroyComponentOnEnd = false;
                outline.inspectorCharacterModel = characterModel;
                outline.transmit = false;
                outline.Start();
            }
        }

        /// <summary>
        /// Disabling chooses between the body's character motor and its rigidbody and caches it;
        /// enabling reuses that cache, so body must be set when disabling.
        /// </summary>
        void SetPassengerCollision(bool enabled)
        {
            if (!enabled)
            {
                if (body.characterMotor && body.characterMotor.Motor)
                {
                    passengerMotor = body.characterMotor;
                }
                else
                {
                    passengerRigidbody = body.GetComponent<Rigidbody>();
                }
            }
            if (passengerMotor && passengerMotor.Motor)
            {
                passengerMotor.Motor.SetCapsuleCollisionsActivation(enabled);
                passengerMotor.Motor.SetMovementCollisionsSolvingActivation(enabled);
                passengerMotor.Motor.SetGroundSolvingActivation(enabled);
            }
            else if (passengerRigidbody)
            {
                passengerRigidbody.detectCollisions = enabled;
            }
        }

        void RestorePassenger()
        {
            // The cache is cleared after collisions come back, so a second call finds nothing to
            // switch.
            if (body) SetPassengerCollision(true);
            passengerMotor = null;
            passengerRigidbody = null;
            if (hurtBoxGroup)
            {
                hurtBoxGroup.hurtBoxesDeactivatorCounter--;
                hurtBoxGroup = null;
            }
        }

        void OnDestroy()
        {
            // Interactable auras come off through RestoreInteractable below; here only a
            // projectile's aura and glow are removed.
            if (isProjectile) RemoveAura();
            if (projectileGlow)
            {
                PsychicSlap.ReleaseHandGlow(projectileGlow);
                projectileGlow = null;
            }
            if (projectile) captured.Remove(projectile);
            // A projectile that is still held when the hold ends fizzles out instead of lingering frozen.
            if (NetworkServer.active && isProjectile && !thrown && projectile)
            {
                GameObject fizzle = PsychicProjectiles.For(holder).fizzleEffect;
                if (fizzle) EffectManager.SpawnEffect(fizzle, new EffectData { origin = projectile.transform.position, scale = 1.5f }, true);
                Destroy(projectile);
            }
            // Every undo runs whatever the object's kind, each one doing nothing when its state is
            // absent.
            RestorePassenger();
            RestoreInteractable();
            SetOutline(null);
            SetPsychicFire(false);
            vulnerable.Remove(this);
            LeaveHolderList();
            // Refund only on the server, for objects not thrown, while the holder still exists.
            if (NetworkServer.active && !thrown && boostReserve > 0f && holder)
            {
                BoostLogic boost = holder.GetComponent<BoostLogic>();
                if (boost) boost.AddBoost(boostReserve);
            }
            // A body released without a throw may die again, and one that already died finishes dying.
            if (NetworkServer.active && body && !thrown && !isInteractable)
            {
                body.RemoveBuff(HedgehogUtils.Buffs.suppressDeathBuff);
                if (body.healthComponent && !body.healthComponent.alive)
                {
                    CharacterDeathBehavior death = body.GetComponent<CharacterDeathBehavior>();
                    if (death) death.OnDeath();
                }
            }
        }

        static void NoInteracting(CharacterBody callback, ref Interactability? resultOverride)
        {
            // Interaction can neither seat nor unseat a passenger.
            resultOverride = Interactability.Disabled;
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // The first send carries every synced field; later sends write the dirty mask, then
            // each dirty group in bit order, and report whether anything was written.
            if (initialState)
            {
                writer.Write(holder ? holder.gameObject : null);
                writer.Write(slot);
                writer.Write(duration);
                writer.Write(gatherIndex);
                writer.Write(ball);
                writer.Write(ballIndex);
                writer.Write(ballCount);
                writer.Write(isProjectile);
                writer.Write(projectile);
                writer.Write(isInteractable);
                writer.Write(flying);
                writer.Write(flightStart);
                writer.Write(flightDirection);
                writer.Write(flightSpeed);
                return true;
            }
            uint dirty = syncVarDirtyBits;
            writer.WritePackedUInt32(dirty);
            if ((dirty & DirtyReadied) != 0) writer.Write(gatherIndex);
            if ((dirty & DirtyHolder) != 0)
            {
                writer.Write(holder ? holder.gameObject : null);
                writer.Write(slot);
            }
            if ((dirty & DirtyBall) != 0)
            {
                writer.Write(ball);
                writer.Write(ballIndex);
                writer.Write(ballCount);
            }
            if ((dirty & DirtyFlight) != 0)
            {
                writer.Write(flightStart);
                writer.Write(flightDirection);
                writer.Write(flightSpeed);
            }
            return dirty != 0;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            // Every value is read even on the host so the stream stays aligned; only a pure client
            // applies them, since the server already has this state.
            if (initialState)
            {
                GameObject holderObject = reader.ReadGameObject();
                slot = reader.ReadInt32();
                duration = reader.ReadSingle();
                gatherIndex = reader.ReadInt32();
                GameObject ballObject = reader.ReadGameObject();
                int index = reader.ReadInt32();
                int count = reader.ReadInt32();
                bool projectileFlag = reader.ReadBoolean();
                GameObject projectileObject = reader.ReadGameObject();
                bool interactableFlag = reader.ReadBoolean();
                bool flyingFlag = reader.ReadBoolean();
                Vector3 start = reader.ReadVector3();
                Vector3 direction = reader.ReadVector3();
                float speed = reader.ReadSingle();
                if (!NetworkServer.active)
                {
                    isInteractable = interactableFlag;
                    isProjectile = projectileFlag;
                    projectile = projectileObject;
                    CharacterBody attached = holderObject ? holderObject.GetComponent<CharacterBody>() : null;
                    if (attached) AttachLocal(attached);
                    else vulnerable.Add(this);
                    if (count > 0) JoinBallLocal(ballObject, index, count);
                    if (flyingFlag) StartFlightLocal(start, direction, speed);
                }
                return;
            }
            // Each group is read whenever its bit is set, but applied on a client only once:
            // attach when not yet held, ball join when not in a ball, flight when not yet flying.
            uint dirty = reader.ReadPackedUInt32();
            if ((dirty & DirtyReadied) != 0) gatherIndex = reader.ReadInt32();
            if ((dirty & DirtyHolder) != 0)
            {
                GameObject holderObject = reader.ReadGameObject();
                int newSlot = reader.ReadInt32();
                if (!NetworkServer.active)
                {
                    slot = newSlot;
                    CharacterBody attached = holderObject ? holderObject.GetComponent<CharacterBody>() : null;
                    if (attached && !IsHeld) AttachLocal(attached);
                }
            }
            if ((dirty & DirtyBall) != 0)
            {
                GameObject ballObject = reader.ReadGameObject();
                int index = reader.ReadInt32();
                int count = reader.ReadInt32();
                if (!NetworkServer.active && !InBall) JoinBallLocal(ballObject, index, count);
            }
            if ((dirty & DirtyFlight) != 0)
            {
                Vector3 start = reader.ReadVector3();
                Vector3 direction = reader.ReadVector3();
                float speed = reader.ReadSingle();
                if (!NetworkServer.active && !flying) StartFlightLocal(start, direction, speed);
            }
        }
    }
}
