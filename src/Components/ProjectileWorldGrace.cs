using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SilverTheHedgehog.Components {
    /// <summary>
    /// Deixa o projetil passar pelo mundo sem explodir durante `grace` segundos; depois
    /// ele volta a explodir ao bater no mundo.
    /// </summary>
    public class ProjectileWorldGrace : MonoBehaviour {

        public float grace = 0.5f;

        private ProjectileImpactExplosion explosion;
        private float age;

        private void Awake() {
            explosion = GetComponent<ProjectileImpactExplosion>();
            // Set in Awake so it is already off before the first world hit.
            if (explosion)
                explosion.destroyOnWorld = false;   // grace: nao explode ao encostar no mundo
        }

        private void FixedUpdate() {
            age += Time.fixedDeltaTime;
            // With a grace of 0 it turns back on at the first fixed step. It is set to true, not
            // to the prefab's earlier value, and only this component is removed.
            if (age >= grace) {
                if (explosion)
                    explosion.destroyOnWorld = true;
                Destroy(this);
            }
        }
    }

}
