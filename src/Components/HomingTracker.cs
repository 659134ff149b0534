/*
 * Picks a homing target for the character about ten times per second and points a lock-on
 * indicator at it when a homing attack is allowed. FixedUpdate skips the search and clears the
 * indicator while the "Body" state machine is in a Boost, SilverDeath or TransformationBase state.
 * Otherwise it runs EnemiesNearby first, because SearchForTarget falls back to the nearby enemy
 * that call stores, and then sets the indicator target. The indicator's LockOnIndicator is fetched
 * once a visualizer exists, and colors set before that are held as pending until then. Other code
 * reads the chosen target, CanHoming, MaxRange and Speed.
 */
using System.Linq;
using HedgehogUtils;
using HedgehogUtils.Boost.EntityStates;
using HedgehogUtils.Forms.EntityStates;
using HedgehogUtils.Miscellaneous;
using RoR2;
using SilverTheHedgehog.Modules;
using SilverTheHedgehog.SkillStates;
using UnityEngine;

namespace SilverTheHedgehog.Components {
    /// <summary>
    /// Start fetches these three with GetComponent, and Unity adds any that are missing when this
    /// component is added.
    /// </summary>
    [RequireComponent(typeof(InputBankTest))]
    [RequireComponent(typeof(CharacterBody))]
    [RequireComponent(typeof(TeamComponent))]
    public class HomingTracker : MonoBehaviour {

        public static readonly Color reticleColor = SilverColors.boost;
        public static readonly Color reticleColor2 = SilverColors.powerBoost;
        /// <summary>
        /// Created in Awake from the first prefab that exists; its visual instance only appears
        /// once it has a target.
        /// </summary>
        private Indicator indicator;
        private CharacterBody characterBody;
        private InputBankTest inputBank;
        private TeamComponent teamComponent;
        /// <summary>
        /// The character's "Body" state machine; its current state decides on each tick whether the
        /// search runs at all.
        /// </summary>
        private EntityStateMachine bodyState;
        /// <summary>
        /// Ticks per second of the search: at 10 the search runs once the stopwatch reaches 0.1
        /// seconds.
        /// </summary>
        private float trackerUpdateFrequency = 10f;
        private float trackerUpdateStopwatch;
        /// <summary>
        /// Nearest living hurtbox inside the aim cone, or the nearby enemy when the cone is empty;
        /// null when neither exists.
        /// </summary>
        private HurtBox trackingTarget;
        /// <summary>
        /// Nearest living hurtbox in the cone that carries the launched buff, preferred by
        /// GetTrackingTarget(true).
        /// </summary>
        private HurtBox trackingTargetLaunched;
        private HurtBox nearbyTarget;
        public bool isTrackingTargetClose;
        public bool enemiesNearby;
        private BullseyeSearch search;
        private SphereSearch sphereSearch;
        private LockOnIndicator lockOnIndicator;
        /// <summary>
        /// Set after the first lookup even when the instance has no LockOnIndicator, so the lookup
        /// runs once.
        /// </summary>
        private bool lockOnIndicatorFound;
        private Color pendingColor = reticleColor;
        private Color pendingColor2 = reticleColor2;
        /// <summary>
        /// Last target passed to SetIndicatorTarget, used to play the lock-on animation and sound
        /// only when the target changes.
        /// </summary>
        private Transform previousTarget;

        private void Awake() {
            // Falls back from the HedgehogUtils prefab to this mod's prefab and then to the
            // Huntress tracking indicator.
            GameObject indicatorPrefab = HedgehogUtils.Assets.lockOnIndicator;
            if (!indicatorPrefab)
                indicatorPrefab = Modules.Assets.homingIndicatorPrefab
                    ? Modules.Assets.homingIndicatorPrefab
                    : LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");

            indicator = new Indicator(gameObject, indicatorPrefab);
        }

        // A instancia do indicador so existe depois que ele ganha um alvo: pega o
        // LockOnIndicator dela uma vez e aplica as cores pendentes.
        private void InitializeIndicator() {
            lockOnIndicator = indicator.visualizerInstance
                ? indicator.visualizerInstance.GetComponent<LockOnIndicator>()
                : null;
            lockOnIndicatorFound = true;
            if (lockOnIndicator)
                lockOnIndicator.SetColors(pendingColor, pendingColor2);
        }

        // Guarda as cores e aplica ja se o indicador deste corpo existe.
        public void SetColors(Color color, Color color2) {
            // Kept so that InitializeIndicator can apply them if the indicator instance is created
            // after this call.
            pendingColor = color;
            pendingColor2 = color2;
            if (lockOnIndicator)
                lockOnIndicator.SetColors(color, color2);
        }

        private void SetIndicatorTarget(Transform target) {
            // The LockOnIndicator is only looked for once the Indicator reports a visualizer
            // instance.
            if (!lockOnIndicatorFound && indicator.hasVisualizer)
                InitializeIndicator();

            indicator.targetTransform = target;

            // Animacao e som ao pegar um alvo novo
            if (lockOnIndicator && target && target != previousTarget) {
                lockOnIndicator.UpdateTarget();
                Util.PlaySound("Play_hedgehogutils_lockon", gameObject);
            }
            // Updated on null too, so losing a target and then regaining the same one plays the
            // sound again.
            previousTarget = target;
        }

        private void Start() {
            characterBody = GetComponent<CharacterBody>();
            inputBank = GetComponent<InputBankTest>();
            teamComponent = GetComponent<TeamComponent>();

            bodyState = EntityStateMachine.FindByCustomName(gameObject, "Body");

            // Both searches are created once and reconfigured on every tick.
            search = new BullseyeSearch();
            sphereSearch = new SphereSearch();
        }

        public HurtBox GetTrackingTarget() => trackingTarget;

        // Prefere o alvo lançado, quando permitido.
        public HurtBox GetTrackingTarget(bool allowTargetingLaunched) {
            if (allowTargetingLaunched && trackingTargetLaunched)
                return trackingTargetLaunched;
            return trackingTarget;
        }

        private void OnEnable() {
            // Awake runs before OnEnable, so the indicator already exists here.
            indicator.active = true;
        }

        private void OnDisable() {
            indicator.active = false;
        }

        private void FixedUpdate() {
            trackerUpdateStopwatch += Time.fixedDeltaTime;

            // Resetting to zero drops any overshoot, so the real interval can be slightly longer
            // than 1 / trackerUpdateFrequency.
            if (trackerUpdateStopwatch >= 1 / trackerUpdateFrequency) {
                trackerUpdateStopwatch = 0;

                // IsAssignableFrom also matches subclasses of Boost and TransformationBase, while
                // SilverDeath must match exactly.
                System.Type st = bodyState.state.GetType();
                if (typeof(Boost).IsAssignableFrom(st) || st == typeof(SkillStates.SilverDeath)
                    || typeof(TransformationBase).IsAssignableFrom(st)) {
                    SetIndicatorTarget(null);
                    return;
                }

                // Must run before SearchForTarget, which falls back to the nearbyTarget this call
                // sets.
                EnemiesNearby();
                SearchForTarget(inputBank.GetAimRay());
                // CanHomingAttack is only true with a non-null trackingTarget, so .transform is
                // read only in that case.
                SetIndicatorTarget(CanHomingAttack() ? trackingTarget.transform : null);
            }
        }

        private void SearchForTarget(Ray aimRay) {
            search.teamMaskFilter = TeamMask.GetUnprotectedTeams(teamComponent.teamIndex);
            search.filterByLoS = true;
            search.searchOrigin = aimRay.origin;
            search.searchDirection = aimRay.direction;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = MaxRange();
            search.minDistanceFilter = 0f;
            // Only hurtboxes within 12 degrees of the aim direction and within MaxRange count.
            search.maxAngleFilter = 12f;
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            // Results are sorted by distance, so FirstOrDefault gives the nearest launched target
            // here and the nearest living one on the next line.
            trackingTargetLaunched = search.GetResults().FirstOrDefault(hurt => hurt && hurt.healthComponent && hurt.healthComponent.body && hurt.healthComponent.alive && hurt.healthComponent.body.HasBuff(HedgehogUtils.Buffs.launchedBuff));
            trackingTarget = (search.GetResults().FirstOrDefault(hurt => hurt && hurt.healthComponent && hurt.healthComponent.body && hurt.healthComponent.alive));

            if (trackingTarget != null) {
                // Close means within 8 units of the character. For example, a target 6 units away
                // sets this true and blocks CanHomingAttack.
                isTrackingTargetClose = 8 >= Mathf.Abs(Vector3.Magnitude(characterBody.transform.position - trackingTarget.transform.position));
            } else {
                // Sem alvo no cone de mira: usa o inimigo proximo, colado no jogador.
                if (nearbyTarget != null) {
                    // The fallback is marked close, so CanHoming can be true while CanHomingAttack
                    // stays false. With no target at all, isTrackingTargetClose keeps its last
                    // value, but CanHoming is false then anyway.
                    trackingTarget = nearbyTarget;
                    isTrackingTargetClose = true;
                }
            }
        }

        // Acha um inimigo proximo do personagem; o que fica atras da mira nao conta
        public void EnemiesNearby() {
            // The sphere is shifted from the body along the aim direction, so it leans toward
            // where the player is looking.
            sphereSearch.origin = characterBody.transform.position + inputBank.aimDirection;
            sphereSearch.radius = 5;
            sphereSearch.mask = LayerIndex.entityPrecise.mask;
            sphereSearch.RefreshCandidates();
            sphereSearch.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(teamComponent.teamIndex));
            nearbyTarget = sphereSearch.GetHurtBoxes().FirstOrDefault();
            // Set before the behind check below, so an enemy behind the aim still counts for
            // enemiesNearby and blocks CanHomingAttack, though it stops being a fallback target.
            enemiesNearby = nearbyTarget;
            
            if (nearbyTarget) {
                // A dot product below -0.2 means the enemy lies more than about 101.5 degrees away
                // from the aim direction.
                if (Vector3.Dot((nearbyTarget.transform.position - characterBody.transform.position).normalized, inputBank.GetAimRay().direction) < -2f / 10) {
                    nearbyTarget = null;
                }
            }
        }

        public bool CanHoming() => characterBody.moveSpeed > 0 && trackingTarget != null;

        // Sem inimigo por perto e sem alvo colado na mira.
        public bool CanHomingAttack() => CanHoming() && !enemiesNearby && !isTrackingTargetClose;

        // Alcance da mira: 8 m mais o dobro da velocidade de corrida.
        public float MaxRange() {
            // Uses moveSpeed as is while sprinting and scales it by sprintingSpeedMultiplier
            // otherwise. For example, walking with moveSpeed 7 and a multiplier of 1.45 gives
            // 10.15.
            float speed = characterBody.moveSpeed * (characterBody.isSprinting ? 1f : characterBody.sprintingSpeedMultiplier);
            return StaticValues.homingBaseRange + speed * StaticValues.homingRangePerSpeed;
        }

        // Velocidade pra alcancar o alvo: cinco vezes a velocidade de corrida.
        public float Speed() {
            // Applies the same sprint adjustment as MaxRange. Walking with moveSpeed 7 and a
            // multiplier of 1.45 returns 7 * 5 * 1.45 = 50.75.
            return characterBody.moveSpeed * 5f * (characterBody.isSprinting ? 1f : characterBody.sprintingSpeedMultiplier);
        }
    }
}
