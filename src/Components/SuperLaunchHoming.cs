/*
 * Makes thrown launch projectiles home on enemies. Attach adds this component to each
 * LaunchProjectileController whose attacker is the given body and that lacks one. Each fixed step,
 * the projectile's movement vector is rotated toward a live target at a limited turn rate while
 * its speed is kept. A new target is searched for at most every 0.2 s, and only when there is no
 * live target.
 */
using HedgehogUtils.Launch;
using RoR2;
using SilverTheHedgehog.Modules;
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    public class SuperLaunchHoming : MonoBehaviour
    {
        public CharacterBody attacker;
        private LaunchProjectileController launch;
        private VehicleSeat seat;
        private HurtBox target;
        private float retargetTimer;

        internal static void Attach(CharacterBody silver)
        {
            foreach (LaunchProjectileController launch in FindObjectsOfType<LaunchProjectileController>())
            {
                if (!launch || launch.attacker != silver || launch.GetComponent<SuperLaunchHoming>()) continue;
                SuperLaunchHoming homing = launch.gameObject.AddComponent<SuperLaunchHoming>();
                homing.attacker = silver;
            }
        }

        private void Awake()
        {
            launch = GetComponent<LaunchProjectileController>();
            seat = GetComponent<VehicleSeat>();
        }

        private void FixedUpdate()
        {
            if (!launch || !attacker || !attacker.teamComponent) return;
            retargetTimer -= Time.fixedDeltaTime;
            bool hasTarget = target && target.healthComponent && target.healthComponent.alive;
            if (!hasTarget && retargetTimer <= 0f)
            {
                // Throttles the search to once per 0.2 s while no target is found.
                retargetTimer = 0.2f;
                target = FindTarget();
                hasTarget = target;
            }
            if (!hasTarget) return;
            Vector3 vec = launch.movementVector;
            float speed = vec.magnitude;
            if (speed < 0.01f) return;
            Vector3 toTarget = target.transform.position - transform.position;
            if (toTarget.sqrMagnitude < 0.01f) return;
            // The turn per step is superThrowHomingTurn degrees per second times the step. If that
            // value were 180, a 0.02 s step would turn 3.6°. A magnitude delta of 0 leaves the
            // unit length alone, and multiplying by speed restores it.
            Vector3 bent = Vector3.RotateTowards(vec / speed, toTarget.normalized, StaticValues.superThrowHomingTurn * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
            launch.movementVector = bent * speed;
        }

        private HurtBox FindTarget()
        {
            // Searches along the direction of motion, or along the object's forward when it is
            // nearly stopped.
            Vector3 dir = launch.movementVector.sqrMagnitude > 0.01f ? launch.movementVector.normalized : transform.forward;
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(attacker.teamComponent.teamIndex),
                filterByLoS = true,
                searchOrigin = transform.position,
                searchDirection = dir,
                sortMode = BullseyeSearch.SortMode.DistanceAndAngle,
                maxDistanceFilter = StaticValues.superThrowHomingRange,
                maxAngleFilter = 75f,
            };
            search.RefreshCandidates();
            // The body riding the launch seat is skipped, so the projectile does not home on its
            // own passenger.
            CharacterBody rider = seat && seat.passengerBodyObject ? seat.passengerBodyObject.GetComponent<CharacterBody>() : null;
            foreach (HurtBox hit in search.GetResults())
            {
                if (!hit || !hit.healthComponent || !hit.healthComponent.alive) continue;
                if (rider && hit.healthComponent.body == rider) continue;
                // Results come sorted by distance and angle, so the first live, non-passenger
                // hurtbox is chosen.
                return hit;
            }
            return null;
        }
    }
}
